/*
 * Provides the assessment editor's carousel item type and two server calls. Each carousel item
 * keeps one sample's display data and a tap command. Tapping a media item opens a video or image
 * viewer. Tapping a placeholder in upload mode offers to delete the sample through the shared main
 * view model's EditAssessment and then rebuilds the carousel. UpdateAssessment fetches a trial's
 * assessments and copies the matching one's crops and rated parts onto this view model's
 * Assesment. CallAlgorithms posts an assessment id to start algorithm calls; both calls reuse the
 * main view model's cookie container with redirects disabled.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanriVia.UIForms.Views;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net;
using System.IO;
using Plugin.Media.Abstractions;
using Plugin.Media;
using System.Numerics;
using System.Transactions;
using Microsoft.AppCenter.Analytics;
using MediaManager;
using Xamarin.CommunityToolkit.Extensions;
using System.Net.NetworkInformation;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        public class CarouselData
        {
            public string TextPlot { get; set; }
            public String TextTreat { get; set; }
            public String TextPR { get; set; }
            public String TextSample { get; set; }
            public long NumPlotCar { get; set; }
            public long NumSampleCar { get; set; }
            public String Crop { get; set; }
            public String SampleSize { get; set; }
            public String ImageSor { get; set; }
            public String ImageCarr { get; set; }
            public long Rotation { get; set; } = 0;

            public String ImageUpload { get; set; }
            public int index { get; set; }
            public EventHandler TapClickEventHandler;

            public Command TapCommand { get; set; }
            public String DegreesImage { get; set; }

            /// <summary>
            /// The command closure captures the constructor's arguments, but it reads ImageSor and
            /// DegreesImage at tap time, so values set after construction are used. Inside the
            /// lambda, NumSampleCar resolves to the string parameter, not the long property of the
            /// same name.
            /// </summary>
            public CarouselData(bool ForUpload, string SampleId, string NumSampleCar, string PartRateId)
            {
                TapCommand = new Command(() => OnImageClicked(ImageSor, ForUpload, SampleId, NumSampleCar, PartRateId, DegreesImage));
            }
            /// <summary>
            /// Runs as async void from the command, so callers cannot await it or observe its
            /// exceptions.
            /// </summary>
            public async void OnImageClicked(string imageSor, bool forUpload, string SampleId, string NumSampleCar, string PartRateId, string DegreesImage = null)
            {
                MainViewModel mainViewModel = MainViewModel.GetInstance();
                // "NoImages.png" marks a sample without media; any other value is treated as a
                // file path.
                if (imageSor != "NoImages.png")
                {

                    // Paths containing "AF_V_" are handled as videos, and anything else as an
                    // image.
                    if (imageSor.Contains("AF_V_"))
                    {
                        // If the video file is no longer on the device, only an alert is shown and
                        // no page opens.
                        if (File.Exists(imageSor))
                        {
                            // The viewer model is stored on the singleton before the page is
                            // pushed.
                            mainViewModel.SeeVideo = new SeeVideoViewModel(imageSor, forUpload);
                            await Application.Current.MainPage.Navigation.PushAsync(new SeeVideoView());
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("Video not available", "The video was uploaded and deleted from this device", "Accept");
                            return;
                        }
                    }
                    else
                    {
                        mainViewModel.SeeImage = new SeeImageViewModel(imageSor, forUpload, DegreesImage);
                        await Application.Current.MainPage.Navigation.PushAsync(new SeeImageView());
                    }
                }
                else
                {
                    // A placeholder tapped outside upload mode does nothing.
                    if (forUpload)
                    {
                        bool action = await Application.Current.MainPage.DisplayAlert(
                            "Delete Sample",
                            "Do you want to delete this Sample?",
                            "Yes",
                            "No");

                        if (action)
                        {
                            // On success the carousel is rebuilt from current data; on failure an
                            // alert is shown and the carousel is left as it was.
                            bool isOk = await mainViewModel.EditAssessment.DeleteSampleId(SampleId, NumSampleCar.ToString(), PartRateId);
                            if (isOk)
                            {
                                mainViewModel.EditAssessment.addDataCarosuel();
                            }
                            else
                            {
                                await Application.Current.MainPage.DisplayAlert("Delete Sample", "Error removing sample, please try again", "Accept");
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Replaces Crops and PartsRated on this view model's Assesment with the server's values
        /// for idAssessment, looked up in the trial's assessment list.
        /// </summary>
        private async Task UpdateAssessment(long idTrial, long idAssessment)
        {
            
            string url = Application.Current.Resources["UrlAPI"].ToString();
            string pref = Application.Current.Resources["PrefAPI"].ToString();
            var handler = new HttpClientHandler { UseCookies = true };
            // The validation callback is installed only when the configured base differs from one
            // fixed address, and it accepts a certificate only when no SSL policy errors are
            // reported.
            if (url != "https://app-server.example")
            {
                handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
            }
            handler.CookieContainer = MainViewModel.GetInstance().cookies;
            // With redirects off, a 302 Found reaches the check below instead of being followed,
            // and that status is read as an expired session.
            handler.AllowAutoRedirect = false;
            using (var client = new HttpClient(handler))
            {
                string urlGet = $"{"/info/assessments/"}";
                // For example, idTrial 12 yields url + pref + "/info/assessments/?trial_id=12".
                urlGet = $"{urlGet}{"?trial_id="}{idTrial}";
                string urlNew = $"{url}{pref}{urlGet}";
                var responseGet = await client.GetAsync(urlNew);
                if (responseGet.StatusCode == HttpStatusCode.Found)
                {
                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                    // Replaces the whole main page with a fresh navigation stack rooted at the
                    // login page, discarding the current stack.
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                    return;
                }
                var result = await responseGet.Content.ReadAsStringAsync();
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                var list = JsonConvert.DeserializeObject<TrialAssesment>(result, settings);
                // The response is built locally: an error status, or a body without the list of
                // assessments, takes the error branch below; a body that is not JSON at all still
                // surfaces as an exception.
                var response = new Response
                {
                    IsSuccess = responseGet.IsSuccessStatusCode && list?.Trial_assessments != null,
                    Result = list
                };

                if (!response.IsSuccess)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "error updating combination list", "Accept");
                    return;
                }
                TrialAssesment myAssess = (TrialAssesment)response.Result;
                List<Assesment> lAssessment = myAssess.Trial_assessments;
                // Only the first assessment whose Id matches is copied; if none matches, Assesment
                // stays unchanged and no message is shown.
                foreach (Assesment ass in lAssessment)
                {
                    if (ass.Id == idAssessment)
                    {
                        this.Assesment.Crops = ass.Crops;
                        this.Assesment.PartsRated = ass.PartsRated;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server to launch algorithm calls for one assessment, reusing the session
        /// cookies from the main view model.
        /// </summary>
        private async Task CallAlgorithms(string idAssessment)
        {
            string url = Application.Current.Resources["UrlAPI"].ToString();
            string pref = Application.Current.Resources["PrefAPI"].ToString();
            // The id goes as a multipart form field named "assessment".
            MultipartFormDataContent formData = new MultipartFormDataContent();
            HttpContent assessmentIdContent = new StringContent(idAssessment);
            formData.Add(assessmentIdContent, "assessment");
            var handler = new HttpClientHandler { UseCookies = true };
            if (url != "https://app-server.example")
            {
                handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
            }
            handler.CookieContainer = MainViewModel.GetInstance().cookies;
            handler.AllowAutoRedirect = false;
            // The outcome is only written to the console, so the caller gets no signal of failure
            // either way.
            Response responseAux = await apiService.GetListAsync<Response>(url, pref, "/act/launch_algorithms_calls/", formData, handler);
            if (!responseAux.IsSuccess)
            {
                Console.WriteLine("Error launch_algorithms_calls");
                return;
            }
            Console.WriteLine("launch_algorithms_calls is ok");
            return;
        }
    }
}
