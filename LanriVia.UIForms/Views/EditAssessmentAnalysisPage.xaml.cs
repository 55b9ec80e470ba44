/*
 * Builds a grid on this page that lays out a trial's plots as replications (rows) by treatments
 * (columns), repeated once for each group of sample plots in the assessment being edited. The
 * constructor passes the XAML grid to the EditAssessmentAnalysis object taken from
 * MainViewModel.GetInstance. CreateDummyGrids reads the same view model's trial plots and groups,
 * then adds rows, columns and one label per plot cell to that grid. Value combinations for the
 * assessment come from the page's own DataService. The back handler pops the top page from the
 * navigation stack without animation.
 */
using System;
using System.Linq;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAssessmentAnalysisPage : ContentPage
    {
        /// <summary>
        /// CreateDummyGrids uses this to load value combinations by the assessment's id.
        /// </summary>
        public DataService dataService;

        public object FocusedElement;

        public EditAssessmentAnalysisPage() 
        {
            dataService = new DataService();
            InitializeComponent();

            var mainViewModel = MainViewModel.GetInstance();
            // This call must come after InitializeComponent, because that is where plotTrainGrid
            // is created from the XAML; before it, the field is null.
            mainViewModel.EditAssessmentAnalysis.GetGrid(this.plotTrainGrid);
        }

        /// <summary>
        /// Delegates to goInit. Because goInit is async void, this handler returns before the pop
        /// finishes.
        /// </summary>
        void GoBAckCommand(object sender, EventArgs e)
        {
            goInit();
        }


        async void goInit()
        {
            // Passing false pops without a transition animation.
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }


        public async void CreateDummyGrids()
        {
            try
            {
                var mainViewModel = MainViewModel.GetInstance();
                // Background colour for each grid row, indexed by the row's position within a
                // group. The same row therefore gets the same colour in every group.
                string[] colorFon = {
                    "D0CECE","F8CBAD","F2F2F2","FFE699","FFBC8F8F",
                                        "D0CECE","F8CBAD","F2F2F2","FFE699","FFBC8F8F",
                                        "D0CECE","F8CBAD","F2F2F2","FFE699","FFBC8F8F",
                                        "FFDAA520","FFF0FFF0","FFF5F5F5","D0CECE","F8CBAD",
                                        "F2F2F2","FFE699","FFFFD700","FF20B2AA","FF800000","FFF0FFF0",
                                        "FF40E0D0","FF5F5FDC","FFFFFFF0","FFDAA520","FFF0FFF0",
                                        "FFF5F5F5","D0CECE","F8CBAD","F2F2F2","FFE699","FFFFD700",
                                        "FF20B2AA","FF800000","FFF0FFF0","FF40E0D0","FF5F5FDC",
                                        "FFFFFFF0","FFDAA520","FFF0FFF0","FFF5F5F5","D0CECE",
                                        "F8CBAD","F2F2F2","FFE699","FFFFD700","FF20B2AA","FF800000",
                                        "FFF0FFF0","FF40E0D0","FF5F5FDC","FFFFFFF0","FFDAA520",
                                        "FFF0FFF0","FFF5F5F5","D0CECE","F8CBAD","F2F2F2","FFE699",
                                        "FFFFD700","FF20B2AA","FF800000","FFF0FFF0","FF40E0D0","FF5F5FDC",
                                        "FFFFFFF0","FFDAA520","FFF0FFF0","FFF5F5F5",
                                        "D0CECE","F8CBAD","F2F2F2","FFE699","FFFFD700","FF20B2AA","FF800000",
                                        "FFF0FFF0","FF40E0D0","FF5F5FDC","FFFFFFF0","FFDAA520","FFF0FFF0","FFF5F5F5"
                };

                long numPlot = 0;
                long numTream = 0;

                // numPlot is later set to numD, so the trial's NumPlots does not decide the row
                // count.
                numPlot = mainViewModel.TrialAssessments.Trial.NumPlots;

                long numD = 0;
                if (mainViewModel.TrialAssessments.Trial.Plots != null)
                {
                    var lPlot = mainViewModel.TrialAssessments.Trial.Plots;
                    // Sorting by treatment number puts the lowest treatment first, so the loop
                    // below can count that treatment's plots.
                    lPlot = lPlot .OrderBy(item => item.TreatNumber).ToArray(); 
                    if (lPlot != null && lPlot.Length > 0)//el total de plots
                    {
                        long tNumero = lPlot[0].TreatNumber;
                        // Counts the leading run of plots that share the first treatment number,
                        // which is the number of replications per treatment. This count becomes
                        // the number of plot rows in each group.
                        foreach (var pt in lPlot)
                        {
                            if (pt.TreatNumber == tNumero)//como el numetro de tratamiento se mantinen compara si es diferente el valor anterior y de a fuera del tratamiento
                            {
                                numD++; //esto me daria el total de columnass para esas replicaciones
                            } else
                            {
                                break;//si ya no es igual a el numer de tratameinto anterior entonces sale del for
                            }
                        }
                        // Integer division gives the number of treatments, which is the column
                        // count. For example, 12 plots over treatments 1 to 4 with three plots
                        // each give numD = 3 and numTream = 12 / 3 = 4. If Plots is null or empty,
                        // both values stay 0 and no plot cells are drawn.
                        numTream = mainViewModel.TrialAssessments.Trial.Plots.Length / numD;
                    }
                }//esto ya es para genetrar los plots sin grupos de grabacion plots

                int numPartR = 0;

                if (mainViewModel.EditAssessmentAnalysis != null &&
                    mainViewModel.EditAssessmentAnalysis.DateAssessment != null &&
                    mainViewModel.EditAssessmentAnalysis.DateAssessment.GroupsSamplesPLot != null)
                {
                    // numPartR is the number of sample-plot groups. It stays 0 if any object in
                    // this chain is null.
                    numPartR = mainViewModel.EditAssessmentAnalysis.DateAssessment.GroupsSamplesPLot.Count();

                }

                numPlot = numD;

                // Each group needs one title row plus numPlot plot rows. With one group or none, a
                // single block is still added. With 2 groups and numD = 3, the grid gets 2 × (1 +
                // 3) = 8 rows.
                if (numPartR > 1)
                {
                    for (int i = 0; i < numPartR; i++)
                    {
                        this.plotTrainGrid.RowDefinitions.Add(new RowDefinition());//esto genera los espacios para el titulo del grupos
                        for (long r = 0; r < numPlot; r++)
                        {
                            this.plotTrainGrid.RowDefinitions.Add(new RowDefinition());
                        }
                    }
                } else
                {
                    this.plotTrainGrid.RowDefinitions.Add(new RowDefinition());//esto genera los espacios para el titulo del grupos
                    for (long r = 0; r < numPlot; r++)
                    {
                        this.plotTrainGrid.RowDefinitions.Add(new RowDefinition());
                    }
                }//agrega columas
                // Adds one column per treatment. The group title label also sits in column 0.
                for (long c = 0; c < numTream; c++)
                {
                    this.plotTrainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }
                Plot[] pList = null;


                if (mainViewModel.TrialAssessments.Trial != null && mainViewModel.TrialAssessments.Trial.Plots != null)
                {
                    pList = mainViewModel.TrialAssessments.Trial.Plots;
                    // Ordering by plot number makes cells fill left to right, then row by row, in
                    // ascending plot number.
                    pList = pList.OrderBy(item => item.Number).ToArray();
                }
                // This call is awaited before any label is built, so drawing starts only after the
                // service returns. If it fails, control goes to the catch below.
                var listValueComb = await this.dataService.GetValuesCombination(mainViewModel.EditAssessmentAnalysis.Assesment.Id);
                int cont = 0;
                int rowT = 0;
                // rowT tracks the next free grid row across all groups: one title row, then
                // numPlot plot rows per group. When numPartR is 0, the rows added above stay
                // empty.
                for (int i = 0; i < numPartR; i++)
                {
                    Label lblName = new Label
                    {
                        Text = mainViewModel.EditAssessmentAnalysis.DateAssessment.GroupsSamplesPLot[i].InfoGSamplePlot,
                        Padding = 5,
                        FontSize = 12,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        VerticalOptions = LayoutOptions.Fill,
                        HorizontalOptions = LayoutOptions.Fill,
                    };
                    // The title label is placed only in column 0 of its group's first row.
                    this.plotTrainGrid.Children.Add(lblName, 0, rowT);
                    rowT++;
                    // Each group shows all the plots again, from the first.
                    cont = 0;
                    for (int rowIndex = 0; rowIndex < numPlot; rowIndex++)
                    {
                        for (int columnIndex = 0; columnIndex < numTream; columnIndex++)
                        {
                            string valueP = "";
                            string valueT = "";

                            // Each cell shows "plot number-treatment number" for the next plot in
                            // order. For example, with plots 101 to 112 and four columns, row 0
                            // shows 101 to 104 and row 1 starts at 105. When pList is null, the
                            // cell reads "-".
                            if (pList != null && pList[rowIndex] != null)//si no tiene lista pone vacio
                            {
                                valueP = pList[cont].Number.ToString();
                                valueT = pList[cont].TreatNumber.ToString();
                                cont++;
                            }

                            string cFondo = "F2F2F2";
                            // Rows beyond the end of colorFon keep the F2F2F2 background.
                            if (colorFon.Length > rowIndex)
                            {
                                cFondo = colorFon[rowIndex];
                            }

                            Label lbl = new Label
                            {
                                BackgroundColor = Color.FromHex(cFondo),
                                Text = valueP + "-" + valueT,
                                Padding = 5,
                                FontSize = 12,
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                VerticalOptions = LayoutOptions.Fill,
                                HorizontalOptions = LayoutOptions.Fill,
                            };

                            this.plotTrainGrid.Children.Add(lbl, columnIndex, rowT);
                        }
                        // Moves to the next grid row once every treatment column in this row is
                        // filled.
                        rowT++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the console and reported to App Center Crashes instead of
                // being rethrown. Rows and labels added before the failure stay in the grid, so it
                // can be left partly built.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

    }
}
