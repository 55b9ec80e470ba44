/*
 * Builds two grids of labels from the trial plots held by the shared MainViewModel instance, and
 * handles leaving the page. The constructor inflates the XAML and then fills the grids. The
 * overview grid has one row per block, where a block count is the number of plots sharing the
 * lowest TreatNumber, and it is filled with plots in plot-number order. The path grid places each
 * plot by its ColumnNumber and Block and is shown only when those values make it non-empty. Both
 * the back button and the back handler pop this page and then call GoTrialViewModel on the main
 * view model.
 */
using System;
using System.Linq;
using LanriVia.Common.Models;
using LanriVia.UIForms.ViewModels;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialAssessmentsPage : ContentPage
    {
        public TrialAssessmentsPage()
        {
            // InitializeComponent must run first because it creates plotTrainGrid and
            // plotPathsGrid, which CreateDummyGrids then adds rows, columns and labels to.
            InitializeComponent();
            CreateDummyGrids();
        }

        /// <summary>
        /// The event-handler signature lets this be attached as a UI event; it only delegates to
        /// goInit.
        /// </summary>
        private void GoBAckCommand(object sender, EventArgs e)
        {
            goInit();   
        }
        /// <summary>
        /// Returns true in every case, so the platform's default back handling never runs. While a
        /// popup is open, the press is swallowed and the page stays where it is.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            var stack = PopupNavigation.Instance.PopupStack;
            if (stack.Count < 1)
            {
                goInit();
            }
            return true;
        }

        /// <summary>
        /// Being async void, callers cannot await it, and the main view model switch happens only
        /// after the pop without animation has completed.
        /// </summary>
        public async void goInit()
        {
            var mainViewModel = MainViewModel.GetInstance();
            await App.Current.MainPage.Navigation.PopAsync(false);
            mainViewModel.GoTrialViewModel();
        }

        /// <summary>
        /// Reads all its input from MainViewModel.GetInstance().TrialAssessments, so that data must
        /// be loaded before this page is constructed.
        /// </summary>
        public void CreateDummyGrids()
        {
            try
            {
                var mainViewModel = MainViewModel.GetInstance();
                string[] blockColors =
                {
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFBC8F8F",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFBC8F8F",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFBC8F8F",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFFFD700",
                    "FF20B2AA",
                    "FF800000",
                    "FFF0FFF0",
                    "FF40E0D0",
                    "FF5F5FDC",
                    "FFFFFFF0",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFFFD700",
                    "FF20B2AA",
                    "FF800000",
                    "FFF0FFF0",
                    "FF40E0D0",
                    "FF5F5FDC",
                    "FFFFFFF0",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFFFD700",
                    "FF20B2AA",
                    "FF800000",
                    "FFF0FFF0",
                    "FF40E0D0",
                    "FF5F5FDC",
                    "FFFFFFF0",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFFFD700",
                    "FF20B2AA",
                    "FF800000",
                    "FFF0FFF0",
                    "FF40E0D0",
                    "FF5F5FDC",
                    "FFFFFFF0",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5",
                    "D0CECE",
                    "F8CBAD",
                    "F2F2F2",
                    "FFE699",
                    "FFFFD700",
                    "FF20B2AA",
                    "FF800000",
                    "FFF0FFF0",
                    "FF40E0D0",
                    "FF5F5FDC",
                    "FFFFFFF0",
                    "FFDAA520",
                    "FFF0FFF0",
                    "FFF5F5F5"
                };
                // These counters start at zero, so when Plots is null or empty every loop below is
                // skipped and no rows, columns or labels are added.
                long trainNumCol = 0;
                long rows = mainViewModel.TrialAssessments.Trial.NumPlots;
                long pathColCount = 0;
                long pathRowCount = 0;
                long numBlocks = 0;
                if (mainViewModel.TrialAssessments.Trial.Plots != null)
                {
                    var plots = mainViewModel.TrialAssessments.Trial.Plots;
                    // Sorting by TreatNumber puts every plot with the lowest treatment number at
                    // the start of the array, which the counting loop relies on.
                    plots = plots.OrderBy(item => item.TreatNumber).ToArray();
                    if (plots != null && plots.Length > 0)
                    {
                        var firstTreatNumber = plots[0].TreatNumber;
                        // Counts the plots that share the first treatment number. For treat
                        // numbers 1,1,1,2,2,2,3,3,3 it stops at the first 2 with numBlocks = 3.
                        foreach (var pl in plots)
                        {
                            if (pl.TreatNumber == firstTreatNumber)
                                numBlocks += 1;
                            else break;
                        }
                        // Integer division gives the overview column count, for example 12 plots /
                        // 3 blocks = 4 columns.
                        trainNumCol = mainViewModel.TrialAssessments.Trial.Plots.Length / numBlocks;
                        // The layout grid gets as many columns as the highest ColumnNumber and as
                        // many rows as the highest Block.
                        pathColCount = plots.Max(c => c.ColumnNumber);
                        pathRowCount = plots.Max(f => f.Block);
                    }
                }

                // The overview grid height is the block count, which replaces the NumPlots value
                // read earlier.
                rows = numBlocks;
                for (long i = 0; i < rows; i++)
                {
                    plotTrainGrid.RowDefinitions.Add(new RowDefinition());
                }


                for (long i = 0; i < trainNumCol; i++)
                {
                    plotTrainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }


                for (long i = 0; i < pathRowCount; i++)
                {
                    plotPathsGrid.RowDefinitions.Add(new RowDefinition());
                }

                for (long i = 0; i < pathColCount; i++)
                {
                    plotPathsGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }

                // The flag is stored on the view model and also decides below whether each plot
                // gets a second label in plotPathsGrid.
                if (pathRowCount > 0 || pathColCount > 0)
                {
                    mainViewModel.TrialAssessments.VisibleSpecificPath = true;
                }
                else
                {
                    mainViewModel.TrialAssessments.VisibleSpecificPath = false;
                }

                Plot[] plotsArr = null;
                if (mainViewModel.TrialAssessments.Trial != null && mainViewModel.TrialAssessments.Trial.Plots != null)
                {
                    plotsArr = mainViewModel.TrialAssessments.Trial.Plots;
                    // This second copy is sorted by Number, unlike the TreatNumber-sorted array
                    // above, so cells fill in plot-number order.
                    plotsArr = plotsArr.OrderBy(item => item.Number).ToArray();
                }

                var numPlot = 0;
                var numPlotP = 0;
                // Fills the grid row by row, with numPlot advancing once per filled cell. With 4
                // columns, cell (x=1, y=2) receives the sorted plot at index 2*4+1 = 9.
                for (var y = 0; y < rows; y++)
                {
                    for (var x = 0; x < trainNumCol; x++)
                    {
                        var plotText = "";
                        var treatText = "";
                        if (plotsArr != null && plotsArr[y] != null)
                        {
                            // numPlotP keeps the index of the plot just placed, so the path label
                            // below describes the same plot as the overview label.
                            plotText = plotsArr[numPlot].Number.ToString();
                            treatText = plotsArr[numPlot].TreatNumber.ToString();
                            numPlotP = numPlot;
                            numPlot += 1;
                        }

                        // Each overview row takes its colour from blockColors by row index. Rows
                        // past the end of the table fall back to this default.
                        var bg = "F2F2F2";
                        if (blockColors.Length > y)
                        {
                            bg = blockColors[y];
                        }

                        // Each label shows "number-treatment", for example "9-3". Fill options
                        // make the label cover its whole cell, so the background colour fills it.
                        var label = new Label()
                        {
                            BackgroundColor = Color.FromHex(bg),
                            Text = plotText + "-" + treatText,
                            Padding = 5,
                            FontSize = 12,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                            VerticalOptions = LayoutOptions.Fill,
                            HorizontalOptions = LayoutOptions.Fill
                        };
                        plotTrainGrid.Children.Add(label, x, y);
                        if (mainViewModel.TrialAssessments.VisibleSpecificPath)
                        {
                            // The colour is picked by indexing blockColors with the plot's Block
                            // value as it stands, which is round-tripped through ToString and
                            // int.Parse to get an int.
                            var bgP = blockColors[int.Parse(plotsArr[numPlotP].Block.ToString())];

                            var labelP = new Label()
                            {
                                BackgroundColor = Color.FromHex(bgP),
                                Text = plotText + "-" + treatText,
                                Padding = 5,
                                FontSize = 12,
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                VerticalOptions = LayoutOptions.Fill,
                                HorizontalOptions = LayoutOptions.Fill
                            };
                            // ColumnNumber and Block are subtracted by one to give zero-based Grid
                            // coordinates. A plot with ColumnNumber 3 and Block 2 goes to column
                            // 2, row 1.
                            plotPathsGrid.Children.Add(labelP, int.Parse(plotsArr[numPlotP].ColumnNumber.ToString()) - 1,
                                int.Parse(plotsArr[numPlotP].Block.ToString()) - 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and reported to App Center, then swallowed. The page
                // stays open with whatever rows, columns and labels were added before the failure.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }

        }
    }
}
