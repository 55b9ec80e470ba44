/*
 * Uploads an assessment's pending general images and videos to the server as multipart form posts,
 * one request per item. UploadGeneralImage uses IsEnable to refuse a second concurrent run, then
 * checks that the server is reachable and that the Wi-Fi-only setting is met. It requests session
 * cookies through login when none are held and pushes any pending assessment detail changes before
 * any media. It then counts pending items for the "n / total" progress text in PenUpload, sends
 * images and then videos, and marks each accepted item as no longer pending in the local store.
 * After a failed item the user chooses to skip it or stop, a 302 reply sends the user to the login
 * page, and exceptions offer a retry.
 */
using LanriVia.UIForms.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xamarin.Plugin.Calendar.Models;
using Xamarin.Plugin.Calendar.Enums;
using Xamarin.Essentials;
using System.Threading.Tasks;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using LanriVia.Common.Interfaces;


namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        public async Task UploadGeneralImage()
        {
            try
            {
                // IsEnable doubles as a busy flag, so a call made while an upload runs returns at
                // once. Each exit path below, including the catch block, resets it to false so the
                // next call can run.
                if (IsEnable) return;
                // Cleared for each run. It is set only when the user declines to continue after a
                // failed image, which makes both loops skip their remaining items.
                boolCancelUpload = false;
                IsEnable = true;
                IsRunning = true;
                // Progress text is blanked here and later set to "cont / total", e.g. "3 / 5"
                // while the third of five pending items is being sent.
                PenUpload = "";

                #region // Check Internet Connection

                // The reachability check targets the same base URL that the uploads use.
                var urlC = Application.Current.Resources["UrlAPI"].ToString();
                var connection = await apiService.CheckConnectionAsync(urlC);
                if (!connection)
                {
                    await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                    IsEnable = false;
                    IsRunning = false;
                    return;
                }
                #endregion

                #region // Check Connection type Wifi/3G
                // With no stored "WifiConnection" setting the default is Wi-Fi only. When the
                // setting is stored, only the string "True" enforces Wi-Fi, so any other value
                // allows mobile data.
                if (Application.Current.Properties.ContainsKey("WifiConnection"))
                {
                    if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                    {
                        // ConnectionProfiles lists every active link, so a device on both Wi-Fi
                        // and cellular passes this check.
                        var profiles = Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(ConnectionProfile.WiFi))
                        {
                            await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept");
                            IsEnable = false;
                            IsRunning = false;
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
                        IsEnable = false;
                        IsRunning = false;
                        return;
                    }
                }
                #endregion

                #region // Get Cookie
                // Cookies are requested only when the shared container is null or empty, and
                // existing ones are reused as they are. A 302 reply in the loops below is treated
                // as an expired session.
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    var url = Application.Current.Resources["UrlAPI"].ToString();
                    var pref = Application.Current.Resources["PrefAPI"].ToString();
                    // The Properties indexer throws if "LastUserName" was never stored, which ends
                    // the run in the catch block. The password comes separately from
                    // SecureStorage.
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await SecureStorage.GetAsync("LastPassword");
                    await MainViewModel.GetInstance().Login.GetCookiesAsync(url, pref, "/auth/login/", userN, passW);
                    var uri = new System.Uri(url + pref + "/auth/login/");
                    IEnumerable<System.Net.Cookie> responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                }
                #endregion

                #region Save Pending Detail Assessment list
                // Pending assessment detail edits are saved to the server before any media. A
                // single failed save aborts the whole run, so this method sends no media for an
                // assessment whose details did not reach the server.
                var assePend = await dataService.UpdateAssessmentPendingUpload();
                if (assePend != null)
                {
                    if (assePend.Count > 0)
                    {
                        foreach (Common.Models.Assesment asseP in assePend)
                        {
                            bool resulSaveUp = await goSaveAssessmentUp(asseP.Id, asseP.EvNumber, asseP.EvDate, asseP.Comment);
                            

                            if (!resulSaveUp)
                            {
                                await Application.Current.MainPage.DisplayAlert("Error saving changes", "Changes have not been saved in the SelraVan server", "Accept");
                                IsEnable = false;
                                IsRunning = false;
                                return;
                            }

                        }
                    }
                }
                #endregion
                // bUpload records whether at least one item was accepted and decides the final
                // success alert. cont is the 1-based position of the item being sent, and total is
                // the number of pending items.
                var bUpload = false;
                int cont = 0;
                int total = 0;

                var generalImages = await LoadGeneralImageFromBD();
                var generalVideos = await dataService.GetGeneralVideoBD(trial.Id, Assesment.Id);
                // Counting uses the same filters as the send loops. Images need forUpload set and
                // a path other than the "NoImages.png" placeholder, and videos need forUpload set
                // and a non-null path, so total matches the items the loops will try.
                foreach (GeneralImage countedImage in generalImages)
                {
                    if (countedImage.forUpload == true && countedImage.ImageLocal != "NoImages.png")
                    {
                        total += 1;
                    }
                }
                foreach (GeneralVideo countedVideo in generalVideos)
                {
                    if (countedVideo.forUpload == true && countedVideo.ImageLocal != null)
                    {
                        total += 1;
                    }
                }
                // With nothing pending the alert shows, but the method does not return. Both loops
                // then find nothing to send, and the run ends without the success alert.
                if(total == 0)
                {
                    await Application.Current.MainPage.DisplayAlert("Upload General Views", "There are no General Images or Videos to upload", "Accept");
                }

                #region Send General Images
                foreach (GeneralImage gImage in generalImages)
                {
                    if (gImage.forUpload == true && gImage.ImageLocal != "NoImages.png" && !boolCancelUpload)
                    {
                        HttpContent assessmentContent = new StringContent(gImage.AssessmentId.ToString());

                        HttpContent longitudContent = null;
                        HttpContent latitudContent = null;
                        HttpContent altitudContent = null;
                        HttpContent angleContent = null;
                        // A coordinate of 0 counts as absent and its field is left out of the
                        // form. A real value is written with up to seven decimals and any comma
                        // turned into a dot, so a comma-decimal culture still sends e.g.
                        // "-3.70379" rather than "-3,70379".
                        if (gImage.Longitude != 0)
                        {
                            var longitude = gImage.Longitude;
                            longitudContent = new StringContent(longitude.ToString("0.#######").Replace(",", "."));
                        }
                        if (gImage.Latitud != 0)
                        {
                            var latitude = gImage.Latitud;
                            latitudContent = new StringContent(latitude.ToString("0.#######").Replace(",", "."));
                        }
                        // Altitude is nullable, so both null and 0 leave the field out, and the
                        // cast to double only runs on a real value.
                        if (gImage.Altitude != null && gImage.Altitude != 0)
                        {
                            double alt = (double)gImage.Altitude;
                            altitudContent = new StringContent(alt.ToString("0.#######").Replace(",", "."));
                        }
                        if (gImage.DegreesImage != null)
                        {
                            // The degree sign is stripped so the server gets a bare number, e.g.
                            // "45º" becomes "45".
                            angleContent = new StringContent(gImage.DegreesImage.Replace("º", ""));
                        }
                        cont += 1;
                        PenUpload = cont.ToString() + " / " + total.ToString();
                        var config = DependencyService.Get<IApiService>();
                        // A null local path is passed as a single space. Because cont was raised
                        // above, an image whose bytes come back empty is skipped without a request
                        // but is still counted in the progress text.
                        var byteArray = config.GetByteFile(gImage.ImageLocal == null ? " " : gImage.ImageLocal);
                        if (byteArray.Length == 0) continue;
                        var url = Application.Current.Resources["UrlAPI"].ToString();
                        var pref = Application.Current.Resources["PrefAPI"].ToString();

                        HttpContent contenidoImagen = new ByteArrayContent(byteArray);

                        // A new handler and client are built for each item, sharing the
                        // MainViewModel cookie container so the session cookie goes with every
                        // post. Automatic redirects are off, so a 302 from the server reaches the
                        // status check instead of being followed.
                        var handler = new HttpClientHandler() { UseCookies = true };
                        handler.CookieContainer = MainViewModel.GetInstance().cookies;
                        handler.AllowAutoRedirect = false;
                        using (var client = new HttpClient(handler))
                        {
                            using (var formData = new MultipartFormDataContent())
                            {
                                // The form carries "file" (named "image<Id>.jpg"), "assessment",
                                // and the optional "longitude", "latitude", "altitude" and
                                // "angle". The inner checks repeat the tests above, so a field is
                                // added only when its content was built.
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

                                // A 302 Found is read as an expired session. The user is told, the
                                // main page is replaced with a fresh login page and the method
                                // returns, leaving the remaining images and all videos pending.
                                if (response.StatusCode == HttpStatusCode.Found)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                                    IsEnable = false;
                                    IsRunning = false;
                                    return;
                                }
                                var resultJSON = await response.Content.ReadAsStringAsync();
                                // The reply body is parsed as a Response, and only its success
                                // flag is used here.
                                var result = JsonConvert.DeserializeObject<Response>(resultJSON);
                                if (!result.success)
                                {
                                    // "Yes" moves on to the next image and leaves this one marked
                                    // for upload, so a later run tries it again.
                                    var action = await Application.Current.MainPage.DisplayAlert("Upload general image error: there is a problem with the image", "Do you want to try with the rest of images?", "Yes", "No");
                                    if (action) { continue; }
                                    else
                                    {
                                        IsRunning = false;
                                        IsEnable = false;
                                        // The break leaves the image loop, and the cancel flag
                                        // makes the video loop skip every video as well.
                                        boolCancelUpload = true;
                                        break;
                                    }
                                }

                                Debug.WriteLine("Ok send: image" + gImage.Id);
                                // The image is marked as sent and saved locally, so later runs
                                // neither count nor resend it.
                                gImage.forUpload = false;
                                dataService.UpdateGeneralImageForUpload(gImage);
                                bUpload = true;

                            }
                        }
                        longitudContent = null;
                        latitudContent = null;
                        altitudContent = null;
                        angleContent = null;
                    }
                }
                #endregion
                #region Send General Videos
                foreach (GeneralVideo gVideo in generalVideos)
                {
                    if (gVideo.forUpload == true && gVideo.ImageLocal != null && !boolCancelUpload)
                    {
                        // Videos carry only the file and the assessment id, with no location or
                        // angle fields.
                        HttpContent assessmentContent = new StringContent(gVideo.AssessmentId.ToString());
                        cont += 1;
                        PenUpload = cont.ToString() + " / " + total.ToString();
                        var config = DependencyService.Get<IApiService>();
                        // File.ReadAllBytes supplies the bytes actually posted and throws if the
                        // path does not exist, which ends the run in the catch block. The
                        // GetByteFile result below is used only for the empty check and the
                        // response buffer size.
                        byte[] videoBytes = File.ReadAllBytes(gVideo.ImageLocal == null ? " " : gVideo.ImageLocal);
                        var imageContent = new ByteArrayContent(videoBytes, 0, videoBytes.Length);
                        var byteArray = config.GetByteFile(gVideo.ImageLocal == null ? " " : gVideo.ImageLocal);
                        if (byteArray.Length == 0) continue;
                        var url = Application.Current.Resources["UrlAPI"].ToString();
                        var pref = Application.Current.Resources["PrefAPI"].ToString();

                        HttpContent contenidoImagen = new ByteArrayContent(byteArray);

                        var handler = new HttpClientHandler() { UseCookies = true };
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
                                // Videos get a 20-minute timeout. When it elapses HttpClient
                                // throws a canceled-task exception, which the catch block matches
                                // by message to offer a retry.
                                client.Timeout = new TimeSpan(0, 20, 0);
                                // The reply buffer limit is the file size plus 100000 bytes, e.g.
                                // a 5,000,000-byte file allows up to 5,100,000 bytes of reply.
                                client.MaxResponseContentBufferSize = byteArray.Length + 100000;
                                var response = await client.PostAsync(urlNew + "/import/general_video/", formData);

                                if (response.StatusCode == HttpStatusCode.Found)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                                    IsEnable = false;
                                    IsRunning = false;
                                    return;
                                }
                                var resultJSON = await response.Content.ReadAsStringAsync();
                                client.CancelPendingRequests();
                                var result = JsonConvert.DeserializeObject<Response>(resultJSON);
                                if (!result.success)
                                {
                                    // As with images, "Yes" continues with the next video and
                                    // leaves this one pending. "No" leaves the loop, and no
                                    // further items are sent after it, so no cancel flag is needed
                                    // here.
                                    var action = await Application.Current.MainPage.DisplayAlert("Upload general video error: there is a problem with the video", "Do you want to try with the rest of images/videos?", "Yes", "No");
                                    if (action) { continue; }
                                    else
                                    {
                                        IsRunning = false;
                                        IsEnable = false;
                                        break;
                                    }
                                }

                                Debug.WriteLine("Ok send: video" + gVideo.Id);
                                // The video is marked as sent and saved locally, so later runs
                                // neither count nor resend it.
                                gVideo.forUpload = false;
                                await dataService.UpdateGeneralVideoForUpload(gVideo);
                                bUpload = true;
                                continue;
                            }
                        }
                    }
                }
                #endregion

                #region Send Information to the website
                // Reached after both loops whether they finished, broke out or skipped everything.
                // The success alert and addDataCarosuel run only if at least one item was
                // accepted.
                IsRunning = false;
                IsEnable = false;
                if ((generalImages != null && generalImages.Count() > 0) || (generalVideos != null && generalVideos.Count() > 0))
                {
                    if (bUpload)
                    {
                        await Application.Current.MainPage.DisplayAlert("Upload General Views", "The photos/videos has been uploaded into the remote database", "ACCEPT");
                        addDataCarosuel();
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception resets the busy flags and calls addDataCarosuel before the error
                // is reported to App Center Crashes. Items accepted before the failure keep their
                // sent mark, so a retry picks up only what is still pending.
                IsRunning = false;
                IsEnable = false;
                addDataCarosuel();
                Crashes.TrackError(ex);
                // Errors are sorted by message text into four cases: a canceled task (such as the
                // video timeout), a disposed object, "An error ocurred", and anything else, which
                // shows its own message. In each case "Yes" starts UploadGeneralImage again from
                // the checks at the top.
                if (ex.Message.Contains("A task was canceled"))
                {
                    var action = await Application.Current.MainPage.DisplayAlert("Network error", "Do you want to retry?", "Yes", "No");
                    // The retry starts a new run while this call finishes. IsEnable was reset
                    // above, so the busy guard lets the new run through.
                    if (action) { UploadGeneralImage(); }
                }
                else
                {
                    if (ex.Message.Contains("Cannot access a disposed object"))
                    {
                        var action = await Application.Current.MainPage.DisplayAlert("Server is not responding", "Do you want to retry?", "Yes", "No");
                        if (action) { UploadGeneralImage(); }
                    }
                    else
                    {
                        if (ex.Message.Contains("An error ocurred"))
                        {
                            await Application.Current.MainPage.DisplayAlert("Error Upload", "Internet connection failed", "ACCEPT");
                            // This branch shows two alerts in a row, first a notice and then the
                            // retry question.
                            var action = await Application.Current.MainPage.DisplayAlert("Internet connection failed", "Do you want to retry?", "Yes", "No");
                            if (action) { UploadGeneralImage(); }
                        }
                        else
                        {
                            var action = await Application.Current.MainPage.DisplayAlert("Upload error", ex.Message + "Do you want to retry?", "Yes", "No");
                            if (action)
                            {
                                UploadGeneralImage();
                            }
                        }
                    }
                }
            }
        }
    }
}
