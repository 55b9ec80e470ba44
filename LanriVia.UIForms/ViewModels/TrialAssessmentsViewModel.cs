/*
 * Shows one trial's assessments from the local DataService database, both as a sorted list and as
 * a calendar grouped by day. Each item gets flags and commands for pending edits, copying and
 * deleting, and selecting one opens it for editing. In calendar mode, taps on days fill
 * chosenAnalysis, which GoAnalysisChosen passes to the analysis view. Refresh pulls the server's
 * assessments, keeps local unsent edits (SaveSer) and offline copies (CopyId > 0), rewrites the
 * local rows through WriteAssessments and reloads. Copies are posted to the server when online or
 * stored locally with a negative id, and a 302 reply sends the user back to login.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Plugin.Calendar.Models;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// The assessments of one trial, read from the local database; selecting one (in the list or by its day in
    /// the calendar) opens it; they are refreshed from the server and copied here.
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
        private bool visibleCalendar;
        private string txtListAnalyis;
        private DateTime? selectedDate;
        /// <summary>
        /// Assessments picked in the calendar for analysis, matched by Id; emptied whenever the
        /// view switches between list and calendar.
        /// </summary>
        private List<Assesment> chosenAnalysis = new List<Assesment>();
        private DateTime monthYear;
        private EventCollection events;
        /// <summary>
        /// Rows of PopupSelectAss for one tapped day; GoSelAss reads their Select flags back.
        /// </summary>
        private List<AssessmentDay> listAssDay;
        private string entrytext;
        private DateTime entryDate;
        /// <summary>
        /// The assessment the copy popup was opened for; set in OpenCopyAssessment and read in
        /// GoCopyAssessment once the popup is confirmed.
        /// </summary>
        private Assesment copySource;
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
                    // Selecting opens the editor, and GoEditAssessment then sets this back to
                    // null, which lands here with nothing to do, so the same row can be tapped
                    // again.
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

        public bool VisibleCalendar
        {
            get { return visibleCalendar; }
            set
            {
                if (visibleCalendar != value)
                {
                    visibleCalendar = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleCalendar)));
                    // IconRefreshAnalysis is derived from this flag, so its change is announced as
                    // well.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconRefreshAnalysis)));
                }
            }
        }

        public string TxtListAnalyis
        {
            get { return txtListAnalyis; }
            set
            {
                if (txtListAnalyis != value)
                {
                    txtListAnalyis = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TxtListAnalyis)));
                }
            }
        }

        public string IconRefreshAnalysis
        {
            // One toolbar button does both jobs: it refreshes in the list and analyses the chosen
            // days in the calendar (see commRefresh).
            get { return VisibleCalendar ? "ic_analytics.png" : "ic_autorenew.png"; }
        }

        /// <summary>
        /// The day tapped in the calendar chooses its only assessment for the analysis (a second tap leaves it out);
        /// several are offered in PopupSelectAss.
        /// </summary>
        public DateTime? SelectedDate
        {
            get { return selectedDate; }
            set
            {
                if (selectedDate != value)
                {
                    selectedDate = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDate)));
                    if (value != null)
                    {
                        // GoSelectedDate resets this to null when it finishes, so tapping the same
                        // day again changes the value and fires again.
                        GoSelectedDate(value.Value);
                    }
                }
            }
        }

        public DateTime MonthYear
        {
            get { return monthYear; }
            set
            {
                if (monthYear != value)
                {
                    monthYear = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonthYear)));
                }
            }
        }

        /// <summary>
        /// The days of the calendar that have assessments, each with its assessments.
        /// </summary>
        public EventCollection Events
        {
            get { return events; }
            set
            {
                if (events != value)
                {
                    events = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Events)));
                }
            }
        }

        public List<AssessmentDay> ListAssDay
        {
            get { return listAssDay; }
            set
            {
                if (listAssDay != value)
                {
                    listAssDay = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListAssDay)));
                }
            }
        }

        /// <summary>
        /// Eval. number of the copy (PopupCopyAssessment).
        /// </summary>
        public string Entrytext
        {
            get { return entrytext; }
            set
            {
                if (entrytext != value)
                {
                    entrytext = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Entrytext)));
                }
            }
        }

        /// <summary>
        /// Eval. date of the copy (PopupCopyAssessment).
        /// </summary>
        public DateTime EntryDate
        {
            get { return entryDate; }
            set
            {
                if (entryDate != value)
                {
                    entryDate = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EntryDate)));
                }
            }
        }

        public ICommand commRefresh
        {
            get { return new RelayCommand(() => { if (VisibleCalendar) { GoAnalysisChosen(); } else { Refresh(); } }); }
        }

        public ICommand comAssessAnalysis
        {
            get { return new RelayCommand(GoAssessAnalysis); }
        }

        public ICommand ButCommandSelAss
        {
            // Applies the popup's ticks to chosenAnalysis; the cancel command closes the popup
            // without changing the choices.
            get { return new RelayCommand(GoSelAss); }
        }

        public ICommand ButCommandSelAssCancel
        {
            get { return new RelayCommand(ClosePopup); }
        }

        public ICommand ButCommand
        {
            // Confirms PopupCopyAssessment; its cancel command shares ClosePopup with the day
            // popup.
            get { return new RelayCommand(GoCopyAssessment); }
        }

        public ICommand ButCommandCancel
        {
            get { return new RelayCommand(ClosePopup); }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The trial's Id drives every load, refresh, copy and delete below.
        /// </summary>
        public TrialAssessmentsViewModel(Trial trial)
        {
            this.apiService = new ApiService();
            this.dataService = new DataService();
            this.Trial = trial;
            // Starts in list mode; the calendar flag stays false until GoAssessAnalysis switches
            // it.
            this.VisibleTable = true;
            this.TxtListAnalyis = "Assessment Analysis";
            this.MonthYear = DateTime.Today;
            // Not awaited, so Assesments and Events stay null until the database read finishes.
            LoadAssessments();
        }
        #endregion

        #region Methods
        public async void LoadAssessments()
        {
            try
            {
                IsRunning = true;
                // Ordered by date, then by eval number within a day.
                List<Assesment> list = (await dataService.GetAssessmentsBD(Trial.Id)).OrderBy(a => a.EvDate).ThenBy(a => a.EvNumber).ToList();
                EventCollection days = new EventCollection();
                // Flags and commands are set on each item here, every time the list is loaded, at
                // the cost of one pending-evaluation query per assessment.
                foreach (Assesment item in list)
                {
                    // Only a copy made offline, not yet on the server, can be deleted; a cancelled copy can't be copied.
                    List<PredefinedEvaluationBD> pending = await dataService.GetPredefinedEvaluationAss(item.Id);
                    // ChangePEval turns on the pending-upload warning when any predefined
                    // evaluation is stored for this assessment.
                    item.ChangePEval = pending != null && pending.Count > 0;
                    item.BoolDel = item.CopyId > 0;
                    item.BoolCopy = item.CopyId < 1 && !item.CancelAssessment;
                    item.ShowMessage = new RelayCommand(ShowMessagePending);
                    item.ShowMessageCancel = new RelayCommand(ShowMessageCancelled);
                    // The foreach variable is new on each pass, so each lambda keeps its own
                    // assessment.
                    item.CopyAssessment = new RelayCommand(() => OpenCopyAssessment(item));
                    item.DeleteAssessment = new RelayCommand(() => GoDeleteAssessment(item));
                    // Grouped by calendar day: the key drops the time, so 09:00 and 16:30 on the
                    // same day share one entry.
                    if (!days.ContainsKey(item.EvDate.Date))
                    {
                        days.Add(item.EvDate.Date, new List<Assesment>());
                    }
                    ((List<Assesment>)days[item.EvDate.Date]).Add(item);
                }
                // Both are replaced with new objects, so the change checks always raise the events
                // for the bindings.
                Events = days;
                Assesments = list;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
            // After the catch, so the busy flag is cleared on failure too.
            IsRunning = false;
        }

        private async void GoEditAssessment(Assesment assesment)
        {
            MainViewModel.GetInstance().EditAssessment = new EditAssessmentViewModel(assesment, Trial);
            // The editor's view model is placed on MainViewModel before the page is pushed.
            await Application.Current.MainPage.Navigation.PushAsync(new EditAssessmentPage());
            SelectedItemAssessment = null;
        }

        private void GoAssessAnalysis()
        {
            // Any days chosen so far are dropped on every switch, in either direction.
            chosenAnalysis.Clear();
            VisibleTable = !VisibleTable;
            // Calendar visibility is always the opposite of the table's.
            VisibleCalendar = !VisibleTable;
            TxtListAnalyis = VisibleTable ? "Assessment Analysis" : "List of Assessments";
        }

        private async void GoSelectedDate(DateTime date)
        {
            // Matches on the date part only. With no assessments loaded yet the list is empty, and
            // only the reset at the end runs.
            List<Assesment> ofDay = (Assesments ?? new List<Assesment>()).Where(a => a.EvDate.Date == date.Date).ToList();
            if (ofDay.Count == 1)
            {
                // One assessment on the day toggles it: RemoveAll returns 0 when it wasn't chosen,
                // so it is added; a return of 1 means this tap removed it.
                if (chosenAnalysis.RemoveAll(a => a.Id == ofDay[0].Id) == 0)
                {
                    chosenAnalysis.Add(ofDay[0]);
                }
            }
            else if (ofDay.Count > 1)
            {
                // Several on the day: each popup row starts ticked when that assessment is already
                // chosen.
                ListAssDay = ofDay.Select(a => new AssessmentDay { EvNumber = a.EvNumber, Assesment = a, Select = chosenAnalysis.Any(c => c.Id == a.Id) }).ToList();
                await PopupNavigation.Instance.PushAsync(new PopupSelectAss());
            }
            SelectedDate = null;
        }

        private async void GoSelAss()
        {
            foreach (AssessmentDay day in ListAssDay)
            {
                // Removing before the conditional add keeps each assessment in the list at most
                // once and lets an unticked row drop an earlier choice.
                chosenAnalysis.RemoveAll(a => a.Id == day.Assesment.Id);
                if (day.Select)
                {
                    chosenAnalysis.Add(day.Assesment);
                }
            }
            // The popup closes only after the choices are applied.
            await PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Opens the analysis of the assessments chosen in the calendar.
        /// </summary>
        public async void GoAnalysisChosen()
        {
            if (chosenAnalysis.Count == 0)
            {
                await Application.Current.MainPage.DisplayAlert("Assessment Analysis", "Choose in the calendar the days of the assessments to analyse", "Accept");
                return;
            }
            // A new analysis view model is placed on MainViewModel each time, and the choices are
            // passed oldest first.
            MainViewModel.GetInstance().AssessmentAnalysis = new AssessmentAnalysisViewModel(Trial, false);
            await MainViewModel.GetInstance().AssessmentAnalysis.OpenAnalysis(chosenAnalysis.OrderBy(a => a.EvDate).ToList());
        }

        private async void ClosePopup()
        {
            // Pops only when a popup is open, so a cancel with nothing shown does nothing.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync();
            }
        }

        private async void ShowMessagePending()
        {
            await Application.Current.MainPage.DisplayAlert("Warning", "Updating is pending in the server", "Accept");
        }

        private async void ShowMessageCancelled()
        {
            await Application.Current.MainPage.DisplayAlert("Cancelled assessment", "The assessment this copy was made from doesn't exist in the server, so the copy can not be uploaded", "Accept");
        }

        private async void OpenCopyAssessment(Assesment source)
        {
            copySource = source;
            // The popup always starts with an empty eval number and today's date.
            Entrytext = "";
            EntryDate = DateTime.Today;
            await PopupNavigation.Instance.PushAsync(new PopupCopyAssessment());
        }

        private async void GoCopyAssessment()
        {
            // Trimmed and upper-cased, then exactly 3 characters are required: " a1b " becomes
            // "A1B", while "12" is refused and the popup stays open for another try.
            string evNumber = (Entrytext ?? "").Trim().ToUpper();
            if (evNumber.Length != 3)
            {
                await Application.Current.MainPage.DisplayAlert("Incorrect length", "Eval. number must be 3 characters", "ACCEPT");
                return;
            }
            // The popup is closed only once the number passes the check.
            await PopupNavigation.Instance.PopAsync();
            // With fromUpload false, an offline copy is stored locally and an online copy is
            // followed by a refresh from the server.
            await goCopyAssessment(copySource.Id, evNumber, EntryDate.Date, false);
        }

        private async void GoDeleteAssessment(Assesment assesment)
        {
            bool answer = await Application.Current.MainPage.DisplayAlert("Delete assessment", "Trial " + assesment.CodeTrial + " Assessment " + assesment.EvNumber + ":" + Environment.NewLine + "It hasn't been uploaded to the server. Do you want to delete it?", "Yes", "No");
            // The list is reloaded only when the user agrees and the delete reports success.
            if (answer && await dataService.DeleteAssessmentNotUpload(assesment.Id))
            {
                LoadAssessments();
            }
        }

        private async void Refresh()
        {
            string url = Application.Current.Resources["UrlAPI"].ToString();
            // Without a connection nothing is read, and the local data stays as it is.
            if (!await apiService.CheckConnectionAsync(url))
            {
                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "The assessments can not be updated from the SelraVan server", "Accept");
                return;
            }
            // The busy flag covers only the server read and rewrite, after the connection check.
            IsRunning = true;
            await RefreshFromServer();
            IsRunning = false;
        }

        /// <summary>
        /// The trial's assessments from the server into the local database. Copies made offline stay (cancelled
        /// when the assessment they copy is no longer on the server), and so do edits not yet uploaded.
        /// </summary>
        private async Task RefreshFromServer()
        {
            List<Assesment> serverList = await GetAssessmentsServer(Trial.Id);
            // Null when the session expired, the request failed or the body held no list; in each
            // case the local database is left untouched.
            if (serverList == null)
            {
                return;
            }
            List<Assesment> local = await dataService.GetAssessmentsBD(Trial.Id);
            foreach (Assesment assesment in serverList)
            {
                // A local row with the same Id and SaveSer set holds edits not yet uploaded. Its
                // eval number, date, comment and PartRatesPen replace the server values, and
                // SaveSer stays true so WriteAssessments writes it on its own.
                Assesment edited = local.Find(a => a.Id == assesment.Id && a.SaveSer);
                if (edited != null)
                {
                    assesment.EvNumber = edited.EvNumber;
                    assesment.EvDate = edited.EvDate;
                    assesment.Comment = edited.Comment;
                    assesment.PartRatesPen = edited.PartRatesPen;
                    assesment.SaveSer = true;
                }
            }
            // Offline copies aren't on the server, so they are taken from the local rows and
            // written back together with the server list.
            List<Assesment> copies = local.Where(a => a.CopyId > 0).ToList();
            await WriteAssessments(serverList.Concat(copies).ToList());
            // A copy whose source is gone is cancelled. For example, a copy with CopyId 42 is
            // cancelled when the server list has no Id 42, and CancelAssessmentUpdate is given 42.
            foreach (Assesment copy in copies.Where(c => !serverList.Exists(a => a.Id == c.CopyId)))
            {
                await dataService.CancelAssessmentUpdate(copy.CopyId);
            }
            // Reloads so the flags and calendar match the rewritten rows.
            LoadAssessments();
        }

        private async Task WriteAssessments(List<Assesment> list)
        {
            // DeleteAssessment runs for the trial with the new list before any insert.
            await dataService.DeleteAssessment(Trial.Id, list);
            // Rows without SaveSer are inserted in one call, and those with SaveSer are inserted
            // one at a time below.
            await dataService.InsertAssessments(list.Where(a => !a.SaveSer).ToList());
            foreach (Assesment assesment in list.Where(a => a.SaveSer))
            {
                await dataService.InsertAssessment(assesment);
            }
        }

        /// <summary>
        /// Writes the assessments in memory (with their crops) back to the local database.
        /// </summary>
        public async void SaveAssessmentsToDB()
        {
            // Nothing loaded yet means nothing to write.
            if (Assesments == null)
            {
                return;
            }
            await WriteAssessments(Assesments);
        }

        // The menu: upload or delete what is pending in the trial's assessments.
        public ICommand commUpdateImages => new RelayCommand(UpdateImages);

        public ICommand commUpdateGeneralViewsAssessment => new RelayCommand(UpdateGeneralViews);

        public ICommand commDeleteImages => new RelayCommand(DeleteImages);

        public ICommand commDeleteGenearlView => new RelayCommand(DeleteGeneralViews);

        private async void UpdateImages()
        {
            // A fresh EditAssessmentViewModel on MainViewModel runs the upload over all of the
            // trial's loaded assessments.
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
            // Reloaded whatever the user answered.
            LoadAssessments();
        }

        /// <summary>
        /// Deletes the photos not uploaded of a trial, then its assessments' values without photo not uploaded, asking
        /// once (when ask). Null when the user says no, else whether to ask for the next trial.
        /// </summary>
        public static async Task<bool?> DeletePendingSamples(DataService dataService, long trialId, List<Assesment> assesments, string message, bool ask)
        {
            // "NoDelete" from the photo step ends everything with null before any values are
            // touched.
            string result = await dataService.DeleteImagesTrial(trialId, message, ask);
            if (result == "NoDelete")
            {
                return null;
            }
            // Once a step answers "Delete", ask turns false and later steps don't ask again. For
            // example, with ask true, "Delete" here leaves ask false for every assessment in the
            // loop.
            ask = ask && result != "Delete";
            foreach (Assesment assesment in assesments)
            {
                result = await dataService.DeleteCombinationsNoImageTrial(assesment.Id, message, ask);
                // "Cancel" from any assessment stops the rest and returns null.
                if (result == "Cancel")
                {
                    return null;
                }
                ask = ask && result != "Delete";
            }
            // The last ask is returned so a caller going over several trials can carry it to the
            // next one.
            return ask;
        }

        private async void DeleteGeneralViews()
        {
            // One call covers all of the trial's general images and videos, and the list is then
            // reloaded.
            await dataService.DeleteImagesVideosGenTrial(Trial.Id, "Are you sure you want to delete all General Images and Videos not uploaded of this Trial?", true);
            LoadAssessments();
        }

        /// <summary>
        /// Checks the eval number of an assessment copied offline against the server; when it is
        /// taken the user gives another one. Null when the user cancels or the server can't be read.
        /// </summary>
        public async Task<Assesment> ExitEvalNumber(Assesment assesment)
        {
            // The server list is read fresh by the assessment's trial id; null stops the check.
            List<Assesment> serverList = await GetAssessmentsServer(assesment.TrialId);
            if (serverList == null)
            {
                return null;
            }
            string evNumber = assesment.EvNumber;
            // Loops until the number is free. If "001" is taken and the user types "0a2", it is
            // upper-cased to "0A2" and checked again.
            while (serverList.Any(a => a.EvNumber == evNumber))
            {
                // The prompt shows the taken number as its placeholder and accepts at most 3
                // characters; cancel returns null.
                evNumber = await Application.Current.MainPage.DisplayPromptAsync("Eval. number " + evNumber + " already exists",
                    "New Eval. number for the copy of Trial " + assesment.CodeTrial, "ACCEPT", "CANCEL", evNumber, 3);
                if (evNumber == null)
                {
                    return null;
                }
                evNumber = evNumber.ToUpper();
            }
            // The database and the item are changed only when a new number was given.
            if (evNumber != assesment.EvNumber)
            {
                await dataService.SetChangeEvNumber(assesment.Id, evNumber);
                assesment.EvNumber = evNumber;
            }
            // The same object is returned, with its number updated when it changed.
            return assesment;
        }

        /// <summary>
        /// The server's assessment of the trial with this eval number, or null.
        /// </summary>
        public async Task<Assesment> GetAssessNew(long trialId, string evNumber)
        {
            List<Assesment> serverList = await GetAssessmentsServer(trialId);
            // Null when the server can't be read or no assessment has that eval number; otherwise
            // the first match.
            return serverList?.FirstOrDefault(a => a.EvNumber == evNumber);
        }

        /// <summary>
        /// Creates on the server a copy of assessment copyId with a new eval number and date. Offline (not from
        /// the upload) the copy is kept in the local database with CopyId = copyId, for the next upload.
        /// </summary>
        public async Task<bool> goCopyAssessment(long copyId, string evNumber, DateTime evDate, bool fromUpload)
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                // Offline during an upload, nothing is stored and false is returned. Offline from
                // the popup, the copy is kept locally and the list reloaded.
                if (!await apiService.CheckConnectionAsync(url))
                {
                    if (fromUpload)
                    {
                        return false;
                    }
                    // LocalCopy looks the source up in Assesments; if it isn't there, First throws
                    // and the catch returns false.
                    await dataService.InsertAssessment(LocalCopy(copyId, evNumber, evDate));
                    LoadAssessments();
                    return true;
                }
                // Uses MainViewModel's cookies for the session. Redirects are not followed, so an
                // expired session shows up below as 302 Found.
                HttpClientHandler handler = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = MainViewModel.GetInstance().cookies,
                    AllowAutoRedirect = false
                };
                using (var client = new HttpClient(handler))
                using (var formData = new MultipartFormDataContent())
                {
                    // Form fields: the source assessment id, the new eval number and the date.
                    formData.Add(new StringContent(copyId.ToString()), "assessment_id");
                    formData.Add(new StringContent(evNumber), "eval_number");
                    // The date is sent as year-month-day, with two-digit month and day.
                    formData.Add(new StringContent(evDate.ToString("yyyy-MM-dd")), "ev_date");
                    HttpResponseMessage response = await client.PostAsync(url + pref + "/add/assessment_copy/", formData);
                    if (response.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        // Login replaces the whole navigation stack, and the copy ends with false.
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return false;
                    }
                    Response result = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                    // An unreadable or unsuccessful reply shows the server's errors, or a default
                    // text, and returns false.
                    if (result == null || !result.success)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error copy assessment " + evNumber, result?.errors ?? "Fail in the copy try again", "Accept");
                        return false;
                    }
                    if (!fromUpload)
                    {
                        // From the popup, the new copy is pulled into the local database; the
                        // upload path skips this refresh.
                        await RefreshFromServer();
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

        private Assesment LocalCopy(long copyId, string evNumber, DateTime evDate)
        {
            // Copies the source's fields into the new assessment. CopyId links it back, which
            // marks it deletable in LoadAssessments and keeps it through RefreshFromServer.
            Assesment source = Assesments.First(a => a.Id == copyId);
            return new Assesment
            {
                // A local id no server id can take; the upload gives the copy its server id.
                Id = -DateTime.Now.Ticks,
                EvNumber = evNumber,
                EvDate = evDate,
                Use = source.Use,
                User = MainViewModel.GetInstance().Usarname,
                State = source.State,
                Comment = "",
                TrialId = source.TrialId,
                PartsRated = source.PartsRated,
                Class = source.Class,
                SampleTypes = source.SampleTypes,
                Crops = source.Crops,
                CodeTrial = source.CodeTrial,
                NumPlots = source.NumPlots,
                CopyId = copyId
            };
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
                    // Redirects are off, so 302 Found here means the session expired: the app
                    // returns to login and the method returns null.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    // Nulls and unknown fields in the reply are skipped instead of failing the
                    // read.
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };
                    TrialAssesment myAssess = JsonConvert.DeserializeObject<TrialAssesment>(await responseGet.Content.ReadAsStringAsync(), settings);
                    // Null when the body deserializes to nothing or carries no list.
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

        /// <summary>
        /// An assessment of the day tapped in the calendar, for PopupSelectAss.
        /// </summary>
        public class AssessmentDay
        {
            /// <summary>
            /// Bound to the row's tick; GoSelAss reads it back.
            /// </summary>
            public bool Select { get; set; }
            public string EvNumber { get; set; }
            public Assesment Assesment { get; set; }
        }
    }
}
