/*
 * Holds one shared object that keeps the view model of each page, the session's cookie container,
 * token and user name, so pages and other view models can reach each other through GetInstance.
 * Each page property raises PropertyChanged only when a different object is assigned. The
 * constructor registers itself as the shared instance and starts with a fresh cookie container and
 * a login view model. The Go methods let a page that comes back into view ask an existing list
 * view model to reload.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using System.ComponentModel;
    using System.Net;

    public class MainViewModel : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// Set by the constructor, not by GetInstance, so every construction of MainViewModel,
        /// however reached, becomes the object that GetInstance returns.
        /// </summary>
        private static MainViewModel instance;
        /// <summary>
        /// One slot per page; each stays null until something assigns it, except login, which the
        /// constructor fills.
        /// </summary>
        private LoginViewModel login;
        private RememberViewModel remember;
        private TrialsViewModel trials;
        private TrialAssessmentsViewModel trialAssessments;
        private EditAssessmentViewModel editAssessment;
        private EditAssessmentAnalysisViewModel editAssessmentAnalysis;
        private AssessmentAnalysisViewModel assessmentAnalysis;
        private CameraViewModel camera;
        private SamplesDetailsViewModel samplesDetails;
        private SeeImageViewModel seeImage;
        private SeeVideoViewModel seeVideo;
        private SettingAssessmentViewMode settingAssessment;
        private SettingViewModel setting;
        #endregion

        #region Properties
        /// <summary>
        /// Shared cookie jar: HTTP handlers built elsewhere, such as in RememberViewModel, point at
        /// this container so cookies from one request go with the next. It is replaced only when a
        /// new MainViewModel is constructed.
        /// </summary>
        public CookieContainer cookies { get; set; }

        /// <summary>
        /// Kept here for the session; nothing in this class reads it or Usarname.
        /// </summary>
        public TokenResponse Token { get; set; }

        public string Usarname { get; set; }

        public LoginViewModel Login
        {
            get { return login; }
            set
            {
                // Reference comparison: assigning the same object again raises no event, while a
                // new object always does, even if it holds the same data.
                if (login != value)
                {
                    login = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Login)));
                }
            }
        }

        public RememberViewModel Remember
        {
            get { return remember; }
            set
            {
                if (remember != value)
                {
                    remember = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remember)));
                }
            }
        }

        public TrialsViewModel Trials
        {
            get { return trials; }
            set
            {
                if (trials != value)
                {
                    trials = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trials)));
                }
            }
        }

        public TrialAssessmentsViewModel TrialAssessments
        {
            get { return trialAssessments; }
            set
            {
                if (trialAssessments != value)
                {
                    trialAssessments = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TrialAssessments)));
                }
            }
        }

        public EditAssessmentViewModel EditAssessment
        {
            get { return editAssessment; }
            set
            {
                if (editAssessment != value)
                {
                    editAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditAssessment)));
                }
            }
        }

        public EditAssessmentAnalysisViewModel EditAssessmentAnalysis
        {
            get { return editAssessmentAnalysis; }
            set
            {
                if (editAssessmentAnalysis != value)
                {
                    editAssessmentAnalysis = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditAssessmentAnalysis)));
                }
            }
        }

        public AssessmentAnalysisViewModel AssessmentAnalysis
        {
            get { return assessmentAnalysis; }
            set
            {
                if (assessmentAnalysis != value)
                {
                    assessmentAnalysis = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssessmentAnalysis)));
                }
            }
        }

        public CameraViewModel Camera
        {
            get { return camera; }
            set
            {
                if (camera != value)
                {
                    camera = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Camera)));
                }
            }
        }

        public SamplesDetailsViewModel SamplesDetails
        {
            get { return samplesDetails; }
            set
            {
                if (samplesDetails != value)
                {
                    samplesDetails = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SamplesDetails)));
                }
            }
        }

        public SeeImageViewModel SeeImage
        {
            get { return seeImage; }
            set
            {
                if (seeImage != value)
                {
                    seeImage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeeImage)));
                }
            }
        }

        public SeeVideoViewModel SeeVideo
        {
            get { return seeVideo; }
            set
            {
                if (seeVideo != value)
                {
                    seeVideo = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeeVideo)));
                }
            }
        }

        public SettingAssessmentViewMode SettingAssessment
        {
            get { return settingAssessment; }
            set
            {
                if (settingAssessment != value)
                {
                    settingAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SettingAssessment)));
                }
            }
        }

        public SettingViewModel Setting
        {
            get { return setting; }
            set
            {
                if (setting != value)
                {
                    setting = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Setting)));
                }
            }
        }
        #endregion

        /// <summary>
        /// Raised by every page property setter with that property's name, so bindings through
        /// MainViewModel refresh when a page view model is swapped.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public MainViewModel()
        {
            // Registered first, so a GetInstance call made while the LoginViewModel below is built
            // returns this object rather than constructing a second one.
            instance = this;
            // A new container, so constructing MainViewModel again starts with no cookies.
            this.cookies = new CookieContainer();
            this.Login = new LoginViewModel();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Back on the trials page: its list is read again (teams or counts may have changed).
        /// </summary>
        public void GoTrialViewModel()
        {
            // Null means the trials view model was never assigned, so there is no list to reload.
            if (Trials != null)
            {
                Trials.LoadTrials();
            }
        }

        /// <summary>
        /// Back on the assessments page: its list is read again (counts and icons may have changed).
        /// </summary>
        public void GoTrialAssessmentsViewModel()
        {
            // Same rule as above, for the assessments list.
            if (TrialAssessments != null)
            {
                TrialAssessments.LoadAssessments();
            }
        }
        #endregion

        #region Singleton
        public static MainViewModel GetInstance()
        {
            // The first call builds the object, whose constructor stores it in instance, so later
            // calls return that same object and its cookies.
            if (instance == null)
            {
                return new MainViewModel();
            }
            return instance;
        }
        #endregion
    }
}
