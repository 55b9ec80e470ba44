/*
 * Saves an edited assessment's number, date and comment to the server, and starts the sample and
 * general-view upload chains for one assessment, one trial or every trial. It also runs the checks
 * shown before leaving or uploading an assessment. goSaveAssessment uses IsEnable as a busy guard
 * and checks connectivity. If the shared cookie container is empty, it logs in again before
 * posting a multipart form, and when offline or on failure it falls back to a local update. The
 * upload entry points fill ListAssessment, reset IndListAss to 0 and pass the first entry to the
 * per-assessment upload methods, leaving the list, the index and the recorded request in shared
 * state. ShowMessageBack, ShowMessageComplete and goUpload sort samples by the same tests: a real
 * image versus the "NoImages.png" placeholder, and a combination string of at least 4 characters.
 * They then pick a popup, whose commands run UploadAll or UploadGeneralImage and close the top
 * popup.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using LanriVia.UIForms.Views;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;
using System.Linq;
using LanriVia.Common.Interfaces;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Essentials;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using Xamarin.CommunityToolkit.ExtensionMethods;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sends idAssess, evNumber, evDate and comment to the edit endpoint, but every local
        /// database write below takes its values from Assesment and DateAssessment rather than from
        /// these parameters. The last argument of UpadateAssessment is true on each offline, failed
        /// or exception path, and false only after the server reports success.
        /// </summary>
        public async Task goSaveAssessment(long idAssess, string evNumber, DateTime evDate, string comment)
        {
            try
            {
                // IsEnable works as a busy flag here: false means idle, so a second call made
                // while one is running does nothing. Every exit path below, including the catch,
                // sets it back to false together with IsRunning.
                if (IsEnable == false)
                {
                    IsEnable = true;
                    IsRunning = true;
                    PenUpload = "";

                    string urlC = Application.Current.Resources["UrlAPI"].ToString();

                    bool connection = await apiService.CheckConnectionAsync(urlC);

                    if (connection == false) // Internet Connection
                    {
                        await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                        // Offline: the edit is kept only in the local database, with the flag set
                        // to true, and nothing is sent.
                        dataService.UpadateAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment, true); // Sin conexion a Internet

                        var userN = Application.Current.Properties["LastUserName"].ToString();
                        var evNum = Assesment.EvNumber;
                        // eDate is true only when the assessment belongs to the last logged-in
                        // user and its date is today or later. For example, a matching user with
                        // an assessment dated yesterday gets false, and so does a different user
                        // with any date.
                        bool eDate = Assesment.User == userN ? true : false;
                        if(Assesment.EvDate.Date < DateTime.Now.Date)
                        {
                            eDate = false;
                        }

                        // Passes the edit-allowed flag worked out above, together with the
                        // assessment's evaluation number.
                        addDataOrganims(false, eDate,evNum, 0,0, true);

                        IsEnable = false;
                        IsRunning = false;
                        return;
                    }

                    // Con Internet

                    if((MainViewModel.GetInstance().cookies == null) || (MainViewModel.GetInstance().cookies.Count < 1))
                    {

                        // With no session cookies, the code logs in again using the last user name
                        // and the password kept in SecureStorage, which fills MainViewModel's
                        // shared cookie container that the handler below sends with the request.
                        var urlc = Application.Current.Resources["UrlAPI"].ToString();
                        var prefc = Application.Current.Resources["PrefAPI"].ToString();
                        var userN = Application.Current.Properties["LastUserName"].ToString();
                        var passW = await SecureStorage.GetAsync("LastPassword");
                        await MainViewModel.GetInstance().Login.GetCookiesAsync(urlc, prefc, "/auth/login/", userN, passW);

                        Uri uri = new Uri(urlc + prefc + "/auth/login/");
                        IEnumerable<Cookie> responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                    }

                    // Each form field is a separate string part; the date keeps only year, month
                    // and day, with zero-padded month and day, and drops the time.
                    HttpContent idAssesContent = new StringContent(idAssess.ToString());

                    HttpContent evNumberContent = new StringContent(evNumber);

                    HttpContent evDateContent = new StringContent(evDate.ToString("yyyy-MM-dd"));

                    // Starts as an empty part, but it is added to the form only when comment is
                    // not null: a null comment leaves the field out entirely, while an empty
                    // string is still sent.
                    HttpContent commentContent = new StringContent("");
                    if (comment != null)
                    {
                        commentContent = new StringContent(comment);


                    }

                    IApiService config = DependencyService.Get<IApiService>();
                    HttpClientHandler handler = new HttpClientHandler() { UseCookies = true };


                    var url = Application.Current.Resources["UrlAPI"].ToString();
                    var pref = Application.Current.Resources["PrefAPI"].ToString();

                    // The handler shares the cookie container so the session travels with the
                    // POST. Redirects are not followed, so a redirect reply comes back as its own
                    // status code and is what the Found check below detects.
                    handler.CookieContainer = MainViewModel.GetInstance().cookies;
                    handler.AllowAutoRedirect = false;

                    using (var client = new HttpClient(handler))
                    {
                        using (var formData = new MultipartFormDataContent())
                        {
                            formData.Add(idAssesContent, "assessment");
                            formData.Add(evNumberContent, "ev_number");
                            formData.Add(evDateContent, "ev_date");
                            if (comment != null)
                            {
                                formData.Add(commentContent, "comment");
                            }

                            var urlNew = url + pref;

                            // The endpoint is the UrlAPI resource, followed by PrefAPI, followed
                            // by "/edit/assessment/".
                            HttpResponseMessage response = await client.PostAsync(urlNew + "/edit/assessment/", formData);

                            // A 302 Found is treated as an expired session: the app goes back to a
                            // new login page, and the local database is not touched on this path.
                            if (response.StatusCode == HttpStatusCode.Found)
                            {
                                await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");

                                Application.Current.MainPage = new NavigationPage(new LoginPage());
                                IsRunning = false;
                                IsEnable = false;
                                return;
                            }

                            string resultJSON = await response.Content.ReadAsStringAsync();
                            // If the body deserializes to null, reading success throws, and the
                            // catch block handles it like a connection failure.
                            Response result = JsonConvert.DeserializeObject<Response>(resultJSON);
                            if (result.success != true) // Resultado sin exito code<>"200"
                            {
                                // Si entro en este if es porque no existe el assessment en el servidor o 
                                // hay un error en los datos del request, en cualquiera de los dos casos se debe mirar si
                                // esta el Asses en el servidor, si esta el det datos esta mal, si no esta, prque no existe 
                                // y debemos eliminarlo del celular y de la bd

                                if (result.Result == null || (result.Message != null && result.Message.Contains("Wrong parameters")))
                                {
                                    // With no Result, or a message containing "Wrong parameters",
                                    // the code asks the server whether the assessment still
                                    // exists. If GetAssessment returns null, the assessment is
                                    // deleted locally, the page is popped and the trial's
                                    // assessment list is reopened. If it still exists, control
                                    // falls through to the generic failure below.
                                    Assesment exitAss = await GetAssessment(trial.Id, idAssess);
                                    if (exitAss == null)
                                    {
                                        await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server databases",
                                            "Trial " + trial.Code + " Assessment " + Assesment.EvNumber + ":" + Environment.NewLine +
                                            "This Assessment can not be updated because it doesn't exist in the server." + Environment.NewLine + "It will be removed from the app!", "Accept");
                                        await dataService.DeleteAssessmentNotUpload(idAssess);
                                        await Application.Current.MainPage.Navigation.PopAsync(false);

                                        MainViewModel mainViewModel = MainViewModel.GetInstance();
                                        mainViewModel.GoTrialAssessmentsViewModel();
                                        IsRunning = false;
                                        IsEnable = false;
                                        return;
                                    }
                                }

                                // Generic failure: the user sees two alerts, and the edit is
                                // stored locally with the flag set to true.
                                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                                dataService.UpadateAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment, true); // Sin conexion a Internet

                                IsRunning = false;
                                IsEnable = false;
                                await Application.Current.MainPage.DisplayAlert("Error edit assessment", "Fail in the update try again", "ACCEPT");
                                System.Diagnostics.Debug.WriteLine("ERROR update");
                                return;
                            }

                            // Success: the same local update is made, with the flag set to false.
                            dataService.UpadateAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment, false);

                            IsRunning = false;
                            IsEnable = false;

                            return;


                        }
                    }
                }

            }

            catch (Exception ex)
            {
                // Any exception, including one from the network or deserialization, ends here: the
                // user is alerted, the busy flags are cleared, the edit is stored locally with the
                // flag set to true, and the error is reported to App Center Crashes.
                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");
                IsRunning = false;
                IsEnable = false;
                dataService.UpadateAssessment(Assesment.Id, DateAssessment.Code, DateAssessment.EvDate, Assesment.Comment, true); // Sin conexion a Internet
                Crashes.TrackError(ex);
                return;
            }
        }

        /// <summary>
        /// The typeUpload value decides what is loaded: "ALL" reads every assessment, "TRIAL" reads
        /// those of idTrial, and any other value reads the single assessment idAssessment. A null
        /// or empty list starts nothing. Otherwise UploadGeneralImage is called with the first
        /// entry's trial id, assessment id and trial code.
        /// </summary>
        public async Task UploadImagesVideos(string typeUpload, long idTrial, long idAssessment)
        {
            if (typeUpload == "ALL")
            {
                ListAssessment = await dataService.GetAllAssessments();

            }
            else
            {
                if (typeUpload == "TRIAL")
                {
                    ListAssessment = await dataService.GetAssessmentsBD(idTrial);
                }
                else
                {
                    ListAssessment = await dataService.GetAssessmentBD(idTrial, idAssessment);
                }
            }

            if (ListAssessment != null && ListAssessment.Count > 0)
            {
                IndListAss = 0;
                await UploadGeneralImage(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial);
            }



        }

        /// <summary>
        /// The view model the trial-wide and all-trials upload chains run in (TrialsPage, TrialAssessmentsPage
        /// menus): no assessment is open, the chains read each assessment from the local database.
        /// </summary>
        public EditAssessmentViewModel()
        {
            this.apiService = new ApiService();
            this.dataService = new DataService();
            // The cancel button of the upload popups is bound to goCancelUpload.
            ButCancelUpload = new Command(goCancelUpload);
        }

        /// <summary>
        /// Starts the sample upload chain. isGeneralViewsUpload is set to false, so the
        /// general-views pass belongs to this run, and the request is stored in typeUploadIV,
        /// idTrialIV and idAssessmentIV. BoolUploadSample and BoolUploadGeneral are cleared first.
        /// </summary>
        public async Task UploadAllSamples(string typeUpload, long idTrial, long idAssessment, List<Assesment> listAss = null, List<Trial> listTrials = null)
        {
            RepeatMessage = false;
            isGeneralViewsUpload = false;

            typeUploadIV = typeUpload;
            idTrialIV = idTrial;
            idAssessmentIV = idAssessment;

            IsSamplesUpload = true;
            BoolUploadSample = false;
            BoolUploadGeneral = false;

            if (typeUpload == "ALL")
            {
                VisibleChecImg = true;
                AllListAssessment = await dataService.GetAllAssessments(listTrials);
                // Sorting by TrialId groups each trial's assessments together. For example,
                // assessments from trials 7, 3 and 7 become 3, 7, 7, so the first trial loaded
                // into ListAssessment below is trial 3, while AllListAssessment keeps every trial.
                AllListAssessment = AllListAssessment.OrderBy(n => n.TrialId).ToList();
                // When there are no assessments in any of the listed trials, the user is told
                // there is nothing to upload, and ListAssessment is left as it was.
                if (AllListAssessment != null && AllListAssessment.Count() > 0)
                {
                    ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[0].TrialId);
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Upload All Samples", "There are no Samples to upload", "Accept");
                    return;
                }
            }
            else
            {
                if (typeUpload == "TRIAL")
                {
                    VisibleChecImg = true;
                    // When the caller passes an assessment list, it is used as given instead of
                    // being read from the database for idTrial.
                    if (listAss == null)
                    {
                        ListAssessment = await dataService.GetAssessmentsBD(idTrial);
                    }
                    else
                    {
                        ListAssessment = listAss;
                    }

                }
                else
                {
                    // A single-assessment upload hides the checkbox image that the trial and
                    // all-trials runs show.
                    VisibleChecImg = false;
                    ListAssessment = await dataService.GetAssessmentBD(idTrial, idAssessment);
                }
            }

            if (ListAssessment != null && ListAssessment.Count > 0)
            {
                // The chain begins at index 0, with AllNumber cleared and ActualTrialId set to the
                // first entry's trial, before the first assessment's samples are handed to
                // goUploadSamplesAssessment.
                IndListAss = 0;
                AllNumber = "";
                ActualTrialId = ListAssessment[IndListAss].TrialId;
                await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial,
                        ListAssessment[IndListAss].EvNumber);
            }
        }

        // Which run the general-views popup belongs to: UploadAllGeneralViews, or the general-views pass of
        // UploadAllSamples (which goes on with the next trial's samples).
        private bool isGeneralViewsUpload;

        /// <summary>
        /// Mirrors UploadAllSamples for general images and videos, with three differences:
        /// isGeneralViewsUpload is true, the "ALL" branch reads every assessment without a trial
        /// filter, and the first entry goes to goUploadGeneralViewsAssessment.
        /// </summary>
        public async Task UploadAllGeneralViews(string typeUpload, long idTrial, long idAssessment, List<Assesment> listAss = null)
        {
            RepeatMessage = false;
            isGeneralViewsUpload = true;
            typeUploadIV = typeUpload;
            idTrialIV = idTrial;
            idAssessmentIV = idAssessment;

            IsSamplesUpload = true;
            BoolUploadSample = false;
            BoolUploadGeneral = false;

            if (typeUpload == "ALL")
            {
                VisibleChecImg = true;
                AllListAssessment = await dataService.GetAllAssessments();
                AllListAssessment = AllListAssessment.OrderBy(n => n.TrialId).ToList();
                if (AllListAssessment != null && AllListAssessment.Count() > 0)
                {
                    ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[0].TrialId);
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Upload General Views", "There are no General Images or Videos to upload", "Accept");
                    return;
                }
            }
            else
            {
                if (typeUpload == "TRIAL")
                {
                    VisibleChecImg = true;
                    if (listAss == null)
                    {
                        ListAssessment = await dataService.GetAssessmentsBD(idTrial);
                    }
                    else
                    {
                        ListAssessment = listAss;
                    }
                }
                else
                {
                    VisibleChecImg = false;
                    ListAssessment = await dataService.GetAssessmentBD(idTrial, idAssessment);
                }
            }

            if (ListAssessment != null && ListAssessment.Count > 0)
            {
                IndListAss = 0;
                AllNumber = "";
                ActualTrialId = ListAssessment[IndListAss].TrialId;
                await goUploadGeneralViewsAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial,
                        ListAssessment[IndListAss].EvNumber);
            }

        }


        /// <summary>
        /// Returns true when back navigation may go ahead without a popup, and false after pushing
        /// PopupUploadMessageEdit. If the "NotificationsAssessment" property exists and is anything
        /// other than "TRUE" in any letter case, the method returns true at once; a missing key
        /// means the checks run.
        /// </summary>
        public async Task<bool> ShowMessageBack() // Mensaje que aparece al presionar el boton de regreso
        {
            try
            {

                IndicatorMessageEdit = false;

                if (Application.Current.Properties.ContainsKey("NotificationsAssessment"))
                {
                    if (Application.Current.Properties["NotificationsAssessment"].ToString().ToUpper() != "TRUE")
                    {
                        return true;
                    }
                }

                List<Sample> samplesAssessment = await dataService.GetSamplesBD(Assesment.TrialId, Assesment.Id);
                List<Sample> listSampleUpload = new List<Sample>();

                List<Sample> samplesUpload = new List<Sample>();

                foreach (Sample samp in samplesAssessment)
                {                    
                    // A sample counts as uploadable if it is marked for upload with a real image,
                    // or if its combination string has at least 4 characters.
                    if ((samp.forUpload == true && samp.ImageLocal != "NoImages.png") || (samp.Combinations.Length >= 4))
                    {
                        samplesUpload.Add(samp);
                    }
                }                

                List<CombinationsBD> listComb = await dataService.GetCombinationBD(Assesment.Id);
                // Finds the first combination that has not been uploaded, is not an image and is
                // longer than 3 characters; these are values entered with no image.
                CombinationsBD pendingValuesNoImage = listComb.Find(x => x.IsUpload == false && x.IsImage == false && x.Combination.Length > 3);


                if (_samples != null)
                {
                    // Checks the in-memory samples of this assessment for one with a pending image
                    // whose combination is shorter than 4 characters; such a sample has an image
                    // but no values.
                    var pendingImageNoValues = _samples.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4 && x.AssessmentId == Assesment.Id);
                    if (pendingImageNoValues != null)
                    {
                        IsVisibleMenssage1 = true;
                    }
                    else
                    {
                        IsVisibleMenssage1 = false;
                    }
                }
                else
                {
                    IsVisibleMenssage1 = false;
                }


                if (pendingValuesNoImage != null)
                {
                    IsVisibleMenssage2 = true;
                }
                else
                {
                    IsVisibleMenssage2 = false;
                }

                IsVisibleMenssage3 = await SeeMensajeNoImageNoValue();

                // Finds a complete sample in this assessment, meaning one with a pending real
                // image and a combination of at least 4 characters; it decides which title the
                // popup shows.
                Sample completeSample = samplesUpload.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length >= 4 && x.AssessmentId == Assesment.Id);

                // If any of the three incomplete cases applies, the popup title says whether
                // complete samples also exist. If none applies but a complete sample exists, the
                // popup says all samples are complete. In both cases the method returns false.
                // Only when neither holds does it return true.
                if (IsVisibleMenssage1 == true || IsVisibleMenssage2 == true || IsVisibleMenssage3 == true)
                {
                    if (completeSample != null)
                    {
                        TitleUpload = "There are completed Samples, but there are also uncompleted Samples:";
                    }
                    else
                    {
                        TitleUpload = "There are uncompleted Samples:";
                    }
                    IsOkEdit = true;
                    IsYesEdit = false;
                    CodePopup = Assesment.CodeTrial;
                    EvNumberPopup = Assesment.EvNumber;

                    isPopupInfo = true;
                    await PopupNavigation.PushAsync(new PopupUploadMessageEdit(),true);                    
                    return false;

                }
                else
                {
                    if (completeSample != null)
                    {
                        TitleUpload = "All Samples have been completed";
                        IsOkEdit = true;
                        IsYesEdit = false;
                        CodePopup = Assesment.CodeTrial;
                        EvNumberPopup = Assesment.EvNumber;

                        isPopupInfo = true;
                        await PopupNavigation.PushAsync(new PopupUploadMessageEdit(), true);
                        return false;
                    }
                }


                return true;

            }catch (Exception ex)
            {
                // On an exception the error is logged and reported, and true is returned so the
                // user can still leave the page.
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return true;
            }
        }

        /// <summary>
        /// Returns true only when none of the three incomplete cases holds and _samples contains at
        /// least one complete sample of this assessment. It shows no popup and changes no bound
        /// property. When _samples is null, imageWithoutValues stays false and completeSample is
        /// null, so the result is false.
        /// </summary>
        public async Task<bool> ShowMessageComplete()
        {
            bool imageWithoutValues = false;
            bool valuesWithoutImage = false;
            bool noImageNoValue = false;

            List<CombinationsBD> listComb = await dataService.GetCombinationBD(Assesment.Id);
            CombinationsBD pendingValuesNoImage = listComb.Find(x => x.IsUpload == false && x.IsImage == false && x.Combination.Length > 3);

            if (_samples != null)
            {
                var pendingImageNoValues = _samples.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4 && x.AssessmentId == Assesment.Id);
                if (pendingImageNoValues != null)
                {
                    imageWithoutValues = true;
                }
                else
                {
                    imageWithoutValues = false;
                }
            }


            if (pendingValuesNoImage != null)
            {
                valuesWithoutImage = true;
            }
            else
            {
                valuesWithoutImage = false;
            }

            noImageNoValue = await SeeMensajeNoImageNoValue();
            Sample completeSample = _samples?.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length >= 4 && x.AssessmentId == Assesment.Id);

            if(imageWithoutValues == false && valuesWithoutImage == false && noImageNoValue == false)
            {
                if(completeSample != null)
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// This is an async void handler, so every exception is caught and reported here. The
        /// current IconUpload image decides the early exits: "ic_upload_off.png" means no server
        /// connection, and "ic_cancel.png" means the assessment is a copy of one that is missing on
        /// the server.
        /// </summary>
        public async void goUpload()
        {
            try
            {
                IsYesEdit = true;
                IndicatorMessageEdit = false;

                if (IconUpload == "ic_upload_off.png")
                {
                    await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                    return;
                }

                if (IconUpload == "ic_cancel.png")
                {
                    await Application.Current.MainPage.DisplayAlert("Error copy assessment: " + DateAssessment.Code, "The assessment: " + DateAssessment.Code + " couldn't be created because it is a copy of an Assessment which doesn`t exist in the server", "Accept");
                    return;
                }

                // When IsGeneralImage is false, the samples are uploaded; otherwise the general
                // images and videos are counted and offered for upload.
                if (IsGeneralImage == false)
                {
                    List<Sample> samplesUpload = new List<Sample>();

                    List<Sample> samplesAssessment = await dataService.GetSamplesBD(Assesment.TrialId, Assesment.Id);
                    List<Sample> listSampleUpload = new List<Sample>();

                    foreach (Sample samp in samplesAssessment)
                    {
                        
                        if ((samp.forUpload == true && samp.ImageLocal != "NoImages.png") || (samp.Combinations.Length >= 4))
                        {
                            samplesUpload.Add(samp);
                        }
                    }


                    List<CombinationsBD> listComb = await dataService.GetCombinationBD(Assesment.Id);
                    CombinationsBD pendingValuesNoImage = listComb.Find(x => x.IsUpload == false && x.IsImage == false && x.Combination.Length > 3);

                    // Nothing qualifies for upload when there is no uploadable sample and no
                    // values without an image, so the user gets an alert and the method stops.
                    if ((samplesUpload == null || samplesUpload.Count() < 1) && pendingValuesNoImage == null)
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload All Samples", "There are no Samples to upload", "Accept");
                        return;
                    }
                    else
                    {
                        if (_samples != null)
                        {
                            var pendingImageNoValues = _samples.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4 && x.AssessmentId == Assesment.Id);
                            if (pendingImageNoValues != null)
                            {
                                IsVisibleMenssage1 = true;
                            }
                            else
                            {
                                IsVisibleMenssage1 = false;
                            }
                        }
                        else
                        {
                            IsVisibleMenssage1 = false;
                        }
                    }


                    if (pendingValuesNoImage != null)
                    {
                        IsVisibleMenssage2 = true;
                    }
                    else
                    {
                        IsVisibleMenssage2 = false;
                    }


                    IsVisibleMenssage3 = await SeeMensajeNoImageNoValue();

                    Sample completeSample = samplesUpload.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length >= 4 && x.AssessmentId == Assesment.Id);
                    
                    // Unlike ShowMessageBack, the no-image-no-value case only triggers this popup
                    // when a complete sample also exists. The push is not awaited, so the method
                    // ends here, and the upload itself runs when the popup's YES command fires.
                    if (IsVisibleMenssage1 == true || IsVisibleMenssage2 == true || (IsVisibleMenssage3 == true && completeSample != null))
                    {
                        if (completeSample != null)
                        {
                            TitleUpload = "There are completed Samples, but there are also uncompleted Samples:";
                        }
                        else
                        {
                            TitleUpload = "There are uncompleted Samples:";
                        }


                        PopupNavigation.PushAsync(new PopupUploadMessage());
                    }
                    else
                    {

                        
                        // The search for a sample with a pending real image covers all of
                        // _samples, with no assessment filter. If _samples is null, the call
                        // throws, and the outer catch handles the exception.
                        Sample sUpPen = _samples.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png");
                        IsYesEdit = false;
                        IsOkEdit = false;
                        // IndicatorMessageEdit stays true during UploadAll. The edit popup is
                        // shown only when there is a pending image, but UploadAll runs in either
                        // case. Afterwards the top popup is closed if the stack is not empty, and
                        // both flags are restored.
                        IndicatorMessageEdit = true;
                        TitleUpload = "All Samples have been completed";
                        CodePopup = Assesment.CodeTrial;
                        EvNumberPopup = Assesment.EvNumber;


                        if (sUpPen != null)
                        {
                            BoolUploadSample = true;
                            await PopupNavigation.PushAsync(new PopupUploadMessageEdit(), true);
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("Upload All Samples", "There are no Samples to upload", "Accept");
                        }
                        await UploadAll();

                        if (sUpPen != null)
                        {
                            var ID = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack;
                            if (ID.Count() > 0)
                            {
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            }
                        }

                        IsYesEdit = true;
                        IndicatorMessageEdit = false;
                    }
                }
                else
                {
                    EvNumberPopup = Assesment.EvNumber;
                    CodePopup = Assesment.CodeTrial;
                    // Counts general images marked for upload with a real image, and general
                    // videos marked for upload with a non-null ImageLocal. For example, one real
                    // image, one placeholder image and one video with a path give a total of 2. A
                    // total of 0 shows an alert; anything more opens
                    // PopupUploadMessageGeneralAssesment.
                    int total = 0;
                    //General Images
                    List<GeneralImage> generalImages = await LoadGeneralImageFromBD();
                    foreach (GeneralImage countedImage in generalImages)
                    {
                        if (countedImage.forUpload == true && countedImage.ImageLocal != "NoImages.png")
                        {
                            total = total + 1;
                        }
                    }
                    List<GeneralVideo> generalVideos = await dataService.GetGeneralVideoBD(trial.Id, Assesment.Id);
                    foreach (GeneralVideo countedVideo in generalVideos)
                    {
                        if (countedVideo.forUpload == true && countedVideo.ImageLocal != null)
                        {
                            total = total + 1;
                        }
                    }
                    if (total == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload General Views", "There are no General Images or Videos to upload", "Accept");
                        return;
                    }
                    await PopupNavigation.PushAsync(new PopupUploadMessageGeneralAssesment());
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);

            }
        }

        /// <summary>
        /// This expression-bodied property builds a new Command every time it is read.
        /// </summary>
        public System.Windows.Input.ICommand ButCommandYesUpload => new Command(CommandYesUpload);

        /// <summary>
        /// YES in PopupUploadMessage (goUpload with uncompleted samples): uploads what there is, with the progress
        /// in the same popup, then closes it.
        /// </summary>
        public async void CommandYesUpload()
        {
            // IsYesEdit is held false while UploadAll runs and is set back to true once the popup
            // has been dealt with.
            IsYesEdit = false;
            await UploadAll();
            // PopAsync is only called when a popup is actually on the stack.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            IsYesEdit = true;
        }

        public System.Windows.Input.ICommand ButCommandYesUploadEditAssessment => new Command(CommandYesUploadEditAssessment);

        /// <summary>
        /// The NO button of the edit-assessment popup runs CommandNoUpload.
        /// </summary>
        public System.Windows.Input.ICommand ButCommandNoUploadEditAssessment => new Command(CommandNoUpload);

        /// <summary>
        /// YES in PopupUploadMessageGeneralAssesment: uploads the general photos and videos of this assessment.
        /// </summary>
        public async void CommandYesUploadEditAssessment()
        {
            // IndicatorMessageEdit stays true for the whole UploadGeneralImage call, which uses
            // the overload without arguments rather than the one taking a trial id, an assessment
            // id and a code that UploadImagesVideos calls.
            IndicatorMessageEdit = true;
            await UploadGeneralImage();
            IndicatorMessageEdit = false;
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
        }

    }
}
