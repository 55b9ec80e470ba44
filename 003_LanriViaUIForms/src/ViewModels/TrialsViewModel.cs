namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Http;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Command;
    using LanriVia.UIForms.Views;
    using Newtonsoft.Json;
    using Xamarin.Forms;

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
        /// Tapping a trial opens its assessments.
        /// </summary>
        public Trial SelectedItemTrial
        {
            get { return null; }
            set
            {
                if (value != null)
                {
                    MainViewModel.GetInstance().TrialAssessments = new TrialAssessmentsViewModel(value);
                    Application.Current.MainPage.Navigation.PushAsync(new TrialAssessmentsPage());
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItemTrial)));
                }
            }
        }

        public ICommand commRefresh => new RelayCommand(Refresh);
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
        /// Reads the user's teams and trials from the server into the device's database.
        /// </summary>
        private async void Refresh()
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                HttpClientHandler handler = new HttpClientHandler { UseCookies = true, CookieContainer = MainViewModel.GetInstance().cookies, AllowAutoRedirect = false };
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage responseUser = await client.GetAsync(url + pref + "/info/user/");
                    HttpResponseMessage responseTrials = await client.GetAsync(url + pref + "/info/trials/");
                    if (responseUser.StatusCode == System.Net.HttpStatusCode.Found || responseTrials.StatusCode == System.Net.HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return;
                    }
                    await dataService.UpdateAllTeams(JsonConvert.DeserializeObject<User>(await responseUser.Content.ReadAsStringAsync()));
                    await dataService.DeleteAllTrials();
                    await dataService.InsertTrial(JsonConvert.DeserializeObject<TrialResponse>(await responseTrials.Content.ReadAsStringAsync()).Trials);
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            LoadTrials();
        }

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
