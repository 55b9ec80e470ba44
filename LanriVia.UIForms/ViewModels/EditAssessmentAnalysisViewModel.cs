/*
 * Builds a read-only analysis view of one assessment. The constructor turns the assessment's
 * crops, organisms and combinations into groups of selectable rows, plus a list of subsample
 * counts per rated part, and stores the result in DateAssessment. The page then passes a Grid to
 * GetGrid. GetGrid fetches the stored values for the assessment, writes each combination's plot
 * average into its row, and lays out one label per plot. Selecting a combination or toggling
 * sum/average redraws the same remembered grid, so neither action changes the grid until GetGrid
 * has been called once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Read-only view of one assessment from the analysis: its crops and combinations, and for
    /// the combination chosen the mean value of each plot in a grid.
    /// </summary>
    public class EditAssessmentAnalysisViewModel : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// Background of the selected combination row. Every other row uses colorNoSel, and
        /// SelectCombination resets the previous row, so at most one row carries this colour.
        /// </summary>
        private const string colorSel = "#65AC1E";
        private const string colorNoSel = "#FFFFFF";
        private DataService dataService;
        private Trial trial;
        private Assesment assesment;
        private EditAssessmentClass dateAssessment;
        /// <summary>
        /// Combination whose values the plot labels show. It stays null until a row is tapped, and
        /// until then the grid lists only plot and treatment numbers.
        /// </summary>
        private DataGrop selectedData;
        /// <summary>
        /// Grid last passed to GetGrid, kept so selection and the sum/average toggle can redraw it.
        /// It is null until the page calls GetGrid.
        /// </summary>
        private Grid plotGrid;
        private string txtTitle;
        private string iconSumAve;
        private bool isWaiting;
        private bool isVisibleDateNote;
        /// <summary>
        /// When true, GetGrid appends a sum row and an average row per treatment. It starts false
        /// and only SumAverage flips it.
        /// </summary>
        private bool isSumAve;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public Assesment Assesment
        {
            get { return assesment; }
            set
            {
                if (assesment != value)
                {
                    assesment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Assesment)));
                }
            }
        }

        public EditAssessmentClass DateAssessment
        {
            get { return dateAssessment; }
            set
            {
                if (dateAssessment != value)
                {
                    dateAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateAssessment)));
                }
            }
        }

        public string TxtTitle
        {
            get { return txtTitle; }
            set
            {
                if (txtTitle != value)
                {
                    txtTitle = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TxtTitle)));
                }
            }
        }

        public string IconSumAve
        {
            get { return iconSumAve; }
            set
            {
                if (iconSumAve != value)
                {
                    iconSumAve = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSumAve)));
                }
            }
        }

        public bool IsWaiting
        {
            get { return isWaiting; }
            set
            {
                if (isWaiting != value)
                {
                    isWaiting = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaiting)));
                }
            }
        }

        public bool IsVisibleDateNote
        {
            get { return isVisibleDateNote; }
            set
            {
                if (isVisibleDateNote != value)
                {
                    isVisibleDateNote = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleDateNote)));
                }
            }
        }

        /// <summary>
        /// Each read of this property creates a new RelayCommand, and every one of them runs
        /// SumAverage.
        /// </summary>
        public ICommand comSumAve
        {
            get { return new RelayCommand(SumAverage); }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The title joins the trial code and evaluation number with a space. The assessment is
        /// dereferenced at once, so it must not be null; a null trial is allowed and only makes
        /// GetGrid draw nothing.
        /// </summary>
        public EditAssessmentAnalysisViewModel(Assesment assesment, Trial trial)
        {
            this.dataService = new DataService();
            this.trial = trial;
            this.Assesment = assesment;
            TxtTitle = assesment.CodeTrial + " " + assesment.EvNumber;
            IconSumAve = "ic_sum.png";
            IsVisibleDateNote = true;
            LoadDateAssessment();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Copies the assessment header into a fresh EditAssessmentClass, with the date formatted
        /// as yyyy-MM-dd. It then builds one row group per crop, with one row per combination of
        /// each organism.
        /// </summary>
        private void LoadDateAssessment()
        {
            EditAssessmentClass assess = new EditAssessmentClass
            {
                CodeTrial = Assesment.CodeTrial,
                Code = Assesment.EvNumber,
                Comment = Assesment.Comment,
                SaveSer = Assesment.SaveSer,
                userAssess = Assesment.User,
                EvDate = Assesment.EvDate,
                Date = Assesment.EvDate.ToString("yyyy-MM-dd"),
                NumPlots = Assesment.NumPlots,
                NoteReadOnly = true,
                GroupsSamplesPLot = new List<GropsSamplePlot>(),
                gropsAssessments = new List<GropsAssessment>()
            };
            // When Crops is null the loop sees an empty array, so the view gets no groups instead
            // of failing.
            foreach (Crop crop in Assesment.Crops ?? new Crop[0])
            {
                GropsAssessment group = new GropsAssessment
                {
                    name = crop.CropType.Name,
                    GsFrom = string.IsNullOrEmpty(crop.GsFrom) ? "__" : crop.GsFrom,
                    GsTo = string.IsNullOrEmpty(crop.GsTo) ? "__" : crop.GsTo
                };
                // Ordering organisms and combinations by Id keeps the row order stable whatever
                // order the assessment holds them in.
                foreach (Organism organism in crop.Organisms.OrderBy(o => o.Id))
                {
                    foreach (Combination comb in organism.Combinations.OrderBy(c => c.Id))
                    {
                        DataGrop data = new DataGrop
                        {
                            idAss = Assesment.Id,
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
                            Gs = "GS: " + organism.GsFrom + " / " + organism.GsTo,
                            ColorFondSel = colorNoSel
                        };
                        // Each iteration declares its own data variable, so every row's command
                        // selects that row and not the last one built.
                        data.SelectCode = new Command(() => SelectCombination(data));
                        group.Add(data);

                        // Keeps one entry per rated-part name. Combinations sharing a name merge,
                        // and the entry keeps the largest subsample number among them, so 3, then
                        // 5, then 4 leaves 5. The ids stored are those of the first combination
                        // seen for that name.
                        GropsSamplePlot samplePlot = assess.GroupsSamplesPLot.Find(g => g.PartRates == comb.PartRated.Name);
                        if (samplePlot == null)
                        {
                            assess.GroupsSamplesPLot.Add(new GropsSamplePlot { PartRates = comb.PartRated.Name, SamplesPlot = comb.Subsamples_number, IdAssessment = Assesment.Id, IdPartRated = comb.PartRated.Id });
                        }
                        else if (samplePlot.SamplesPlot < comb.Subsamples_number)
                        {
                            samplePlot.SamplesPlot = comb.Subsamples_number;
                        }
                    }
                }
                assess.gropsAssessments.Add(group);
            }
            // Gives 25 units of height per rated-part entry, so three parts give 75.
            assess.HeightList = 25 * assess.GroupsSamplesPLot.Count;
            // The comment icon shows or hides the comment; the page reads it anew when DateAssessment is handed over again.
            assess.NotesCommand = new Command(() => { assess.VisibleNotas = !assess.VisibleNotas; DateAssessment = null; DateAssessment = assess; });
            DateAssessment = assess;
        }

        /// <summary>
        /// Clears the old highlight before setting the new one. Tapping the already selected row
        /// keeps it selected and still redraws.
        /// </summary>
        private void SelectCombination(DataGrop data)
        {
            if (selectedData != null)
            {
                selectedData.ColorFondSel = colorNoSel;
            }
            selectedData = data;
            data.ColorFondSel = colorSel;
            // The groups are handed over again so the list shows the new selection colour.
            DateAssessment.gropsAssessments = DateAssessment.gropsAssessments.ToList();
            // Raising the change notification makes the bindings on DateAssessment re-read the
            // reassigned group list.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateAssessment)));
            // The plot labels are redrawn only once the page has supplied a grid.
            if (plotGrid != null)
            {
                GetGrid(plotGrid);
            }
        }

        /// <summary>
        /// Fills the grid with a row per plot ("plot-treatment" and the mean value of the chosen
        /// combination in its samples), with sum/average on a sum and an average row per treatment;
        /// each combination of the list shows the average of its plots.
        /// </summary>
        public async void GetGrid(Grid g)
        {
            // Callers cannot await this async void method. Any exception, including one from the
            // data fetch or from parsing a value, is logged and reported to App Center here
            // instead of propagating.
            try
            {
                plotGrid = g;
                // The grid is emptied before the trial check, so a missing trial or plot list
                // leaves a blank grid.
                g.Children.Clear();
                g.RowDefinitions.Clear();
                if (trial == null || trial.Plots == null)
                {
                    return;
                }
                IsWaiting = true;
                // A null result is treated as an empty list, so every MeanValue lookup then finds
                // nothing.
                List<CombinationsBD> values = await dataService.GetValuesCombination(Assesment.Id) ?? new List<CombinationsBD>();
                // Sorting by plot number fixes the row order of the labels and the order of values
                // in each average.
                List<Plot> plots = trial.Plots.OrderBy(p => p.Number).ToList();
                foreach (DataGrop data in DateAssessment.gropsAssessments.SelectMany(group => group))
                {
                    // An empty string marks a plot with no value and is skipped. The remaining
                    // values are parsed and formatted with the same current culture. For example,
                    // means 2, 3.5 and 4 average to 3.1666…, shown as "Ave: 3.17". With no values
                    // at all, ValueComb becomes empty.
                    List<decimal> means = plots.Select(p => AssessmentAnalysisViewModel.MeanValue(values, Assesment.Id, data.IdCombGr, p.Number))
                        .Where(v => v != "").Select(v => decimal.Parse(v, CultureInfo.CurrentCulture)).ToList();
                    data.ValueComb = means.Count == 0 ? "" : "Ave: " + means.Average().ToString("0.##", CultureInfo.CurrentCulture);
                }
                // The list is reassigned as a copy, as in SelectCombination, so the rows show the
                // new averages.
                DateAssessment.gropsAssessments = DateAssessment.gropsAssessments.ToList();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateAssessment)));
                // Every label goes in column 0. This counter keeps growing past the plot rows, so
                // the treatment rows land beneath them.
                int row = 0;
                foreach (Plot plot in plots)
                {
                    // Plot 101 of treatment 2 gives "101-2". With a selection this becomes "101-2:
                    // " plus the mean, which is blank when that plot has no value.
                    string text = plot.Number + "-" + plot.TreatNumber;
                    if (selectedData != null)
                    {
                        text += ": " + AssessmentAnalysisViewModel.MeanValue(values, Assesment.Id, selectedData.IdCombGr, plot.Number);
                    }
                    g.Children.Add(new Label { Text = text, FontSize = 12 }, 0, row);
                    row++;
                }
                // Treatment rows need both the toggle and a selected combination, since their
                // figures come from that combination.
                if (isSumAve && selectedData != null)
                {
                    // Treatments are ordered by number, and each adds two bold rows. For example,
                    // treatment 1 with plot values 2 and 4 gives "T1 Sum: 6" and "T1 Ave: 3". A
                    // treatment with no values shows blank figures.
                    foreach (IGrouping<long, Plot> treatment in plots.GroupBy(p => p.TreatNumber).OrderBy(t => t.Key))
                    {
                        List<decimal> means = treatment.Select(p => AssessmentAnalysisViewModel.MeanValue(values, Assesment.Id, selectedData.IdCombGr, p.Number))
                            .Where(v => v != "").Select(v => decimal.Parse(v, CultureInfo.CurrentCulture)).ToList();
                        string sum = means.Count == 0 ? "" : means.Sum().ToString("0.##", CultureInfo.CurrentCulture);
                        string ave = means.Count == 0 ? "" : means.Average().ToString("0.##", CultureInfo.CurrentCulture);
                        g.Children.Add(new Label { Text = "T" + treatment.Key + " Sum: " + sum, FontSize = 12, FontAttributes = FontAttributes.Bold }, 0, row++);
                        g.Children.Add(new Label { Text = "T" + treatment.Key + " Ave: " + ave, FontSize = 12, FontAttributes = FontAttributes.Bold }, 0, row++);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
            // Runs after success or after a caught exception. The early return above skips it, but
            // it returns before IsWaiting is set.
            IsWaiting = false;
        }

        /// <summary>
        /// Shows or hides the sum and average rows of each treatment under the plots.
        /// </summary>
        private void SumAverage()
        {
            // Also swaps the toolbar icon to match. Without a grid, the new flag simply takes
            // effect on the next GetGrid call.
            isSumAve = !isSumAve;
            IconSumAve = isSumAve ? "ic_list_alt.png" : "ic_sum.png";
            if (plotGrid != null)
            {
                GetGrid(plotGrid);
            }
        }
        #endregion
    }
}
