/*
 * Builds and refreshes the state of the assessment editing screen. The constructor wires the
 * commands and derives the icons and edit rights from the assessment's owner, its evaluation date
 * and the device's connectivity, and the refresh methods repeat that derivation later. Edit rights
 * are recomputed each time from the stored user name and whether the evaluation date is before
 * today, then passed to addDataOrganims to rebuild the displayed data. Subsample counts (part
 * rates) kept as pending records in local storage are replayed by SetPartRates: locally when
 * offline, and through SavePartRatesPen and goSavePartRate when the API answers. The remaining
 * handlers toggle and save notes, change the three-character evaluation code, and renew the login
 * token.
 */
using LanriVia.Common.Interfaces;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region Atributos

        /// <summary>
        /// Public flags shared with the rest of this view model. In the code here, only
        /// isPopupAddOrganism is cleared (by AddPredAss) and PendingUpladComb is cleared (by the
        /// constructor).
        /// </summary>
        public bool isPopopUploadDelete = false;
        public bool isPopupInfo = false;
        public bool isPopupEditCombination = false;
        public bool isPopupAddOrganism = false;
        public bool isPopupChangeGS = false;
        public bool isPopupPrefEva = false;
        public bool boolCancelUpload = false;
        public bool isSampleImages = true;
        private bool _mensajeCompletedPlots = false;
        public bool IsSamplesUpload = false;
        public bool BoolUploadSample = false;
        public bool BoolUploadGeneral = false;
        public bool ChangeCombination = false;
        public bool PendingUpladComb = false;

        public List<Assesment> ListAssessment = new List<Assesment>();
        public int IndListAss = 0;
        private string _colorCarrusel = "#fff";
        private bool isGeneralImage = false;

        private bool isVisibleCarrusel = false;
        
        #endregion

        #region Propiedades

        private string ssuPR = "";

        private long plotId = 0;
        private long numBlock = 1;
        private long numColumnNumber = 1;
        /// <summary>
        /// Grid extents taken in the constructor from the largest Block and ColumnNumber among the
        /// trial's plots. They stay 0 for a trial without plots.
        /// </summary>
        private long maxBlock = 0;
        private long maxColumnNumber = 0;
        private long numPlotCom = 1;
        private long numSampCom = 1;
        private long treatmentCom = 0;

        public long numMaxSample = 0;
        public long partRatesId = 0;
        public bool isImage = false;
        public bool isUpload = false;

        public bool isAuto = false;

        private List<string> AllListElment = new List<string>();

        private string _txtChangeSamGen = "Change to General images/videos";
        private bool _isVisibleMenssage1 = false;
        private bool _isVisibleMenssage2 = false;
        private bool _isVisibleMenssage3 = false;
        private bool _isYesEdit = true;
        private bool _isOkEdit = false;
        private bool _visibleChecImg = true;

        private bool _repeatMessage = false;

        public string AllNumber = "";

        /// <summary>
        /// Cleared by the constructor, EditAssessmentViewModelNew and EditAssessmentViewModelCam
        /// before the screen data is rebuilt.
        /// </summary>
        public bool isUploadAnalysis = false;
        
        #endregion

        #region Constructores

        /// <summary>
        /// Constructor usado para obtener todos los datos de las demás páginas
        /// </summary>
        public EditAssessmentViewModel(Assesment assesment, Trial trial)
        {
            // Any exception here is written to the console and reported through App Center
            // Crashes. The object keeps whatever state was set before the throw.
            try
            {
                isUploadAnalysis = false;
                // DateAssessment starts with VisibleNotas false, so the first build shows the
                // notes closed. GoNotesCommand later passes the negation of this flag to
                // addDataOrganims.
                EditAssessmentClass aux = new EditAssessmentClass();
                IsWaiting = true;
                aux.VisibleNotas = false;
                PendingUpladComb = false;
                DateAssessment = aux;
                // The services must exist before AddPredAss and SetPartRates run below, because
                // both check the connection and read local storage through them.
                this.apiService = new ApiService();
                this.dataService = new DataService();
                this.Assesment = assesment;
                this.trial = trial;
                // A trial with no plots has no grid (0), as Max of an empty list throws.
                maxBlock = trial.Plots.Max(x => (long?)x.Block) ?? 0;
                maxColumnNumber = trial.Plots.Max(x => (long?)x.ColumnNumber) ?? 0;
                ValueSampleSize = "";
                ValueSubSampleSize = "";
                ValueGsFrom = "";
                ValueGsto = "";
                ImageFullScreen = "ic_fullscreen.png";
                SizePhoto = 350;
                RowCarrusel = "1";
                RowSpanCarrusel = "1";
                isUploadAnalysis = false;
                // Only the date parts are compared, so an assessment dated any time today still
                // counts as current. One dated yesterday at 23:59 is past and gets a blank camera
                // icon.
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    IconCamara = "";
                }
                else
                {
                    IconCamara = "ic_camera.png";
                }
                // The returned task is not awaited, so the constructor carries on while AddPredAss
                // runs. AddPredAss does its work only when the API cannot be reached.
                AddPredAss();
                // The constructor and UpdateDatasNow read the "UserName" property, while the other
                // methods read "LastUserName". A missing key throws and lands in the catch below.
                string currentUser = Xamarin.Forms.Application.Current.Properties["UserName"].ToString();
                // The add-organism icon is shown only to the assessment's owner, and only while
                // the evaluation date is today or later.
                if (assesment.User != currentUser || Assesment.EvDate.Date < DateTime.Now.Date )
                {
                    _iconAddOrgPre = "";
                }
                else
                {
                    _iconAddOrgPre = "ic_add_circle_outline";
                }
                // eDate is true only for the owner of an assessment dated today or later. It is
                // the second argument of every addDataOrganims call in this file.
                bool eDate = assesment.User == currentUser;
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    eDate = false;
                }

                // First build of the organism data, with notes closed and no part rate to apply
                // (0, 0).
                addDataOrganims(false, eDate, assesment.EvNumber, 0, 0, false);
                comUpload = new Command(goUpload);
                comCombination = new Command(goCombination);
                goCamera = new Command(goToCamera);
                CommChangeSampleGeneral = new Command(goChangeSampleGeneral);
                CommSetting = new Command(goCommSetting);
                CommSamplesDetails = new Command(goSamplesDetails);
                commDeleteImages = new Command(DeleteAllSampleAssessment);
                commDeleteGenearlView = new Command(DeleteGeneralView);
                commUpdateImages = new Command(UpdateImagesAssessment);
                commUpdateGeneralViewsAssessment = new Command(UpdateGeneralViewsAssessment);
                ButCancelUpload = new Command(goCancelUpload);
                SelectPlotCarrusel = new Command(GoSelectPlotCarrusel);
                SelectSampleCarrusel = new Command(GoSelectSampleCarrusel);
                SelectPRCarrosuel = new Command(GoSelectPRCarrosuel);
                IconUpload = "ic_upload.png";
                // Upload icon rule: with WifiConnection set to "True", WiFi is required; with any
                // other stored value, cellular or WiFi is enough; with no stored value, WiFi is
                // required. For example, a phone on cellular only with the setting "False" keeps
                // ic_upload.png.
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                    else
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.Cellular) && !profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                }
                else
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        IconUpload = "ic_upload_off.png";
                    }
                }
                
                // A cancelled assessment always shows the cancel icon, whatever the connectivity.
                if(assesment.CancelAssessment)
                {
                    IconUpload = "ic_cancel.png";
                }
                // true is passed here, as in UpdateDatasNow and EditAssessmentViewModelCam;
                // EditAssessmentViewModelNew passes false.
                UpdateSettingAssessment(true);
                // Not awaited. Pending subsample counts are applied while the constructor
                // finishes.
                SetPartRates(Assesment.Id);

                // Runs last, after the data, commands and settings above are in place.
                UpdateAllPredefinedEvaluations();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }


        /// <summary>
        /// Repeats the constructor's refresh of organism data, upload icon, settings and part
        /// rates, but does not touch predefined evaluations or commands. It has no catch, so a
        /// missing "UserName" key throws out of it.
        /// </summary>
        public async void UpdateDatasNow()
        {
            string currentUser = Xamarin.Forms.Application.Current.Properties["UserName"].ToString();
            bool eDate = Assesment.User == currentUser;
            if(Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }

            addDataOrganims(false, eDate, Assesment.EvNumber, 0, 0, false);
            IconUpload = "ic_upload.png";
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("WifiConnection"))
            {
                if (Xamarin.Forms.Application.Current.Properties["WifiConnection"].ToString() == "True")
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        IconUpload = "ic_upload_off.png";
                    }
                }
                else
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.Cellular) && !profiles.Contains(ConnectionProfile.WiFi))
                    {
                        IconUpload = "ic_upload_off.png";
                    }
                }
            }
            else
            {
                var profiles = Connectivity.ConnectionProfiles;
                if (!profiles.Contains(ConnectionProfile.WiFi))
                {
                    IconUpload = "ic_upload_off.png";
                }
            }
            if (assesment.CancelAssessment)
            {
                IconUpload = "ic_cancel.png";
            }
            UpdateSettingAssessment(true);
            SetPartRates(Assesment.Id);
        }


        /// <summary>
        /// Applies the pending subsample counts for assessment idAss. When the API is unreachable
        /// it replays them from local storage; otherwise it hands off to SavePartRatesPen.
        /// </summary>
        async public void SetPartRates(long idAss)
        {
            string urlC = Application.Current.Resources["UrlAPI"].ToString();
            bool connection = await apiService.CheckConnectionAsync(urlC);
            if (!connection)
            {
                // A null list means nothing is done. Each record is saved again locally, and the
                // display is rebuilt once per record.
                List<PartRatePen> prPen = await dataService.GetPartRatePen(idAss);
                if(prPen != null)
                {
                    string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
                    bool eDate = Assesment.User == currentUser;
                    if (Assesment.EvDate.Date < DateTime.Now.Date)
                    {
                        eDate = false;
                    }
                    string evNum = Assesment.EvNumber;
                    foreach (PartRatePen partRate in prPen)
                    {
                        // On a successful local save the record's part-rated id and count are
                        // shown; on failure the data is rebuilt with no part rate (0, 0).
                        bool savePRP = await dataService.SavePartRatePen(partRate.IdAssessment, partRate.IdPartRated, partRate.Resul);
                        if(savePRP)
                        {
                            addDataOrganims(false, eDate, evNum, partRate.IdPartRated, partRate.Resul, false);
                        }
                        else
                        {
                            addDataOrganims(false, eDate, evNum, 0, 0, false);
                        }

                    }

                }
            }
            else
            {
                // Not awaited, so SetPartRates returns before the server upload finishes.
                SavePartRatesPen(Assesment.Id);
            }
        }

        /// <summary>
        /// Uploads every pending subsample count for idAss to the server when the API answers.
        /// Accepted counts are copied into the assessment, and the pending store is cleared only if
        /// all of them were accepted.
        /// </summary>
        async public Task SavePartRatesPen(long idAss)
        {
            string urlC = Application.Current.Resources["UrlAPI"].ToString();
            bool connection = await apiService.CheckConnectionAsync(urlC);
            if (connection)
            {
                List<PartRatePen> prPen = await dataService.GetPartRatePen(idAss);
                if (prPen != null)
                {
                    string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
                    bool eDate = Assesment.User == currentUser;
                    string evNum = Assesment.EvNumber;
                    // allSent turns false at the first rejected record and stays false. With
                    // records A accepted and B rejected, neither is deleted, so A is sent again on
                    // the next call.
                    bool allSent = true;
                    foreach (PartRatePen partRate in prPen)
                    {
                        bool correct = await goSavePartRate(Assesment.Id, partRate.IdPartRated, partRate.Resul);
                        allSent = allSent && correct;
                        if (correct)
                        {
                            addDataOrganims(false, eDate, evNum, partRate.IdPartRated, partRate.Resul, false);
                        }
                        else
                        {
                            addDataOrganims(false, eDate, evNum, 0, 0, false);
                        }
                        // Only a count the server took is kept in the assessment's combinations.
                        if (correct)
                        {
                            // Every combination, across all crops and organisms, whose
                            // PartRated.Id matches the record gets the accepted count. A part rate
                            // shared by several combinations updates them all.
                            foreach (Crop crop in Assesment.Crops)
                            {
                                foreach (Organism org in crop.Organisms)
                                {
                                    foreach (Combination comb in org.Combinations)
                                    {
                                        if (comb.PartRated.Id == partRate.IdPartRated)
                                        {
                                            comb.Subsamples_number = partRate.Resul;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The Count check skips deleting and saving when the pending list came back
                    // empty.
                    if (allSent && prPen.Count > 0)
                    {
                        await dataService.DeletePartRatesPen(idAss);
                        Assesment.PartRatesPen = null;
                        // The assessment is saved through the shared TrialAssessments after
                        // PartRatesPen is cleared, so the stored copy no longer holds the pending
                        // counts.
                        MainViewModel.GetInstance().TrialAssessments.SaveAssessmentsToDB();
                    }
                }
            }
        }



        /// <summary>
        /// Posts one subsample count to /edit/assessment_subsamples/ and returns true only when the
        /// server reports success. An unreachable API, an expired session, a rejected change or any
        /// exception yields false.
        /// </summary>
        public async Task<bool> goSavePartRate(long idAssessment, long idPartRate, long valuePR)
        {
            try
            {
                // A fresh ApiService replaces the shared field before the connection check.
                this.apiService = new ApiService();
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                bool connection = await apiService.CheckConnectionAsync(urlC);
                if (!connection)
                {
                    return false;
                }
                // When no session cookies are held, it logs in again with the last user name and
                // the password from SecureStorage to fill MainViewModel's cookie container before
                // posting.
                if(MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string loginUrl = Application.Current.Resources["UrlAPI"].ToString();
                    string loginPref = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await SecureStorage.GetAsync("LastPassword");
                    await MainViewModel.GetInstance().Login.GetCookiesAsync(loginUrl, loginPref, "/auth/login/", userN, passW);
                }

                System.Net.Http.HttpContent id_assessment = new StringContent(idAssessment.ToString());
                System.Net.Http.HttpContent id_part_rated = new StringContent(idPartRate.ToString());
                System.Net.Http.HttpContent value = new StringContent(valuePR.ToString());
                // The handler uses the shared cookie container so the post carries the session.
                // Redirects are not followed, so a redirect to login comes back as a 302 status
                // instead of a login page.
                HttpClientHandler clientHndlr = new HttpClientHandler
                {
                    UseCookies = true
                };
                
                clientHndlr.CookieContainer = MainViewModel.GetInstance().cookies;
                clientHndlr.AllowAutoRedirect = false;
                using (var client = new System.Net.Http.HttpClient(clientHndlr))
                {
                    using (var formData = new System.Net.Http.MultipartFormDataContent())
                    {
                        // Multipart form fields expected by the endpoint: assessment, part_rated
                        // and value, each sent as the decimal text of the number.
                        formData.Add(id_assessment, "assessment");
                        formData.Add(id_part_rated, "part_rated");
                        formData.Add(value, "value");

                        string urlNew = Application.Current.Resources["UrlAPI"].ToString() + Application.Current.Resources["PrefAPI"].ToString();
                        HttpResponseMessage response = await client.PostAsync(urlNew + "/edit/assessment_subsamples/", formData);

                        // A 302 Found is taken as an expired session. The user is alerted and the
                        // main page is replaced by the login page.
                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return false;
                        }
                        // Any other status is read as a JSON Response, and its success flag
                        // decides the result. A body that does not parse throws and is caught
                        // below.
                        string resultJSON = await response.Content.ReadAsStringAsync();
                        Response result = JsonConvert.DeserializeObject<Response>(resultJSON);
                        if (!result.success)
                        {
                            await Application.Current.MainPage.DisplayAlert("Error change subsamples", "Fail in the change try again", "ACCEPT");
                            System.Diagnostics.Debug.WriteLine("ERROR update");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return false;
            }
        }

        
        /// <summary>
        /// Requests a new token from /auth/login/ using the last user name and the password saved
        /// in SecureStorage. On success it stores the token and user in MainViewModel and refreshes
        /// the saved credentials; it returns false when the request fails.
        /// </summary>
        public async Task<bool> GetToken()
        {
            string userN = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
            string passW = await SecureStorage.GetAsync("LastPassword");


            string urlC = Application.Current.Resources["UrlAPI"].ToString();
            TokenRequest request = new TokenRequest
            {
                username = userN,
                password = passW,
            };
            string pref = Application.Current.Resources["PrefAPI"].ToString();
            Response response = await apiService.GetTokenAsync(urlC, pref, "/auth/login/", request);
            if (!response.IsSuccess)
            {
                return false;
            }

            TokenResponse token = (TokenResponse)response.Result;
            var mainViewModel = MainViewModel.GetInstance();
            mainViewModel.Token = token;
            mainViewModel.Usarname = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
            Xamarin.Forms.Application.Current.Properties["UserName"] = userN;
            // The same password is stored under both "Password" and "LastPassword", and the user
            // name under both "UserName" and "LastUserName".
            await SecureStorage.SetAsync("Password", passW);

            //save user and pass in preferencese
            Xamarin.Forms.Application.Current.Properties["LastUserName"] = userN; //Última sesión
            await SecureStorage.SetAsync("LastPassword", passW); //Última sesión
            // Writes the Application.Properties changes to storage so they survive a restart.
            await Application.Current.SavePropertiesAsync();

            return true;
        }

        /// <summary>
        /// Works only when the API is unreachable. It adds each predefined evaluation stored
        /// locally for this assessment, one after another, then rebuilds the screen and closes the
        /// top popup.
        /// </summary>
        public async Task AddPredAss()
        {
            string urlC = Application.Current.Resources["UrlAPI"].ToString();
            bool connection = await apiService.CheckConnectionAsync(urlC);
            if (!connection)
            {
                List<PredefinedEvaluationBD> listPred = await dataService.GetPredefinedEvaluationAss(this.Assesment.Id);
                foreach(PredefinedEvaluationBD predIns in listPred)
                {
                    await AddPredefiedAssessment(predIns);
                }

                // The rebuild runs after all additions have been awaited, so it shows every added
                // evaluation.
                EditAssessmentViewModelNew(this.Assesment, this.trial);
                isPopupAddOrganism = false;
                var popupStack = PopupNavigation.Instance.PopupStack;
                // Only one popup is popped, and only if at least one is open.
                if (popupStack.Count >= 1)
                {
                    await PopupNavigation.Instance.PopAsync(true);
                }
            }
        }
        #endregion



        /// <summary>
        /// Refreshes camera and add-organism icons, organism data, upload icon, settings and part
        /// rates. Past-date checks read the Assesment property, while ownership, evaluation number,
        /// cancel flag and part-rate id come from the assesment argument.
        /// </summary>
        public void EditAssessmentViewModelNew(Assesment assesment, Trial trial)
        {
            try
            {
                IsWaiting = true;
                isUploadAnalysis = false;
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    IconCamara = "";
                }
                else
                {
                    IconCamara = "ic_camera.png";
                }
                string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
                bool eDate = assesment.User == currentUser;
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    eDate = false;
                }
                if (assesment.User != currentUser || Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    _iconAddOrgPre = "";
                }
                else
                {
                    _iconAddOrgPre = "ic_add_circle_outline";
                }
                addDataOrganims(false, eDate, assesment.EvNumber, 0, 0, false);

                IconUpload = "ic_upload.png";
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                    else
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.Cellular) && !profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                }
                else
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        IconUpload = "ic_upload_off.png";
                    }
                }
                if (assesment.CancelAssessment)
                {
                    IconUpload = "ic_cancel.png";
                }
                UpdateSettingAssessment(false);
                SetPartRates(assesment.Id);
                // Only this refresh resets IsWaiting to false, and only when no exception was
                // thrown before this point.
                IsWaiting = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Same refresh as EditAssessmentViewModelNew, except that it passes true to
        /// UpdateSettingAssessment and leaves IsWaiting set to true.
        /// </summary>
        public void EditAssessmentViewModelCam(Assesment assesment, Trial trial)
        {
            try
            {
                isUploadAnalysis = false;
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    IconCamara = "";
                }
                else
                {
                    IconCamara = "ic_camera.png";
                }
                IsWaiting = true;
                string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
                bool eDate = assesment.User == currentUser;
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    eDate = false;
                }
                if (assesment.User != currentUser || Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    _iconAddOrgPre = "";
                }
                else
                {
                    _iconAddOrgPre = "ic_add_circle_outline";
                }
                addDataOrganims(false, eDate, assesment.EvNumber, 0, 0, false);

                IconUpload = "ic_upload.png";
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                    else
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.Cellular) && !profiles.Contains(ConnectionProfile.WiFi))
                        {
                            IconUpload = "ic_upload_off.png";
                        }
                    }
                }
                else
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        IconUpload = "ic_upload_off.png";
                    }
                }
                if (assesment.CancelAssessment)
                {
                    IconUpload = "ic_cancel.png";
                }
                UpdateSettingAssessment(true);
                SetPartRates(assesment.Id);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Rebuilds only the organism data, using the current ownership and date rule. Icons and
        /// settings are left as they are.
        /// </summary>
        public void EditAssessmentViewNew()
        {
            try { 
            string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
            bool eDate = Assesment.User == currentUser;
            if (Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }
                addDataOrganims(false, eDate, Assesment.EvNumber, 0, 0, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Toggles the notes area by passing the negation of DateAssessment.VisibleNotas. For
        /// example, closed notes (false) are rebuilt with true.
        /// </summary>
        async public void GoNotesCommand()
        {
            string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
            bool eDate = Assesment.User == currentUser;
            if (Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }
            addDataOrganims(!DateAssessment.VisibleNotas, eDate, Assesment.EvNumber, 0, 0, false);
        }
        /// <summary>
        /// Copies the edited comment into the assessment, rebuilds with notes closed and editing
        /// on, then saves the code, date and comment through goSaveAssessment.
        /// </summary>
        async public void GoSaveNotesCommand()
        {
            Assesment.Comment = DateAssessment.Comment;
            addDataOrganims(false, true, Assesment.EvNumber, 0, 0, false);
            goSaveAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment);
        }

        async public void ShowMessageComm()
        {
            await Application.Current.MainPage.DisplayAlert("Warning","Updating is pending in the server", "Accept");
        }

        /// <summary>
        /// Lets the owner change the evaluation number of an assessment dated today or later;
        /// everyone else gets no prompt. The number must be exactly three characters and is stored
        /// in upper case.
        /// </summary>
        async public void GoSelectCode()
        {
            if (Assesment.EvDate.Date < DateTime.Now.Date) return;
            string currentUser = Xamarin.Forms.Application.Current.Properties["LastUserName"].ToString();
            bool isOwner = Assesment.User == currentUser;
            if (isOwner)
            {
                string oldEvNumber = Assesment.EvNumber;
                // The prompt limits input to 3 characters and shows the current number both as
                // placeholder and initial value. Cancel returns null, which skips everything.
                string result = await Application.Current.MainPage.DisplayPromptAsync("Eval. number", "", "ACCEPT", "CANCEL", Assesment.EvNumber, 3, null, Assesment.EvNumber);
                if (result != null)
                {
                    if (result.Count() == 3)
                    {
                        // The comparison is made before upper-casing, so typing "abc" over "ABC"
                        // counts as a change and is saved again as "ABC".
                        if (oldEvNumber != result)
                        {
                            Assesment.EvNumber = result.ToUpper();
                            DateAssessment.Code = result.ToUpper();
                            // The notes visibility is kept as it was, and editing stays on while
                            // the new code is shown and saved.
                            addDataOrganims(DateAssessment.VisibleNotas, true, Assesment.EvNumber, 0, 0, false);
                            goSaveAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment);
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Incorrect length", "Eval. number must be 3 characters", "ACCEPT");
                    }
                }

            }
        }
    }
}
