/*
 * These methods of the edit-assessment view model move the carousel to a chosen plot, sample or
 * part rated, and send assessment, combination and growth-stage (GS) edits to the server. The
 * three carousel methods list choices from MyDataSource or _samples, show them in an action sheet,
 * and set MyPosition to the index of the first matching carousel entry. The four save methods
 * share one sequence: check the connection, log in again when the MainViewModel cookie container
 * is empty, post a multipart form with those cookies and redirects turned off, treat a 302 as an
 * expired session, and read the JSON Response for success. They differ when offline: an assessment
 * edit is written locally, a GS change is queued as a GSChangesBD record with the assessment
 * flagged, and a combination edit is only refused. The assessment and combination saves return
 * bool, while the GS saves return "NoConnection", "true", "false" or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;

using System.Linq;
using LanriVia.Common.Models;
using GalaSoft.MvvmLight.Command;
using Plugin.Media.Abstractions;
using LanriVia.Common.Interfaces;
using LanriVia.UIForms.Views;
using Plugin.Media;
using Xamarin.Forms;
using LanriVia.Common.Services;
using Debug = System.Diagnostics.Debug;
using System.Net;
using Newtonsoft.Json;
using System.Diagnostics;
using Xamarin.Forms.Internals;
using Microsoft.AppCenter.Crashes;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region Metodos

        // Cambia plot en el Carrusel
        public async void GoSelectPlotCarrusel()
        {
            // The method is async void, so callers cannot await it or see its failures; any
            // exception is caught below, reported to crash tracking and shown in an alert.
            try
            {
                List<string> nPlots = new List<string>();
                // oldPlot holds only the previous entry's plot number, so a plot is listed once
                // per run of adjacent entries. Entries for plots 4, 4, 7, 7 give two labels.
                string oldPlot = "";

                foreach (CarouselData dataCar in MyDataSource)
                {
                    if (dataCar.NumPlotCar.ToString() != oldPlot)
                    {
                        // The plot number is recovered from this label later by cutting at its
                        // last "(", so the treatment text must come after the number.
                        nPlots.Add(dataCar.NumPlotCar.ToString() + " (Treat. number: " + dataCar.TextTreat.ToString() + ")");

                        oldPlot = dataCar.NumPlotCar.ToString();
                    }
                }


                // The sheet returns the chosen label, "Cancel", or null when it is dismissed
                // without a choice.
                string action = await Application.Current.MainPage.DisplayActionSheet("Select Plot number:", "Cancel", null, nPlots.ToArray());

                if (action != null)
                {
                    if (action != "Cancel")
                    {
                        int ind = 0;

                        foreach (CarouselData dataCar in this.MyDataSource)
                        {
                            // Example: "12 (Treat. number: 3)" has its last "(" at index 3.
                            // Substring(0, 3) gives "12 " and Trim gives "12", which is compared
                            // with each entry's plot number as a string.
                            var pTo = action.LastIndexOf("(");
                            String numPSt = action.Substring(0, pTo).Trim();

                            if (dataCar.NumPlotCar.ToString() == numPSt)
                            {
                                break;
                            }

                            // ind counts the entries before the first match. If no entry matches,
                            // it ends equal to the number of entries in MyDataSource.
                            ind = ind + 1;
                        }

                        // MyPosition is an index into the whole carousel, so it points at the
                        // first sample of the chosen plot.
                        this.MyPosition = ind;
                    }
                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);

                await Application.Current.MainPage.DisplayAlert("Error changePlotCarrusel", ex.Message, "ACCEPT");
            }
        }


        // Cambia Sample en el Carrusel
        public async void GoSelectSampleCarrusel()
        {
            try
            {
                List<string> nSamples = new List<string>();

                foreach (CarouselData dataCar in MyDataSource)
                {
                    // The comparison uses string forms because PlotCarrusel is a string. Only the
                    // current plot's samples are offered, and repeated sample numbers are kept.
                    if (dataCar.NumPlotCar.ToString() == this.PlotCarrusel)
                    {
                        nSamples.Add(dataCar.NumSampleCar.ToString());
                   }
                }

                // If the current plot has no carousel entries, no sheet is shown and the position
                // stays unchanged.
                if (nSamples.Count > 0)
                {
                    var action = await Application.Current.MainPage.DisplayActionSheet("Select Sample number:", "Cancel", null, nSamples.ToArray());

                    // A dismissed sheet gives null, which leaves the position as is, as "Cancel" does.
                    if (action != null && action != "Cancel")
                    {
                        int ind = 0;

                        foreach (CarouselData dataCar in this.MyDataSource)
                        {
                            // The match needs both the current plot and the chosen sample number.
                            // The resulting index counts entries of every plot before it, not just
                            // those of the current plot.
                            if (dataCar.NumPlotCar.ToString() == this.PlotCarrusel && dataCar.NumSampleCar.ToString() == action)
                            {
                                break;
                            }

                            ind = ind + 1;
                        }

                        this.MyPosition = ind;
                    }
                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);

                await Application.Current.MainPage.DisplayAlert("Error changePlotCarrusel", ex.Message, "ACCEPT");
            }
        }


        // Cambiamos el PartRated en el carrusel
        public async void GoSelectPRCarrosuel()
        {
            try
            {
                List<string> listPR = new List<string>();

                // Esto esta bien para PRs que estan en el plots, pero no esta en el carrusel el PR
                foreach (Sample samp in _samples)
                {
                    if (samp.PlotNumber.ToString() == PlotCarrusel)
                    {
                        // Samples numbered 99999 are left out. int.Parse throws when PlotCarrusel
                        // is not a whole number, and that ends in the catch alert.
                        if (samp.SampleNumber != 99999 && samp.PlotNumber == int.Parse(this.PlotCarrusel))
                        {
                            listPR.Add(samp.PartRated);
                        }
                    }
                }

                // Distinct keeps the first occurrence of each part rated, so the sheet lists them
                // in _samples order.
                listPR = listPR.Distinct().ToList();

                if (listPR.Count > 0)
                {
                    var action = await Application.Current.MainPage.DisplayActionSheet("Select Sample number:", "Cancel", null, listPR.ToArray());

                    // A dismissed sheet gives null, which leaves the position as is, as "Cancel" does.
                    if (action != null && action != "Cancel")
                    {
                        int ind = 0;

                        // The index counts the carousel's entries, as MyPosition does: _samples
                        // also holds placeholders and is ordered by part rated.
                        foreach (CarouselData dataCar in this.MyDataSource)
                        {
                            // If no carousel entry of this plot has the chosen part rated, ind
                            // ends at the entry count.
                            if (dataCar.NumPlotCar.ToString() == PlotCarrusel && dataCar.TextPR == action)
                            { break; }
                            ind = ind + 1;
                        }

                        this.MyPosition = ind;
                    }
                }

            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Error changePlotCarrusel", ex.Message, "ACCEPT");

                Crashes.TrackError(ex);
            }
        }


        // Permite editar un Assessment en la BBDD
        public async Task<bool> goSaveAssessmentUp(long idAssess, string evNumber, DateTime evDate, string comment)
        {
            // Returns true only when the server reports success. PenUpload is cleared at the start
            // of every call.
            try
            {
                PenUpload = "";

                // Comprobamos si hay conexión
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                // The reachability check targets the same UrlAPI base that the POST below uses.
                var connection = await this.apiService.CheckConnectionAsync(urlC);

                // Si no tenemos conexión establecemos los nuevos datos internamente y no lo subimos a la BBDD
                if (!connection)
                {

                    await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                    // The local write takes its values from Assesment and DateAssessment, not from
                    // the parameters, which are only sent to the server. Its last argument is true
                    // here, as on the failed-result and exception paths.
                    dataService.UpadateAssessment(this.Assesment.Id, this.DateAssessment.Code, this.DateAssessment.EvDate, this.Assesment.Comment, true);

                    // Both flags are cleared so the page is no longer busy or editable after the
                    // refusal.
                    IsRunning = false;
                    IsEnable = false;

                    return false;
                }

                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string urlCapa = Application.Current.Resources["UrlAPI"].ToString();
                    // Only runs when no session cookies are held; it logs in again with the stored
                    // user name and password so the POST below carries a session. Property
                    // "LastUserName" and the stored "LastPassword" must exist or the login throws and
                    // the catch path keeps the change local.
                    string PrefijoCapa = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");

                    await MainViewModel.GetInstance().Login.GetCookiesAsync(urlCapa, PrefijoCapa, "/auth/login/", userN, passW);

                    Uri uri = new Uri(urlCapa + PrefijoCapa + "/auth/login/");
                    var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<System.Net.Cookie>();
                }

                HttpContent idAssesContent = new StringContent(idAssess.ToString());
                HttpContent evNumberContent = new StringContent(evNumber);
                // The "yyyy-MM-dd" format sends a four-digit year followed by a two-digit month
                // and day, whatever the device culture.
                HttpContent evDateContent = new StringContent(evDate.ToString("yyyy-MM-dd"));
                // The empty default is never posted: the comment field is only added when comment
                // is not null, so a null comment omits the field.
                HttpContent commentContent = new StringContent("");

                if (comment != null)
                {
                    commentContent = new StringContent(comment);
                }

                var config = DependencyService.Get<IApiService>();
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string prefix = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler()
                {
                    UseCookies = true,
                };

                // Sharing the MainViewModel cookie container sends the session cookies from the
                // earlier login with this request.
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                // With redirects off, a server redirect comes back as a 302 Found status instead
                // of being followed, which the expired-session check below relies on.
                handler.AllowAutoRedirect = false;

                // A new client and handler are created for each call and disposed when the block
                // ends.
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

                        string urlNew = url + prefix;
                        var response = await client.PostAsync(urlNew + "/edit/assessment/", formData);

                        // A 302 is read as an expired session: the app replaces the main page with
                        // a fresh login page and returns false, without writing anything locally.
                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return false;
                        }

                        var resultJSON = await response.Content.ReadAsStringAsync();
                        // A body that is not valid JSON for Response makes deserialization throw,
                        // which leads to the catch path and a local write.
                        var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                        // A reported failure shows two alerts in turn and stores the edit locally
                        // with true as the last argument.
                        if (!result.success)
                        {
                            await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                            dataService.UpadateAssessment(this.Assesment.Id, this.DateAssessment.Code, this.DateAssessment.EvDate, this.Assesment.Comment, true);

                            IsRunning = false;
                            IsEnable = false;

                            await Application.Current.MainPage.DisplayAlert("Error edit assessment", "Fail in the update try again", "ACCEPT");
                            Debug.WriteLine("ERROR update");
                            IsRunning = false;
                            IsEnable = false;


                            return false;
                        }


                        // Actualizo la información en la BBDD interna
                        dataService.UpadateAssessment(this.Assesment.Id, this.DateAssessment.Code, this.DateAssessment.EvDate, this.Assesment.Comment, false);

                        // Reached only after the server reports success. The local write just
                        // above passes false, the only call in this method that does.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing resource key, a failed login or an unreadable
                // reply, is shown as a lost connection and the edit is written locally with true.
                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                IsRunning = false;
                IsEnable = false;

                dataService.UpadateAssessment(this.Assesment.Id, this.DateAssessment.Code, this.DateAssessment.EvDate, this.Assesment.Comment, true);

                Crashes.TrackError(ex);

                return false;
            }
        }


        // Permite editar una combinación en la BBDD
        public async Task<bool> goSaveCombinationUp(CombinationsBD combination)
        {
            // Unlike the assessment save, this method writes nothing locally on any path. An
            // unsaved combination is only reported to the user through the false result.
            try
            {

                PenUpload = "";

                // Comprobamos si hay conexión
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                var connection = await this.apiService.CheckConnectionAsync(urlC);

                // Si no hay conexion 
                if (!connection)
                {

                    await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                    IsRunning = false;
                    IsEnable = false;

                    return false;
                }

                // Si ya se han solicitado cookies no las volvemos a pedir
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string urlCapa = Application.Current.Resources["UrlAPI"].ToString();
                    string PrefijoCapa = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");

                    await MainViewModel.GetInstance().Login.GetCookiesAsync(urlCapa, PrefijoCapa, "/auth/login/", userN, passW);

                    Uri uri = new Uri(urlCapa + PrefijoCapa + "/auth/login/");
                    var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<System.Net.Cookie>();
                }

                // A null Combination string makes StringContent throw ArgumentNullException, which
                // ends in the catch path.
                HttpContent assessment = new StringContent(combination.AssessmentId.ToString());
                HttpContent plot = new StringContent(combination.PlotId.ToString());
                HttpContent part_rated = new StringContent(combination.PartRateId.ToString());
                HttpContent combinations = new StringContent(combination.Combination);



                var config = DependencyService.Get<IApiService>();
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string prefix = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler()
                {
                    UseCookies = true,
                };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var client = new HttpClient(handler))
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        formData.Add(assessment, "assessment");
                        formData.Add(plot, "plot");
                        formData.Add(part_rated, "part_rated");
                        formData.Add(combinations, "combinations");


                        string urlNew = url + prefix;
                        // The combination goes to the evaluation edit endpoint with the
                        // assessment, plot and part-rated ids as separate fields.
                        var response = await client.PostAsync(urlNew + "/edit/evaluation/", formData);

                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return false;
                        }

                        var resultJSON = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                        // Si es que hay algún error al subir o SERVIDOR
                        if (!result.success)
                        {

                            // Miramos cuales son los errores que pueden haber: 1. PROBLEMA de que la combinación no este creada en servidor
                            if (result.errors == "Error. The combination does not belong to the assessment.")
                            {
                                await Application.Current.MainPage.DisplayAlert("Error combination update", "Assessment combination ID is not valid for this Assessment", "ACCEPT");

                                Debug.WriteLine("ERROR update");
                                IsRunning = false;
                                IsEnable = false;
                                return false;
                            }
                            // Al crear la combinación puedo diferenciar si falla porque el texto insertado en SCNs han sido mal seleccionados o no
                            if (result.errors == "Wrong parameters")
                            {
                                // Miramos si el problema es porque el Assessment no existe en el servidor, entonces no se permite asociar SERs a Assessments no existentes en servidor
                                Assesment exitAss = await GetAssessment(this.Assesment.TrialId, this.Assesment.Id);

                                // A null result means the assessment was not found on the server.
                                // The method returns here with only IsEnable cleared and IsRunning
                                // left unchanged.
                                if (exitAss == null)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                                    this.IsEnable = false;
                                    return false;
                                }
                            }

                            // Reached for any other error, or for "Wrong parameters" when the
                            // assessment does exist on the server.
                            await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                            IsRunning = false;
                            IsEnable = false;


                            await Application.Current.MainPage.DisplayAlert("Error edit assessment", "Fail in the enter visual evaluations without images, try again", "ACCEPT");
                            Debug.WriteLine("ERROR edit/Evaluation");
                            IsRunning = false;
                            IsEnable = false;


                            return false;
                        }

                        // Success returns true with no local update, since this method keeps no
                        // offline copy.
                        return true;

                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is shown as a lost connection, reported to crash tracking, and
                // answered with false.
                await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");

                IsRunning = false;
                IsEnable = false;

                Crashes.TrackError(ex);
                return false;
            }


        }

        // Guarda un cambio de GS en Crop
        public async Task<string> goSaveChangeGSCrop(long assessmentId, long cropId, string valueGSFrom, string valueGSTo)
        {
            // The string result lets callers tell four outcomes apart: "NoConnection" when queued
            // offline, "true", "false", and null when the session expired.
            try
            {
                // Comprobamos si hay conexión
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                var connection = await this.apiService.CheckConnectionAsync(urlC);

                // Si no hay conexion 
                if (!connection)
                {
                    // The offline record marks its kind by Type "Crop" and sets OrganismId to 0,
                    // the reverse of the organism variant below.
                    GSChangesBD gsChange = new GSChangesBD();
                    gsChange.AssessmentId = assessmentId;
                    gsChange.CropId = cropId;
                    gsChange.OrganismId = 0;
                    gsChange.Gs_from = valueGSFrom;
                    gsChange.Gs_to = valueGSTo;
                    gsChange.Type = "Crop";

                    await this.dataService.InserOrReplaceGSChange(gsChange);

                    // The assessment is flagged in memory and in local storage so the queued GS
                    // change is tied to it.
                    this.Assesment.SaveSer = true;

                    await dataService.UpadateSaveSerAssessment(assessmentId, true);

                    return "NoConnection";

                }


                // Si ya se han solicitado cookies no las volvemos a pedir
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string urlCapa = Application.Current.Resources["UrlAPI"].ToString();
                    string PrefijoCapa = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");

                    await MainViewModel.GetInstance().Login.GetCookiesAsync(urlCapa, PrefijoCapa, "/auth/login/", userN, passW);

                    Uri uri = new Uri(urlCapa + PrefijoCapa + "/auth/login/");
                    var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<System.Net.Cookie>();
                }




                // assessmentId is only used in the offline record. The server receives just the
                // crop id and the two GS values.
                HttpContent crop = new StringContent(cropId.ToString());
                HttpContent gs_from = new StringContent(valueGSFrom);
                HttpContent gs_to = new StringContent(valueGSTo);


                var config = DependencyService.Get<IApiService>();
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string prefix = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler()
                {
                    UseCookies = true,
                };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var client = new HttpClient(handler))
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        formData.Add(crop, "crop");
                        formData.Add(gs_from, "gs_from");
                        formData.Add(gs_to, "gs_to");

                        string urlNew = url + prefix;
                        var response = await client.PostAsync(urlNew + "/edit/crop_gs/", formData);

                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            // Returns null rather than "false" on an expired session, after
                            // sending the user to the login page.
                            return null;
                        }

                        var resultJSON = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                        // Si es que hay algún error al subir o SERVIDOR
                        if (!result.success)
                        {
                            // The first alert shows the server's own error text, and a second,
                            // generic alert follows it.
                            await Application.Current.MainPage.DisplayAlert("Error saving Crop GSs", result.errors, "Accept");

                            IsRunning = false;
                            IsEnable = false;


                            await Application.Current.MainPage.DisplayAlert("Error edit assessment", "Fail in the enter visual evaluations without images, try again", "ACCEPT");
                            Debug.WriteLine("ERROR update");
                            IsRunning = false;
                            IsEnable = false;


                            return "false";
                        }

                        return "true";

                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the offline branch, an exception stores nothing locally and leaves
                // IsRunning and IsEnable as they were.
                await Application.Current.MainPage.DisplayAlert("Exception saving Crop GSs", "Changes have not been saved in the SelraVan server", "Accept");

                Crashes.TrackError(ex);
                return "false";
            }


        }

        // Guarda un cambio de GS en Organism
        public async Task<string> goSaveChangeGSOrganism(long assessmentId, long organismId, string valueGSFrom, string valueGSTo)
        {
            try
            {
                // Comprobamos si hay conexión
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                var connection = await this.apiService.CheckConnectionAsync(urlC);

                // Si no hay conexion 
                if (!connection)
                {
                    // Mirrors the crop case: CropId is 0, the organism id is stored, and Type is
                    // "Organism".
                    GSChangesBD gsChange = new GSChangesBD();
                    gsChange.AssessmentId = assessmentId;
                    gsChange.CropId = 0;
                    gsChange.OrganismId = organismId;
                    gsChange.Gs_from = valueGSFrom;
                    gsChange.Gs_to = valueGSTo;
                    gsChange.Type = "Organism";

                    await this.dataService.InserOrReplaceGSChange(gsChange);

                    this.Assesment.SaveSer = true;

                    await dataService.UpadateSaveSerAssessment(assessmentId, true);

                    return "NoConnection";

                }


                // Si ya se han solicitado cookies no las volvemos a pedir
                if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                {
                    string loginUrl = Application.Current.Resources["UrlAPI"].ToString();
                    string loginPref = Application.Current.Resources["PrefAPI"].ToString();
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    string passW = await Xamarin.Essentials.SecureStorage.GetAsync("LastPassword");

                    await MainViewModel.GetInstance().Login.GetCookiesAsync(loginUrl, loginPref, "/auth/login/", userN, passW);

                    Uri uri = new Uri(loginUrl + loginPref + "/auth/login/");
                    var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<System.Net.Cookie>();
                }

              
                HttpContent organism = new StringContent(organismId.ToString());
                HttpContent gs_from = new StringContent(valueGSFrom);
                HttpContent gs_to = new StringContent(valueGSTo);


                var config = DependencyService.Get<IApiService>();
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string prefix = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler()
                {
                    UseCookies = true,
                };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var client = new HttpClient(handler))
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        formData.Add(organism, "organism");
                        formData.Add(gs_from, "gs_from");
                        formData.Add(gs_to, "gs_to");

                        string urlNew = url + prefix;
                        // The form carries the organism id and the two GS values only. The
                        // assessment id is not sent.
                        var response = await client.PostAsync(urlNew + "/edit/organism_gs/", formData);

                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return null;
                        }

                        var resultJSON = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<Response>(resultJSON);

                        // Si es que hay algún error al subir o SERVIDOR
                        if (!result.success)
                        {
                            // A reported failure shows the server's error text once and returns
                            // "false" without clearing IsRunning or IsEnable.
                            await Application.Current.MainPage.DisplayAlert("Exception saving Organism GSs", result.errors, "Accept");
                            return "false";
                        }

                        return "true";

                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is reported to crash tracking and answered with "false". Nothing is
                // queued locally, unlike the no-connection branch.
                await Application.Current.MainPage.DisplayAlert("Exception saving Organism GSs", "Changes have not been saved in the SelraVan server", "Accept");

                Crashes.TrackError(ex);
                return "false";
            }


        }

        #endregion
    }
}
