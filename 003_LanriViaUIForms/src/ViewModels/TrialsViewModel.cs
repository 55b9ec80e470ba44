namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public class TrialsViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private DataService dataService;
        private List<Trial> training;
        #endregion

        #region Properties
        /// <summary>
        /// The trials shown, those of the user's enabled teams.
        /// </summary>
        public List<Trial> Training
        {
            get { return training; }
            set
            {
                if (training != value)
                {
                    training = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Training)));
                }
            }
        }

        /// <summary>
        /// A tap on a trial opens its assessments (minimal version for the analysis path).
        /// </summary>
        public Trial SelectedItemTrial
        {
            get { return null; }
            set
            {
                if (value != null)
                {
                    MainViewModel.GetInstance().TrialAssessments = new TrialAssessmentsViewModel(value);
                    Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new LanriVia.UIForms.Views.TrialAssessmentsPage());
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItemTrial)));
                }
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public TrialsViewModel()
        {
            this.training = new List<Trial>();
            this.dataService = new DataService();
            LoadTrials();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads the trials again from the device's database.
        /// </summary>
        public async void LoadTrials()
        {
            try
            {
                List<Teams> teams = await dataService.GetAllTeamsUser(MainViewModel.GetInstance().Usarname) ?? new List<Teams>();
                List<long> enabledTeams = teams.Where(t => t.IsEnable).Select(t => t.Id).ToList();
                List<Trial> trials = await dataService.GetAllTrails();
                this.Training = trials.Where(t => enabledTeams.Contains(t.Owner_group_id)).ToList();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #endregion
    }
}
