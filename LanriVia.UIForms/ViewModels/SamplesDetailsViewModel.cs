/*
 * Builds the rows of the samples details page from the assessment's combinations, the saved values
 * and the carousel entries handed over by the edit assessment screen. The constructor stores its
 * inputs and calls LoadDetails once. GoFilter flips the only-incomplete flag and calls LoadDetails
 * again, which rebuilds every group from scratch and replaces ListDetailSamples, so the page
 * always receives a new list. GoBack returns to the assessment and calls addDataCarosuel on the
 * edit assessment view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Models;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the samples details page: one group per part rated (SSU/PR), one row per plot and
    /// sample, telling whether the sample has an image, has values and is uploaded. The filter
    /// shows only the rows still without values.
    /// </summary>
    public class SamplesDetailsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The rows of one part rated.
        /// </summary>
        public class GroupDetailSamples : List<EditAssessmentViewModel.CarouselData>
        {
            public string NamePR { get; set; }
        }

        #region Attributes
        private List<EditAssessmentViewModel.CarouselData> dataSource;
        private Assesment assesment;
        private List<CombinationsBD> listValueComb;
        /// <summary>
        /// Sample count used for a part rated whose combinations all have a Subsamples_number below
        /// 1.
        /// </summary>
        private long numMaxSample;
        private List<long> nPlots;
        private bool onlyIncomplete;
        private List<GroupDetailSamples> listDetailSamples;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public string CodeTrial
        {
            get { return assesment.CodeTrial; }
        }

        public string EvNumber
        {
            get { return assesment.EvNumber; }
        }

        public List<GroupDetailSamples> ListDetailSamples
        {
            get { return listDetailSamples; }
            set
            {
                if (listDetailSamples != value)
                {
                    listDetailSamples = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListDetailSamples)));
                }
            }
        }

        public string IconFilter
        {
            get { return onlyIncomplete ? "ic_filter_on.png" : "ic_filter.png"; }
        }

        public ICommand FilterCommand => new RelayCommand(GoFilter);

        public ICommand commBack => new RelayCommand(GoBack);
        #endregion

        public SamplesDetailsViewModel(List<EditAssessmentViewModel.CarouselData> dataSource, Assesment assesment, List<CombinationsBD> listValueComb, long numMaxSample, List<long> nPlots)
        {
            // Null lists become empty ones, so LoadDetails then yields rows with no values and no
            // image; assesment is not replaced and must not be null.
            this.dataSource = dataSource ?? new List<EditAssessmentViewModel.CarouselData>();
            this.assesment = assesment;
            this.listValueComb = listValueComb ?? new List<CombinationsBD>();
            this.numMaxSample = numMaxSample;
            this.nPlots = nPlots ?? new List<long>();
            LoadDetails();
        }

        #region Methods
        private void LoadDetails()
        {
            List<GroupDetailSamples> groups = new List<GroupDetailSamples>();
            // All combinations of every organism of every crop, flattened into one list.
            List<Combination> combinations = assesment.Crops.SelectMany(c => c.Organisms).SelectMany(o => o.Combinations).ToList();
            // One entry per distinct part rated Id, taking the first object seen; each becomes a
            // group even if the filter leaves it empty.
            foreach (PartRated partRated in combinations.Select(c => c.PartRated).GroupBy(p => p.Id).Select(g => g.First()))
            {
                // The largest subsample count among that part's combinations; Max never sees an
                // empty set, since the part came from these combinations.
                long samples = combinations.Where(c => c.PartRated.Id == partRated.Id).Max(c => c.Subsamples_number);
                if (samples < 1)
                {
                    samples = numMaxSample;
                }
                GroupDetailSamples group = new GroupDetailSamples { NamePR = partRated.Name };
                // Rows go plot by plot, with samples 1 to the count within each. Example: plots
                // 101 and 102 with a count of 3 give 101/1, 101/2, 101/3, 102/1, 102/2, 102/3;
                // with the filter on and values saved for 101/2, that row is left out.
                foreach (long plot in nPlots)
                {
                    for (long sample = 1; sample <= samples; sample++)
                    {
                        // A sample counts as having values only when its saved combination string
                        // is longer than 3 characters; shorter or null ones are treated as empty.
                        CombinationsBD values = listValueComb.Find(v => v.PartRateId == partRated.Id && v.NumPlot == plot && v.NumSample == sample && v.Combination != null && v.Combination.Length > 3);
                        if (onlyIncomplete && values != null)
                        {
                            continue;
                        }
                        // Images are matched by part rated name, not Id, and entries whose source
                        // is NoImages.png do not count as an image.
                        EditAssessmentViewModel.CarouselData image = dataSource.Find(d => d.NumPlotCar == plot && d.NumSampleCar == sample && d.TextPR == partRated.Name && d.ImageSor != "NoImages.png");
                        EditAssessmentViewModel.CarouselData row = new EditAssessmentViewModel.CarouselData(false, "", sample.ToString(), partRated.Id.ToString());
                        row.NumPlotCar = plot;
                        row.NumSampleCar = sample;
                        row.TextTreat = values == null ? "Red" : "Black";
                        row.ImageCarr = image != null ? "ic_image.png" : "";
                        row.TextSample = values != null ? "Yes" : "No";
                        row.SampleSize = values != null ? "#65AC1E" : "Red";
                        // The upload icon shows when the saved values are uploaded or when the
                        // matching carousel image already shows the upload icon.
                        row.ImageUpload = (values != null && values.IsUpload) || (image != null && image.ImageUpload == "ic_upload_Car.png") ? "ic_upload_Car.png" : "";
                        group.Add(row);
                    }
                }
                groups.Add(group);
            }
            ListDetailSamples = groups;
        }

        /// <summary>
        /// Switches between all the samples and only those without values.
        /// </summary>
        private void GoFilter()
        {
            onlyIncomplete = !onlyIncomplete;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconFilter)));
            LoadDetails();
        }

        /// <summary>
        /// Back to the assessment, as the page's back button does.
        /// </summary>
        private async void GoBack()
        {
            await Application.Current.MainPage.Navigation.PopAsync(false);
            await MainViewModel.GetInstance().EditAssessment.addDataCarosuel();
        }
        #endregion
    }
}
