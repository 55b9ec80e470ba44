using LanriVia.Common.Models;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        // call api and load organism type values

        private async Task<List<OrganismTypeValue>> LoadOrganismTypeFromAPI()
        {
            try
            {
                // UrlAPI and PrefAPI must both exist in the application resources; a missing key
                // throws and ends up in the catch block below.
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true };

                // The cookie container is shared from MainViewModel so the session cookie set at
                // login is sent with this request and any cookie the server returns is kept for
                // later calls.
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                // Redirects are not followed, so a session redirect arrives here as 302 Found
                // instead of being silently replaced by the login page's HTML, which would then
                // fail to parse as JSON.
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/organism_types/";
                    // With an organism code of 12 the request path becomes
                    // "/info/organism_types/?organism_code=12", appended to the UrlAPI and PrefAPI
                    // resource values.
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found is treated as an expired session: the user is told, the
                    // navigation stack is replaced by a fresh login page, and null is returned, so
                    // callers must accept null as "no list".
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    // Extra JSON fields the model does not declare are skipped, and JSON nulls
                    // leave the model's default values in place instead of overwriting them.
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list = JsonConvert.DeserializeObject<OrganismTypeResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (OrganismTypeResponse)response.Result;

                    return result.Organisms;
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether network, missing resource or malformed JSON, shows a
                // generic alert, writes the exception to the console, reports it to App Center and
                // returns null.
                await Application.Current.MainPage.DisplayAlert("Error read orgnisms type", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }


        // call api and load rating type values

        private async Task<List<RatingTypeValue>> LoadRatingTypesFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true } ;

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/rating_types/";
                    // Rating types are filtered by the organism code only.
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found means the session has expired; the user goes back to login and
                    // null is returned.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list =   JsonConvert.DeserializeObject<RatingTypeResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (RatingTypeResponse)response.Result;

                    return result.Rating_types;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, logged to the console, reported to App Center
                // and turned into a null result.
                await Application.Current.MainPage.DisplayAlert("Error read rating type", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }


        // call api and load calc method type values

        private async Task<List<EvaluationMethodTypes>> LoadCalcMethodFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/eval_method_types/";
                    // The evaluation methods depend on the chosen rating type as well as the
                    // organism code; with organism code 12 and rating type 3 the path becomes
                    // "/info/eval_method_types/?organism_code=12&rating_type=3".
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString() + "&rating_type=" + IdRatingType.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found means the session has expired; the user goes back to login and
                    // null is returned.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();

                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list = JsonConvert.DeserializeObject<EvaluationMethodTypeResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (EvaluationMethodTypeResponse)response.Result;

                    return result.Evaluation_method_types;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, logged to the console, reported to App Center
                // and turned into a null result.
                await Application.Current.MainPage.DisplayAlert("Error read Evaluation Method Type", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }


        // call api and load class values

        private async Task<List<EvaluationMethodTypes>> LoadClassFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true } ;

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/class/";
                    // Like the evaluation method call, this needs both the organism code and the
                    // rating type, so IdRatingType must be set before the classes are fetched.
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString() + "&rating_type=" + IdRatingType.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found means the session has expired; the user goes back to login and
                    // null is returned.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    // Classes come back in the same shape as evaluation method types, so the same
                    // response type and list property are read here.
                    var list = JsonConvert.DeserializeObject<EvaluationMethodTypeResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (EvaluationMethodTypeResponse)response.Result;

                    return result.Evaluation_method_types;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, logged to the console, reported to App Center
                // and turned into a null result.
                await Application.Current.MainPage.DisplayAlert("Error read Class", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }


        // call api and load photo type values

        private async Task<List<PhotoTypes>> LoadPhotoTypesFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                // Redirects stay off so an expired session shows up as 302 Found rather than as
                // the login page body.
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    // Photo types take no query parameters and are the same for every organism and
                    // rating type.
                    var url_info = "/info/photo_types/";
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found means the session has expired; the user goes back to login and
                    // null is returned.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }

                    var result = await responseGet.Content.ReadAsStringAsync();
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list = JsonConvert.DeserializeObject<PhotoTypesResponse>(result, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var resultFT = (PhotoTypesResponse)response.Result;

                    return resultFT.Photo_types;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, logged to the console, reported to App Center
                // and turned into a null result.
                await Application.Current.MainPage.DisplayAlert("Error read Photo Types", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }

        // call api and load part rated codes values

        private async Task<List<PartRatedCodes>> LoadPartRatesCodesFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true } ;

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/part_rated_codes/";
                    // Part rated codes are filtered by the chosen photo type, so IdPhotoTypes must
                    // be set before this call.
                    url_info = url_info + "?photo_type=" + IdPhotoTypes.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 Found means the session has expired; the user goes back to login and
                    // null is returned.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list = JsonConvert.DeserializeObject<PartRatesCodesResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = true,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (PartRatesCodesResponse)response.Result;

                    return result.Part_rated_codes;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, logged to the console, reported to App Center
                // and turned into a null result.
                await Application.Current.MainPage.DisplayAlert("Error read Part Rated Codes", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
