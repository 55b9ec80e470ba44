/*
 * Signs a user in, online against the API or offline against the last credentials that worked, and
 * then opens the trials page. The constructor restores the remembered user name and password from
 * Application.Current.Properties and SecureStorage. Login calls GetCookiesAsync, which resets the
 * cookie container on the shared MainViewModel singleton and fills it from the login response.
 * GetPredefinedEvaluations then sends that session cookie when it downloads lookup lists, which it
 * caches as JSON strings in Properties. An HTTP 302 from any of these requests counts as an
 * expired session: the user is alerted and the main page is replaced by a new login page.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Interfaces;
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using LanriVia.UIForms.Views;
    using GalaSoft.MvvmLight.Command;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Input;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    /// <summary>
    /// Exposes bindable state and commands for the login page. It keeps no session data itself; the
    /// token, user name, cookies and child view models all live on MainViewModel.GetInstance().
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// Created in the constructor. Login uses it only for the connectivity check.
        /// </summary>
        private ApiService apiService;
        /// <summary>
        /// These backing fields are public, so code that writes them directly skips the
        /// PropertyChanged notification that the matching properties raise.
        /// </summary>
        public bool isRunning;
        public bool isEnabled;
        public bool isRemember;
        #endregion
        #region Events
        /// <summary>
        /// Each read builds a new RelayCommand around Login, so a binding gets a fresh command
        /// object every time it reads the property.
        /// </summary>
        public ICommand LoginCommand
        {
            get { return new RelayCommand(Login); }
        }

        public ICommand RecoverPasswordCommand
        {
            get { return new RelayCommand(RecoverPassword); }
        }

        /// <summary>
        /// Puts a new RememberViewModel on the shared MainViewModel before it pushes RememberLogin,
        /// so that page starts from fresh state rather than a previous attempt's.
        /// </summary>
        private async void RecoverPassword()
        {
            MainViewModel mainViewModel = MainViewModel.GetInstance();

            mainViewModel.Remember = new RememberViewModel();
            await Application.Current.MainPage.Navigation.PushAsync(new RememberLogin());
        }

        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        public string UserName { get; set; }

        /// <summary>
        /// Get or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string password { get; set; }
        /// <summary>
        /// Wraps the lowercase password auto-property and raises PropertyChanged only when the
        /// value really changes. Writing password directly leaves bound controls stale.
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                if (password != value)
                {
                    password = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
                }
            }
        }

        /// <summary>
        /// Same guarded-notify pattern as Password. Assigning the current value again raises no
        /// event, so bindings aren't refreshed for nothing.
        /// </summary>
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
        /// Seeded by the constructor from the stored "Remmember" flag. Login writes it back to
        /// Properties as "True" or "False".
        /// </summary>
        public bool IsRemember
        {
            get { return isRemember; }
            set
            {
                if (isRemember != value)
                {
                    isRemember = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRemember)));
                }
            }
        }
        /// <summary>
        /// Login sets this to false while a request is under way and back to true once the outcome
        /// is known.
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }

        #endregion

        /// <summary>
        /// Raised by the property setters above. UserName and password are auto-properties and
        /// never raise it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        /// <summary>
        /// Runs the storage migration and remember-me restore in order. The migration has to come
        /// first so the password lookup below finds values that an earlier build kept in
        /// Properties.
        /// </summary>
        public LoginViewModel()
        {
            try
            {
                this.apiService = new ApiService();
                // Assigned to the field, not the property. No handler can be attached yet during
                // construction, so skipping the event loses nothing.
                this.isEnabled = true;
                // Passwords that the property store still holds in plain text move to the secure storage.
                foreach (var key in new[] { "Password", "LastPassword" })
                {
                    if (Application.Current.Properties.ContainsKey(key))
                    {
                        // Wait() blocks until the secure write completes, and only then is the
                        // plain-text entry removed. If SetAsync throws, Remove is skipped and the
                        // value stays in Properties for the next launch to try again.
                        SecureStorage.SetAsync(key, Application.Current.Properties[key].ToString()).Wait();
                        Application.Current.Properties.Remove(key);
                    }
                }
                //Check remmember
                if (Application.Current.Properties.ContainsKey("Remmember"))
                {
                    // Login stores bool.ToString(), which gives "True" or "False". Upper-casing
                    // makes "True" match "TRUE", and any other text, including "False", counts as
                    // not remembered.
                    if (Application.Current.Properties["Remmember"].ToString().ToUpper() == "TRUE")
                    {
                        this.IsRemember = true;
                    }
                    else this.IsRemember = false;
                }
                else this.IsRemember = false;
                
                // Restores the saved user name and password only when remember is on.
                // GetAsync(...).Result is null when nothing is stored, and the `is string` pattern
                // fails on null, so Password then keeps its default.
                if (this.IsRemember)
                {
                    //Check userName
                    if (Application.Current.Properties.ContainsKey("UserName"))
                        this.UserName = Application.Current.Properties["UserName"].ToString();

                    //Check password
                    if (SecureStorage.GetAsync("Password").Result is string stored)
                        this.Password = stored;
                }
                else
                {
                    // When remember is off, the stored user name and password are wiped so a later
                    // launch cannot fill them in. The last-used credentials for offline login are
                    // kept.
                    Application.Current.Properties["UserName"] = "";
                    SecureStorage.Remove("Password");
                    this.UserName = "";
                    this.Password = "";
                    // Started without an await. The constructor returns while the properties are
                    // still being written.
                    Application.Current.SavePropertiesAsync();
                }
                
            }
            
            catch (Exception Ex)
            {
                // Any failure, such as Application.Current being unavailable, is logged and
                // reported to crash tracking. The view model is left with whatever defaults were
                // already set.
                Debug.WriteLine("\t\t\tERROR const login: ", Ex.Message);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(Ex);
            }
        }
        #endregion ConstructorL

        /// <summary>
        /// Downloads predefined evaluations, organism types and organism codes for indications 1, 2
        /// and 3, nine GET requests in all, and caches each result under its own Properties key. It
        /// relies on the cookie container that GetCookiesAsync filled, so it must run after a
        /// successful online login.
        /// </summary>
        public async System.Threading.Tasks.Task GetPredefinedEvaluations()
        {
            try
            {
                string url = Application.Current.Resources["UrlAPI"].ToString();
                string pref = Application.Current.Resources["PrefAPI"].ToString();
                // Shares MainViewModel's cookie container so the login session cookie goes with
                // every request. Disabling auto-redirect makes a redirect to the login page show
                // up as a 302 that the code can test, instead of being followed silently.
                HttpClientHandler handler = new HttpClientHandler { UseCookies = true };
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler))
                {
                    string urlGet = "/info/predefined_evaluations/";
                    urlGet = urlGet + "?indication=1";

                    // The resource strings are joined as they are. With PrefAPI "/p", for example,
                    // the path becomes "/p/info/predefined_evaluations/?indication=1" appended to
                    // UrlAPI.
                    string urlNew = url + pref + urlGet;
                            
                    HttpResponseMessage responseGet = await client.GetAsync(urlNew);

                      // A 302 means the server no longer accepts the session. The method alerts
                      // the user, swaps the main page for a fresh login page and stops, so later
                      // lists are not fetched.
                      if (responseGet.StatusCode == System.Net.HttpStatusCode.Found)
                      {
                          await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                          Application.Current.MainPage = new NavigationPage(new LoginPage());
                          return;
                      }
                     string resultGet = await responseGet.Content.ReadAsStringAsync();
                    // Makes deserialization skip JSON nulls and ignore JSON members that the model
                    // classes do not define, so extra server fields do not throw.
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                    };
                    ResponsePredefinedEvaluations list = JsonConvert.DeserializeObject<ResponsePredefinedEvaluations>(resultGet, settings);
                    Response response = new Response();
                    response.IsSuccess = true;
                    response.Result = list;
                    if (response.IsSuccess)
                    {
                        // Re-serializes the deserialized object, so the cache holds only the
                        // members the model knows about. Login reads this key back to decide
                        // whether to download again.
                        Application.Current.Properties["Insecticides"] = JsonConvert.SerializeObject(response.Result);

                        //Organism_type = Insecticide
                        string urlGetOT1 = "/info/organism_types_by_indication/";
                        urlGetOT1 = urlGetOT1 + "?indication=1";

                        string urlNewOT1 = url + pref + urlGetOT1;

                        // Same session-expired handling as the first request. Reaching this point
                        // means the evaluations for indication 1 are already cached in memory.
                        HttpResponseMessage responseGetOT1 = await client.GetAsync(urlNewOT1);

                        if (responseGetOT1.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }
                        string resultGetOT1 = await responseGetOT1.Content.ReadAsStringAsync();
                        ResponsePredefinedOrganismType listOT1 = JsonConvert.DeserializeObject<ResponsePredefinedOrganismType>(resultGetOT1, settings);
                        Response responseOT1 = new Response();
                        responseOT1.IsSuccess = true;
                        responseOT1.Result = listOT1;
                        if (responseOT1.IsSuccess)
                        {
                            Application.Current.Properties["InsecticidesOrganismType"] = JsonConvert.SerializeObject(responseOT1.Result);
                        }

                        //Organism Code = Insecticide
                        string urlGetOgCod1 = "/info/organism_codes/";
                        urlGetOgCod1 = urlGetOgCod1 + "?indication=1";

                        string urlNewOgCod1 = url + pref + urlGetOgCod1;

                        HttpResponseMessage responseGetOgCod1 = await client.GetAsync(urlNewOgCod1);

                        if (responseGetOgCod1.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }

                        string resultGetOgCod1 = await responseGetOgCod1.Content.ReadAsStringAsync();
                        OrganismResponse listOgCod1 = JsonConvert.DeserializeObject<OrganismResponse>(resultGetOgCod1, settings);
                        Response responseOgCod1 = new Response();
                        responseOgCod1.IsSuccess = true;
                        responseOgCod1.Result = listOgCod1;

                        if (!responseOgCod1.IsSuccess)
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                            return;
                        }
                        // Only this key is written after the indication 1 code check. All three
                        // cache keys for indication 1 are set in memory before indication 2
                        // starts.
                        Application.Current.Properties["InsecticidesOrganismCode"] = JsonConvert.SerializeObject(responseOgCod1.Result);
                    }

                    // Indication 2 repeats the indication 1 sequence with its own cache keys.
                    string urlGet2 = "/info/predefined_evaluations/";
                    urlGet2 = urlGet2 + "?indication=2";

                    string urlNew2 = url + pref + urlGet2;

                    HttpResponseMessage responseGet2 = await client.GetAsync(urlNew2);
                    string resultGet2 = await responseGet2.Content.ReadAsStringAsync();
                    ResponsePredefinedEvaluations list2 = JsonConvert.DeserializeObject<ResponsePredefinedEvaluations>(resultGet2, settings);
                    Response response2 = new Response();
                    response2.IsSuccess = true;
                    response2.Result = list2;
                    if (response2.IsSuccess)
                    {
                        // Key names must stay spelled exactly as written, because Login tests for
                        // "HervicidesOrganismType" when deciding whether to download again.
                        Application.Current.Properties["Hervicides"] = JsonConvert.SerializeObject(response2.Result);

                        //Organism_type = Herbicide
                        string urlGetOT2 = "/info/organism_types_by_indication/";
                        urlGetOT2 = urlGetOT2 + "?indication=2";

                        string urlNewOT2 = url + pref + urlGetOT2;

                        HttpResponseMessage responseGetOT2 = await client.GetAsync(urlNewOT2);

                        if (responseGetOT2.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }
                        string resultGetOT2 = await responseGetOT2.Content.ReadAsStringAsync();
                        ResponsePredefinedOrganismType listOT2 = JsonConvert.DeserializeObject<ResponsePredefinedOrganismType>(resultGetOT2, settings);
                        Response responseOT2 = new Response();
                        responseOT2.IsSuccess = true;
                        responseOT2.Result = listOT2;
                        if (responseOT2.IsSuccess)
                        {
                            Application.Current.Properties["HervicidesOrganismType"] = JsonConvert.SerializeObject(responseOT2.Result);
                        }


                        //Organism Code = Herbicide
                        string urlGetOgCod2 = "/info/organism_codes/";
                        urlGetOgCod2 = urlGetOgCod2 + "?indication=2";

                        string urlNewOgCod2 = url + pref + urlGetOgCod2;

                        HttpResponseMessage responseGetOgCod2 = await client.GetAsync(urlNewOgCod2);

                        if (responseGetOgCod2.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }

                        string resultGetOgCod2 = await responseGetOgCod2.Content.ReadAsStringAsync();
                        OrganismResponse listOgCod2 = JsonConvert.DeserializeObject<OrganismResponse>(resultGetOgCod2, settings);
                        Response responseOgCod2 = new Response();
                        responseOgCod2.IsSuccess = true;
                        responseOgCod2.Result = listOgCod2;

                        if (!responseOgCod2.IsSuccess)
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                            return;
                        }
                        // Stored as "HevicidesOrganismCode", a different spelling from the other
                        // indication 2 keys; readers must use this exact string.
                        Application.Current.Properties["HevicidesOrganismCode"] = JsonConvert.SerializeObject(responseOgCod2.Result);
                    }

                    // Indication 3 is the last of the three; its keys start with "Fungicides".
                    string urlGet3 = "/info/predefined_evaluations/";
                    urlGet3 = urlGet3 + "?indication=3";

                    string urlNew3 = url + pref + urlGet3;

                    HttpResponseMessage responseGet3 = await client.GetAsync(urlNew3);
                    string resultGet3 = await responseGet3.Content.ReadAsStringAsync();
                    ResponsePredefinedEvaluations list3 = JsonConvert.DeserializeObject<ResponsePredefinedEvaluations>(resultGet3, settings);
                    Response response3 = new Response();
                    response3.IsSuccess = true;
                    response3.Result = list3;
                    if (response3.IsSuccess)
                    {
                        Application.Current.Properties["Fungicides"] = JsonConvert.SerializeObject(response3.Result);

                        //Organism_type = Fungicide
                        string urlGetOT3 = "/info/organism_types_by_indication/";
                        urlGetOT3 = urlGetOT3 + "?indication=3";

                        string urlNewOT3 = url + pref + urlGetOT3;

                        HttpResponseMessage responseGetOT3 = await client.GetAsync(urlNewOT3);

                        if (responseGetOT3.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }
                        string resultGetOT3 = await responseGetOT3.Content.ReadAsStringAsync();
                        ResponsePredefinedOrganismType listOT3 = JsonConvert.DeserializeObject<ResponsePredefinedOrganismType>(resultGetOT3, settings);
                        Response responseOT3 = new Response();
                        responseOT3.IsSuccess = true;
                        responseOT3.Result = listOT3;
                        if (responseOT3.IsSuccess)
                        {
                            Application.Current.Properties["FungicidesOrganismType"] = JsonConvert.SerializeObject(responseOT3.Result);
                        }

                        //Organism Code = Fungicide
                        string urlGetOgCod3 = "/info/organism_codes/";
                        urlGetOgCod3 = urlGetOgCod3 + "?indication=3";

                        string urlNewOgCod3 = url + pref + urlGetOgCod3;

                        HttpResponseMessage responseGetOgCod3 = await client.GetAsync(urlNewOgCod3);

                        if (responseGetOgCod3.StatusCode == System.Net.HttpStatusCode.Found)
                        {
                            await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                            Application.Current.MainPage = new NavigationPage(new LoginPage());
                            return;
                        }

                        string resultGetOgCod3 = await responseGetOgCod3.Content.ReadAsStringAsync();
                        OrganismResponse listOgCod3 = JsonConvert.DeserializeObject<OrganismResponse>(resultGetOgCod3, settings);
                        Response responseOgCod3 = new Response();
                        responseOgCod3.IsSuccess = true;
                        responseOgCod3.Result = listOgCod3;

                        if (!responseOgCod3.IsSuccess)
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                            return;
                        }
                        Application.Current.Properties["FungicidesOrganismCode"] = JsonConvert.SerializeObject(responseOgCod3.Result);
                    }


                    // Reached only if no redirect ended the method early. Values put into
                    // Properties before an early return stay in memory but are not saved here.
                    await Application.Current.SavePropertiesAsync();
                }
            }
            catch (Exception ex)
            {
                // Network, resource-lookup and JSON errors are all caught here. The returned task
                // completes normally, and the cache keeps whatever was stored before the failure.
                Debug.WriteLine("\t\t\tERROR const login: ", ex.Message);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #region Methods
        /// <summary>
        /// Command handler for the login button. It validates input, stores the remember flag, and
        /// then logs in offline or online depending on the connectivity check. Online success then
        /// reconciles the per-user database file, refreshes the cached lookup lists if needed and
        /// pushes TrialsPage. Every early return leaves the user on the login page.
        /// </summary>
        private async void Login()
        {
            try
            {
                // Both checks reject null and empty strings but accept whitespace. Nothing has
                // been stored or sent at this point.
                if (UserName == null || UserName == "")
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "You must enter an user", "Accept");
                    return;
                }

                if (String.IsNullOrEmpty(Password))
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "You must enter an password", "Accept");
                    return;
                }

                // Sets the "compesation" flag back to "0" only when the key already exists, so a
                // first login does not create it.
                if (Application.Current.Properties.ContainsKey("compesation"))
                {
                    Application.Current.Properties["compesation"] = "0"; // restart the flag
                }

                // Disables the login control so the command cannot be started again while the
                // network calls are pending.
                this.IsEnabled = false;

                TokenRequest request = new TokenRequest
                {
                    username = this.UserName,
                    password = this.Password
                };
                Application.Current.Properties["Connection"] = "new";
                // Saved before any network call, so the remember choice persists even when the
                // login then fails.
                Application.Current.Properties["Remmember"] = IsRemember.ToString();
                await Application.Current.SavePropertiesAsync();
                string url = Application.Current.Resources["UrlAPI"].ToString();
                // The result picks the path: false leads to the offline check against the last
                // credentials that worked, true to the server login.
                bool connection = await this.apiService.CheckConnectionAsync(url);
                if (!connection)
                {
                    // Offline login compares the typed credentials with those saved by the last
                    // successful online login. A missing user name or password counts as "", and
                    // that rejects the attempt.
                    string LasUserName = "";
                    string LastPassword = "";
                    if (Application.Current.Properties.ContainsKey("LastUserName"))
                        LasUserName = Application.Current.Properties["LastUserName"].ToString();
                    LastPassword = await SecureStorage.GetAsync("LastPassword") ?? "";

                    this.IsEnabled = true;
                    this.IsRunning = false;

                    // Both saved values must be non-empty and match exactly, case included. For
                    // example, a saved user "u1" and a typed "U1" fall through to the error alert.
                    if (LastPassword != "" && LasUserName != "")
                    {
                        if (LasUserName == UserName && LastPassword == Password)
                        {
                            MainViewModel mainViewModel = MainViewModel.GetInstance();

                            // The offline path sets the user name but no token, so anything that
                            // needs MainViewModel.Token will not have one in offline mode.
                            mainViewModel.Usarname = UserName;
                            Application.Current.Properties["UserName"] = UserName;
                            mainViewModel.Trials = new TrialsViewModel();

                            await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "The App can not connect with the SelraVan server, it will work in offline mode", "Accept");
                            // Pushed after the alert is dismissed, because DisplayAlert is awaited
                            // first.
                            await Application.Current.MainPage.Navigation.PushAsync(new TrialsPage());
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", "Email or password incorrect", "Accept");
                            return;
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "Email or password incorrect", "Accept");
                        return;
                    }
                }
                else
                {
                    string pref = Application.Current.Resources["PrefAPI"].ToString();
                    // Returns null only after a 302. In that case GetCookiesAsync has already
                    // shown the alert and replaced the main page.
                    Response response = await GetCookiesAsync(url, pref, "/auth/login/", request.username, request.password);

                    // Re-enables the control before the result is examined, so every early return
                    // below leaves the page usable.
                    this.IsRunning = false;
                    this.IsEnabled = true;

                    // A redirect gives no response: its alert and a new login page are already shown.
                    if (response == null)
                    {
                        return;
                    }

                    // A non-success status and an exception inside GetCookiesAsync both arrive
                    // here, so a network error is also reported as wrong credentials.
                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "Email or password incorrect", "Accept");
                        return;
                    }

                    // The cast holds because GetCookiesAsync puts a TokenResponse into Result
                    // whenever IsSuccess is true.
                    TokenResponse token = (TokenResponse)response.Result;
                    MainViewModel mainViewModel = MainViewModel.GetInstance();
                    mainViewModel.Token = token;
                    mainViewModel.Usarname = UserName;
                    Application.Current.Properties["UserName"] = UserName;
                    // The same credentials are saved twice. "Password" serves remember-me in the
                    // constructor, and "LastUserName"/"LastPassword" serve the offline comparison
                    // above.
                    await SecureStorage.SetAsync("Password", Password);
                    Application.Current.Properties["LastUserName"] = UserName;
                    await SecureStorage.SetAsync("LastPassword", Password);

                    await Application.Current.SavePropertiesAsync();

                    // Each user has their own .db3 file in the database folder. A new user name
                    // with other users' files present triggers a prompt to adopt one of those
                    // files or start empty.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        var databasePath = DependencyService.Get<IApiService>().GetDatabasePathNoFile();

                        // Lists only the top level of the folder returned by the platform's
                        // IApiService implementation.
                        var filesList = Directory.GetFiles(databasePath);

                        //para saber si existe un usuario previo
                        List<string> lUser = new List<string>();
                        bool exitBD = false;
                        foreach (var file in filesList)
                        {
                            var filename = Path.GetFileName(file);
                            if (filename.Contains(".db3"))
                            {
                                // Strips the fixed prefix and the extension to get the owner's
                                // user name. A file named with the prefix, u1 and ".db3" gives
                                // "u1".
                                string nameFileBD = filename.Replace("SELRAVAN_", "");
                                nameFileBD = nameFileBD.Replace(".db3", "");

                                // Finding the current user's own file ends the scan, so no prompt
                                // follows. Files after it are not collected, which does not matter
                                // because the prompt is skipped.
                                if (nameFileBD == UserName)
                                {
                                    exitBD = true;
                                    break;
                                }
                                
                                lUser.Add(nameFileBD);
                            }
                        }

                        // Prompts only when the current user has no file and at least one other
                        // user's file exists. On a device with no databases at all, login goes
                        // straight on.
                        if (!exitBD && lUser !=null && lUser.Count>0)
                        {
                            lUser.Add("None, I am a new user");
                            // The list holds the other users' names plus a "new user" entry.
                            // Dismissing the sheet or tapping Cancel gives null or "Cancel", which
                            // the next check handles.
                            string action = await Application.Current.MainPage.DisplayActionSheet("New username detected. Please, select which user you were before:",
                                "Cancel", "", lUser.ToArray());

                                if ((action == null) || (action == "Cancel"))
                                {
                                    // Swapping in an empty cookie container drops the session
                                    // cookie just obtained. The user stays on the login page and
                                    // must log in again.
                                    mainViewModel.cookies = new System.Net.CookieContainer();
                                    return;
                                }
                            // Choosing "new user" changes no files here; after confirmation, login
                            // goes on with no file for this user.
                            if (action == "None, I am a new user")
                            {
                                bool confirmNewDb = await Application.Current.MainPage.DisplayAlert("A new empty database will be created for you", "Are you sure?", "Yes", "No");
                                if (!confirmNewDb)
                                {
                                    mainViewModel.cookies = new System.Net.CookieContainer();
                                    return;
                                }
                            }
                            else
                            {
                                bool confirmTakeOver = await Application.Current.MainPage.DisplayAlert(UserName + "'s database will be from now on your database.", "Are you sure?",
                            "Yes", "No");
                                if (action == null)
                            {
                                mainViewModel.cookies = new System.Net.CookieContainer();
                                return;
                            }
                            // On confirmation, the chosen user's file is renamed to the current
                            // user's name, so the old data now belongs to this login.
                            if (confirmTakeOver)
                            {
                                //move db to new name
                                File.Move(Path.Combine(databasePath, "SELRAVAN_" + action + ".db3"), Path.Combine(databasePath, "SELRAVAN_" + UserName + ".db3"));
                                File.Delete(Path.Combine(databasePath, action));
                            }
                            else
                            {
                                mainViewModel.cookies = new System.Net.CookieContainer();
                                return;
                            }
                            }
                        }
                    }
                    // Same reconciliation as Android, with one extra case for the unprefixed
                    // initial database file.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        var databasePath = DependencyService.Get<IApiService>().GetDatabasePathNoFile();

                        var filesList = Directory.GetFiles(databasePath);

                        //para saber si existe un usuario previo
                        List<string> lUser = new List<string>();
                        bool exitBD = false;
                        bool isSelravanIni = false;

                        foreach (var file in filesList)
                        {
                            var filename = Path.GetFileName(file);
                            if (filename.Contains(".db3"))
                            {

                                //Validación para usarios iniciales IOS
                                if (filename == "Selravan.db3")
                                {
                                    // The unprefixed initial file is renamed straight to the
                                    // current user's name and sets isSelravanIni, which suppresses
                                    // the selection prompt below.
                                    File.Move(Path.Combine(databasePath, "Selravan.db3"), Path.Combine(databasePath, "SELRAVAN_" + UserName + ".db3"));
                                    File.Delete(Path.Combine(databasePath, "Selravan.db3"));
                                    isSelravanIni = true;
                                }
                                else
                                {
                                    string nameFileBD = filename.Replace("SELRAVAN_", "");
                                    nameFileBD = nameFileBD.Replace(".db3", "");

                                    if (nameFileBD == UserName)
                                    {
                                        exitBD = true;
                                        break;
                                    }
                                    lUser.Add(nameFileBD);
                                }
                            }
                        }

                        // Also skipped when the initial file has just been claimed, because the
                        // user now owns a database.
                        if (!isSelravanIni && !exitBD && lUser != null && lUser.Count > 0)
                        {
                            lUser.Add("None, I am a new user");
                            string action = await Application.Current.MainPage.DisplayActionSheet("New username detected. Please, select which user you were before:",
                                "Cancel", "", lUser.ToArray());

                            if ((action == null) || (action == "Cancel"))
                            {
                                mainViewModel.cookies = new System.Net.CookieContainer();
                                return;
                            }
                            if (action == "None, I am a new user")
                            {
                                bool confirmNewDb = await Application.Current.MainPage.DisplayAlert("A new empty database will be created for you", "Are you sure?", "Yes", "No");
                                if (!confirmNewDb)
                                {
                                    mainViewModel.cookies = new System.Net.CookieContainer();
                                    return;
                                }
                            }
                            else
                            {
                                bool confirmTakeOver = await Application.Current.MainPage.DisplayAlert(UserName + "'s database will be from now on your database.", "Are you sure?",
                            "Yes", "No");
                                if (action == null)
                                {
                                    mainViewModel.cookies = new System.Net.CookieContainer();
                                    return;
                                }
                                if (confirmTakeOver)
                                {
                                    //move db to new name
                                    File.Move(Path.Combine(databasePath, "SELRAVAN_" + action + ".db3"), Path.Combine(databasePath, "SELRAVAN_" + UserName + ".db3"));
                                    File.Delete(Path.Combine(databasePath, action));
                                }
                                else
                                {
                                    mainViewModel.cookies = new System.Net.CookieContainer();
                                    return;
                                }
                            }
                        }
                    }
                    //ini predefined evaluations
                    if (!Application.Current.Properties.ContainsKey("Insecticides") || !Application.Current.Properties.ContainsKey("HervicidesOrganismType"))
                    {
                        // Runs when either sentinel key is missing. The call is not awaited, so
                        // the download goes on while the trials page is pushed below.
                        GetPredefinedEvaluations();
                    }
                    else
                    {
                        // The cache exists, so it is checked for outdated content. Only the first
                        // combination of the first evaluation is looked at, and empty or null
                        // lists never trigger a refresh.
                        ResponsePredefinedEvaluations valuePre = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponsePredefinedEvaluations>(Application.Current.Properties["Insecticides"].ToString());
                        if (valuePre.PredefinedEvaluations != null && valuePre.PredefinedEvaluations.Count > 0 && valuePre.PredefinedEvaluations[0].Predefined_Combintaions != null && valuePre.PredefinedEvaluations[0].Predefined_Combintaions.Count > 0)
                        {
                            // A Sample_class below 1, for example 0, triggers a refresh, again
                            // without an await. A value of 1 or more keeps the cached lists.
                            int sample_class = valuePre.PredefinedEvaluations[0].Predefined_Combintaions[0].Sample_class;

                            if (sample_class < 1)
                            {
                                GetPredefinedEvaluations();
                            }
                        }
                    }
                    // A new TrialsViewModel is created for each successful login, so the trials
                    // page does not show a previous user's state.
                    mainViewModel.Trials = new TrialsViewModel();
                    await Application.Current.MainPage.Navigation.PushAsync(new TrialsPage());
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("\t\t\tERROR const login: ", ex.Message);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #endregion
        /// <summary>
        /// Posts the user name and password as multipart form fields and returns a Response
        /// carrying a TokenResponse on success. As a side effect it replaces the shared cookie
        /// container, which is left holding the cookies set by this response. It returns null only
        /// on a 302, after resetting the main page.
        /// </summary>
        public async System.Threading.Tasks.Task<Response> GetCookiesAsync(string urlBase, string servicePrefix, string controller, string userName, string password)
        {
            try
            {
                MultipartFormDataContent formData = new MultipartFormDataContent();
                HttpContent userNameContent = new StringContent(userName);
                HttpContent passwordContent = new StringContent(password);

                formData.Add(userNameContent, "username");
                formData.Add(passwordContent, "password");
                MainViewModel mainViewModel = MainViewModel.GetInstance();
                // A fresh container means cookies from any earlier session are discarded before
                // the new login, and later requests use only what this response sets.
                mainViewModel.cookies = new System.Net.CookieContainer();

                HttpClientHandler handler = new HttpClientHandler();
                
                handler.CookieContainer = mainViewModel.cookies;
                // Without auto-redirect a 302 reaches the status check below instead of being
                // followed.
                handler.AllowAutoRedirect = false;

                HttpClient client = new HttpClient(handler)
                {
                    BaseAddress = new Uri(urlBase),

                };
                // The path is relative to BaseAddress. With prefix "/p" and controller
                // "/auth/login/" it is "/p/auth/login/"; the leading slash makes it replace any
                // path in the base address.
                var url = $"{servicePrefix}{controller}";
                var response = await client.PostAsync(url, formData);

                // Login treats the null returned here as already handled and shows no second
                // alert.
                if (response.StatusCode == System.Net.HttpStatusCode.Found)
                {
                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                    return null;
                }

                var result = await response.Content.ReadAsStringAsync();
                Uri uri = new Uri(urlBase + url);
                // Looks up the cookies stored for the full login URI and writes their names to the
                // console.
                var responseCookies = mainViewModel.cookies.GetCookies(uri).Cast<System.Net.Cookie>();

                foreach (System.Net.Cookie cookie in responseCookies)
                    Console.WriteLine(cookie.Name);

                Console.ReadLine();
                // On a non-success status the raw body goes into Message, and no token is parsed.
                if (!response.IsSuccessStatusCode)
                {
                    return new Response
                    {
                        IsSuccess = false,
                        Message = result,
                    };
                }
                // Parses the success body as the token. A body that does not parse throws, and the
                // catch below turns that into a failed Response.
                var token = JsonConvert.DeserializeObject<TokenResponse>(result);
                return new Response
                {
                    IsSuccess = true,
                    Result = token
                };
            }
            catch (Exception ex)
            {
                // Every exception, including connection failures and bad JSON, becomes IsSuccess
                // false with the exception text, so callers never have to catch.
                return new Response
                {
                    IsSuccess = false,
                    Message = ex.Message,
                };
            }
        }

    }
}
