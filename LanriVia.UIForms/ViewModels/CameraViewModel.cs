/*
 * The view model behind the camera page. Its data constructor subscribes to the gyroscope, starts
 * it if needed, pushes the camera page and may then push the tutorial popup. AskValues shows a
 * values popup and awaits a TaskCompletionSource, which CloseValues completes from the accept
 * button, the cancel button or the popup's disappearing. GetCombinations turns the entries into
 * JSON. The gyroscope handler adds the turn into degrees, which DegreesImage reads until
 * ToggleGyroscopeOFF unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Models;
using LanriVia.UIForms.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the camera page: opens it for the plot and part rated chosen on the assessment page,
    /// shows the pictures tutorial, and asks the assessment values of a sample when the setting says so.
    /// </summary>
    public class CameraViewModel : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// Set when the video popup is pushed and cleared when it is closed; these public fields
        /// raise no change notification.
        /// </summary>
        public bool isPopupVideo = false;
        /// <summary>
        /// Guards CloseValues, so only the first close of a values popup completes valuesEntered
        /// and pops the popup.
        /// </summary>
        public bool isPopupCombination = false;
        private bool isVisibleCam = true;
        private bool isVisibleVid = false;
        private bool isNotShowVideo = false;
        private Assesment assessmentCam;
        private string suuPR;
        private long numPlotCam;
        private long numPlotSam;
        private long numTreatment;
        private List<EditCombination> dataCombination;
        /// <summary>
        /// A new source is created by each AskValues call and completed once by CloseValues.
        /// </summary>
        private TaskCompletionSource<string> valuesEntered;
        /// <summary>
        /// Degrees added since the first reading, positive or negative depending on the direction
        /// of the turn.
        /// </summary>
        private double degrees;
        /// <summary>
        /// Left at default until the first reading, which only records the time.
        /// </summary>
        private System.DateTime lastReading;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public bool IsVisibleCam
        {
            get { return isVisibleCam; }
            set { isVisibleCam = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleCam))); }
        }

        public bool IsVisibleVid
        {
            get { return isVisibleVid; }
            set { isVisibleVid = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleVid))); }
        }

        public bool IsNotShowVideo
        {
            get { return isNotShowVideo; }
            set { isNotShowVideo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotShowVideo))); }
        }

        public Assesment AssessmentCam
        {
            get { return assessmentCam; }
            set { assessmentCam = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssessmentCam))); }
        }

        public string SuuPR
        {
            get { return suuPR; }
            set { suuPR = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuuPR))); }
        }

        public long NumPlotCam
        {
            get { return numPlotCam; }
            set { numPlotCam = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumPlotCam))); }
        }

        public long NumPlotSam
        {
            get { return numPlotSam; }
            set { numPlotSam = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumPlotSam))); }
        }

        public long NumTreatment
        {
            get { return numTreatment; }
            set { numTreatment = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumTreatment))); }
        }

        public List<EditCombination> DataCombination
        {
            get { return dataCombination; }
            set { dataCombination = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataCombination))); }
        }

        /// <summary>
        /// When the camera asks the assessment values of a sample: "Inactive", "Before" or "After" the picture.
        /// </summary>
        public static string VisualAssessmentCamera
        {
            get
            {
                // Missing setting reads as "Inactive".
                return Application.Current.Properties.ContainsKey("VisualAssessmentCamera") ? Application.Current.Properties["VisualAssessmentCamera"].ToString() : "Inactive";
            }
        }

        /// <summary>
        /// How far the phone has turned since the camera opened, as stored with each picture ("12º").
        /// </summary>
        public string DegreesImage
        {
            // Math.Round rounds halves to even, so 12.5 shows "12º" and 13.5 shows "14º"; a turn
            // the other way shows e.g. "-3º".
            get { return System.Math.Round(degrees).ToString() + "º"; }
        }

        public ICommand ButCommand => new RelayCommand(() => CloseValues(true));
        public ICommand ButCommandCancel => new RelayCommand(() => CloseValues(false));
        public ICommand ButCommandCloseVideo => new RelayCommand(CloseVideo);
        public ICommand ButAcceptVideo => new RelayCommand(AcceptVideo);
        #endregion

        #region Constructors
        public CameraViewModel()
        {
        }

        public CameraViewModel(Assesment assesment, List<Sample> samples, Trial trial, List<string> listNumPlots, int numPlot, string pr, bool isSampleImages)
        {
            this.AssessmentCam = assesment;
            // The handler is attached before starting, and Start is called only when the gyroscope
            // is not already running.
            Gyroscope.ReadingChanged += OnGyroscopeReading;
            if (!Gyroscope.IsMonitoring)
            {
                Gyroscope.Start(SensorSpeed.UI);
            }
            // GoCamera is async void, so the constructor returns before the page is pushed and its
            // exceptions do not reach the caller.
            GoCamera(assesment, samples, trial, listNumPlots, numPlot, pr, isSampleImages);
        }
        #endregion

        #region Methods
        private async void GoCamera(Assesment assesment, List<Sample> samples, Trial trial, List<string> listNumPlots, int numPlot, string pr, bool isSampleImages)
        {
            // Null when there is no EditAssessment; the page then gets no combination list.
            List<EditCombination> dataCombination = MainViewModel.GetInstance().EditAssessment?.DataCombination;
            await Application.Current.MainPage.Navigation.PushAsync(new CameraPage(assesment, samples, trial, listNumPlots, numPlot, pr, isSampleImages, dataCombination));
            // The pictures tutorial is offered each time the camera opens, until the user asks not to see it again.
            if (!Application.Current.Properties.ContainsKey("PicuturesTutorial") || Application.Current.Properties["PicuturesTutorial"].ToString().ToUpper() == "TRUE")
            {
                await PopupNavigation.Instance.PushAsync(new PopupWatchVideo());
            }
        }

        private async void AcceptVideo()
        {
            if (IsNotShowVideo)
            {
                // Stored as the string "False"; GoCamera compares the upper-cased value with
                // "TRUE", so any value other than true hides the tutorial.
                Application.Current.Properties["PicuturesTutorial"] = false.ToString();
                await Application.Current.SavePropertiesAsync();
            }
            // The tutorial popup is popped before the video popup is pushed, so only one of them
            // is on the stack.
            await PopupNavigation.Instance.PopAsync();
            isPopupVideo = true;
            await PopupNavigation.Instance.PushAsync(new PopupVideo());
        }

        private async void CloseVideo()
        {
            isPopupVideo = false;
            // PopAsync is only called when a popup is open.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync();
            }
        }

        /// <summary>
        /// Shows the values popup for one sample (the part rated's combinations, empty) and gives the values
        /// entered as the combination JSON ("[]" when none), or null when the user cancels.
        /// </summary>
        public async Task<string> AskValues(string pr, long numPlot, long numSample, long numTreatment, List<EditCombination> combinations)
        {
            SuuPR = pr;
            NumPlotCam = numPlot;
            NumPlotSam = numSample;
            NumTreatment = numTreatment;
            EditAssessmentViewModel editAssessment = MainViewModel.GetInstance().EditAssessment;
            // The list is rebuilt when it holds no combination named after this part rated, e.g. a
            // camera sample of another part rated.
            if ((combinations == null || !combinations.Any(c => c.Name == pr)) && editAssessment != null)
            {
                // The page's value list belongs to another part rated: the one of this sample is built.
                await editAssessment.addDataOrganimsComb(pr);
                combinations = editAssessment.DataCombination;
            }
            // Each combination is copied with IsEnab true and an empty Entrytext, so entries typed
            // here never change the assessment page's list.
            DataCombination = (combinations ?? new List<EditCombination>()).Select(c => new EditCombination
            {
                Id = c.Id, Crop = c.Crop, Variety = c.Variety, Name = c.Name, Organism = c.Organism, RatingType = c.RatingType, Class = c.Class,
                Meethod = c.Meethod, Rated = c.Rated, PhotoType = c.PhotoType, Size = c.Size, PrevValue = c.PrevValue, IsEnab = true, Use = c.Use, Entrytext = ""
            }).ToList();
            // Continuations run asynchronously, so the code awaiting AskValues does not run inside
            // TrySetResult and CloseValues can finish popping the popup first.
            valuesEntered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            isPopupCombination = true;
            PopupCombinationPage popup = new PopupCombinationPage();
            // Closed by the back key, the popup counts as cancelled.
            popup.Disappearing += (sender, e) => CloseValues(false);
            await PopupNavigation.Instance.PushAsync(popup);
            return await valuesEntered.Task;
        }

        private async void CloseValues(bool accept)
        {
            if (!isPopupCombination)
            {
                return;
            }
            isPopupCombination = false;
            // A null result tells the caller the values were cancelled.
            valuesEntered.TrySetResult(accept ? GetCombinations() : null);
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync();
            }
        }

        /// <summary>
        /// The values entered as [{"id":5, "value":3.25}], as the assessment page stores them.
        /// </summary>
        private string GetCombinations()
        {
            List<string> values = new List<string>();
            foreach (EditCombination data in DataCombination)
            {
                if (!string.IsNullOrEmpty(data.Entrytext))
                {
                    // "3,25" becomes "3.25" and "3." becomes "3"; the text goes into the JSON
                    // unquoted, as a number.
                    string value = data.Entrytext.Replace(',', '.').TrimEnd('.');
                    values.Add("{\"id\":" + data.Id.ToString() + ", \"value\":" + value + "}");
                }
            }
            // With ids 5 and 7 holding "3,25" and "", the result is [{"id":5, "value":3.25}]; with
            // no entries it is "[]".
            return "[" + string.Join(",", values) + "]";
        }

        // The turn around the axis through the screen, from its angular velocity (rad/s) between readings.
        private void OnGyroscopeReading(object sender, GyroscopeChangedEventArgs e)
        {
            System.DateTime now = System.DateTime.UtcNow;
            // The first reading has no earlier time to measure from, so it adds nothing.
            if (lastReading != default(System.DateTime))
            {
                // Angle is rate times elapsed time, in degrees: Z = 0.5 rad/s over 0.1 s adds 0.05
                // rad × 180/π ≈ 2.86°.
                degrees += e.Reading.AngularVelocity.Z * (now - lastReading).TotalSeconds * 180 / System.Math.PI;
            }
            lastReading = now;
        }

        /// <summary>
        /// Stops the gyroscope that gives the rotation of the pictures.
        /// </summary>
        public void ToggleGyroscopeOFF()
        {
            // The handler is removed before the sensor is stopped, and Stop is called only while
            // it is still running.
            Gyroscope.ReadingChanged -= OnGyroscopeReading;
            if (Gyroscope.IsMonitoring)
            {
                Gyroscope.Stop();
            }
        }
        #endregion
    }
}
