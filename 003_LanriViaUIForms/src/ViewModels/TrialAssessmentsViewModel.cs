using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// The assessments of one trial, read from the local database; selecting one opens it.
    /// </summary>
    public class TrialAssessmentsViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private ApiService apiService;
        private DataService dataService;
        private Trial trial;
        private List<Assesment> assesments;
        private Assesment selectedItemAssessment;
        private bool isRunning;
        private bool visibleTable;
        private bool visibleSpecificPath;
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

        public List<Assesment> Assesments
        {
            get { return assesments; }
            set
            {
                if (assesments != value)
                {
                    assesments = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Assesments)));
                }
            }
        }

        public Assesment SelectedItemAssessment
        {
            get { return selectedItemAssessment; }
            set
            {
                if (selectedItemAssessment != value)
                {
                    selectedItemAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItemAssessment)));
                    if (value != null)
                    {
                        GoEditAssessment(value);
                    }
                }
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            set
            {
                if (isRunning != value)
                {
                    isRunning = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
                }
            }
        }

        public bool VisibleTable
        {
            get { return visibleTable; }
            set
            {
                if (visibleTable != value)
                {
                    visibleTable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleTable)));
                }
            }
        }

        public bool VisibleSpecificPath
        {
            get { return visibleSpecificPath; }
            set
            {
                if (visibleSpecificPath != value)
                {
                    visibleSpecificPath = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleSpecificPath)));
                }
            }
        }
        #endregion

        #region Constructors
        public TrialAssessmentsViewModel(Trial trial)
        {
            this.apiService = new ApiService();
            this.dataService = new DataService();
            this.Trial = trial;
            this.VisibleTable = true;
            LoadAssessments();
        }
        #endregion

        #region Methods
        public async void LoadAssessments()
        {
            try
            {
                IsRunning = true;
                Assesments = (await dataService.GetAssessmentsBD(Trial.Id)).OrderBy(a => a.EvDate).ThenBy(a => a.EvNumber).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
            IsRunning = false;
        }

        private async void GoEditAssessment(Assesment assesment)
        {
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel(assesment, Trial);
            await Application.Current.MainPage.Navigation.PushAsync(new EditAssessmentPage());
            SelectedItemAssessment = null;
        }

        /// <summary>
        /// Writes the assessments in memory (with their crops) back to the local database.
        /// </summary>
        public async void SaveAssessmentsToDB()
        {
            if (Assesments == null)
            {
                return;
            }
            await dataService.DeleteAssessment(Trial.Id, Assesments);
            await dataService.InsertAssessments(Assesments);
        }

        // The menu: upload or delete what is pending in the trial's assessments.
        public System.Windows.Input.ICommand commUpdateImages => new GalaSoft.MvvmLight.Command.RelayCommand(UpdateImages);

        public System.Windows.Input.ICommand commUpdateGeneralViewsAssessment => new GalaSoft.MvvmLight.Command.RelayCommand(UpdateGeneralViews);

        public System.Windows.Input.ICommand commDeleteImages => new GalaSoft.MvvmLight.Command.RelayCommand(DeleteImages);

        public System.Windows.Input.ICommand commDeleteGenearlView => new GalaSoft.MvvmLight.Command.RelayCommand(DeleteGeneralViews);

        private async void UpdateImages()
        {
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel();
            await MainViewModel.GetInstance().EditAssessment.UploadAllSamples("TRIAL", Trial.Id, 0, Assesments);
        }

        private async void UpdateGeneralViews()
        {
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel();
            await MainViewModel.GetInstance().EditAssessment.UploadAllGeneralViews("TRIAL", Trial.Id, 0, Assesments);
        }

        private async void DeleteImages()
        {
            await DeletePendingSamples(dataService, Trial.Id, Assesments, "Are you sure you want to delete all Samples not uploaded of this Trial? (already uploaded samples will be kept)", true);
            LoadAssessments();
        }

        /// <summary>
        /// Deletes the photos not uploaded of a trial, then its assessments' values without photo not uploaded, asking
        /// once (when ask). Null when the user says no, else whether to ask for the next trial.
        /// </summary>
        public static async Task<bool?> DeletePendingSamples(DataService dataService, long trialId, List<Assesment> assesments, string message, bool ask)
        {
            string result = await dataService.DeleteImagesTrial(trialId, message, ask);
            if (result == "NoDelete")
            {
                return null;
            }
            ask = ask && result != "Delete";
            foreach (Assesment assesment in assesments)
            {
                result = await dataService.DeleteCombinationsNoImageTrial(assesment.Id, message, ask);
                if (result == "Cancel")
                {
                    return null;
                }
                ask = ask && result != "Delete";
            }
            return ask;
        }

        private async void DeleteGeneralViews()
        {
            await dataService.DeleteImagesVideosGenTrial(Trial.Id, "Are you sure you want to delete all General Images and Videos not uploaded of this Trial?", true);
            LoadAssessments();
        }

        /// <summary>
        /// Checks the eval number of an assessment copied offline against the server; when it is
        /// taken the user gives another one. Null when the user cancels or the server can't be read.
        /// </summary>
        public async Task<Assesment> ExitEvalNumber(Assesment assesment)
        {
            List<Assesment> serverList = await GetAssessmentsServer(assesment.TrialId);
            if (serverList == null)
            {
                return null;
            }
            string evNumber = assesment.EvNumber;
            while (serverList.Any(a => a.EvNumber == evNumber))
            {
                evNumber = await Application.Current.MainPage.DisplayPromptAsync("Eval. number " + evNumber + " already exists",
                    "New Eval. number for the copy of Trial " + assesment.CodeTrial, "ACCEPT", "CANCEL", evNumber, 3);
                if (evNumber == null)
                {
                    return null;
                }
                evNumber = evNumber.ToUpper();
            }
            if (evNumber != assesment.EvNumber)
            {
                await dataService.SetChangeEvNumber(assesment.Id, evNumber);
                assesment.EvNumber = evNumber;
            }
            return assesment;
        }

        /// <summary>
        /// The server's assessment of the trial with this eval number, or null.
        /// </summary>
        public async Task<Assesment> GetAssessNew(long trialId, string evNumber)
        {
            List<Assesment> serverList = await GetAssessmentsServer(trialId);
            return serverList?.FirstOrDefault(a => a.EvNumber == evNumber);
        }

        /// <summary>
        /// Creates on the server a copy of assessment copyId with a new eval number and date.
        /// </summary>
        public async Task<bool> goCopyAssessment(long copyId, string evNumber, DateTime evDate, bool fromUpload)
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                if (!await apiService.CheckConnectionAsync(url))
                {
                    return false;
                }
                HttpClientHandler clientHndlr = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = MainViewModel.GetInstance().cookies,
                    AllowAutoRedirect = false
                };
                using (var client = new HttpClient(clientHndlr))
                using (var formData = new MultipartFormDataContent())
                {
                    formData.Add(new StringContent(copyId.ToString()), "assessment_id");
                    formData.Add(new StringContent(evNumber), "eval_number");
                    formData.Add(new StringContent(evDate.ToString("yyyy-MM-dd")), "ev_date");
                    HttpResponseMessage response = await client.PostAsync(url + pref + "/add/assessment_copy/", formData);
                    if (response.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return false;
                    }
                    Response result = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                    if (result == null || !result.success)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error copy assessment " + evNumber, result?.errors ?? "Fail in the copy try again", "Accept");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
                return false;
            }
        }

        private async Task<List<Assesment>> GetAssessmentsServer(long trialId)
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                HttpClientHandler handler = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = MainViewModel.GetInstance().cookies,
                    AllowAutoRedirect = false
                };
                using (var client = new HttpClient(handler))
                {
                    HttpResponseMessage responseGet = await client.GetAsync(url + pref + "/info/assessments/?trial_id=" + trialId.ToString());
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };
                    TrialAssesment myAssess = JsonConvert.DeserializeObject<TrialAssesment>(await responseGet.Content.ReadAsStringAsync(), settings);
                    return myAssess?.Trial_assessments;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
                return null;
            }
        }
        #endregion
    }
}
