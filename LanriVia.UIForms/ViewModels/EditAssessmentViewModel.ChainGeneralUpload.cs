/*
 * Uploads an assessment's pending media and samples to the configured API, running as one step in
 * a chain that walks the view model's assessment list. UploadGeneralImage first checks the
 * connection, the Wi-Fi rule, the session cookies and any pending assessment edits. It then posts
 * each flagged general image and video as multipart form data, clearing each item's upload flag
 * once the server reports success. goUploadSamplesAssessment and goUploadGeneralViewsAssessment
 * advance the shared index IndListAss through ListAssessment, handing off to the next assessment
 * or trial, or to a final message. LoadTrialIdFromAPI fills in a missing trial code from the
 * server, using the same cookie container and redirect handling as the uploads.
 */
using LanriVia.Common.Interfaces;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged

    {
        /// <summary>
        /// Uploads every general image and video of one assessment whose forUpload flag is set,
        /// reporting progress in PenUpload as "sent / total". Any exception shows a retry prompt
        /// chosen by the exception message.
        /// </summary>
        public async Task UploadGeneralImage(long idTrial, long idAssessment, string codeTrial)
        {
            try
            {
                // These values are stored on the view model so that popups and later steps of the
                // chain can read which trial and assessment are being uploaded.
                IdTrial = idTrial;
                IdAssessment = idAssessment;
                CodePopup = codeTrial;
                // The cancel flag is cleared here because a "No" answer to an image error sets it,
                // and it would otherwise skip every item on the next run.
                boolCancelUpload = false;
                PenUpload = "";

                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                // The connection check runs against the configured API URL itself, not a generic
                // host, so an unreachable server blocks the upload as well.
                var connection = await apiService.CheckConnectionAsync(urlC);
                if (!connection)
                {
                    await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept"); return;
                }

                // When the "WifiConnection" setting was never saved, the else branch still
                // requires Wi-Fi, so Wi-Fi-only is the default.
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    // Mobile data is allowed only when the setting is exactly "True"-free, that
                    // is, any stored value other than "True" lets the upload go ahead without
                    // Wi-Fi.
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True" && !Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept"); return;
                    }
                }
                else
                {
                    if (!Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept"); return;
                    }
                }

                // An empty or missing cookie container means there is no session, so the app logs
                // in again with the last user name and the password kept in SecureStorage before
                // it sends anything.
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string url = Application.Current.Resources["UrlAPI"].ToString();
                    string pref = Application.Current.Resources["PrefAPI"].ToString();
                    var userN = Application.Current.Properties["LastUserName"].ToString();
                    var passW = await SecureStorage.GetAsync("LastPassword");

                    await MainViewModel.GetInstance().Login.GetCookiesAsync(url, pref, "/auth/login/", userN, passW);
                    Uri uri = new Uri(url + pref + "/auth/login/");
                    IEnumerable<System.Net.Cookie> responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<System.Net.Cookie>();
                }
                // Assessment edits still waiting to be sent are saved to the server before any
                // media goes up. A single failed save stops the whole upload.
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
                                await Application.Current.MainPage.DisplayAlert("Error saving changes", "Changes have not been saved in the SelraVan server", "Accept"); return;
                            }
                        }
                    }
                }

                // bUpload records whether at least one item succeeded. cont counts the items
                // attempted, and total is the denominator shown in PenUpload.
                bool bUpload = false;
                int cont = 0;
                int total = 0;

                List<GeneralImage> generalImages = await LoadGeneralImageFromBD(idTrial, idAssessment);
                List<GeneralVideo> generalVideos = await dataService.GetGeneralVideoBD(idTrial, idAssessment);
            
                //Contando General Images y General Videos PARA UPLOAD
                foreach (GeneralImage countedImage in generalImages)
                {
                    // The total uses the same filters as the upload loops below. For example, 3
                    // flagged images with one set to "NoImages.png", plus 2 flagged videos with
                    // one null path, gives a total of 3.
                    if (countedImage.forUpload)
                    {
                        if (countedImage.ImageLocal != "NoImages.png")
                        {
                            total++;
                        }
                    }
                }

                foreach (GeneralVideo countedVideo in generalVideos)
                {
                    if (countedVideo.forUpload)
                    {
                        if (countedVideo.ImageLocal != null)
                        {
                            total++;
                        }
                    }
                }

                foreach (GeneralImage gImage in generalImages)
                {
                    // boolCancelUpload is checked on each pass, so once the user declines to
                    // continue, the remaining images are skipped.
                    if (!gImage.forUpload || gImage.ImageLocal == "NoImages.png" || boolCancelUpload)
                    {
                        continue;
                    }

                    // The form fields are built before the request. Coordinates that are exactly 0
                    // are treated as absent and left out of the form.
                    HttpContent assessmentContent = new StringContent(gImage.AssessmentId.ToString());

                    HttpContent longitudContent = null;
                    if (gImage.Longitude != 0)
                    {
                        // The "0.#######" format keeps up to seven decimals, and the comma replace
                        // forces a dot under cultures that use a decimal comma. For example,
                        // -3.70379 formats as "-3,70379" in Spanish and is sent as "-3.70379".
                        longitudContent = new StringContent(gImage.Longitude.ToString("0.#######").Replace(",", "."));
                    }

                    HttpContent latitudContent = null;
                    if (gImage.Latitud != 0)
                    {
                        latitudContent = new StringContent(gImage.Latitud.ToString("0.#######").Replace(",", "."));
                    }

                    HttpContent altitudContent = null;
                    // Altitude is nullable, so both null and 0 leave the altitude field out.
                    if (gImage.Altitude != null && gImage.Altitude != 0)
                    {
                        var alt = (double)gImage.Altitude;
                        altitudContent = new StringContent(alt.ToString("0.#######").Replace(",", "."));
                    }

                    HttpContent angleContent = null;
                    if (gImage.DegreesImage != null)
                    {
                        // The degree sign is stripped so that the angle field holds only the
                        // number text.
                        angleContent = new StringContent(gImage.DegreesImage.Replace("º", ""));
                    }

                    // cont is incremented before the byte check, so an image whose file reads back
                    // empty still moves the progress count forward even though nothing is sent.
                    cont++;
                    PenUpload = cont + " / " + total;

                    IApiService config = DependencyService.Get<IApiService>();
                    // A null local path is replaced with a single space before the read, and an
                    // empty result skips the image.
                    byte[] byteArray = config.GetByteFile(gImage.ImageLocal == null ? " " : gImage.ImageLocal);
                    if (byteArray.Length == 0)
                    {
                        continue;
                    }
                
                    string url = Application.Current.Resources["UrlAPI"].ToString();
                    string pref = Application.Current.Resources["PrefAPI"].ToString();
                    HttpContent contenidoImagen = new ByteArrayContent(byteArray);

                    // A new handler and client are created for every item. The handler shares the
                    // app-wide cookie container so that the login session goes with each request.
                    var handler = new HttpClientHandler() { UseCookies = true };
                    // For any API URL other than the one in this literal, a certificate callback
                    // is installed that accepts only certificates with no SSL policy errors.
                    if (url != "https://trials-server.example")
                    {
                        handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                        {
                            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                        };
                    }

                    handler.CookieContainer = MainViewModel.GetInstance().cookies;
                    // Redirects are not followed, so an expired session shows up as a 302 Found
                    // response instead of silently landing on the server's login page.
                    handler.AllowAutoRedirect = false;
                    using (var client = new HttpClient(handler))
                    {
                        using (var formData = new MultipartFormDataContent())
                        {
                            // The file part is named "image<Id>.jpg", so the server receives a
                            // per-image file name built from the local record Id.
                            formData.Add(contenidoImagen, "file", "image" + gImage.Id + ".jpg");
                            formData.Add(assessmentContent, "assessment");

                            if (gImage.Longitude != 0 && longitudContent != null)
                            {
                                formData.Add(longitudContent, "longitude");
                            }

                            if (gImage.Latitud != 0 && latitudContent != null)
                            {
                                formData.Add(latitudContent, "latitude");
                            }

                            if (gImage.Altitude != null && gImage.Altitude != 0 && altitudContent != null)
                            {
                                formData.Add(altitudContent, "altitude");
                            }
                            if (gImage.DegreesImage != null && angleContent != null)
                            {
                                formData.Add(angleContent, "angle");
                            }

                            Debug.WriteLine("Send_sample : " + gImage.ImageLocal);

                            var urlNew = url + pref;
                                       
                            var response = await client.PostAsync(urlNew + "/import/general_image/", formData);
                            // A 302 means the session has expired. The app replaces the root page
                            // with the login page and abandons the remaining items.
                            if (response.StatusCode == HttpStatusCode.Found)
                            {
                                //ir al Login porque el token expiro
                                await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                Application.Current.MainPage = new NavigationPage(new LoginPage());
                                return;
                            }
                            var resultJSON = await response.Content.ReadAsStringAsync();
                            // The response body is expected to be JSON with a success flag. A
                            // failed image lets the user choose between skipping it and stopping.
                            var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                            if (!result.success)
                            {
                                var action = await Application.Current.MainPage.DisplayAlert("Upload general image error: there is a problem with the image", "Do you want to try with the rest of images?", "Yes", "No");
                                if (action)
                                {
                                    continue;
                                }
                                else
                                {
                                    // Choosing "No" sets boolCancelUpload, which also makes the
                                    // video loop skip every video.
                                    IsRunning = false;
                                    IsEnable = false;
                                    // The videos are not sent either.
                                    boolCancelUpload = true;
                                    break;
                                }
                            }
                            Debug.WriteLine("Ok send: image" + gImage.Id);
                            // The flag is cleared and persisted only after the server reports
                            // success, so failed or skipped images stay pending for the next run.
                            gImage.forUpload = false;
                            dataService.UpdateGeneralImageForUpload(gImage);
                            bUpload = true;
                        }
                    }
                    // The optional parts are reset for the next iteration.
                    longitudContent = null;
                    latitudContent = null;
                    altitudContent = null;
                    angleContent = null;
                }

                foreach (GeneralVideo gVideo in generalVideos)
                {
                    // Videos use the same filters as the image loop, except that a null path,
                    // rather than the placeholder name, marks a video with nothing to send.
                    if (!gVideo.forUpload || gVideo.ImageLocal == null || boolCancelUpload)
                    {
                        continue;
                    }

                    HttpContent assessmentContent = new StringContent(gVideo.AssessmentId.ToString());

                    cont++;
                    PenUpload = cont + " / " + total;

                    IApiService config = DependencyService.Get<IApiService>();

                    // The bytes read here with File.ReadAllBytes are what gets posted. The
                    // separate GetByteFile result is used only to skip an empty file and to size
                    // the response buffer.
                    var videoBytes = File.ReadAllBytes(gVideo.ImageLocal == null ? " " : gVideo.ImageLocal);
                    ByteArrayContent imageContent = new ByteArrayContent(videoBytes, 0, videoBytes.Length);
                    byte[] byteArray = config.GetByteFile(gVideo.ImageLocal == null ? " " : gVideo.ImageLocal);
                    if (byteArray.Length == 0)
                    {
                        continue;
                    }

                    string url = Application.Current.Resources["UrlAPI"].ToString();
                    string pref = Application.Current.Resources["PrefAPI"].ToString();
                    HttpContent contenidoImagen = new ByteArrayContent(byteArray);

                    var handler = new HttpClientHandler() { UseCookies = true };
                    if (url != "https://trials-server.example")
                    {
                        handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                        {
                            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                        };
                    }

                    handler.CookieContainer = MainViewModel.GetInstance().cookies;
                    handler.AllowAutoRedirect = false;
                    using (var client = new HttpClient(handler))
                    {
                        using (var formData = new MultipartFormDataContent())
                        {
                            formData.Add(imageContent, "file", "image" + gVideo.Id + ".jpg");
                            formData.Add(assessmentContent, "assessment");

                            Debug.WriteLine("Send_sample : " + gVideo.ImageLocal);

                            var urlNew = url + pref;                           

                            // A long timeout gives large video bodies time to finish. If it runs
                            // out, the resulting cancellation reaches the catch block as "A task
                            // was canceled" and triggers the network retry prompt.
                            client.Timeout = TimeSpan.FromMinutes(20);
                            // The response buffer limit is the video size plus 100000 bytes. For
                            // example, a 5,000,000-byte video allows a response of up to 5,100,000
                            // bytes.
                            client.MaxResponseContentBufferSize = byteArray.Length + 100000;
                            var response = await client.PostAsync(urlNew + "/import/general_video/", formData);
                            if (response.StatusCode == HttpStatusCode.Found)
                            {
                                //ir al Login porque el token expiro
                                await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                Application.Current.MainPage = new NavigationPage(new LoginPage());
                                return;
                            }
                            var resultJSON = await response.Content.ReadAsStringAsync();

                            client.CancelPendingRequests();
                            var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                            // Unlike the image loop, answering "No" here ends the video loop
                            // without setting boolCancelUpload.
                            if (!result.success)
                            {
                                var action = await Application.Current.MainPage.DisplayAlert("Upload general video error: there is a problem with the video", "Do you want to try with the rest of images/videos?", "Yes", "No");
                                if (action)
                                {
                                    continue;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            Debug.WriteLine("Ok send: video" + gVideo.Id);
                            gVideo.forUpload = false;
                            // The video's cleared flag is saved only after a successful response,
                            // so unsent videos remain flagged.
                            await dataService.UpdateGeneralVideoForUpload(gVideo);
                            bUpload = true;
                        }
                    }
                }

                // The confirmation and the carousel refresh run only when the lists were not empty
                // and at least one item actually went up.
                if (generalImages != null && generalImages.Count() > 0 || (generalVideos != null && generalVideos.Count() > 0))
                {
                    if (bUpload)
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload General Views", "The photos/videos has been uploaded into the remote database", "ACCEPT");
                        addDataCarosuel();
                    }
                }             
            }
            catch (Exception ex)
            {
                // The carousel is refreshed before the error is reported, so items already
                // uploaded show their new state even when a later item failed.
                addDataCarosuel();
                Crashes.TrackError(ex);
                // The retry prompt is chosen by matching text in the exception message. Each
                // branch asks the user and, on "Yes", calls UploadGeneralImage again.
                if (ex.Message.Contains("A task was canceled"))
                {
                    var action = await Application.Current.MainPage.DisplayAlert("Network error", "Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        UploadGeneralImage();
                    }
                }
                else
                {
                    if (ex.Message.Contains("Cannot access a disposed object"))
                    {
                        var action = await Application.Current.MainPage.DisplayAlert("Server is not responding", "Do you want to retry?", "Yes", "No");
                        if (action)
                        {
                            UploadGeneralImage();
                        }
                    }
                    else
                    {
                        if (ex.Message.Contains("An error ocurred"))
                        {
                            await Application.Current.MainPage.DisplayAlert("Error Upload", "Internet connection failed", "ACCEPT");
                            var action = await Application.Current.MainPage.DisplayAlert("Internet connection failed", "Do you want to retry?", "Yes", "No");
                            if (action)
                            {
                                UploadGeneralImage();
                            }
                        }
                        else
                        {
                            var action = await Application.Current.MainPage.DisplayAlert("Upload error", "Do you want to retry?", "Yes", "No");
                            if (action)
                            {
                                UploadGeneralImage();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the samples of one assessment, then moves IndListAss to the next entry of
        /// ListAssessment by calling itself again. Once the list is exhausted, it moves on to
        /// general views, the next trial, or the final message.
        /// </summary>
        public async Task goUploadSamplesAssessment(long idTrial, long idAssessment, string codeTrial, string evNumber)
        {
            try
            {
                IsYesEdit = true;
                IsOkEdit = false;
                // When sample upload is switched off, the only thing left to do is continue with
                // the next trial during an "ALL" upload.
                if (IsSamplesUpload == false)
                {
                    if (AllListAssessment != null)
                    {
                        if (typeUploadIV == "ALL")
                        {
                            NextTrialUpload(); return;
                        }
                    }
                    return;
                }
                else
                {
                    IdTrial = idTrial;
                    IdAssessment = idAssessment;
                    CodePopup = codeTrial;
                    // When the caller passed no trial code, it is looked up locally by trial id
                    // before the popup shows it.
                    if (CodePopup == null)
                    {
                        Trial trialFind = await dataService.GetTrailId(idTrial);
                        if (trialFind != null)
                        {
                            CodePopup = trialFind.Code;
                        }
                    }
                    EvNumberPopup = evNumber;

                    List<Sample> samplesUpload = new List<Sample>();
                    List<Sample> samplesAssessment = await dataService.GetSamplesBD(idTrial, idAssessment);
                    foreach (Sample samp in samplesAssessment)
                    {
                        // A sample qualifies when it is flagged with a real image, or when its
                        // Combinations string is at least 4 characters long, even if it is not
                        // flagged.
                        if ((samp.forUpload && samp.ImageLocal != "NoImages.png") || samp.Combinations.Length >= 4)
                        {
                            samplesUpload.Add(samp);
                        }
                    }

                    List<CombinationsBD> listComb = await dataService.GetCombinationBD(idAssessment);
                    // combP is the first combination that is not uploaded, not an image, and
                    // longer than 3 characters. It decides whether there is still combination data
                    // pending.
                    CombinationsBD combP = listComb.Find(x => !x.IsUpload && !x.IsImage && x.Combination.Length > 3);

                    // When there are no qualifying samples and no pending combination, this
                    // assessment is skipped and the chain advances.
                    if ((samplesUpload == null || samplesUpload.Count() < 1) && combP == null)
                    {
                        IndListAss++;
                        if (IndListAss < ListAssessment.Count())
                        {
                            await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            return;
                        }
                        else // Generar mensaje indicando final Upload
                        {
                            // After the last assessment, sample mode is turned off and the list is
                            // scanned again from index 0. The first assessment that has general
                            // images or videos hands control to goUploadImaVidGenAssessment.
                            IsSamplesUpload = false;
                            IndListAss = 0;
                            while (ListAssessment.Count > IndListAss)
                            {
                                if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                                {
                                    await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                                    return;
                                }
                                IndListAss++;
                            }
                            if (AllListAssessment != null)
                            {
                                if (typeUploadIV == "ALL")
                                {
                                    NextTrialUpload(); return;
                                }
                            }
                            await SeeUploadMen(); return;
                        }
                    }
                    else
                    {
                        // samV is a flagged sample with an image whose combinations are shorter
                        // than 4 characters, which is what the first warning (incomplete samples)
                        // shows.
                        Sample samV = samplesUpload.Find(x => x.forUpload && x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4 && x.AssessmentId == idAssessment);
                        if (samV != null)
                        {
                            IsVisibleMenssage1 = true;
                        }
                        else
                        {
                            IsVisibleMenssage1 = false;
                        }

                        if (combP != null)
                        {
                            IsVisibleMenssage2 = true;
                        }
                        else
                        {
                            IsVisibleMenssage2 = false;
                        }

                        // The third warning comes from SeeMensajeNoImageNoValue over all of this
                        // assessment's samples, not only the qualifying ones.
                        IsVisibleMenssage3 = await SeeMensajeNoImageNoValue(idAssessment, samplesAssessment);

                        // comp is a flagged sample with an image and complete combinations (4 or
                        // more characters). It picks the popup title and gates the third warning.
                        Sample comp = samplesUpload.Find(x => x.forUpload && x.ImageLocal != "NoImages.png" && x.Combinations.Length >= 4 && x.AssessmentId == idAssessment);

                        // If the local lookup also failed, the code is fetched from the server. A
                        // null result leaves CodePopup unset.
                        if (CodePopup == null)
                        {
                            trial = await LoadTrialIdFromAPI(idTrial);
                            if (trial != null)
                            {
                                if (trial.Code != null)
                                {
                                    CodePopup = trial.Code;
                                }
                            }
                        }

                        // Any warning opens the confirmation popup. The method returns without
                        // advancing IndListAss, so the next assessment is not processed by this
                        // call.
                        if (IsVisibleMenssage1 || IsVisibleMenssage2 || (IsVisibleMenssage3 && comp != null))
                        {
                            BoolUploadSample = true;
                            if (comp != null)
                            {
                                TitleUpload = "There are completed Samples, but there are also uncompleted Samples:";
                            }
                            else
                            {
                                TitleUpload = "There are uncompleted Samples:";
                            }

                            isPopopUploadDelete = true;
                            await PopupNavigation.PushAsync(new PopupUploadMessageEdit(), true);

                            //Yes
                            if (RepeatMessage)
                            {
                                // When RepeatMessage is set, the "Yes" command runs straight away
                                // instead of waiting for the user.
                                CommandYesUploadEdit();
                            }
                            //dependiendo de la opcion de Yes o No
                            return;
                        }
                        else
                        {
                            // With no warnings, the upload only goes ahead if at least one
                            // qualifying sample is flagged. Samples that qualify only by their
                            // combinations do not trigger it on their own.
                            Sample upImag = samplesUpload.Find(x => x.forUpload);

                            if (upImag != null) // Upload con popUp
                            {
                                BoolUploadSample = true;
                                IsYesEdit = false;
                                IsOkEdit = false;
                                // The progress popup stays open for the whole of UploadAll, and
                                // the Yes/Ok buttons stay hidden until it finishes.
                                IndicatorMessageEdit = true;
                                TitleUpload = "All Samples have been completed";
                                await PopupNavigation.PushAsync(new PopupUploadMessageEdit(), true);

                                await UploadAll(idAssessment, samplesUpload);

                                // The popup is popped only if something is still on the stack, so
                                // a popup already closed during the upload does not cause an
                                // error.
                                var popupStack1 = PopupNavigation.Instance.PopupStack;
                                if (popupStack1.Count() > 0)
                                {
                                    await PopupNavigation.Instance.PopAsync(true);
                                }

                                IsYesEdit = true;
                                IndicatorMessageEdit = false;
                            }
                        }
                    }

                    // Both the completed upload and the case with nothing flagged end here and
                    // continue with the next assessment in the list.
                    IndListAss++;
                    if (IndListAss < ListAssessment.Count())
                    {
                        await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                        return;
                    }
                    else // Generar mensaje indicando final Upload
                    {
                        if (AllListAssessment != null)
                        {
                            if (typeUploadIV == "ALL")
                            {
                                NextTrialUpload(); return;
                            }
                        }
                        await SeeUploadMen(); return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported to crash tracking only. The chain stops without a
                // message to the user.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Starts a general-views-only upload. It scans ListAssessment from the start for the first
        /// assessment with general images or videos and hands it to goUploadImaVidGenAssessment.
        /// The parameters are not used by this scan.
        /// </summary>
        public async Task goUploadGeneralViewsAssessment(long idTrial, long idAssessment, string codeTrial, string evNumber)
        {
            try
            {
                // IsSamplesUpload is switched off so that later steps in the chain treat this as a
                // general-views run.
                IsSamplesUpload = false;
                IndListAss = 0;
                IndicatorMessageEdit = true;
                while (ListAssessment.Count > IndListAss)
                {
                    if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                    {
                        await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                        return;
                    }
                    IndListAss++;
                }
                // When no assessment has general media, an "ALL" upload moves to the next trial's
                // general views. Otherwise the user is told there is nothing to upload.
                if (AllListAssessment != null)
                {
                    if (typeUploadIV == "ALL")
                    {
                        NextTrialUploadGeneralViews(); return;
                    }
                }
                await Application.Current.MainPage.DisplayAlert("Upload General Views", "There are no General Images or Videos to upload", "Accept");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Fetches trial information from the server and returns the trial whose Id equals trialId.
        /// It returns null on an expired session or when no trial matches.
        /// </summary>
        private async Task<Trial> LoadTrialIdFromAPI(double trialId)
        {
            string url = Application.Current.Resources["UrlAPI"].ToString();
            string pref = Application.Current.Resources["PrefAPI"].ToString();

            // The handler is set up the same way as for the uploads: shared session cookies, the
            // same certificate rule, and no automatic redirects, so a 302 can be detected.
            var handler = new HttpClientHandler() { UseCookies = true };
            if (url != "https://trials-server.example")
            {
                handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };
            }

            handler.CookieContainer = MainViewModel.GetInstance().cookies;
            handler.AllowAutoRedirect = false;
            using (var client = new HttpClient(handler))
            {
                //GET
                string urlGet = "/info/trials/";
                // The id is appended as a query parameter. For example, trialId 42 gives
                // "/info/trials/?trial=42".
                urlGet += "?trial=" + trialId.ToString();

                var responseGet = await client.GetAsync(url + pref + urlGet);

                if (responseGet.StatusCode == HttpStatusCode.Found)
                {
                    //ir al Login porque el token expiro
                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                    return null;
                }

                var result = await responseGet.Content.ReadAsStringAsync();

                // Null values and unknown JSON members are ignored, so extra or missing fields
                // from the server do not make deserialization fail.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                var list = JsonConvert.DeserializeObject<TrialResponse>(result, settings);

                var response = new Response
                {
                    IsSuccess = true,
                    Result = list
                };

                if (!response.IsSuccess)
                {
                    await Application.Current.MainPage.DisplayAlert(
                                "Error",
                                response.Message,
                                "Accept");
                    return null;
                }
                var myTrials = (TrialResponse)response.Result;
                
                // Trials are ordered by latest assessment date, newest first, with ties broken by
                // higher Id. The loop then returns the first trial whose Id matches.
                myTrials.Trials = myTrials.Trials.OrderByDescending(or => (or.Latest_assessment_date.Date.Ticks, or.Id)).ToList();
                foreach (Trial trial in myTrials.Trials)
                {
                    if (trial.Id == trialId)
                    {
                        return trial;
                    }
                }
            }
            return null;
        }
    }
}
