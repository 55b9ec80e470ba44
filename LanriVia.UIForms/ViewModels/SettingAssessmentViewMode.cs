/*
 * Loads the assessment options from Application.Current.Properties into switch fields, keeps the
 * exclusive switch groups consistent while the user toggles them, and writes them back only when
 * Accept runs. Read upper-cases both the stored and the fallback values, so comparisons use upper
 * case while Accept writes bool.ToString() and mixed-case names. The camera switches and the plot
 * order switches each behave as radio groups: turning one on turns the rest off, and turning off
 * the last one that is on turns it back on. Accept and Cancel both close the page and then call
 * UpdateSettingAssessment on the edit assessment view model.
 */
using System.ComponentModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the assessment settings page: the switches are read from and saved to the
    /// application properties that the assessment screens read ("True"/"False", OrderPlots by name).
    /// Each group of exclusive switches keeps one on.
    /// </summary>
    public class SettingAssessmentViewMode : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// Each field backs one switch; the constructor fills them directly, so no change events
        /// fire at load.
        /// </summary>
        private bool isControlSubsamples;
        private bool isVisualAssessmentInactiveCamera;
        private bool isVisualAssessmentBeforeCamera;
        private bool isVisualAssessmentCamera;
        private bool isOrderPlotNumber;
        private bool isOrderSerpentineAcross;
        private bool isOrderSerpentineReplicates;
        private bool isOrderReplicates;
        private bool isNotificationsAssessment;
        private bool isPicuturesTutorial;
        private bool isPreviusAssessment;
        private bool isKeyNumeric;
        private bool isKeyDefault;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public bool IsControlSubsamples
        {
            get { return isControlSubsamples; }
            set { SetSwitch(ref isControlSubsamples, value, nameof(IsControlSubsamples)); }
        }

        public bool IsVisualAssessmentInactiveCamera
        {
            get { return isVisualAssessmentInactiveCamera; }
            set { SetCameraSwitch(ref isVisualAssessmentInactiveCamera, value, nameof(IsVisualAssessmentInactiveCamera)); }
        }

        public bool IsVisualAssessmentBeforeCamera
        {
            get { return isVisualAssessmentBeforeCamera; }
            set { SetCameraSwitch(ref isVisualAssessmentBeforeCamera, value, nameof(IsVisualAssessmentBeforeCamera)); }
        }

        public bool IsVisualAssessmentCamera
        {
            get { return isVisualAssessmentCamera; }
            set { SetCameraSwitch(ref isVisualAssessmentCamera, value, nameof(IsVisualAssessmentCamera)); }
        }

        public bool IsOrderPlotNumber
        {
            get { return isOrderPlotNumber; }
            set { SetOrderSwitch(ref isOrderPlotNumber, value, nameof(IsOrderPlotNumber)); }
        }

        public bool IsOrderSerpentineAcross
        {
            get { return isOrderSerpentineAcross; }
            set { SetOrderSwitch(ref isOrderSerpentineAcross, value, nameof(IsOrderSerpentineAcross)); }
        }

        public bool IsOrderSerpentineReplicates
        {
            get { return isOrderSerpentineReplicates; }
            set { SetOrderSwitch(ref isOrderSerpentineReplicates, value, nameof(IsOrderSerpentineReplicates)); }
        }

        public bool IsOrderReplicates
        {
            get { return isOrderReplicates; }
            set { SetOrderSwitch(ref isOrderReplicates, value, nameof(IsOrderReplicates)); }
        }

        public bool IsNotificationsAssessment
        {
            get { return isNotificationsAssessment; }
            set { SetSwitch(ref isNotificationsAssessment, value, nameof(IsNotificationsAssessment)); }
        }

        public bool IsPicuturesTutorial
        {
            get { return isPicuturesTutorial; }
            set { SetSwitch(ref isPicuturesTutorial, value, nameof(IsPicuturesTutorial)); }
        }

        public bool IsPreviusAssessment
        {
            get { return isPreviusAssessment; }
            set { SetSwitch(ref isPreviusAssessment, value, nameof(IsPreviusAssessment)); }
        }

        /// <summary>
        /// Numeric and default keyboard are two views of one choice: setting either one sets the
        /// other to its opposite, with an event for each that changes.
        /// </summary>
        public bool IsKeyNumeric
        {
            get { return isKeyNumeric; }
            set
            {
                SetSwitch(ref isKeyNumeric, value, nameof(IsKeyNumeric));
                SetSwitch(ref isKeyDefault, !value, nameof(IsKeyDefault));
            }
        }

        public bool IsKeyDefault
        {
            get { return isKeyDefault; }
            // Routes through IsKeyNumeric so the pair can never both be on.
            set { IsKeyNumeric = !value; }
        }

        public bool IsIOS
        {
            get { return Device.RuntimePlatform == Device.iOS; }
        }

        public ICommand ButCommand => new RelayCommand(Accept);

        public ICommand ButCommandCancel => new RelayCommand(Cancel);
        #endregion

        #region Constructors
        public SettingAssessmentViewMode()
        {
            // A missing key reads as its readers' default: automatic subsamples, plot-number
            // order, notifications on, no previous values, numeric keyboard.
            isControlSubsamples = Read("ControlSubsamples", "True") == "TRUE";
            // Any stored value other than Before or After, in any case, leaves only the inactive
            // switch on. Example: a stored After becomes AFTER and turns on
            // IsVisualAssessmentCamera.
            string camera = Read("VisualAssessmentCamera", "Inactive");
            isVisualAssessmentBeforeCamera = camera == "BEFORE";
            isVisualAssessmentCamera = camera == "AFTER";
            isVisualAssessmentInactiveCamera = !isVisualAssessmentBeforeCamera && !isVisualAssessmentCamera;
            string order = Read("OrderPlots", "Plot_number");
            isOrderSerpentineAcross = order == "SERPENTINE_ACROSS";
            isOrderSerpentineReplicates = order == "SERPENTINE_REPLICATES";
            isOrderReplicates = order == "ORDER_REPLICATES";
            // Plot number order is the fallback for any stored value that matches none of the
            // three other names.
            isOrderPlotNumber = !isOrderSerpentineAcross && !isOrderSerpentineReplicates && !isOrderReplicates;
            isNotificationsAssessment = Read("NotificationsAssessment", "True") == "TRUE";
            isPicuturesTutorial = Read("PicuturesTutorial", "True") == "TRUE";
            isPreviusAssessment = Read("PreviusAssessment", "False") == "TRUE";
            isKeyNumeric = Read("KeyNumeric", "True") == "TRUE";
            isKeyDefault = !isKeyNumeric;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Upper-cases the stored value or the fallback, so True written by Accept reads as TRUE.
        /// The stored object is turned into text with ToString.
        /// </summary>
        internal static string Read(string key, string missing)
        {
            var properties = Application.Current.Properties;
            return (properties.ContainsKey(key) ? properties[key].ToString() : missing).ToUpper();
        }

        /// <summary>
        /// Raises PropertyChanged only when the value really changes, so the partner updates below
        /// fire no events for switches already in the right state.
        /// </summary>
        private void SetSwitch(ref bool field, bool value, string name)
        {
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private void SetCameraSwitch(ref bool field, bool value, string name)
        {
            SetSwitch(ref field, value, name);
            // Turning a switch on clears the other two. Turning it off when that leaves none on
            // sets it back to true, so the switch sees an off event and then an on event and snaps
            // back. Example: Before is the only one on and is tapped off, so all three are false
            // and Before is set again.
            if (value)
            {
                if (name != nameof(IsVisualAssessmentInactiveCamera)) SetSwitch(ref isVisualAssessmentInactiveCamera, false, nameof(IsVisualAssessmentInactiveCamera));
                if (name != nameof(IsVisualAssessmentBeforeCamera)) SetSwitch(ref isVisualAssessmentBeforeCamera, false, nameof(IsVisualAssessmentBeforeCamera));
                if (name != nameof(IsVisualAssessmentCamera)) SetSwitch(ref isVisualAssessmentCamera, false, nameof(IsVisualAssessmentCamera));
            }
            else if (!isVisualAssessmentInactiveCamera && !isVisualAssessmentBeforeCamera && !isVisualAssessmentCamera)
            {
                SetSwitch(ref field, true, name);
            }
        }

        private void SetOrderSwitch(ref bool field, bool value, string name)
        {
            SetSwitch(ref field, value, name);
            // Same radio rule over the four order switches.
            if (value)
            {
                if (name != nameof(IsOrderPlotNumber)) SetSwitch(ref isOrderPlotNumber, false, nameof(IsOrderPlotNumber));
                if (name != nameof(IsOrderSerpentineAcross)) SetSwitch(ref isOrderSerpentineAcross, false, nameof(IsOrderSerpentineAcross));
                if (name != nameof(IsOrderSerpentineReplicates)) SetSwitch(ref isOrderSerpentineReplicates, false, nameof(IsOrderSerpentineReplicates));
                if (name != nameof(IsOrderReplicates)) SetSwitch(ref isOrderReplicates, false, nameof(IsOrderReplicates));
            }
            else if (!isOrderPlotNumber && !isOrderSerpentineAcross && !isOrderSerpentineReplicates && !isOrderReplicates)
            {
                SetSwitch(ref field, true, name);
            }
        }

        private async void Accept()
        {
            var properties = Application.Current.Properties;
            properties["ControlSubsamples"] = IsControlSubsamples.ToString();
            // Saved as mixed-case names that Read upper-cases back into the values the constructor
            // compares; for example, Before becomes BEFORE.
            properties["VisualAssessmentCamera"] = IsVisualAssessmentBeforeCamera ? "Before" : IsVisualAssessmentCamera ? "After" : "Inactive";
            properties["OrderPlots"] = IsOrderSerpentineAcross ? "Serpentine_Across" : IsOrderSerpentineReplicates ? "Serpentine_Replicates" : IsOrderReplicates ? "Order_Replicates" : "Plot_number";
            properties["NotificationsAssessment"] = IsNotificationsAssessment.ToString();
            properties["PicuturesTutorial"] = IsPicuturesTutorial.ToString();
            properties["PreviusAssessment"] = IsPreviusAssessment.ToString();
            properties["KeyNumeric"] = IsKeyNumeric.ToString();
            // Persists the dictionary before Cancel closes the page.
            await Application.Current.SavePropertiesAsync();
            // Not awaited, since Cancel is async void; Accept ends at Cancel's first await.
            Cancel();
        }

        /// <summary>
        /// Back to the assessment, as the page's back button does.
        /// </summary>
        private async void Cancel()
        {
            // Closed without animation; cancelling without Accept writes nothing to the
            // properties.
            await Application.Current.MainPage.Navigation.PopAsync(false);
            // Expects MainViewModel's EditAssessment to be set; this runs after the pop, whether
            // or not Accept saved anything.
            MainViewModel.GetInstance().EditAssessment.UpdateSettingAssessment(true);
            MainViewModel.GetInstance().EditAssessment.MyPosition = 0;
        }
        #endregion
    }
}
