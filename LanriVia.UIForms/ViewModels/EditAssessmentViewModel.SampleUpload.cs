/*
 * Uploads an assessment's locally stored work to the server in one pass. It first checks the
 * server connection and the Wi-Fi-only setting, and makes sure the main view model's shared cookie
 * container holds a session, logging in again if not. It then pushes offline work in a fixed
 * order: copied assessments, pending assessment edits, combinations without images, and finally
 * each sample image as a multipart POST. IsEnable works as a busy flag that blocks a second run
 * and is cleared on every exit, with IsRunning following it. Images trigger an analysis call every
 * so many uploads and, for assessment or mixed trials, once more at the end, and an unexpected
 * exception offers a retry that reruns the whole method.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.UIForms.Services;
    using LanriVia.Common.Interfaces;
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region Methods
        /// <summary>
        /// Runs the full upload for the current assessment and its samples. Each early stop clears
        /// IsEnable and IsRunning before returning, so the busy guard below lets the next call
        /// start again. IsYesEdit is set back to true only on normal completion and in the catch
        /// block, not on the early returns.
        /// </summary>
        public async Task UploadAll()
        {
            // Any exception from the steps below lands in the outer catch, which offers a retry by
            // calling this method again.
            try
            {
                #region Sends all images to the server
                // IsEnable false means no upload is running. A second call made while one is in
                // progress does nothing, because IsEnable is true from here until the run ends.
                if (IsEnable == false)
                {
                    // The cancel flag is cleared at the start so a cancel from an earlier run does
                    // not stop this one. It is read again for each sample in the image loop.
                    boolCancelUpload = false;
                    IsEnable = true; IsRunning = true;
                    // Clears the progress text ("3 / 12" style) that the image loop fills in.
                    PenUpload = "";
                    #region Check connection
                    // Uses the same base URL as the image POSTs, so a failed check stops before
                    // any pending work is touched.
                    var urlC = Application.Current.Resources["UrlAPI"].ToString();
                    var connection = await this.apiService.CheckConnectionAsync(urlC);
                    if (!connection)
                    {
                        await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                        IsEnable = false;
                        IsRunning = false;
                        return;
                    }
                    #endregion
                    #region WifiConnection
                    // The stored WifiConnection value "True" restricts uploads to Wi-Fi, and any
                    // other stored value allows any connection. When the key is absent, the else
                    // branch below requires Wi-Fi as well.
                    if (Application.Current.Properties.ContainsKey("WifiConnection"))
                    {
                        if (Application.Current.Properties["WifiConnection"].ToString() == "True")
                        {
                            var profiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
                            if (!profiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi))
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
                        // With no WifiConnection setting saved, uploading still needs a Wi-Fi
                        // profile among the active connection profiles.
                        var profiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
                        if (!profiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi))
                        {
                            await Application.Current.MainPage.DisplayAlert("Upload only with wifi", "You have configured the upload only with wifi connection", "Accept");
                            IsEnable = false;
                            IsRunning = false;
                            return;
                        }
                    }
                    #endregion
                    #region Get Cookies
                    {
                        // Every request below relies on the cookie container held by the main view
                        // model. When it is null or empty, a login with the last user name and the
                        // password from secure storage is made to fill it.
                        var mainViewModel = MainViewModel.GetInstance();
                        if ((mainViewModel.cookies == null) || (mainViewModel.cookies.Count < 1))
                        {
                            var url = Application.Current.Resources["UrlAPI"].ToString();
                            var pref = Application.Current.Resources["PrefAPI"].ToString();
                            var userN = Application.Current.Properties["LastUserName"].ToString();
                            var passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");
                            var loginAux = await mainViewModel.Login.GetCookiesAsync(url, pref, "/auth/login/", userN, passW);
                            var uri = new Uri(url + pref + "/auth/login/");
                            var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                        }
                    }
                    // Checked again after the block above, so a login that left the container
                    // empty is tried once more before any upload starts.
                    if ((MainViewModel.GetInstance().cookies == null) || (MainViewModel.GetInstance().cookies.Count < 1))
                    {
                        var url = Application.Current.Resources["UrlAPI"].ToString();
                        var pref = Application.Current.Resources["PrefAPI"].ToString();
                        var userN = Application.Current.Properties["LastUserName"].ToString();
                        var passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");
                        var loginAux = await MainViewModel.GetInstance().Login.GetCookiesAsync(url, pref, "/auth/login/", userN, passW);
                        var uri = new Uri(url + pref + "/auth/login/");
                        var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                    }
                    #endregion
                    #region Datos añadidos off-line 
                    #region Datos añadidos off-line tipo copy
                    // Assessments copied while offline are created on the server first, because
                    // samples and combinations saved under their local ids must point at the
                    // server ids before they are sent.
                    var assessPenCopy = await this.dataService.GetAssessmentPendingCopy();
                    if (assessPenCopy != null)
                    {
                        if (assessPenCopy.Count > 0)
                        {
                            var mainViewModel = MainViewModel.GetInstance();
                            foreach (var assessPC in assessPenCopy)
                            {
                                // Copies marked as cancelled are skipped and stay in the pending
                                // list.
                                var cancelA = assessPC.CancelAssessment;
                                if (!cancelA)
                                {
                                    // ExitEvalNumber returns the copy with the evaluation number
                                    // to use on the server. A null result skips this copy without
                                    // stopping the run.
                                    var newAssessPC = await mainViewModel.TrialAssessments.ExitEvalNumber(assessPC);
                                    if (newAssessPC == null) continue;
                                    assessPC.EvNumber = newAssessPC.EvNumber;
                                    // Asks the server to copy the source assessment (CopyId) under
                                    // the chosen number and date. When this returns false, the
                                    // copy is left as it is for a later run.
                                    var isOk = await mainViewModel.TrialAssessments.goCopyAssessment(assessPC.CopyId, assessPC.EvNumber, assessPC.EvDate, true);
                                    if (isOk)
                                    {
                                        // Looks up the assessment the server just created so its
                                        // id can replace the local one.
                                        var assessNew = await mainViewModel.TrialAssessments.GetAssessNew(assessPC.TrialId, assessPC.EvNumber);
                                        // Moves the locally stored data from the old assessment id
                                        // to the new one. If that fails, the run ends with no
                                        // alert, before any samples or images have been sent for
                                        // later steps.
                                        var isOk1 = await this.dataService.SaveAssessChangeIdSample(assessPC.Id, assessNew.Id, assessPC, assessNew);
                                        if (!isOk1)
                                        {
                                            IsEnable = false;
                                            IsRunning = false;
                                            return;
                                        }
                                        // Reads the stored samples that now belong to the new
                                        // assessment, so their combinations can be matched to the
                                        // in-memory samples.
                                        var samplesCopy = await this.dataService.GetSamplesBD(assessPC.TrialId, assessNew.Id);
                                        // The in-memory list is remapped by hand as well, because
                                        // the image loop below reads _samples and sends each
                                        // sample's AssessmentId and Combinations as form fields.
                                        for (int i = 0; i < _samples.Count; i++)
                                        {
                                            if (_samples[i].AssessmentId == assessPC.Id)
                                            {
                                                _samples[i].AssessmentId = assessNew.Id;
                                                // Their values now name the combinations of the new assessment.
                                                _samples[i].Combinations = samplesCopy.Find(s => s.PlotNumber == _samples[i].PlotNumber && s.SampleNumber == _samples[i].SampleNumber && s.PartRatedId == _samples[i].PartRatedId)?.Combinations ?? _samples[i].Combinations;
                                            }
                                        }
                                        // When the copy being remapped is the assessment on
                                        // screen, its id follows too, so the combination lookup
                                        // below queries the new id.
                                        if (Assesment.Id == assessPC.Id)
                                        {
                                            Assesment.Id = assessNew.Id;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion 

                    #region Añadidos off-line 
                    // Assessments edited offline are saved one by one. The first failure shows an
                    // alert and ends the run before any combination or image is sent.
                    var assePend = await this.dataService.UpdateAssessmentPendingUpload();
                    if (assePend != null)
                    {
                        if (assePend.Count > 0)
                        {
                            foreach (var asseP in assePend)
                            {
                                var resulSaveUp = await goSaveAssessmentUp(asseP.Id, asseP.EvNumber, asseP.EvDate, asseP.Comment);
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
                    #endregion 
                    #region Sends all combinations to the server
                    // Combinations of the current assessment are sorted by plot and then by sample
                    // number, so they go up in the same order as the samples.
                    var listComb = await this.dataService.GetCombinationBD(Assesment.Id);
                    if (listComb != null) listComb = listComb.OrderBy(x => x.NumPlot).ThenBy(y => y.NumSample).ToList();
                    if (listComb != null)
                    {
                        if (listComb.Count > 0)
                        {
                            bool error = false;
                            foreach (var comb in listComb)
                            {
                                // Only combinations that are not yet uploaded and carry no image
                                // are sent here. Image-bearing ones are marked uploaded later,
                                // once their image has gone up.
                                if (!comb.IsUpload && !comb.IsImage)
                                {
                                    var resulSaveUp = await goSaveCombinationUp(comb);
                                    if (!resulSaveUp)
                                    {
                                        await Application.Current.MainPage.DisplayAlert("Error saving changes", "Changes have not been saved in the SelraVan server", "Accept");
                                        error = true;
                                        IsEnable = false;
                                        IsRunning = false;
                                        return;
                                    }
                                    // Marked and stored right after a successful send, so a later
                                    // failure or retry does not send this combination again.
                                    comb.IsUpload = true;
                                    await this.dataService.UpdateCombinationUpload(comb);
                                    // Adds one placeholder sample for the uploaded combination,
                                    // taking assessment, treatment, trial and NumSamplePr from the
                                    // first sample on the same plot. It has forUpload false and no
                                    // local image, so the image loop skips it and it only shows in
                                    // the carousel.
                                    foreach (var sampleComb in _samples)
                                    {
                                        if (sampleComb.AssessmentId == comb.AssessmentId && sampleComb.PlotNumber == comb.NumPlot)
                                        {
                                            Sample newSample = new Sample();
                                            newSample.AssessmentId = sampleComb.AssessmentId;
                                            newSample.ImageUpload = "ic_upload_Car.png";
                                            newSample.PartRated = comb.PartRated;
                                            newSample.Combinations = comb.Combination;
                                            // PartRateId is converted through its string form. A
                                            // value that is not a whole number makes int.Parse
                                            // throw, which reaches the outer catch.
                                            newSample.PartRatedId = int.Parse(comb.PartRateId.ToString());
                                            newSample.forUpload = false;
                                            newSample.TreatNumber = sampleComb.TreatNumber;
                                            newSample.TrialId = sampleComb.TrialId;
                                            newSample.PlotNumber = comb.NumPlot;
                                            newSample.PlotId = comb.PlotId;
                                            newSample.SampleNumber = comb.NumSample;
                                            newSample.NumSamplePr = sampleComb.NumSamplePr;
                                            newSample.ImageLocal = "";
                                            newSample.ImageLocalLow = "NoImages.png";
                                            _samples.Add(newSample);
                                            await this.dataService.InserOrReplaceSample(newSample);
                                            addDataCarosuel();
                                            // Leaves the loop right after _samples grows. Going on
                                            // with the same enumeration after the list has changed
                                            // would throw.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    #region Sends all images to the server
                    // bUpload turns true after the first image the server accepts in this run. It
                    // gates the carousel refresh, the analysis call on an error stop, and the
                    // final success message.
                    bool bUpload = false;
                    int cont = 0;
                    int total = 0;
                    if (_samples != null)
                    {
                        // Sorting by plot and then sample number sets the upload order, so the
                        // progress count follows the plot layout.
                        _samples = _samples.OrderBy(x => x.PlotNumber).ThenBy(y => y.SampleNumber).ToList();
                    }
                    // Counts the images still waiting, which is the denominator of the progress
                    // text. Placeholder samples and those without an image are left out.
                    foreach (var sample in _samples)
                    {
                        if (sample.forUpload && sample.ImageLocal != "NoImages.png")
                        {
                            total++;
                        }
                    }
                    // Interval for the periodic analysis call. The result is never below 10.
                    // Worked examples: 45 images gives 45 / 10 = 4, raised to 10. 100 images gives
                    // 10, which is not below 10, so it becomes 11. 250 images gives 25 + 1 = 26.
                    int numCall = total / 10;
                    if (numCall < 10)
                    {
                        numCall = 10;
                    }
                    else
                    {
                        numCall++;
                    }
                    // Keeps the assessment id of the last sample tried, used for the final
                    // analysis call after the loop.
                    var idAssesmetCall = "";
                    foreach (var sample in _samples)
                    {
                        // Once the cancel flag is set, every remaining sample is skipped. The loop
                        // then finishes normally, and the success message and final analysis still
                        // run if something was uploaded.
                        if (!sample.forUpload || sample.ImageLocal == "NoImages.png" || (boolCancelUpload))
                        {
                            continue;
                        }
                        HttpContent plotContent = new StringContent(sample.PlotId.ToString());
                        HttpContent assessmentContent = new StringContent(sample.AssessmentId.ToString());
                        HttpContent part_ratedContent = new StringContent(sample.PartRatedId.ToString());
                        HttpContent combinationsContent = new StringContent(sample.Combinations);

                        HttpContent longitudContent = null;
                        HttpContent latitudContent = null;
                        HttpContent altitudContent = null;
                        HttpContent angleContent = null;
                        // A coordinate of exactly 0 is treated as missing, and its field is left
                        // out of the form. The format rounds to seven decimals and the comma swap
                        // keeps a dot as separator under a culture that writes decimal commas.
                        // Worked example: 2.1234567891 becomes "2,1234568" under such a culture
                        // and is sent as "2.1234568".
                        if (sample.Longitude != 0)
                        {
                            var lon = sample.Longitude;
                            longitudContent = new StringContent(lon.ToString("0.#######").Replace(",", "."));
                        }
                        if (sample.Latitud != 0)
                        {
                            var lat = sample.Latitud;
                            latitudContent = new StringContent(lat.ToString("0.#######").Replace(",", "."));
                        }
                        // Altitude is nullable. Both null and 0.0 leave the altitude field out of
                        // the form.
                        if (sample.Altitude != null && sample.Altitude != 0.0)
                        {
                            double alt = (double)sample.Altitude;
                            altitudContent = new StringContent(alt.ToString("0.#######").Replace(",", "."));
                        }
                        if (sample.DegreesImage != null)
                        {
                            // The degree sign is stripped so the angle is sent as a bare number,
                            // for example "45º" becomes "45".
                            angleContent = new StringContent(sample.DegreesImage.Replace("º", ""));
                        }
                        idAssesmetCall = sample.AssessmentId.ToString();
                        // cont counts samples that reach this point, including any whose file
                        // turns out empty just below. The progress text and the periodic analysis
                        // interval both use this count.
                        cont++;
                        PenUpload = cont.ToString() + " / " + total.ToString();
                        var config = DependencyService.Get<IApiService>();
                        // The image bytes are read through the platform service. A null path is
                        // passed as a single space.
                        byte[] byteArray = config.GetByteFile(sample.ImageLocal == null ? " " : sample.ImageLocal);
                        // An empty file skips the sample with no message. It keeps forUpload true
                        // and is tried again on the next run.
                        if (byteArray.Length == 0)
                        {
                            continue;
                        }
                        HttpContent contenidoImagen = new ByteArrayContent(byteArray);

                        #region Http form
                        //Http form, images and data
                        var url = Application.Current.Resources["UrlAPI"].ToString();
                        var pref = Application.Current.Resources["PrefAPI"].ToString();
                        // The handler shares the main view model's cookie container, so the login
                        // session goes with each request. Automatic redirects are off, so a 302
                        // from the server is not followed and is caught below as an expired
                        // session.
                        var handler = new HttpClientHandler() { UseCookies = true };
                        handler.CookieContainer = MainViewModel.GetInstance().cookies;
                        handler.AllowAutoRedirect = false;
                        // A new client is built and disposed for each image, together with its
                        // handler.
                        using (var client = new HttpClient(handler))
                        {
                            using (var formData = new MultipartFormDataContent())
                            {
                                // The image is sent under the field name "file" with a file name
                                // built from the local sample id, for example "image57.jpg".
                                formData.Add(contenidoImagen, "file", "image" + sample.Id + ".jpg");
                                formData.Add(plotContent, "plot");
                                formData.Add(assessmentContent, "assessment");
                                formData.Add(part_ratedContent, "part_rated");
                                formData.Add(combinationsContent, "combinations");
                                if (sample.Longitude != 0)
                                {
                                    if (longitudContent != null)
                                        formData.Add(longitudContent, "longitude");
                                }
                                if (sample.Latitud != 0)
                                {
                                    if (latitudContent != null)
                                        formData.Add(latitudContent, "latitude");
                                }

                                if (sample.Altitude != null && sample.Altitude != 0.0)
                                {
                                    if (altitudContent != null)
                                        formData.Add(altitudContent, "altitude");

                                }
                                if (sample.DegreesImage != null)
                                {
                                    if (angleContent != null)
                                        formData.Add(angleContent, "angle");
                                }
                                System.Diagnostics.Debug.WriteLine("Send_sample : " + sample.ImageLocal);
                                var urlNew = url + pref;
                                // Posts the form to the import/image endpoint under the API
                                // prefix.
                                var response = await client.PostAsync(urlNew + "/import/image/", formData);
                                // A 302 Found answer means the session has expired. The user is
                                // sent to a new login page and the run ends, leaving this sample
                                // pending.
                                if (response.StatusCode == System.Net.HttpStatusCode.Found)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                                    Application.Current.MainPage = new NavigationPage(new Views.LoginPage());
                                    IsEnable = false;
                                    IsRunning = false;
                                    return;
                                }
                                try
                                {
                                    var resultJSON = await response.Content.ReadAsStringAsync();
                                    // The body is read as the Response model, and its success flag
                                    // and errors text decide what happens next. A body that cannot
                                    // be read or parsed goes to the inner catch below.
                                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(resultJSON);
                                    if (!result.success)
                                    {
                                        // A "Wrong parameters" error leads to a check of whether
                                        // the current assessment still exists on the server. Only
                                        // when it is gone does the run end here. Otherwise it
                                        // falls through to the Yes/No prompt below.
                                        if (result.errors == "Wrong parameters")
                                        {
                                            var exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                                            if (exitAss == null)
                                            {
                                                await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                                                IsEnable = false;
                                                IsRunning = false;
                                                return;
                                            }
                                        }
                                        // When some images already went up in this run, the
                                        // carousel is refreshed and, for assessment or mixed
                                        // trials, the analysis runs for this sample's assessment
                                        // before the user is asked.
                                        if (bUpload)
                                        {
                                            addDataCarosuel();
                                            if (trial.Use == "ASSESSMENT" || trial.Use == "MIXED")
                                            {
                                                await CallAlgorithms(sample.AssessmentId.ToString());
                                            }
                                        }
                                        // Answering Yes goes on to the next image. Answering No
                                        // ends the upload here, with no second analysis and no
                                        // success message, and this image stays pending.
                                        var action = await Application.Current.MainPage.DisplayAlert("Upload error: there is a problem with the image", "Do you want to try with the rest of images?", "Yes", "No");
                                        if (action)
                                        { continue; }
                                        IsRunning = false;
                                        IsEnable = false;
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Errors from reading or parsing the response are logged to
                                    // App Center before the prompt.
                                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                                    // If reading or parsing the response fails, the error is
                                    // logged and the user chooses whether to go on. Answering No
                                    // runs the analysis for what has been uploaded so far and then
                                    // ends the upload, with no success message.
                                    var action = await Application.Current.MainPage.DisplayAlert("Upload Error: there is a problem to upload a Sample", ex.Message + "Do you want to jump to the next Sample?", "Yes", "No");
                                    if (action)
                                    { continue; }
                                    if (bUpload)
                                    {
                                        addDataCarosuel();
                                        if (trial.Use == "ASSESSMENT" || trial.Use == "MIXED")
                                        {
                                            await CallAlgorithms(sample.AssessmentId.ToString());
                                        }
                                    }
                                    IsRunning = false;
                                    IsEnable = false;
                                    return;
                                }
                                
                                // From this line on, the image has been accepted by the server.
                                System.Diagnostics.Debug.WriteLine("Ok send: image" + sample.Id);
                                // Clearing forUpload in memory and in storage keeps this image
                                // from being sent again by a later run or a retry.
                                sample.forUpload = false;
                                this.dataService.UpdateSampleForUpload(sample);
                                bUpload = true;
                                // Periodic analysis every numCall counted samples. Unlike the
                                // end-of-run call, it is not limited by trial use. Worked example:
                                // with numCall 10, it fires when the 10th, 20th and later counted
                                // samples succeed. If the sample counted 10th was skipped for an
                                // empty file, no call is made at that point.
                                if (cont % numCall == 0)
                                {
                                    await CallAlgorithms(sample.AssessmentId.ToString());
                                }
                                // Marks as uploaded any pending combinations of the current
                                // assessment with this sample's plot and sample number. This
                                // covers the image-bearing combinations that the combination step
                                // above leaves out.
                                if (listComb != null)
                                {
                                    if (listComb.Count > 0)
                                    {
                                        foreach (var combI in listComb)
                                        {
                                            if (!combI.IsUpload)
                                            {
                                                if (combI.AssessmentId == Assesment.Id && combI.NumPlot == sample.PlotNumber && combI.NumSample == sample.SampleNumber)
                                                {
                                                    combI.IsUpload = true;
                                                    await this.dataService.UpdateCombinationUpload(combI);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                        // Each iteration builds its own form fields, and these four are reset
                        // before the next sample.
                        longitudContent = null;
                        latitudContent = null;
                        altitudContent = null;
                        angleContent = null;
                    }
                    // The busy flags are cleared before the final analysis and alert, so the user
                    // can start a new upload while they are still showing.
                    IsRunning = false;
                    IsEnable = false;
                    // The final analysis call and the success message come only when at least one
                    // image went up in this run and the user did not stop it on an error.
                    if (_samples != null && _samples.Count() > 0)
                    {
                        if (bUpload)
                        {
                            // The final analysis uses the id of the last sample tried and is
                            // skipped when no sample reached the form stage.
                            addDataCarosuel();
                            if (trial.Use == "ASSESSMENT" || trial.Use == "MIXED")
                            {
                                if (idAssesmetCall != "")
                                {
                                    await CallAlgorithms(idAssesmetCall);
                                }
                            }
                            // Closes the top popup, if one is open, before showing the success
                            // alert.
                            var popupPages = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack;
                            if (popupPages.Count() > 0)
                            {
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                            }
                            await Application.Current.MainPage.DisplayAlert("Upload ok", "The photos has been uploaded into the remote database", "ACCEPT");
                        }
                    }
                    // Reached after a normal finish, whether or not any image was sent. A run that
                    // uploads nothing ends quietly with no message.
                    IsYesEdit = true;
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The state is reset first, so the busy guard lets a retry start and the carousel
                // shows whatever was uploaded before the failure.
                IsRunning = false;
                IsYesEdit = true;
                IsEnable = false;
                addDataCarosuel();
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                // The exception message picks the prompt. Each Yes calls UploadAll again from the
                // top, which repeats the connection checks and pending work but skips images
                // already marked as sent. Each retry runs inside this catch, so the calls nest one
                // level deeper every time.
                if (ex.Message.Contains("A task was canceled"))
                {
                    var action = await Application.Current.MainPage.DisplayAlert("Upload error", "A task was canceled. Do you want to retry?", "Yes", "No");
                    if (action)
                    {
                        await UploadAll();
                    }
                }
                else
                {
                    if (ex.Message.Contains("Cannot access a disposed object"))
                    {
                        var action = await Application.Current.MainPage.DisplayAlert("Upload error", "Cannot access a disposed object. Do you want to retry?", "Yes", "No");
                        if (action)
                        {
                            await UploadAll();
                        }
                    }
                    else
                    {
                        // This case shows a connection alert first and then the retry question, so
                        // the user sees two dialogs in a row.
                        if (ex.Message.Contains("An error ocurred"))
                        {
                            await Application.Current.MainPage.DisplayAlert("Error Upload", "Internet connection failed", "ACCEPT");
                            var action = await Application.Current.MainPage.DisplayAlert("Upload error", "An error ocurred. Do you want to retry?", "Yes", "No");
                            if (action)
                            {
                                await UploadAll();
                            }
                        }
                        else
                        {
                            // Any other message is shown as it is, followed by the retry question.
                            var action = await Application.Current.MainPage.DisplayAlert("Upload error", ex.Message + ". Do you want to retry?", "Yes", "No");
                            if (action)
                            {
                                await UploadAll();
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
