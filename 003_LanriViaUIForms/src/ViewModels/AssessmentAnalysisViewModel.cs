using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Analysis of a trial: the combinations of its assessments, chosen in a popup, and a table of
    /// their values per plot (mean of the samples).
    /// </summary>
    public class AssessmentAnalysisViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private const string colorSel = "#65AC1E";
        private const string colorNoSel = "#FFFFFF";
        private DataService dataService;
        private Trial trial;
        private bool fromUpload;
        private List<Assesment> listAssessments = new List<Assesment>();
        private List<DataCombiAnalysis> listCombinations = new List<DataCombiAnalysis>();
        private List<CombinationsBD> valuesComb = new List<CombinationsBD>();
        private List<CombinationsBD> changedValues = new List<CombinationsBD>();
        private Grid dataGrid;
        private Grid headerGrid;
        private Grid rowGrid;
        private string iconEditVal;
        private string textPST;
        private bool isChangeValues;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public Trial Trial
        {
            get { return trial; }
            set
            {
                if (trial != value)
                {
                    trial = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trial)));
                }
            }
        }

        public string IconEditVal
        {
            get { return iconEditVal; }
            set
            {
                if (iconEditVal != value)
                {
                    iconEditVal = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconEditVal)));
                }
            }
        }

        public string TextPST
        {
            get { return textPST; }
            set
            {
                if (textPST != value)
                {
                    textPST = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextPST)));
                }
            }
        }

        public bool IsChangeValues
        {
            get { return isChangeValues; }
            set
            {
                if (isChangeValues != value)
                {
                    isChangeValues = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChangeValues)));
                }
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// fromUpload is true when the analysis follows an upload run.
        /// </summary>
        public AssessmentAnalysisViewModel(Trial trial, bool fromUpload)
        {
            this.dataService = new DataService();
            this.Trial = trial;
            this.fromUpload = fromUpload;
            IconEditVal = "ic_fullscreen.png";
            TextPST = "P-T";
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads the trial's assessments with their combinations and stored values; orderCombi
        /// sorts the combinations by their text instead of by assessment.
        /// </summary>
        public async Task getDataAssessment(long trialId, bool orderCombi)
        {
            try
            {
                listAssessments = (await dataService.GetAssessmentsBD(trialId)).OrderBy(a => a.EvDate).ThenBy(a => a.EvNumber).ToList();
                List<CombinationsBD> all = await dataService.GetAllValuesCombination() ?? new List<CombinationsBD>();
                valuesComb = all.Where(v => listAssessments.Any(a => a.Id == v.AssessmentId)).ToList();
                listCombinations = new List<DataCombiAnalysis>();
                foreach (Assesment ass in listAssessments)
                {
                    foreach (Crop crop in ass.Crops ?? new Crop[0])
                    {
                        foreach (Organism organism in crop.Organisms.OrderBy(o => o.Id))
                        {
                            foreach (Combination comb in organism.Combinations.OrderBy(c => c.Id))
                            {
                                DataCombiAnalysis data = new DataCombiAnalysis
                                {
                                    idAss = ass.Id,
                                    IdCombGr = comb.Id,
                                    Organism = organism.OrganismType.Name,
                                    Variety = crop.Variety,
                                    RatingType = comb.RatingType.Code,
                                    Meethod = comb.EvalMethodType.Name,
                                    Rated = comb.PartRated.PartRatedCode.Code,
                                    PhotoType = comb.PartRated.PhotoType.Code,
                                    SampleSize = comb.Sample_size,
                                    IdOrganism = organism.Id,
                                    Indication = organism.OrganismType.Indication,
                                    ColorFondSel = colorNoSel
                                };
                                listCombinations.Add(data);
                            }
                        }
                    }
                }
                if (orderCombi)
                {
                    listCombinations = listCombinations.OrderBy(c => c.DisplayData).ThenBy(c => EvNumber(c)).ToList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// One row per combination in the popup; a tap selects it for the table or leaves it out.
        /// </summary>
        public void GetGridPopup(Grid assessCombiGrid)
        {
            assessCombiGrid.Children.Clear();
            assessCombiGrid.RowDefinitions.Clear();
            int row = 0;
            foreach (DataCombiAnalysis data in listCombinations)
            {
                Label label = new Label
                {
                    Text = EvNumber(data) + " " + data.DisplayData,
                    FontSize = 14,
                    Padding = 5,
                    BackgroundColor = Color.FromHex(data.ColorFondSel)
                };
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    data.ColorFondSel = data.ColorFondSel == colorSel ? colorNoSel : colorSel;
                    label.BackgroundColor = Color.FromHex(data.ColorFondSel);
                };
                label.GestureRecognizers.Add(tap);
                assessCombiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                assessCombiGrid.Children.Add(label, 0, row);
                row++;
            }
        }

        /// <summary>
        /// Fills the table: a column per selected combination (all when none is selected), a row
        /// per plot ("plot-treatment"), and in each cell the mean value of the plot's samples.
        /// </summary>
        public void GetAllGridPlotTrain(Grid allPlotTrainGrid, Grid allCabeceraGrid, Grid allRowGrid)
        {
            dataGrid = allPlotTrainGrid;
            headerGrid = allCabeceraGrid;
            rowGrid = allRowGrid;
            foreach (Grid grid in new[] { dataGrid, headerGrid, rowGrid })
            {
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
                grid.ColumnDefinitions.Clear();
            }
            if (Trial == null || Trial.Plots == null)
            {
                return;
            }
            List<DataCombiAnalysis> columns = listCombinations.Where(c => c.ColorFondSel == colorSel).ToList();
            if (columns.Count == 0)
            {
                columns = listCombinations;
            }
            List<Plot> plots = Trial.Plots.OrderBy(p => p.Number).ToList();
            for (int c = 0; c < columns.Count; c++)
            {
                headerGrid.Children.Add(new Label { Text = EvNumber(columns[c]) + Environment.NewLine + columns[c].DisplayData, FontSize = 12, WidthRequest = 120 }, c, 0);
            }
            for (int r = 0; r < plots.Count; r++)
            {
                rowGrid.Children.Add(new Label { Text = plots[r].Number + "-" + plots[r].TreatNumber, FontSize = 12 }, 0, r);
                for (int c = 0; c < columns.Count; c++)
                {
                    dataGrid.Children.Add(new Label { Text = MeanValue(valuesComb, columns[c].idAss, columns[c].IdCombGr, plots[r].Number), FontSize = 12, WidthRequest = 120 }, c, r);
                }
            }
        }

        /// <summary>
        /// Stores the values changed in the table and leaves the edit mode.
        /// </summary>
        public async void SaveValueGrid()
        {
            foreach (CombinationsBD comb in changedValues)
            {
                await dataService.InserOrReplaceCombinationWithSample(comb, comb.AssessmentId, comb.NumPlot, comb.NumSample, comb.PartRateId);
            }
            changedValues.Clear();
            valuesComb = (await dataService.GetAllValuesCombination() ?? new List<CombinationsBD>()).Where(v => listAssessments.Any(a => a.Id == v.AssessmentId)).ToList();
            ExitValueGrid();
        }

        /// <summary>
        /// Leaves the edit mode, dropping the changes not saved.
        /// </summary>
        public void ExitValueGrid()
        {
            changedValues.Clear();
            IsChangeValues = false;
            IconEditVal = "ic_fullscreen.png";
            if (dataGrid != null)
            {
                GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
            }
        }

        private string EvNumber(DataCombiAnalysis data)
        {
            return listAssessments.FirstOrDefault(a => a.Id == data.idAss)?.EvNumber;
        }

        /// <summary>
        /// Mean of the values stored for combination idComb in the samples of one plot, "" if none.
        /// </summary>
        public static string MeanValue(List<CombinationsBD> valuesComb, long idAss, long idComb, long numPlot)
        {
            List<decimal> values = new List<decimal>();
            foreach (CombinationsBD comb in valuesComb.Where(v => v.AssessmentId == idAss && v.NumPlot == numPlot && v.Combination != null && v.Combination.Length > 3))
            {
                CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(comb.Combination);
                values.AddRange(combVal.Where(v => v.Id == idComb && v.Value != null).Select(v => v.Value.Value));
            }
            return values.Count == 0 ? "" : values.Average().ToString("0.##", CultureInfo.CurrentCulture);
        }
        #endregion
    }
}
