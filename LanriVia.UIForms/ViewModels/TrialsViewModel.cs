/*
 * Keeps the trial list page: trials of the user's enabled teams are read from the local database
 * into allTrials, and FilterTrials narrows them by type, code letter, year and search text into
 * Training, which the page binds to. Filter popups edit the Popup* copies, and only the ACCEPT
 * commands copy them back and refilter. Server actions open a progress popup through StartUpdate,
 * share one cookie-based HttpClient built by NewClient, and treat a 302 reply as an expired
 * session that returns to a new LoginPage. Refresh first sends queued growth-stage changes, then
 * replaces the stored trials and teams, then reloads the list.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using LanriVia.UIForms.Views;
    using GalaSoft.MvvmLight.Command;
    using Newtonsoft.Json;
    using Rg.Plugins.Popup.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    /// <summary>
    /// Every setter below raises PropertyChanged only when the value really changes, so assigning
    /// the same value again does not refresh the bound view.
    /// </summary>
    public class TrialsViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private ApiService apiService;
        private DataService dataService;
        /// <summary>
        /// Unfiltered source list: every trial of an enabled team, whatever the filters say;
        /// FilterTrials, ChangeYear, downloads, uploads and deletions all work from it.
        /// </summary>
        private List<Trial> allTrials;
        private List<Trial> training;
        private Trial selectedItemTrial;
        private bool isRefreshing;
        private string search;
        private bool isVisibleSearch;
        private string iconFind;
        private string yearSel;
        private bool isTraining;
        private bool isAssessment;
        private bool isMixed;
        private bool visibleD;
        private bool visibleF;
        private bool visibleH;
        private bool visibleI;
        private bool visibleP;
        private bool visibleS;
        private bool visibleV;
        #endregion

        #region Properties
        /// <summary>
        /// The trials shown: those of the user's enabled teams that pass the filters.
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
        /// A tapped trial opens its assessments.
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
                    // A null value is the reset made after navigating, so only a real tap leads to
                    // GoTrialAssessments.
                    if (value != null)
                    {
                        GoTrialAssessments(value);
                    }
                }
            }
        }

        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                if (isRefreshing != value)
                {
                    isRefreshing = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRefreshing)));
                }
            }
        }

        public string Search
        {
            get { return search; }
            set
            {
                if (search != value)
                {
                    search = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Search)));
                }
            }
        }

        public bool IsVisibleSearch
        {
            get { return isVisibleSearch; }
            set
            {
                if (isVisibleSearch != value)
                {
                    isVisibleSearch = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleSearch)));
                }
            }
        }

        public string IconFind
        {
            get { return iconFind; }
            set
            {
                if (iconFind != value)
                {
                    iconFind = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconFind)));
                }
            }
        }

        public string YearSel
        {
            get { return yearSel; }
            set
            {
                if (yearSel != value)
                {
                    yearSel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(YearSel)));
                }
            }
        }

        public bool IsTraining
        {
            get { return isTraining; }
            set
            {
                if (isTraining != value)
                {
                    isTraining = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTraining)));
                }
            }
        }

        public bool IsAssessment
        {
            get { return isAssessment; }
            set
            {
                if (isAssessment != value)
                {
                    isAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAssessment)));
                }
            }
        }

        public bool IsMixed
        {
            get { return isMixed; }
            set
            {
                if (isMixed != value)
                {
                    isMixed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMixed)));
                }
            }
        }

        public bool VisibleD
        {
            get { return visibleD; }
            set
            {
                if (visibleD != value)
                {
                    visibleD = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleD)));
                }
            }
        }

        public bool VisibleF
        {
            get { return visibleF; }
            set
            {
                if (visibleF != value)
                {
                    visibleF = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleF)));
                }
            }
        }

        public bool VisibleH
        {
            get { return visibleH; }
            set
            {
                if (visibleH != value)
                {
                    visibleH = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleH)));
                }
            }
        }

        public bool VisibleI
        {
            get { return visibleI; }
            set
            {
                if (visibleI != value)
                {
                    visibleI = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleI)));
                }
            }
        }

        public bool VisibleP
        {
            get { return visibleP; }
            set
            {
                if (visibleP != value)
                {
                    visibleP = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleP)));
                }
            }
        }

        public bool VisibleS
        {
            get { return visibleS; }
            set
            {
                if (visibleS != value)
                {
                    visibleS = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleS)));
                }
            }
        }

        public bool VisibleV
        {
            get { return visibleV; }
            set
            {
                if (visibleV != value)
                {
                    visibleV = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleV)));
                }
            }
        }

        // Working copies edited in the filter popups; applied on ACCEPT.
        public bool PopupTraining { get; set; }
        public bool PopupAssessment { get; set; }
        public bool PopupMixed { get; set; }
        public bool PopupD { get; set; }
        public bool PopupF { get; set; }
        public bool PopupH { get; set; }
        public bool PopupI { get; set; }
        public bool PopupP { get; set; }
        public bool PopupS { get; set; }
        public bool PopupV { get; set; }

        /// <summary>
        /// Each getter builds a new RelayCommand on every read, so the commands keep no state of
        /// their own between bindings.
        /// </summary>
        public ICommand SearchCommand
        {
            get { return new RelayCommand<string>(SearchTrial); }
        }

        public ICommand seeSearch
        {
            get { return new RelayCommand(SeeSearch); }
        }

        public ICommand GoChangeYear
        {
            get { return new RelayCommand(ChangeYear); }
        }

        public ICommand GoFilter
        {
            get { return new RelayCommand(OpenFilter); }
        }

        public ICommand GoFilterType
        {
            get { return new RelayCommand(OpenFilterType); }
        }

        public ICommand ButCommand
        {
            get { return new RelayCommand(ApplyFilter); }
        }

        public ICommand ButCommandType
        {
            get { return new RelayCommand(ApplyFilterType); }
        }

        public ICommand ButCommandCancel
        {
            get { return new RelayCommand(ClosePopup); }
        }

        public ICommand commRefresh
        {
            get { return new RelayCommand(Refresh); }
        }

        public ICommand commSetting
        {
            get { return new RelayCommand(GoSetting); }
        }

        public ICommand commUserTeams
        {
            get { return new RelayCommand(GoUserTeams); }
        }

        public ICommand comPredefinedEvaluations
        {
            get { return new RelayCommand(PredefinedEvaluations); }
        }

        public ICommand commDonwloadBD
        {
            get { return new RelayCommand(DownloadBD); }
        }

        public ICommand commUpload
        {
            get { return new RelayCommand(UploadAll); }
        }

        public ICommand commUploadGeneralViews
        {
            get { return new RelayCommand(UploadAllGeneralViews); }
        }

        public ICommand commDelete
        {
            get { return new RelayCommand(DeleteAllSamples); }
        }

        public ICommand commDeleteGenearlView
        {
            get { return new RelayCommand(DeleteAllGeneralViews); }
        }

        public ICommand commVersion
        {
            get { return new RelayCommand(Version); }
        }

        public ICommand commLogout
        {
            get { return new RelayCommand(Logout); }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        /// <summary>
        /// Starts with no filters: year "All" and every type and code letter on, so the first list
        /// shows every trial of an enabled team.
        /// </summary>
        public TrialsViewModel()
        {
            this.apiService = new ApiService();
            this.dataService = new DataService();
            this.allTrials = new List<Trial>();
            this.training = new List<Trial>();
            this.IconFind = "ic_search.png";
            this.YearSel = "All";
            this.IsTraining = this.IsAssessment = this.IsMixed = true;
            this.VisibleD = this.VisibleF = this.VisibleH = this.VisibleI = this.VisibleP = this.VisibleS = this.VisibleV = true;
            // Neither call is awaited: the database read and the login check run side by side, and
            // LoadAfterLogin's Refresh ends with a second LoadTrials.
            LoadTrials();
            LoadAfterLogin();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Opened after a login (Connection "new") with the server answering: the trials from the server, as the
        /// refresh icon loads them, once a login.
        /// </summary>
        private async void LoadAfterLogin()
        {
            // Only the "new" marker set at login triggers a download, and only while the API
            // answers; otherwise the page shows whatever is already stored.
            if (Application.Current.Properties.TryGetValue("Connection", out object connection) && (connection as string) == "new"
                && await apiService.CheckConnectionAsync(Application.Current.Resources["UrlAPI"].ToString()))
            {
                // The marker changes before Refresh starts, so reopening the page during the same
                // login reads the database only.
                Application.Current.Properties["Connection"] = "loaded";
                Refresh();
            }
        }

        /// <summary>
        /// Reads the trials of the user's enabled teams from the database and shows them through the filters.
        /// </summary>
        public async void LoadTrials()
        {
            try
            {
                // A null team list becomes empty, which leaves enabledTeams empty and therefore
                // every trial filtered out.
                List<Teams> teams = await dataService.GetAllTeamsUser(MainViewModel.GetInstance().Usarname) ?? new List<Teams>();
                List<long> enabledTeams = teams.Where(t => t.IsEnable).Select(t => t.Id).ToList();
                List<Trial> trials = await dataService.GetAllTrails();
                // A trial is kept only when its Owner_group_id is the Id of a team with IsEnable
                // set; trials of disabled teams stay in the database but are never listed.
                this.allTrials = trials.Where(t => enabledTeams.Contains(t.Owner_group_id)).ToList();
                FilterTrials();
            }
            catch (Exception ex)
            {
                // Errors are only reported to crash tracking; the list keeps its previous content.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// The filters combine: type (Use), indication (first letter of the code), year and search text.
        /// </summary>
        private void FilterTrials()
        {
            // A trial must pass every active filter. Example: IsMixed false, a MIXED trial with
            // code "D12" is dropped even though VisibleD is true.
            IEnumerable<Trial> trials = allTrials.Where(t => IsUseSelected(t.Use) && IsIndicationSelected(t.Code));
            if (YearSel != "All")
            {
                // The year is compared as text, matching the strings that ChangeYear offers, such
                // as "2021".
                trials = trials.Where(t => t.Year.ToString() == YearSel);
            }
            if (!string.IsNullOrEmpty(Search))
            {
                string text = Search.ToUpper();
                // Case-insensitive search over code, title, crops and organisms joined with
                // spaces. Example: search "wheat" becomes "WHEAT" and matches a trial whose
                // StringCrops contains "Wheat".
                trials = trials.Where(t => (t.Code + " " + t.Title + " " + t.StringCrops + " " + t.StringOrganisms).ToUpper().Contains(text));
            }
            // Training is assigned a new list on every run, so the bound view is always notified.
            this.Training = trials.ToList();
        }

        private bool IsUseSelected(string use)
        {
            switch (use)
            {
                case "TRAINING": return IsTraining;
                case "ASSESSMENT": return IsAssessment;
                case "MIXED": return IsMixed;
                // A Use other than the three known types is never hidden by the type filter.
                default: return true;
            }
        }

        private bool IsIndicationSelected(string code)
        {
            // An empty or null code maps to a space and falls to the default, so such trials
            // always pass the letter filter, as do codes starting with any other letter.
            switch (string.IsNullOrEmpty(code) ? ' ' : code[0])
            {
                case 'D': return VisibleD;
                case 'F': return VisibleF;
                case 'H': return VisibleH;
                case 'I': return VisibleI;
                case 'P': return VisibleP;
                case 'S': return VisibleS;
                case 'V': return VisibleV;
                default: return true;
            }
        }

        private void SearchTrial(string text)
        {
            this.Search = text;
            FilterTrials();
        }

        private void SeeSearch()
        {
            // The search bar toggles; the icon shows close while it is open and search while it is
            // closed.
            this.IsVisibleSearch = !IsVisibleSearch;
            this.IconFind = IsVisibleSearch ? "ic_close.png" : "ic_search.png";
            if (!IsVisibleSearch)
            {
                // Closing the bar clears the text and refilters, so no hidden search keeps hiding
                // trials.
                SearchTrial("");
            }
        }

        private async void ChangeYear()
        {
            List<string> years = new List<string> { "All" };
            // Offered years come from every stored trial, not only the filtered ones, newest
            // first. Example: trials from 2020, 2022 and 2020 give "All", "2022", "2020".
            years.AddRange(allTrials.Select(t => t.Year).Distinct().OrderByDescending(y => y).Select(y => y.ToString()));
            string year = await Application.Current.MainPage.DisplayActionSheet("Select the year", "Cancel", null, years.ToArray());
            // The Cancel button or a dismissal does not return one of the listed entries, so both
            // leave the year unchanged.
            if (years.Contains(year))
            {
                this.YearSel = year;
                FilterTrials();
            }
        }

        private async void OpenFilter()
        {
            // Load the popup's working copies from the live letter filters before the popup reads
            // them.
            PopupD = VisibleD; PopupF = VisibleF; PopupH = VisibleH; PopupI = VisibleI;
            PopupP = VisibleP; PopupS = VisibleS; PopupV = VisibleV;
            await PopupNavigation.Instance.PushAsync(new PopupFilterTrial());
        }

        private async void OpenFilterType()
        {
            PopupTraining = IsTraining; PopupAssessment = IsAssessment; PopupMixed = IsMixed;
            await PopupNavigation.Instance.PushAsync(new PopupFilterTypeTrial());
        }

        private void ApplyFilter()
        {
            // Copies back the popup choices; leaving through ButCommandCancel skips this, so the
            // live filters stay as they were.
            VisibleD = PopupD; VisibleF = PopupF; VisibleH = PopupH; VisibleI = PopupI;
            VisibleP = PopupP; VisibleS = PopupS; VisibleV = PopupV;
            FilterTrials();
            ClosePopup();
        }

        private void ApplyFilterType()
        {
            IsTraining = PopupTraining; IsAssessment = PopupAssessment; IsMixed = PopupMixed;
            FilterTrials();
            ClosePopup();
        }

        private async void ClosePopup()
        {
            await ClosePopupAsync();
        }

        private async Task ClosePopupAsync()
        {
            // Popping only when a popup is open lets every path call this, even twice in a row, as
            // the catch blocks do after GetFromServer has already closed the popup.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync();
            }
        }

        private async void GoTrialAssessments(Trial trial)
        {
            // The next page's view model is stored on the shared MainViewModel before its page is
            // pushed, which is where the page is expected to find it.
            MainViewModel.GetInstance().TrialAssessments = new TrialAssessmentsViewModel(trial);
            await Application.Current.MainPage.Navigation.PushAsync(new TrialAssessmentsPage());
            // Clearing the selection lets the same trial be tapped again; the setter skips
            // navigation for null.
            this.SelectedItemTrial = null;
        }

        private async void GoSetting()
        {
            MainViewModel.GetInstance().Setting = new SettingViewModel();
            await Application.Current.MainPage.Navigation.PushAsync(new SettingView());
        }

        private async void GoUserTeams()
        {
            // Same SettingViewModel setup as GoSetting, but the teams page is shown instead.
            MainViewModel.GetInstance().Setting = new SettingViewModel();
            await Application.Current.MainPage.Navigation.PushAsync(new UserTeamsView());
        }

        /// <summary>
        /// With a connection: shows AlertUpdatePopup; false without one, after telling the user.
        /// </summary>
        private async Task<bool> StartUpdate(string url)
        {
            // Callers must stop on false; on true the AlertUpdatePopup is open, and every later
            // path, including errors, has to close it with ClosePopupAsync.
            if (!await apiService.CheckConnectionAsync(url))
            {
                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "The App can not connect with the SelraVan server, try again later", "Accept");
                return false;
            }
            await PopupNavigation.Instance.PushAsync(new AlertUpdatePopup());
            return true;
        }

        private HttpClient NewClient()
        {
            HttpClientHandler handler = new HttpClientHandler { UseCookies = true };
            // The shared cookie container carries the login session; Logout replaces it, so
            // clients built afterwards send no session.
            handler.CookieContainer = MainViewModel.GetInstance().cookies;
            // Without automatic redirects a 302 reaches the caller as a status code, which is how
            // GetFromServer and SendGSChanges spot an expired session.
            handler.AllowAutoRedirect = false;
            return new HttpClient(handler);
        }

        /// <summary>
        /// GET url; null after a 302 (session expired: alert and back to a new LoginPage).
        /// </summary>
        private async Task<T> GetFromServer<T>(HttpClient client, string url)
        {
            HttpResponseMessage responseGet = await client.GetAsync(url);
            // On an expired session the progress popup is closed, the user is told, and the app
            // restarts at a new LoginPage; the null result tells callers to stop.
            if (responseGet.StatusCode == HttpStatusCode.Found)
            {
                await ClosePopupAsync();
                await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                Application.Current.MainPage = new NavigationPage(new LoginPage());
                return default(T);
            }
            // Unknown fields in the reply are skipped and nulls leave defaults in place, so extra
            // or absent fields do not stop deserialization.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
            return JsonConvert.DeserializeObject<T>(await responseGet.Content.ReadAsStringAsync(), settings);
        }

        /// <summary>
        /// Sends the growth-stage changes queued offline; false after a 302 (session expired). The assessment stays
        /// marked pending (SaveSer): an offline edit of its eval number, date or comment may still wait for the upload.
        /// </summary>
        private async Task<bool> SendGSChanges(HttpClient client, string urlPref)
        {
            // A null queue is read as empty, so there is nothing to send and the method returns
            // true.
            foreach (GSChangesBD gs in await dataService.GetAllGSChange() ?? new List<GSChangesBD>())
            {
                using (var formData = new MultipartFormDataContent())
                {
                    bool isCrop = gs.Type == "Crop";
                    // Each change names either a crop or an organism id, chosen by Type; Type
                    // "Crop" sends field "crop" to /edit/crop_gs/, anything else sends "organism"
                    // to /edit/organism_gs/.
                    formData.Add(new StringContent((isCrop ? gs.CropId : gs.OrganismId).ToString()), isCrop ? "crop" : "organism");
                    formData.Add(new StringContent(gs.Gs_from), "gs_from");
                    formData.Add(new StringContent(gs.Gs_to), "gs_to");
                    HttpResponseMessage response = await client.PostAsync(urlPref + (isCrop ? "/edit/crop_gs/" : "/edit/organism_gs/"), formData);
                    if (response.StatusCode == HttpStatusCode.Found)
                    {
                        await ClosePopupAsync();
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        // Stops at the first expired session; changes already sent have been
                        // removed from the queue, and the rest stay queued for the next refresh.
                        return false;
                    }
                    Response result = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                    // Only a successful reply removes the change from the queue; a failed or
                    // unreadable one stays and is sent again on the next refresh, while the loop
                    // carries on.
                    if (result != null && result.success)
                    {
                        await dataService.DeleteGSChange(gs.AssessmentId, gs.CropId, gs.OrganismId);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The user's trials and teams from the server into the database, then the list again.
        /// </summary>
        private async void Refresh()
        {
            string url = Application.Current.Resources["UrlAPI"].ToString();
            string pref = Application.Current.Resources["PrefAPI"].ToString();
            try
            {
                if (!await StartUpdate(url))
                {
                    return;
                }
                this.IsRefreshing = true;
                using (HttpClient client = NewClient())
                {
                    // Local growth-stage changes go out before any data is read, so the trials
                    // fetched afterwards already reflect them.
                    if (!await SendGSChanges(client, url + pref))
                    {
                        return;
                    }
                    TrialResponse myTrials = await GetFromServer<TrialResponse>(client, url + pref + "/info/trials/");
                    if (myTrials == null)
                    {
                        // A null reply means the session expired and GetFromServer has already
                        // closed the popup and shown the login page; finally still clears
                        // IsRefreshing.
                        return;
                    }
                    User user = await GetFromServer<User>(client, url + pref + "/info/user/");
                    if (user == null)
                    {
                        return;
                    }
                    // Stored trials are cleared and replaced only when the reply carries a list,
                    // so a reply without trials keeps the old ones.
                    if (myTrials.Trials != null)
                    {
                        await dataService.DeleteAllTrials();
                        await dataService.InsertTrial(myTrials.Trials);
                    }
                    // Team data from the user reply decides which teams are enabled, and thus
                    // which trials LoadTrials lists next.
                    await dataService.UpdateAllTeams(user);
                }
                await ClosePopupAsync();
                // Rebuilds allTrials and the filtered list from the database now holding the new
                // trials and teams.
                LoadTrials();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                await ClosePopupAsync();
            }
            finally
            {
                // Runs on every exit, including the early returns, so the refresh indicator never
                // stays on.
                this.IsRefreshing = false;
            }
        }

        private async void PredefinedEvaluations()
        {
            try
            {
                if (!await StartUpdate(Application.Current.Resources["UrlAPI"].ToString()))
                {
                    return;
                }
                // The download itself is done by the shared login view model; this method only
                // adds the connection check and the progress popup.
                await MainViewModel.GetInstance().Login.GetPredefinedEvaluations();
                await ClosePopupAsync();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                await ClosePopupAsync();
            }
        }

        /// <summary>
        /// Each listed trial's assessments from the server into the database, for work without a connection.
        /// </summary>
        private async void DownloadBD()
        {
            string url = Application.Current.Resources["UrlAPI"].ToString();
            string pref = Application.Current.Resources["PrefAPI"].ToString();
            try
            {
                if (!await StartUpdate(url))
                {
                    return;
                }
                using (HttpClient client = NewClient())
                {
                    // Walks allTrials, so trials hidden by the current filters are downloaded as
                    // well.
                    foreach (Trial trial in allTrials)
                    {
                        TrialAssesment myAssess = await GetFromServer<TrialAssesment>(client, url + pref + "/info/assessments/?trial_id=" + trial.Id);
                        if (myAssess == null)
                        {
                            // An expired session ends the loop; trials stored before it keep their
                            // new assessments and the login page is already showing.
                            return;
                        }
                        if (myAssess.Trial_assessments != null)
                        {
                            // Each trial's stored assessments are deleted and then inserted again
                            // from the reply; a reply without assessments leaves that trial's
                            // stored data untouched.
                            await dataService.DeleteAssessment(trial.Id, myAssess.Trial_assessments);
                            await dataService.InsertAssessments(myAssess.Trial_assessments);
                        }
                    }
                }
                await ClosePopupAsync();
                await Application.Current.MainPage.DisplayAlert("Download database", "The assessments of your trials are stored on this device", "Accept");
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                await ClosePopupAsync();
            }
        }

        /// <summary>
        /// Uploads the pending samples of every trial, assessment after assessment, in the upload view model
        /// that the upload popups show.
        /// </summary>
        private async void UploadAll()
        {
            // A fresh EditAssessmentViewModel is placed on MainViewModel first, so the upload
            // popups bound to it start from a clean state.
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel();
            // Passes the unfiltered allTrials, so pending samples of hidden trials are uploaded
            // too.
            await MainViewModel.GetInstance().EditAssessment.UploadAllSamples("ALL", 0, 0, null, allTrials);
        }

        private async void UploadAllGeneralViews()
        {
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel();
            await MainViewModel.GetInstance().EditAssessment.UploadAllGeneralViews("ALL", 0, 0);
        }

        /// <summary>
        /// Deletes the photos and values not uploaded of every trial, after one confirmation.
        /// </summary>
        private async void DeleteAllSamples()
        {
            string message = "Are you sure you want to delete all Samples not uploaded of all Trials? (already uploaded samples will be kept)";
            // Starts as true so the first trial is asked about; each result is passed on as the
            // ask flag for the next trial, and a null result ends the loop.
            bool? ask = true;
            foreach (Trial trial in allTrials)
            {
                // Each trial's stored assessments are read just before its turn and handed to the
                // shared deletion routine of TrialAssessmentsViewModel.
                ask = await TrialAssessmentsViewModel.DeletePendingSamples(dataService, trial.Id, await dataService.GetAssessmentsBD(trial.Id), message, ask.Value);
                if (ask == null)
                {
                    return;
                }
            }
        }

        private async void DeleteAllGeneralViews()
        {
            string message = "Are you sure you want to delete all General Images and Videos not uploaded of all Trials?";
            bool ask = true;
            foreach (Trial trial in allTrials)
            {
                // The ask flag is passed along with each trial, together with the message shown.
                string result = await dataService.DeleteImagesVideosGenTrial(trial.Id, message, ask);
                // "NoDelete" stops the loop, so no later trial is touched.
                if (result == "NoDelete")
                {
                    return;
                }
                // After a "Delete" answer, ask stays false for all later trials. Example: the
                // first trial returns "Delete", so ask becomes true && false = false; any other
                // result leaves ask as it was.
                ask = ask && result != "Delete";
            }
        }

        private async void Version()
        {
            // Version and build come from Xamarin.Essentials AppInfo for the installed app.
            await Application.Current.MainPage.DisplayAlert("Version", "SelraVan Field " + AppInfo.VersionString + " (" + AppInfo.BuildString + ")", "Accept");
        }

        private async void Logout()
        {
            bool answer = await Application.Current.MainPage.DisplayAlert("Logout", "Do you want to log out?", "Yes", "No");
            if (answer)
            {
                MainViewModel mainViewModel = MainViewModel.GetInstance();
                // A new empty cookie container drops the session; every client built by NewClient
                // afterwards starts without it.
                mainViewModel.cookies = new CookieContainer();
                // A new LoginViewModel replaces the old one before LoginPage is shown, so the
                // login screen starts with empty state.
                mainViewModel.Login = new LoginViewModel();
                Application.Current.MainPage = new NavigationPage(new LoginPage());
            }
        }
        #endregion
    }
}
