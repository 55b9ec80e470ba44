/*
 * Runs the step-by-step choices of the add-organism and predefined-evaluation popups of an
 * assessment. Each step command loads its choices, from the server through the Load...FromAPI
 * methods or from JSON kept in Application.Current.Properties, and opens PopupListSelect through
 * ShowListSelect. The chosen text comes back through SelectedItemListSelect.
 * GoSelectedItemListSelect then uses TitleSelect to decide which step the text fills, takes the
 * matching id from the list loaded for that step, resets the later steps with ResetAddSteps and
 * enables the next step. The queries depend on ids set by earlier steps (IdOrganismoCode,
 * IdRatingType, IdPhotoTypes), so the steps must be taken in order.
 */
using LanriVia.Common.Models;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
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
        #region Add organism / predefined evaluation selection

        /// <summary>
        /// Backs EnabledClass. It is set true by the CALC method step when more than one class
        /// comes back, and set false when ResetAddSteps resets from step 4 or earlier.
        /// </summary>
        private bool enabledClass;
        private string search;
        /// <summary>
        /// GoSelectedItemListSelect clears this to null without notifying, so picking the same text
        /// again still passes the setter's inequality check.
        /// </summary>
        private string selectedItemListSelect;
        /// <summary>
        /// Each list below holds the items loaded for its step, in the same order as the strings
        /// shown. The index of the chosen string in AllListElment then picks the matching item, so
        /// the shown strings and these lists must never be reordered apart.
        /// </summary>
        private List<Indications> listIndicationSel;
        private List<OrganismValue> listOrganismSel;
        private List<OrganismTypeValue> listOrganismTypeSel;
        private List<RatingTypeValue> listRatingTypeSel;
        private List<EvaluationMethodTypes> listCalcSel;
        private List<PhotoTypes> listPhotoTypesSel;
        private List<PartRatedCodes> listPartSel;
        private List<PredefinedEvaluations> listPredefinedSel;
        /// <summary>
        /// Set by the "Select Evaluation:" step and cleared when the crop or a predefined
        /// indication changes. GoButtonAddEvalCommand does nothing while it is null.
        /// </summary>
        private PredefinedEvaluations predefinedEvaluationSel;

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool EnabledClass
        {
            get { return enabledClass; }
            set
            {
                if (enabledClass != value)
                {
                    enabledClass = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledClass)));
                }
            }
        }

        /// <summary>
        /// Only clearing the text changes the shown list here. Filtering by non-empty text is done
        /// by GoSearchCommand.
        /// </summary>
        public string Search
        {
            get { return search; }
            set
            {
                if (search != value)
                {
                    search = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Search)));
                    // An emptied search bar shows the whole list again.
                    if (String.IsNullOrEmpty(value))
                    {
                        ListElements = AllListElment;
                    }
                }
            }
        }

        /// <summary>
        /// The choice made in PopupListSelect: it fills the step named by TitleSelect.
        /// </summary>
        public string SelectedItemListSelect
        {
            get { return selectedItemListSelect; }
            set
            {
                if (selectedItemListSelect != value)
                {
                    selectedItemListSelect = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItemListSelect)));
                    // A null arriving through the property, for example after the field was
                    // cleared, must not start filling a step.
                    if (value != null)
                    {
                        GoSelectedItemListSelect(value);
                    }
                }
            }
        }

        /// <summary>
        /// Each read of these properties builds a new RelayCommand around its Go... method. The
        /// step methods return at once while their step button is buttonOFF.
        /// </summary>
        public ICommand SearchCommand => new RelayCommand<string>(GoSearchCommand);
        public ICommand CancelButCommand => new RelayCommand(GoCancelButCommand);
        public ICommand NameCropCommand => new RelayCommand(GoNameCropCommand);
        public ICommand NameVarietyCommand => new RelayCommand(GoNameVarietyCommand);
        public ICommand NameIndicationCommand => new RelayCommand(GoNameIndicationCommand);
        public ICommand NameIndicationPredefinedCommand => new RelayCommand(GoNameIndicationPredefinedCommand);
        public ICommand EvalNameCommand => new RelayCommand(GoEvalNameCommand);
        public ICommand NameOrganismCommand => new RelayCommand(GoNameOrganismCommand);
        public ICommand NameOrganismTypeCommand => new RelayCommand(GoNameOrganismTypeCommand);
        public ICommand NameRatingTypeCommand => new RelayCommand(GoNameRatingTypeCommand);
        public ICommand NameCalcCommand => new RelayCommand(GoNameCalcCommand);
        public ICommand NamePartCommand => new RelayCommand(GoNamePartCommand);
        public ICommand UnitButCommand => new RelayCommand(GoUnitButCommand);
        public ICommand ButtonAddEvalCommand => new RelayCommand(GoButtonAddEvalCommand);

        /// <summary>
        /// Opens PopupListSelect with these choices, as GoSampleSizeCommand does.
        /// </summary>
        private async Task ShowListSelect(string title, List<string> elements)
        {
            // ListElements is what the popup shows and may be narrowed by search. AllListElment
            // keeps the full list, for searching and for the index lookup in
            // GoSelectedItemListSelect.
            ListElements = elements;
            AllListElment = ListElements;
            // The title is read back by GoSelectedItemListSelect to decide which step the choice
            // fills, so it must match one of its case labels exactly.
            TitleSelect = title;
            await PopupNavigation.Instance.PushAsync(new PopupListSelect(), true);
        }

        /// <summary>
        /// Filters the shown list to entries that contain the text, ignoring case; for example,
        /// "fung" keeps "FUNGICIDES". A null text is treated as empty, which keeps every entry.
        /// </summary>
        private void GoSearchCommand(string text)
        {
            // No list has been opened yet, so there is nothing to filter.
            if (AllListElment == null)
            {
                return;
            }
            // FindAll returns a new list, so AllListElment stays complete and index lookups stay
            // correct while the view is filtered.
            ListElements = AllListElment.FindAll(x => x.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// CANCEL of PopupListSelect closes only the list; CANCEL of an add popup closes it.
        /// </summary>
        private async void GoCancelButCommand()
        {
            var stack = PopupNavigation.Instance.PopupStack;
            // The last entry of PopupStack is the popup on top. When that is the choice list, only
            // the list closes and the add popup under it stays open.
            if (stack.Count > 0 && stack[stack.Count - 1] is PopupListSelect)
            {
                await PopupNavigation.Instance.PopAsync(true);
                return;
            }
            // No list is open, so the add popup itself is cancelled.
            CancelPopupAddOrganism();
        }

        /// <summary>
        /// Puts the steps from the given one on back to "Select ..." and grey (1 organism, 2 organism type,
        /// 3 rating type, 4 calc method, 5 sample size unit, 6 part rated); ADD is grey again.
        /// </summary>
        private void ResetAddSteps(int from)
        {
            // Each block also runs for every smaller "from", so the reset cascades forward. For
            // example, ResetAddSteps(4) resets calc method, sample size unit and part rated but
            // keeps organism, organism type and rating type.
            if (from <= 1)
            {
                NameOrganismo = "Select Organism:";
                EnabledOrg = buttonOFF;
                // Zero marks that no organism is chosen. The organism type and rating type queries
                // send this id.
                IdOrganismoCode = 0;
            }
            if (from <= 2)
            {
                NameOrganismoType = "Select Organism Type:";
                EnabledOrgType = buttonOFF;
                IdOganismType = 0;
                OrganismTypeValueSel = null;
            }
            if (from <= 3)
            {
                NameType = "Select Rating Type:";
                EnabledType = buttonOFF;
            }
            if (from <= 4)
            {
                NameCalc = "Select CALC Method:";
                EnabledCalc = buttonOFF;
                // The class entry is locked again together with the calc method, since its classes
                // depend on that choice.
                EnabledClass = false;
            }
            if (from <= 5)
            {
                SampleSizeUnit = "Select Sample Size Unit:";
                EnableSampleSizeUnit = buttonOFF;
            }
            if (from <= 6)
            {
                NamePart = "Select Part Rated";
                EnabledPart = buttonOFF;
            }
            // ADD is turned off whatever "from" is, because any change leaves the chain incomplete
            // until the last step is chosen again.
            EnabledBut = buttonOFF;
        }

        private async void GoNameCropCommand()
        {
            if (EnabledCrop == buttonOFF)
                return;
            // Crops that share a crop type appear once here; the variety step then tells them
            // apart.
            await ShowListSelect("Select Crop:", Assesment.Crops.Select(c => c.CropType.Name).Distinct().ToList());
        }

        private async void GoNameVarietyCommand()
        {
            // Only varieties of the crop type already chosen, skipping empty ones. With fewer than
            // two there is nothing to choose, so no list opens.
            List<string> varieties = Assesment.Crops.Where(c => c.CropType.Name == NameCrop && !String.IsNullOrEmpty(c.Variety)).Select(c => c.Variety).ToList();
            if (varieties.Count < 2)
                return;
            await ShowListSelect("Select Variety:", varieties);
        }

        private async void GoNameIndicationCommand()
        {
            if (EnabledInd == buttonOFF)
                return;
            // A null result stops here without opening the list.
            listIndicationSel = await LoadOrganismIndicationFromAPI();
            if (listIndicationSel == null)
                return;
            await ShowListSelect("Select Indication:", listIndicationSel.Select(i => i.Name).ToList());
        }

        /// <summary>
        /// The indications of the predefined evaluations kept on the device at login (offline too).
        /// </summary>
        private async void GoNameIndicationPredefinedCommand()
        {
            if (EnabledInd == buttonOFF)
                return;
            // The order of these three names matters. The indication step sets IdIndication to
            // index + 1, giving INSECTICIDES 1, HERBICIDES 2 and FUNGICIDES 3, and the evaluation
            // step tests 1 and 2.
            await ShowListSelect("Select Indication:", new List<string> { "INSECTICIDES", "HERBICIDES", "FUNGICIDES" });
        }

        private async void GoEvalNameCommand()
        {
            // listPredefinedSel is filled only when an indication is chosen in the predefined
            // flow, so before that the button does nothing.
            if (EnabledEvalName == buttonOFF || listPredefinedSel == null)
                return;
            await ShowListSelect("Select Evaluation:", listPredefinedSel.Select(p => p.Name).ToList());
        }

        /// <summary>
        /// Online the organisms of the indication and crop come from the server; offline (predefined
        /// evaluations) from the lists kept at login.
        /// </summary>
        private async void GoNameOrganismCommand()
        {
            if (EnabledOrg == buttonOFF)
                return;
            // Picks the source: the server when the API base URL can be reached, otherwise the
            // lists stored on the device.
            var connection = await apiService.CheckConnectionAsync(Application.Current.Resources["UrlAPI"].ToString());
            if (connection)
            {
                listOrganismSel = await LoadOrganismFromAPI();
            }
            else
            {
                // Any indication other than INSECTICIDES or HERBICIDES falls to the fungicides
                // key. The keys are used exactly as they were stored.
                string key = NameIndication == "INSECTICIDES" ? "InsecticidesOrganismCode" : NameIndication == "HERBICIDES" ? "HevicidesOrganismCode" : "FungicidesOrganismCode";
                listOrganismSel = null;
                if (Application.Current.Properties.ContainsKey(key))
                {
                    // A missing key, or JSON that yields null, leaves the list null and the method
                    // returns without opening a list.
                    listOrganismSel = JsonConvert.DeserializeObject<OrganismResponse>(Application.Current.Properties[key].ToString())?.Organism_Codes;
                }
            }
            if (listOrganismSel == null)
                return;
            // Shown as "code - Scientific_name". The id is later taken by index from
            // listOrganismSel, not parsed back from this text.
            await ShowListSelect("Select Organism:", listOrganismSel.Select(o => o.code + " - " + o.Scientific_name).ToList());
        }

        private async void GoNameOrganismTypeCommand()
        {
            if (EnabledOrgType == buttonOFF)
                return;
            // The query sends IdOrganismoCode, so the organism must be chosen first.
            listOrganismTypeSel = await LoadOrganismTypeFromAPI();
            if (listOrganismTypeSel == null)
                return;
            await ShowListSelect("Select Organism Type:", listOrganismTypeSel.Select(o => o.Name).ToList());
        }

        private async void GoNameRatingTypeCommand()
        {
            if (EnabledType == buttonOFF)
                return;
            // Rating types are also requested for the chosen organism code.
            listRatingTypeSel = await LoadRatingTypesFromAPI();
            if (listRatingTypeSel == null)
                return;
            await ShowListSelect("Select Rating Type:", listRatingTypeSel.Select(r => r.Code).ToList());
        }

        private async void GoNameCalcCommand()
        {
            if (EnabledCalc == buttonOFF)
                return;
            // Calc methods depend on both the organism code and the chosen rating type.
            listCalcSel = await LoadCalcMethodFromAPI();
            if (listCalcSel == null)
                return;
            await ShowListSelect("Select CALC Method:", listCalcSel.Select(c => c.Name).ToList());
        }

        private async void GoNamePartCommand()
        {
            if (EnabledPart == buttonOFF)
                return;
            // Part rated codes are requested by IdPhotoTypes, which the sample size unit step
            // sets.
            listPartSel = await LoadPartRatesCodesFromAPI();
            if (listPartSel == null)
                return;
            await ShowListSelect("Select Part Rated", listPartSel.Select(p => p.Code).ToList());
        }

        private void GoUnitButCommand()
        {
            if (EnabledBut == buttonOFF)
                return;
            // In the organism flow, ADD hands over to AddOrganism once the last step has turned
            // EnabledBut away from buttonOFF.
            AddOrganism();
        }

        private async void GoButtonAddEvalCommand()
        {
            if (EnabledBut == buttonOFF || predefinedEvaluationSel == null)
                return;
            // Adds one evaluation per combination of the chosen predefined evaluation. Each call
            // is awaited before the next starts. For example, three combinations give calls with
            // 0, 1 and 2.
            for (int ind = 0; ind < predefinedEvaluationSel.Predefined_Combintaions.Count; ind++)
            {
                await AddEvalutanions(predefinedEvaluationSel, ind);
            }
        }

        /// <summary>
        /// Fills the step of the list just closed with the choice and opens the next step.
        /// </summary>
        private async void GoSelectedItemListSelect(string value)
        {
            try
            {
                // The index is taken from the full list, not the filtered one, so it matches the
                // step's loaded list. With duplicate texts, IndexOf returns the first one.
                int ind = AllListElment.IndexOf(value);
                selectedItemListSelect = null;
                // Closes the choice list before the step is filled, so a later popup or alert is
                // not hidden behind it.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await PopupNavigation.Instance.PopAsync(true);
                }
                // Text that is not in the full list fills nothing.
                if (ind < 0)
                    return;
                // The case labels must equal the titles passed to ShowListSelect, including
                // "Select Part Rated" without a colon. "Select Indication:" serves both the online
                // and the predefined indication lists.
                switch (TitleSelect)
                {
                    case "Select Crop:":
                    case "Select Variety:":
                        // For a crop, matches the crop type name. For a variety, matches both the
                        // crop type already in NameCrop and the variety. First throws when nothing
                        // matches, and the catch below handles it.
                        Crop crop = Assesment.Crops.First(c => TitleSelect == "Select Crop:" ? c.CropType.Name == value : c.CropType.Name == NameCrop && c.Variety == value);
                        NameCrop = crop.CropType.Name;
                        Variety = crop.Variety;
                        IsVisibleVariety = !String.IsNullOrEmpty(crop.Variety);
                        IdCrop = crop.Id;
                        // A new crop invalidates the indication, the evaluation and every add
                        // step, so all of them return to their initial state.
                        NameIndication = "Select Indication:";
                        EvalName = "Select Organism Type:";
                        EnabledEvalName = buttonOFF;
                        VisibleAddOrganism = false;
                        VisibleGsAddOrganism = false;
                        VisibleOrganismType = false;
                        predefinedEvaluationSel = null;
                        ResetAddSteps(1);
                        break;
                    case "Select Indication:":
                        NameIndication = value;
                        ValueGsFrom = "";
                        ValueGsto = "";
                        ResetAddSteps(1);
                        // In the predefined flow the indication comes from the fixed three-name
                        // list, so its id is the position plus one. For example, HERBICIDES at
                        // index 1 gives 2.
                        if (isPopupPrefEva)
                        {
                            IdIndication = ind + 1;
                            // Picks the stored predefined evaluations for the indication; any
                            // value other than the first two uses the fungicides key.
                            string key = value == "INSECTICIDES" ? "Insecticides" : value == "HERBICIDES" ? "Hervicides" : "Fungicides";
                            listPredefinedSel = new List<PredefinedEvaluations>();
                            if (Application.Current.Properties.ContainsKey(key))
                            {
                                // Keeps the empty list when the stored JSON yields null or holds
                                // no evaluations, so the evaluation list opens empty rather than
                                // failing.
                                listPredefinedSel = JsonConvert.DeserializeObject<ResponsePredefinedEvaluations>(Application.Current.Properties[key].ToString())?.PredefinedEvaluations ?? listPredefinedSel;
                            }
                            predefinedEvaluationSel = null;
                            EvalName = "Select Organism Type:";
                            DescriptionEvalution = "";
                            EnabledEvalName = buttonSel;
                            VisibleAddOrganism = false;
                            VisibleGsAddOrganism = false;
                            VisibleOrganismType = false;
                        }
                        else
                        {
                            // In the online flow the id is the Code of the loaded indication at
                            // the same index.
                            IdIndication = listIndicationSel[ind].Code;
                            EnabledOrg = buttonSel;
                            // Herbicides show the GS entries, and insecticides show the organism
                            // type step.
                            VisibleGsAddOrganism = value == "HERBICIDES";
                            VisibleOrganismType = value == "INSECTICIDES";
                        }
                        break;
                    case "Select Evaluation:":
                        predefinedEvaluationSel = listPredefinedSel[ind];
                        EvalName = value;
                        DescriptionEvalution = predefinedEvaluationSel.Description;
                        ResetAddSteps(1);
                        // An organism is asked for only when a combination of the evaluation has none.
                        bool needOrganism = predefinedEvaluationSel.Predefined_Combintaions.Any(c => c.Organism_type == null);
                        VisibleAddOrganism = needOrganism;
                        // The ids 1 and 2 come from the fixed order of the predefined indications.
                        VisibleOrganismType = needOrganism && IdIndication == 1;
                        VisibleGsAddOrganism = needOrganism && IdIndication == 2;
                        // When every combination already names its organism type, the organism
                        // steps stay closed and ADD is ready at once.
                        EnabledOrg = needOrganism ? buttonSel : buttonOFF;
                        EnabledBut = needOrganism ? buttonOFF : buttonON;
                        break;
                    case "Select Organism:":
                        NameOrganismo = value;
                        // Takes the id and code from the loaded organism at the chosen index.
                        IdOrganismoCode = listOrganismSel[ind].Id;
                        _nameOrgaSel = listOrganismSel[ind].code;
                        ResetAddSteps(2);
                        // The organism type step opens only where it is visible, which is the
                        // insecticide case.
                        EnabledOrgType = VisibleOrganismType ? buttonSel : buttonOFF;
                        if (isPopupPrefEva)
                        {
                            // In the predefined flow the organism completes the choice, so ADD is
                            // enabled here.
                            EnabledBut = buttonON;
                        }
                        else if (!VisibleOrganismType)
                        {
                            // Without an organism type step, the rating type comes next. Otherwise
                            // the organism type step enables it.
                            EnabledType = buttonSel;
                        }
                        break;
                    case "Select Organism Type:":
                        NameOrganismoType = value;
                        OrganismTypeValueSel = listOrganismTypeSel[ind];
                        IdOganismType = OrganismTypeValueSel.Id;
                        _nameOrgaSel = OrganismTypeValueSel.Name;
                        // In the predefined flow the organism type is only recorded; there is no
                        // rating type chain to reset or open.
                        if (!isPopupPrefEva)
                        {
                            ResetAddSteps(3);
                            EnabledType = buttonSel;
                        }
                        break;
                    case "Select Rating Type:":
                        NameType = value;
                        IdRatingType = listRatingTypeSel[ind].Id;
                        _typeSel = value;
                        // A new rating type invalidates the calc method and every step after it.
                        ResetAddSteps(4);
                        EnabledCalc = buttonSel;
                        break;
                    case "Select CALC Method:":
                        NameCalc = value;
                        IdEvalMethod = listCalcSel[ind].Id;
                        _CalSel = value;
                        // Resets only the sample size unit and part rated; EnabledClass is left as
                        // it was here.
                        ResetAddSteps(5);
                        // The classes of the organism and rating type: the first is proposed, the entry
                        // can be changed when there are several.
                        List<EvaluationMethodTypes> classes = await LoadClassFromAPI();
                        if (classes != null && classes.Count > 0)
                        {
                            ValueClass = int.Parse(classes[0].Name);
                            EnabledClass = classes.Count > 1;
                        }
                        // The sample size unit step opens even when no classes came back, in which
                        // case ValueClass and EnabledClass are unchanged.
                        EnableSampleSizeUnit = buttonSel;
                        break;
                    case "Select Sample Size Unit:":
                        SampleSizeUnit = value;
                        // The id and name come from listPhotoTypesSel at the chosen index.
                        IdPhotoTypes = listPhotoTypesSel[ind].Id;
                        ssuSelect = listPhotoTypesSel[ind].Name;
                        ResetAddSteps(6);
                        EnabledPart = buttonSel;
                        break;
                    case "Select Part Rated":
                        NamePart = value;
                        IdPartRateCodes = listPartSel[ind].Id;
                        // The last step of the organism flow, so ADD becomes available.
                        EnabledBut = buttonON;
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        #endregion

        // call api and load organism type values

        private async Task<List<OrganismTypeValue>> LoadOrganismTypeFromAPI()
        {
            // Requests the organism types of the chosen organism from the server and returns them,
            // or null on any failure after telling the user.
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true };

                // The shared cookie container from MainViewModel sends the login session with the
                // request. Redirects are turned off so that a 302 reaches this code instead of
                // being followed.
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/organism_types/";
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // A 302 is taken as an expired session: the app alerts, replaces the main page
                    // with the login page and returns null.
                    if (responseGet.StatusCode == HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    // Unknown JSON members and nulls are ignored, so extra fields in the reply do
                    // not break reading it.
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    var list = JsonConvert.DeserializeObject<OrganismTypeResponse>(resultGet, settings);

                    // The raw body is kept as Message, so a non-success reply shows the server's
                    // text in the alert.
                    var response = new Response
                    {
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (OrganismTypeResponse)response.Result;

                    // May be null when the reply lacks the list; callers stop on null.
                    return result.Organisms;
                }
            }
            catch (Exception ex)
            {
                // Any exception, network or JSON, ends with an alert, a log entry, a Crashes
                // report and null, which the callers treat as "open no list".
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
            // Same request pattern as the organism types, for the rating types of the chosen
            // organism code.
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
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
                    // The session and error handling match LoadOrganismTypeFromAPI.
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
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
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
            // Same request pattern for the calc method types, filtered by organism code and rating
            // type id.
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
                    // Both ids must already be set by the organism and rating type steps. With 0
                    // the server receives no real choice.
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString() + "&rating_type=" + IdRatingType.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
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
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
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
            // Same request pattern for the classes of the chosen organism and rating type. The
            // reply is read with the same response type as the calc methods.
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
                    url_info = url_info + "?organism_code=" + IdOrganismoCode.ToString() + "&rating_type=" + IdRatingType.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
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
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var result = (EvaluationMethodTypeResponse)response.Result;

                    // The CALC method step parses the Name of the first entry as the class value.
                    return result.Evaluation_method_types;
                }
            }
            catch (Exception ex)
            {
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
            // Same request pattern for the photo types, without query parameters. The result is
            // the source of the sample size unit choices.
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler { UseCookies = true };

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var getclient = new HttpClient(handler))
                {
                    var url_info = "/info/photo_types/";
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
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
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = result,
                        Result = list
                    };

                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var resultFT = (PhotoTypesResponse)response.Result;

                    // Ids of these entries are the values sent as photo_type by
                    // LoadPartRatesCodesFromAPI.
                    return resultFT.Photo_types;
                }
            }
            catch (Exception ex)
            {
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
            // Same request pattern for the part rated codes that belong to the chosen sample size
            // unit.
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
                    // IdPhotoTypes is set by the sample size unit step, so that step must come
                    // first.
                    url_info = url_info + "?photo_type=" + IdPhotoTypes.ToString();
                    var urlNewGet = url + pref + url_info;
                    var responseGet = await getclient.GetAsync(urlNewGet);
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
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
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
                // As in the other loaders, any failure returns null after the alert, so
                // GoNamePartCommand opens no list.
                await Application.Current.MainPage.DisplayAlert("Error read Part Rated Codes", "Try again later", "Accept");
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
