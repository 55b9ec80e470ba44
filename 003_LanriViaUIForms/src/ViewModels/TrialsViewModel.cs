namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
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
        private Trial selectedItemTrial;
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
        /// The tapped trial: its assessments page opens.
        /// </summary>
        public Trial SelectedItemTrial
        {
            get { return selectedItemTrial; }
            set
            {
                if (selectedItemTrial != value)
                {
                    selectedItemTrial = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItemTrial)));
                    if (value != null)
                    {
                        GoTrialAssessments(value);
                    }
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

        private async void GoTrialAssessments(Trial trial)
        {
            MainViewModel.GetInstance().TrialAssessments = new TrialAssessmentsViewModel(trial);
            await Application.Current.MainPage.Navigation.PushAsync(new TrialAssessmentsPage());
            SelectedItemTrial = null;
        }

        /// <summary>
        /// Sends the growth-stage changes queued offline, then reads the user's teams and trials from the server.
        /// </summary>
        private async void Refresh()
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                if (!await new ApiService().CheckConnectionAsync(url))
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "No connection", "Accept");
                    return;
                }
                HttpClientHandler handler = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = MainViewModel.GetInstance().cookies,
                    AllowAutoRedirect = false
                };
                using (var client = new HttpClient(handler))
                {
                    foreach (GSChangesBD gs in await dataService.GetAllGSChange() ?? new List<GSChangesBD>())
                    {
                        using (var formData = new MultipartFormDataContent())
                        {
                            bool isCrop = gs.Type == "Crop";
                            formData.Add(new StringContent((isCrop ? gs.CropId : gs.OrganismId).ToString()), isCrop ? "crop" : "organism");
                            formData.Add(new StringContent(gs.Gs_from), "gs_from");
                            formData.Add(new StringContent(gs.Gs_to), "gs_to");
                            HttpResponseMessage response = await client.PostAsync(url + pref + (isCrop ? "/edit/crop_gs/" : "/edit/organism_gs/"), formData);
                            if (response.StatusCode == HttpStatusCode.Found)
                            {
                                await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                Application.Current.MainPage = new NavigationPage(new LoginPage());
                                return;
                            }
                            Response result = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                            if (result != null && result.success)
                            {
                                await dataService.DeleteGSChange(gs.AssessmentId, gs.CropId, gs.OrganismId);
                                await dataService.UpadateSaveSerAssessment(gs.AssessmentId, false);
                            }
                        }
                    }
                    HttpResponseMessage responseUser = await client.GetAsync(url + pref + "/info/user/");
                    HttpResponseMessage responseTrials = await client.GetAsync(url + pref + "/info/trials/");
                    if (responseUser.StatusCode == HttpStatusCode.Found || responseTrials.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return;
                    }
                    User user = JsonConvert.DeserializeObject<User>(await responseUser.Content.ReadAsStringAsync());
                    TrialResponse trials = JsonConvert.DeserializeObject<TrialResponse>(await responseTrials.Content.ReadAsStringAsync());
                    await dataService.UpdateAllTeams(user);
                    await dataService.DeleteAllTrials();
                    await dataService.InsertTrial(trials.Trials);
                }
                LoadTrials();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #endregion
    }
}
