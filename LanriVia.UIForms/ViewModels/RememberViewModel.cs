/*
 * Sends a password reset request for the entered email and reports the answer. The command runs
 * Remember, which first checks that the server can be reached and that an email was typed. It then
 * posts the email as a multipart form using the shared cookie container from MainViewModel, shows
 * any errors in ErrorMens, and on success shows the server's message and returns to the previous
 * page.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using GalaSoft.MvvmLight.Command;
    using Newtonsoft.Json;
    using System;
    using System.ComponentModel;
    using System.Net.Http;
    using System.Windows.Input;
    using Xamarin.Forms;

    public class RememberViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private ApiService apiService;
        private string email;
        private string errorMens;
        private bool isRunning;
        #endregion

        #region Properties
        public string Email
        {
            get { return email; }
            set
            {
                if (email != value)
                {
                    email = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));
                }
            }
        }

        public string ErrorMens
        {
            get { return errorMens; }
            set
            {
                if (errorMens != value)
                {
                    errorMens = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMens)));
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

        /// <summary>
        /// A new RelayCommand on each read, calling Remember with no CanExecute test.
        /// </summary>
        public ICommand RememberCommand
        {
            get { return new RelayCommand(Remember); }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public RememberViewModel()
        {
            this.apiService = new ApiService();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Being async void, an exception escaping here could not be awaited by the caller; the
        /// whole body therefore sits in the try.
        /// </summary>
        private async void Remember()
        {
            try
            {
                // Cleared first so a message from an earlier attempt does not stay on screen.
                this.ErrorMens = "";
                string url = Application.Current.Resources["UrlAPI"].ToString();
                bool connection = await this.apiService.CheckConnectionAsync(url);
                if (!connection)
                {
                    await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "The App can not connect with the SelraVan server", "Accept");
                    return;
                }

                // Checked after the connection test, so with no connection the alert shows even
                // for an empty email.
                if (String.IsNullOrEmpty(Email))
                {
                    this.ErrorMens = "You must enter an email";
                    return;
                }

                this.IsRunning = true;
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                MultipartFormDataContent formData = new MultipartFormDataContent();
                formData.Add(new StringContent(Email), "email");
                // Sharing MainViewModel's cookie container sends cookies from earlier requests;
                // with redirects off, a redirect answer is returned as is and its body is parsed
                // below.
                HttpClientHandler handler = new HttpClientHandler { UseCookies = true };
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage responsePost = await client.PostAsync(url + pref + "/auth/password_reset/", formData);
                    string result = await responsePost.Content.ReadAsStringAsync();
                    // Reset before parsing so the indicator stops whether the body parses or
                    // throws; the catch resets it too for failures earlier on.
                    this.IsRunning = false;
                    Response response = JsonConvert.DeserializeObject<Response>(result);
                    if (response == null || !response.success)
                    {
                        // When the body parses to null or reports failure, the server's errors
                        // text is shown, or the raw body when there is none.
                        this.ErrorMens = response?.errors ?? result;
                        return;
                    }
                    await Application.Current.MainPage.DisplayAlert("Forgot your password?", response.Message, "Accept");
                    await Application.Current.MainPage.Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                this.IsRunning = false;
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #endregion
    }
}
