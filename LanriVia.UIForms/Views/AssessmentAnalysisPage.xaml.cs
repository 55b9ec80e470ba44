/*
 * Shows a trial's assessment analysis as a scrollable data grid with a separate header row and
 * row-header column, filled by the shared MainViewModel's AssessmentAnalysis. The constructor
 * hands the three named grids to that view model, then keeps both header scroll views aligned with
 * the data scroll view. Back presses and the back command share goInit, which, depending on the
 * view model's edit state, saves or leaves the value grid or returns to the trial assessments
 * screen. CreateDummyGrids separately lays out a plot-and-treatment label grid built from the
 * current trial's plots.
 */
using LanriVia.Common.Models;
using LanriVia.UIForms.ViewModels;
using System;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentAnalysisPage : ContentPage
    {
        public AssessmentAnalysisPage()
        {
            // InitializeComponent creates the named grids and scroll views, so it must run before
            // GetAllGridPlotTrain and the Scrolled subscription use them.
            InitializeComponent();
            GetAllGridPlotTrain();

            this.dataScrollView.Scrolled += DataScrollView_Scrolled;
        }
        /// <summary>
        /// Each header follows only one axis: the row scroll view takes the vertical offset and the
        /// column scroll view the horizontal one, without animation. For example, scrolling the
        /// data to (120, 300) moves rowScrollView to y 300 and colScrollView to x 120.
        /// </summary>
        private async void DataScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            await this.rowScrollView.ScrollToAsync(0d, e.ScrollY, false);
            await this.colScrollView.ScrollToAsync(e.ScrollX, 0d, false);
        }
        /// <summary>
        /// Shares goInit with the hardware back button, so both exits follow the same save-or-leave
        /// rules.
        /// </summary>
        void GoBAckCommand(object sender, EventArgs e)
        {
            goInit();
        }
        public void GetAllGridPlotTrain()
        {
            var instance = MainViewModel.GetInstance();
            // The view model does the filling: allPlotTrainGrid gets the plot data,
            // allCabeceraGrid the column header and allRowGrid the row header.
            instance.AssessmentAnalysis.GetAllGridPlotTrain(this.allPlotTrainGrid, this.allCabeceraGrid, this.allRowGrid);
        }

        /// <summary>
        /// Any exception is written to the console and reported through App Center Crashes instead
        /// of being thrown to the caller.
        /// </summary>
        public void CreateDummyGrids()
        {
            try
            {
                MainViewModel instance = MainViewModel.GetInstance();
                // Background colours picked by row index. A row past the end of this array uses
                // the default colour set below.
                string[] color = new string[] {
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699" , "FFBC8F8F",
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699" , "FFBC8F8F",
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699" , "FFBC8F8F",
                    "FFDAA520", "FFF0FFF0", "FFF5F5F5","D0CECE", "F8CBAD",
                    "F2F2F2", "FFE699", "FFFFD700", "FF20B2AA" , "FF800000",
                    "FFF0FFF0", "FF40E0D0", "FF5F5FDC", "FFFFFFF0", "FFDAA520",
                    "FFF0FFF0", "FFF5F5F5" , "D0CECE", "F8CBAD", "F2F2F2",
                    "FFE699", "FFFFD700", "FF20B2AA" , "FF800000", "FFF0FFF0", "FF40E0D0",
                    "FF5F5FDC", "FFFFFFF0", "FFDAA520", "FFF0FFF0", "FFF5F5F5" ,

                   "D0CECE", "F8CBAD", "F2F2F2", "FFE699",
                    "FFFFD700", "FF20B2AA" , "FF800000", "FFF0FFF0", "FF40E0D0",
                    "FF5F5FDC", "FFFFFFF0", "FFDAA520", "FFF0FFF0", "FFF5F5F5",
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699",
                    "FFFFD700", "FF20B2AA" , "FF800000", "FFF0FFF0", "FF40E0D0",
                    "FF5F5FDC", "FFFFFFF0", "FFDAA520", "FFF0FFF0", "FFF5F5F5",
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699",
                    "FFFFD700", "FF20B2AA" , "FF800000", "FFF0FFF0", "FF40E0D0",
                    "FF5F5FDC", "FFFFFFF0", "FFDAA520", "FFF0FFF0", "FFF5F5F5",
                    "D0CECE", "F8CBAD", "F2F2F2", "FFE699",
                    "FFFFD700", "FF20B2AA" , "FF800000", "FFF0FFF0", "FF40E0D0",
                    "FF5F5FDC", "FFFFFFF0", "FFDAA520", "FFF0FFF0", "FFF5F5F5"
                };

                long xRow = 0;
                long xCol = 0;
                
                if (instance.TrialAssessments.Trial.NumPlots != null)
                    xRow = instance.TrialAssessments.Trial.NumPlots;

                // Counts the plots that share the lowest treatment number. The list is sorted by
                // TreatNumber, so the loop stops at the first different number.
                long treatCount = 0;
                if (instance.TrialAssessments.Trial.Plots != null)
                {
                    Plot[] listplot = instance.TrialAssessments.Trial.Plots;
                    listplot = listplot.OrderBy(item => item.TreatNumber).ToArray();
                    if (listplot != null && listplot.Length > 0)
                    {
                        long treatnumber = listplot[0].TreatNumber;                      
                        foreach (Plot item in listplot)
                        {
                            if (item.TreatNumber == treatnumber)
                                treatCount += 1;
                            else
                                break;

                        }

                        // Example: treatment numbers 1,1,1,2,2,2,3,3,3 give treatCount 3, so xCol
                        // = 9 / 3 = 3.
                        xCol = instance.TrialAssessments.Trial.Plots.Length / treatCount;
                    }
                }
                // The row count becomes treatCount and replaces any value taken from NumPlots.
                xRow = treatCount;

                for (long i = 0; i < xRow; i++)
                {
                    this.plotTrainGrid.RowDefinitions.Add(new RowDefinition());
                }
                for (long j = 0; j < xCol; j++)
                {
                    this.plotTrainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }

                Plot[] list = null;
                if (instance.TrialAssessments.Trial != null && instance.TrialAssessments.Trial.Plots != null)
                {
                    // Plots in plot-number order. idx walks them row by row, so cell (row, col)
                    // shows entry row * xCol + col. With 3 columns, row 1 col 0 shows the fourth
                    // plot.
                    list = instance.TrialAssessments.Trial.Plots.OrderBy(item => item.Number).ToArray();
                }
                int idx = 0;
                for (int row = 0; row < xRow; row++)
                {
                    for (int col = 0; col < xCol; col++)
                    {
                            string textPlot = "";
                            string textTreat = "";
                            if (list != null && list[row] != null)
                            {
                                textPlot = list[idx].Number.ToString();
                                textTreat = list[idx].TreatNumber.ToString();
                                idx++;
                            }

                            string backColor = "F2F2F2";
                            if (color.Length > row)
                                backColor = color[row];

                            // The label text is "plot-treatment", for example "4-2". When no plot
                            // is read, both parts stay empty and the text is just "-".
                            var label = new Label
                            {
                                BackgroundColor = Color.FromHex(backColor),
                                Text = textPlot + "-" + textTreat,
                                Padding = 5,
                                FontSize = 12,
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                VerticalOptions = LayoutOptions.Fill,
                                HorizontalOptions = LayoutOptions.Fill,
                            };

                            // Grid.Children.Add takes the column before the row.
                            this.plotTrainGrid.Children.Add(label, col, row);
                    }
                }

            }
            catch (Exception e)
            { 
                Console.WriteLine(e.ToString());
                Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Returning true keeps the platform from popping the page itself. goInit runs only when no
        /// Rg popup is open, so with a popup open the press does nothing here.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
            {
                goInit();
            }
            return true;
        }

        /// <summary>
        /// The icon file name acts as the mode marker. "ic_save.png" means editing, so the edits
        /// are saved. "ic_fullscreen.png" with changed values leaves the value grid. In both cases
        /// TextPST goes back to "P-T" and the page stays. Any other state leaves the page.
        /// </summary>
        public async void goInit()
        {
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            if (mainViewModel.AssessmentAnalysis.IconEditVal == "ic_save.png")
            {
                mainViewModel.AssessmentAnalysis.SaveValueGrid();
                mainViewModel.AssessmentAnalysis.TextPST = "P-T";
            }
            else if (mainViewModel.AssessmentAnalysis.IconEditVal == "ic_fullscreen.png"
                    && mainViewModel.AssessmentAnalysis.IsChangeValues)
            {
                mainViewModel.AssessmentAnalysis.TextPST = "P-T";
                mainViewModel.AssessmentAnalysis.ExitValueGrid();
            }
            else
            {
                // The page is popped without animation before the view model moves on to trial
                // assessments.
                await App.Current.MainPage.Navigation.PopAsync(false);
                mainViewModel.GoTrialAssessmentsViewModel();

            }
        }
    }
}
