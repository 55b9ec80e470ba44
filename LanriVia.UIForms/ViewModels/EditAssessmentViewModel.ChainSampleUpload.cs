/*
 * Pushes locally captured assessment work to the server in a fixed order: connection and Wi-Fi
 * checks, a login when no session cookies exist, then server copies of pending copied assessments,
 * pending assessment edits, data-only combinations, and finally the sample photos. The copy step
 * can change assessment ids, so it runs first and rewrites both the in-memory sample list and the
 * target id that the later steps use. Upload progress is shown through PenUpload, and the cancel
 * flag is checked before each photo. A second method reports whether any general images or videos
 * are still waiting to be uploaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using LanriVia.Common.Models;
using System.Net.Http;
using Newtonsoft.Json;
using LanriVia.UIForms.Views;
using LanriVia.Common.Services;
using GalaSoft.MvvmLight.Command;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System.Diagnostics;
using System.Threading.Tasks;
using LanriVia.Common.Interfaces;
using System.ComponentModel;
using System.Net.Http.Headers;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region MÉTODOS
        public async Task UploadAll(long idAssessment, List<Sample> listSamples)
        {
            try
            {
                #region CANCEL UPLOAD
                // Clears any earlier cancel request and the progress text, so a new run, including
                // a retry from the catch block, starts uploading again.
                boolCancelUpload = false;
                PenUpload = "";
                #endregion
                var urlC = Application.Current.Resources["UrlAPI"].ToString();
                // Every exit before the data steps shows an alert and returns, so nothing is sent
                // when the server cannot be reached.
                var connection = await apiService.CheckConnectionAsync(urlC);

                #region CONTROL INTERNET CONNECTION
                if (!connection)
                {
                    await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                    return;
                }
                #endregion

                #region CONFIGURATION WIFI
                // The Wi-Fi rule is enforced unless the stored setting exists and is something
                // other than "True"; when the setting has never been stored, Wi-Fi is also
                // required.
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                    {
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.WiFi))
                        {
                            await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept");
                            return;
                        }
                    }
                }
                else
                {
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept");
                        return;
                    }
                }
                #endregion

                #region LOGIN
                // Logs in again only when the shared cookie container is missing or empty, using
                // the last user name from application properties and the password from secure
                // storage, so the photo requests below carry a session.
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string url = Application.Current.Resources["UrlAPI"].ToString();
                    string pref = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await SecureStorage.GetAsync("LastPassword");
                    await MainViewModel.GetInstance().Login.GetCookiesAsync(url, pref, "/auth/login/", userN, passW);
                    var uri = new Uri(url + pref + "/auth/login/");
                    var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                }
                #endregion

                #region [COPY ASSESSMENT UPLOAD]
                // Copied assessments exist only locally until this step recreates them on the
                // server, so they must be handled before any of their samples or combinations are
                // sent.
                List<Assesment> assessPenCopy = await dataService.GetAssessmentPendingCopy();
                if (assessPenCopy != null)
                {
                    if (assessPenCopy.Count > 0)
                    {
                        MainViewModel mv = MainViewModel.GetInstance();
                        foreach (Assesment assessPC in assessPenCopy)
                        {
                            if (!assessPC.CancelAssessment)
                            {
                                // Builds the trial assessments view model on demand because its
                                // methods are needed to number, copy and fetch assessments even
                                // when that screen was never opened.
                                if (mv.TrialAssessments == null)
                                {
                                    mv.TrialAssessments = new TrialAssessmentsViewModel(trial);
                                }

                                //GET NEW EvNumber
                                Assesment newAssessPC = await mv.TrialAssessments.ExitEvalNumber(assessPC);
                                // When no new evaluation number comes back, this copy is skipped
                                // and the loop goes on to the next pending copy.
                                if (newAssessPC != null)
                                {
                                    assessPC.EvNumber = newAssessPC.EvNumber;

                                    //COPY ASSESSMENT INTO SERVER
                                    var isOk = await mv.TrialAssessments.goCopyAssessment(assessPC.CopyId, assessPC.EvNumber, assessPC.EvDate, true);
                                    if (isOk)
                                    {
                                        #region GET NEW ASSESSMENT
                                        Assesment assessNew = await mv.TrialAssessments.GetAssessNew(assessPC.TrialId, assessPC.EvNumber);
                                        
                                        //UPDATE ASSESSMENT AND SAMPLE COPY IN LOCAL BD
                                        bool isOk2 = await dataService.SaveAssessChangeIdSample(assessPC.Id, assessNew.Id, assessPC, assessNew);
                                        if (!isOk2)
                                        {
                                            return;
                                        }
                                        #endregion

                                        #region UPDATE LIST SAMPLE CAPTURE COPY
                                        List<Sample> samplesCopy = await dataService.GetSamplesBD(assessPC.TrialId, assessNew.Id);
                                        // Samples in the caller's list still carry the old local
                                        // id, so they are moved to the new id; otherwise the photo
                                        // step would send them under an assessment the server does
                                        // not know.
                                        for (int i = 0; i < listSamples.Count; i++)
                                        {
                                            if (listSamples[i].AssessmentId == assessPC.Id)
                                            {
                                                listSamples[i].AssessmentId = assessNew.Id;
                                                // Their values now name the combinations of the new assessment.
                                                listSamples[i].Combinations = samplesCopy.Find(s => s.PlotNumber == listSamples[i].PlotNumber && s.SampleNumber == listSamples[i].SampleNumber && s.PartRatedId == listSamples[i].PartRatedId)?.Combinations ?? listSamples[i].Combinations;
                                            }
                                        }
                                        // Keeps the target id in step with the copy, so the
                                        // combination lookup and the upload flags further down use
                                        // the server id.
                                        if (idAssessment == assessPC.Id)
                                        {
                                            idAssessment = assessNew.Id;
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region ASSESSMENT PENDING UPDATE
                // Each assessment with pending edits is sent in turn, and the first one that fails
                // stops the whole upload after an alert, before any combinations or photos go out.
                List<Assesment> assePend = await dataService.UpdateAssessmentPendingUpload();
                if (assePend != null)
                {
                    if (assePend.Count > 0)
                    {
                        foreach (Assesment asseP in assePend)
                        {
                            bool resulSaveUp = await goSaveAssessmentUp(asseP.Id, asseP.EvNumber, asseP.EvDate, asseP.Comment);
                            if (!resulSaveUp)
                            {
                                await Application.Current.MainPage.DisplayAlert("Error saving changes", "Changes have not been saved in the SelraVan server", "Accept");
                                return;
                            }
                        }
                    }
                }
                #endregion

                #region COMBINATIONS PENDING UPDATE
                // Only combinations of the target assessment are read here; the photo loop later
                // uses this same list to flag combinations whose photo was sent.
                List<CombinationsBD> listComb = await dataService.GetCombinationBD(idAssessment);

                if (listComb != null)
                {
                    if (listComb.Count > 0)
                    {
                        bool error = false;
                        foreach (CombinationsBD comb in listComb)
                        {
                            // Sends only combinations that are not yet uploaded and are not image
                            // combinations; combinations with images are flagged later, when their
                            // photo succeeds.
                            if (!comb.IsUpload && !comb.IsImage)
                            {
                                bool resulSaveUp = await goSaveCombinationUp(comb);
                                if (!resulSaveUp)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Error saving changes", "Changes have not been saved in the SelraVan server", "Accept");
                                    error = true;
                                    return;
                                }

                                //SEND CombinationUpload
                                comb.IsUpload = true;
                                // The upload flag is saved at once, so a retry after a later
                                // failure does not send this combination again.
                                await dataService.UpdateCombinationUpload(comb);
                                #region ADD SAMPLE WITHOUT IMAGE
                                // The first sample in the list on the same assessment and plot
                                // becomes the template for a placeholder sample that records the
                                // combination without a photo.
                                foreach (Sample sampleComb in listSamples)
                                {
                                    if (sampleComb.AssessmentId == comb.AssessmentId && sampleComb.PlotNumber == comb.NumPlot)
                                    {
                                        Sample newSample = new Sample();
                                        newSample.AssessmentId = sampleComb.AssessmentId;
                                        newSample.ImageUpload = "ic_upload_Car.png";
                                        newSample.PartRated = comb.PartRated;
                                        newSample.Combinations = comb.Combination;
                                        newSample.PartRatedId = int.Parse(comb.PartRateId.ToString());
                                        // The placeholder has forUpload set to false and the
                                        // "NoImages.png" low image, so the photo loop below never
                                        // tries to send it.
                                        newSample.forUpload = false;
                                        newSample.TreatNumber = sampleComb.TreatNumber;
                                        newSample.TrialId = sampleComb.TrialId;
                                        newSample.PlotNumber = comb.NumPlot;
                                        newSample.PlotId = comb.PlotId;
                                        newSample.SampleNumber = comb.NumSample;
                                        newSample.NumSamplePr = sampleComb.NumSamplePr;
                                        newSample.ImageLocal = "";
                                        newSample.ImageLocalLow = "NoImages.png";
                                        listSamples.Add(newSample);
                                        await dataService.InserOrReplaceSample(newSample);
                                        // Leaving the inner loop right after adding to the list it
                                        // is walking is required, since a foreach over a List
                                        // fails on its next step once the list has changed.
                                        break;
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                }
                #endregion

                #region IMAGES 
                // bUpload records whether at least one photo reached the server, and idAssessCall
                // keeps the assessment of the last photo tried, for the final statistics call.
                bool bUpload = false;
                int cont = 0;
                int total = 0;
                foreach (Sample sample in listSamples)
                {
                    // The total counts every pending photo, and it is the denominator of the
                    // progress text shown during upload.
                    if (sample.forUpload && (sample.ImageLocal != "NoImages.png"))
                    {
                        total++;
                    }
                }

                //SHOW STATISTICS AFTER A NUMBER OF ASSESSMENTS
                int numCall = total / 10;
                if (numCall < 10)
                {
                    numCall = 10; 
                } else
                {
                    numCall++;
                }
                string idAssessCall = "";

                foreach (Sample sample in listSamples)
                {
                    // A cancel request does not leave the loop; it only stops the remaining
                    // samples from being sent.
                    if (sample.forUpload && (sample.ImageLocal != "NoImages.png") && !boolCancelUpload)
                    {
                        HttpContent plotContent = new StringContent(sample.PlotId.ToString());
                        HttpContent assessmentContent = new StringContent(sample.AssessmentId.ToString());
                        HttpContent part_ratedContent = new StringContent(sample.PartRatedId.ToString());
                        HttpContent combinationsContent = new StringContent(sample.Combinations);
                        HttpContent longitudContent = null;
                        HttpContent latitudContent = null;
                        HttpContent altitudContent = null;
                        HttpContent angleContent = null;

                        // A coordinate of exactly zero is treated as absent and its form field is
                        // left out.
                        if (sample.Longitude != 0)
                        {
                            var iLon = sample.Longitude;
                            // Formats up to seven decimals and swaps a decimal comma for a point,
                            // so a device culture that writes 2,5 still sends 2.5.
                            longitudContent = new StringContent(iLon.ToString("0.#######").Replace(",", "."));
                        }
                        if (sample.Latitud != 0)
                        {
                            var iLat = sample.Latitud;
                            latitudContent = new StringContent(iLat.ToString("0.#######").Replace(",", "."));
                        }
                        if ((sample.Altitude != null) && (sample.Altitude != 0))
                        {
                            var iAlt = (double)sample.Altitude;
                            altitudContent = new StringContent(iAlt.ToString("0.#######").Replace(",", "."));
                        }
                        if (sample.DegreesImage != null)
                        {
                            // Removes the degree sign from the stored angle, so "45º" is sent as
                            // "45".
                            angleContent = new StringContent(sample.DegreesImage.Replace("º", ""));
                        }

                        idAssessCall = sample.AssessmentId.ToString();
                        // The counter goes up before the file is read, so a sample skipped for an
                        // empty file still advances the progress text and the statistics interval.
                        cont++;

                        // Progress text as counter over total, for example "3 / 12".
                        PenUpload = cont.ToString() + " / " + total.ToString();
                        //SEND PHOTO
                        var config = DependencyService.Get<IApiService>();
                        // A null local path is replaced by a single space before the file is read;
                        // a sample whose file yields no bytes is skipped.
                        var byteArray = config.GetByteFile((sample.ImageLocal == null) ? " " : sample.ImageLocal);
                        if (byteArray.Length == 0)
                            continue;

                        var url = Application.Current.Resources["UrlAPI"].ToString();
                        var pref = Application.Current.Resources["PrefAPI"].ToString();

                        HttpContent contenidoImagen = new ByteArrayContent(byteArray);
                        System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler();
                        handler.UseCookies = true;

                        // Reuses the shared login cookie container, so each photo request carries
                        // the session set up in the login step.
                        handler.CookieContainer = MainViewModel.GetInstance().cookies;
                        // Redirects are not followed, so a redirect to the login page arrives here
                        // as 302 Found and is read as an expired session.
                        handler.AllowAutoRedirect = false;

                        using (var client = new HttpClient(handler))
                        {
                            using (var formData = new System.Net.Http.MultipartFormDataContent())
                            {
                                string urlNew = url+pref;
                                // The file part is named from the sample id, for example
                                // "image17.jpg"; the other parts carry the plot, assessment, part
                                // rated and combinations as text.
                                formData.Add(contenidoImagen, "file", "image" + sample.Id + ".jpg");
                                formData.Add(plotContent, "plot");
                                formData.Add(assessmentContent, "assessment");
                                formData.Add(part_ratedContent, "part_rated");
                                formData.Add(combinationsContent, "combinations");
                                if ((sample.Longitude != 0) && (longitudContent != null))
                                {
                                    formData.Add(longitudContent, "longitude");
                                }
                                if ((sample.Latitud != 0) && (latitudContent != null))
                                {
                                    formData.Add(latitudContent, "latitude");
                                }
                                if ((sample.Altitude != null) && (sample.Altitude != 0) && (altitudContent != null))
                                {
                                    formData.Add(altitudContent, "altitude");
                                }
                                if ((sample.DegreesImage != null) && (angleContent != null))
                                {
                                    formData.Add(angleContent, "angle");
                                }

                                Debug.WriteLine("Send_sample : " + sample.ImageLocal);
                                HttpResponseMessage response = await client.PostAsync(urlNew+ "/import/image/", formData);

                                // On an expired session the app alerts, replaces the main page
                                // with the login page and stops, leaving the remaining samples
                                // flagged for a later run.
                                if (response.StatusCode == System.Net.HttpStatusCode.Found)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                                    return;
                                }

                                try
                                {
                                    string resultJSON = await response.Content.ReadAsStringAsync();
                                    var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                                    // When the server reply says it did not succeed, the user
                                    // chooses between going on with the next photo and stopping
                                    // the photo loop; the sample stays flagged for upload either
                                    // way.
                                    if (!result.success)
                                    {
                                        bool action = await Application.Current.MainPage.DisplayAlert("Upload error: there is a problem with the image", "Do you want to try with the rest of images?", "Yes", "No");
                                        if (action)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while reading or parsing the reply is reported
                                    // to crash tracking and then offers the same choice to go on
                                    // or stop.
                                    Crashes.TrackError(ex);
                                    bool action = await Application.Current.MainPage.DisplayAlert("Upload Error: there is a problem to upload a Sample", ex.Message + "Do you want to jump to the next Sample?", "Yes", "No");
                                    if (action)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                Debug.WriteLine("Ok send: image" + sample.Id);
                                


                                //SET SAMPLE WITH upload
                                sample.forUpload = false;
                                // Clears the upload flag in memory and in the local store, so a
                                // later run or a retry from the catch block skips this photo.
                                dataService.UpdateSampleForUpload(sample);
                                bUpload = true;

                                //SHOW ALGORITHM STATISTICS
                                if (cont % numCall == 0)
                                {
                                    await CallAlgorithms(sample.AssessmentId.ToString());
                                }

                                //CHANGE TO TRUE IMG NO IMG UPLOADED
                                if (listComb != null)
                                {
                                    if (listComb.Count > 0)
                                    {
                                        foreach (CombinationsBD combI in listComb)
                                        {
                                            if (!combI.IsUpload)
                                            {
                                                // Flags as uploaded the pending combination of the
                                                // target assessment that has the same plot and
                                                // sample number as this photo, so it is not sent
                                                // again as a data-only combination.
                                                if (combI.AssessmentId == idAssessment && combI.NumPlot == sample.PlotNumber && combI.NumSample == sample.SampleNumber)
                                                {
                                                    combI.IsUpload = true;
                                                    await dataService.UpdateCombinationUpload(combI);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        longitudContent = null;
                        latitudContent = null;
                        altitudContent = null;
                        angleContent = null;
                    }
                }
                #endregion
                // Statistics and the success alert follow only when at least one photo reached the
                // server; in both branches the carousel data is rebuilt for an upload of type
                // "ASSESSMENT".
                if (listSamples != null && listSamples.Count() > 0)
                {
                    if (bUpload)
                    {
                        if (idAssessCall != "")
                        {
                            // The last statistics call covers photos sent after the final
                            // interval, for example photos 41 to 45 when the interval is 10.
                            await CallAlgorithms(idAssessCall);
                        }


                        // When RepeatMessage is set the popup and success alert are skipped;
                        // otherwise the top popup, if any, is closed before the alert and
                        // IsYesEdit is set.
                        if (!RepeatMessage)
                        {
                            var listPages = PopupNavigation.Instance.PopupStack;
                            if (listPages.Count() > 0)
                            {
                                await PopupNavigation.Instance.PopAsync();
                            }
                            await Application.Current.MainPage.DisplayAlert("Upload ok", "The photos has been uploaded into the remote database", "ACCEPT");
                            IsYesEdit = true;
                        }

                        if (typeUploadIV == "ASSESSMENT")
                        {
                            addDataCarosuel();
                        }
                            
                    }
                    else
                    {
                        if (typeUploadIV == "ASSESSMENT")
                        {
                            addDataCarosuel();
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // Errors are told apart by their message text, and every branch offers a retry
                // that runs the whole upload again with the same arguments, including an id
                // already changed by the copy step; photos that already went through have their
                // flag cleared and are not sent twice.
                if (ex.Message.Contains("A task was canceled"))
                {
                    bool action = await Application.Current.MainPage.DisplayAlert("Network error", "Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        await UploadAll(idAssessment, listSamples);
                    }
                } else if (ex.Message.Contains("Cannot access a disposed object"))
                {
                    bool action = await Application.Current.MainPage.DisplayAlert("Server is not responding", "Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        await UploadAll(idAssessment, listSamples);
                    }
                } else if (ex.Message.Contains("An error ocurred"))
                {
                    // For this case two alerts are shown one after another, the first only
                    // informing and the second asking about a retry.
                    await Application.Current.MainPage.DisplayAlert("Error Upload", "Internet connection failed", "ACCEPT");
                    bool action = await Application.Current.MainPage.DisplayAlert("Internet connection failed", "Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        await UploadAll(idAssessment, listSamples);
                    }
                } else
                {

                    bool action = await Application.Current.MainPage.DisplayAlert("Upload error", ex.Message + "Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        await UploadAll(idAssessment, listSamples);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the general images of the trial and assessment that are flagged for upload and
        /// have an image other than "NoImages.png", plus the flagged videos whose local path is not
        /// null. When at least one is found it sets BoolUploadGeneral and returns true; otherwise
        /// it returns false and leaves BoolUploadGeneral as it was.
        /// </summary>
        public async Task<bool> ExitImgVidGeneral(long idTrial, long idAssessment)
        {
            int total = 0;
            List<GeneralImage> generalImages = await LoadGeneralImageFromBD(idTrial, idAssessment);
            List<GeneralVideo> generalVideos = await dataService.GetGeneralVideoBD(idTrial, idAssessment);
            foreach (GeneralImage countedImage in generalImages)
            {
                if (countedImage.forUpload && (countedImage.ImageLocal != "NoImages.png"))
                {
                    total++;
                }
            }
            foreach (GeneralVideo countedVideo in generalVideos)
            {
                if (countedVideo.forUpload && (countedVideo.ImageLocal != null))
                {
                    total++;
                }
            }
            if (total > 0)
            {
                BoolUploadGeneral = true;
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
