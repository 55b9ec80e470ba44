/*
 * Adds one predefined combination, picked by index from a PredefinedEvaluations object, to the
 * assessment being edited. A connectivity check against the configured API URL decides between a
 * server path and an offline path. On the server path, the combination is sent as multipart form
 * data with confirmation set to false. When the reply has success false and a non-zero use value,
 * the user is asked and the form is sent again with confirmation true, then the assessment is
 * refreshed and an open popup is closed. On the offline path, a PredefinedEvaluationBD record is
 * filled from the combination and from the view model's current organism and Gs selections, stored
 * through dataService and passed to AddPredefiedAssessment. Both paths prompt for a sample size
 * when the combination has none, and any exception is reported by the closing catch block.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region Methods

        /// <summary>
        /// The combination at position ind of evaluation.Predefined_Combintaions is read many
        /// times, so ind must be a valid index; an out-of-range value throws and ends in the catch
        /// block. The method also draws on view model state set elsewhere, such as IdCrop,
        /// IdOrganismoCode, IdOganismType, IdIndication, ValueGsFrom, ValueGsto, _nameOrgaSel,
        /// Assesment and trial. On the offline path it writes organism and Gs values back into the
        /// combination object it was given.
        /// </summary>
        private async Task AddEvalutanions(PredefinedEvaluations evaluation, int ind)
        {
            // Every failure inside is handled by the single catch at the end, which shows one
            // fixed alert: a thrown request, a null member reached on the combination, or a sample
            // size that does not parse.
            try
            {
                #region AÑADIR COMBINACIÓN A ASSESMENT
                var urlC = Application.Current.Resources["UrlAPI"].ToString();
                // The result of this check selects the whole flow. True takes the server path
                // below, and false takes the offline path that saves the combination locally.
                var connection = await apiService.CheckConnectionAsync(urlC);

                if (connection)
                {
                    // UrlAPI is read again as the base URL for the requests, and PrefAPI is passed
                    // along with it to every GetListAsync call.
                    var url = Application.Current.Resources["UrlAPI"].ToString();
                    var pref = Application.Current.Resources["PrefAPI"].ToString();


                    // formData carries the first, unconfirmed request. formData2 is filled only
                    // when the server reply needs confirmation, and it reuses several content
                    // objects created for formData.
                    var formData = new MultipartFormDataContent();
                    var formData2 = new MultipartFormDataContent();
                    HttpContent CropContent = new StringContent(IdCrop.ToString());
                    formData.Add(CropContent, "crop");

                    // With no organism type on the combination, the organism code selected in the
                    // view model is sent. The selected organism type id is also sent, but only
                    // when the indication id is 1 and the id is non-zero. With an organism type,
                    // only the combination's own type id is sent.
                    if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                    {
                        HttpContent OrganismTypeCode = new StringContent(IdOrganismoCode.ToString());
                        formData.Add(OrganismTypeCode, "organism_code");

                        if (IdIndication == 1)
                        {
                            if (IdOganismType != 0)
                            {
                                HttpContent OrganismTypeContent = new StringContent(IdOganismType.ToString());
                                formData.Add(OrganismTypeContent, "organism_type");
                            }
                        }
                    }
                    else
                    {
                        HttpContent OrganismTypeContent = new StringContent(evaluation.Predefined_Combintaions[ind].Organism_type.Id.ToString());
                        formData.Add(OrganismTypeContent, "organism_type");
                    }

                    // The eval method, rating type, part rated code and photo type ids are taken
                    // directly from the combination, so those members must be set on it.
                    HttpContent EvalMethodContent = new StringContent(evaluation.Predefined_Combintaions[ind].Eval_method_type.Id.ToString());
                    formData.Add(EvalMethodContent, "eval_method");

                    HttpContent RatingTypeContent = new StringContent(evaluation.Predefined_Combintaions[ind].Rating_type.Id.ToString());
                    formData.Add(RatingTypeContent, "rating_type");

                    HttpContent PartRateContent = new StringContent(evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Id.ToString());
                    formData.Add(PartRateContent, "part_rated_code");

                    HttpContent PhotoTypesContent = new StringContent(evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Id.ToString());
                    formData.Add(PhotoTypesContent, "photo_type");

                    // A sample class of 0 stops the add before any request is sent, and the form
                    // built so far is dropped. The alert asks the user to update the predefined
                    // evaluations first.
                    if (evaluation.Predefined_Combintaions[ind].Sample_class == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Incorrect Class value", "You have to update predefined Evaluations before adding a new one", "Accept");
                        return;
                    }
                    
                    HttpContent ClassContent = new StringContent(evaluation.Predefined_Combintaions[ind].Sample_class.ToString());
                    formData.Add(ClassContent, "sample_class");


                    // sSize holds the sample size as text. The same text is reused in the
                    // confirmed request, so the user is prompted at most once per call.
                    string sSize = "";
                    // A label is built only when the combination has no sample size, so that the
                    // prompt can name the combination that needs one.
                    if (evaluation.Predefined_Combintaions[ind].Sample_size == null)
                    {
                        string stGS = "";
                        string nOrg = "";
                        if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                        {
                            // With no organism type, the label takes the name and the Gs values
                            // from the user's current selection. The range appears only when both
                            // ends are non-empty, e.g. " 12-30".
                            nOrg = _nameOrgaSel;
                            if (ValueGsFrom != "" && ValueGsto != "")
                            {
                                stGS = " " + ValueGsFrom + "-" + ValueGsto;
                            }
                        }
                        else
                        {
                            // stGS becomes the Gs part of the label. For example, from 12 and to
                            // 30 give " 12-30", a from value alone gives " 12", a to value alone
                            // gives " 30", and stGS stays empty when neither value is present.
                            if (evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode != null &&
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode.Length > 0)
                            {
                                stGS = " " + evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode;
                            }

                            if (evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode != null &&
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode.Length > 0)
                            {
                                // The choice of "-" or " " keeps exactly one leading space whether
                                // or not a from value was written before the to value.
                                if (stGS != "")
                                {
                                    stGS += "-";
                                }
                                else
                                {
                                    stGS += " ";
                                }

                                stGS += evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode;
                            }

                            nOrg = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                        }

                        // The slash closes the organism part, so with no Gs values the label reads
                        // "Name/…".
                        stGS += "/";


                        // Example: organism "Abc", Gs 12 to 30, rating code "R", method "M", class
                        // 2, photo type "P" and part rated code "C" give "Abc 12-30/R/M/2/P/C".
                        var nameCombination = nOrg + stGS +
                            evaluation.Predefined_Combintaions[ind].Rating_type.Code + "/" +
                            evaluation.Predefined_Combintaions[ind].Eval_method_type.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Sample_class + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Code;

                        // DisplayPromptAsync returns null on Cancel, which ends the method with
                        // nothing sent. It returns an empty string when Ok is pressed on empty
                        // input, which shows the prompt again. Input is limited to 6 characters on
                        // a numeric keyboard, and the text is sent as entered without parsing.
                        do
                        {
                            sSize = await App.Current.MainPage.DisplayPromptAsync("Sample size value required", "The combination " + nameCombination +
                                " needs a sample size:", "Ok", "Cancel", "Enter the sample size here", 6, Keyboard.Numeric);
                            if (sSize == null)
                            {
                                return;
                            }
                        }
                        while (sSize == "");
                    }
                    else
                        sSize = evaluation.Predefined_Combintaions[ind].Sample_size.ToString();


                    // The sample size goes into the form as text, whether it came from the prompt
                    // or from the combination's own value.
                    HttpContent ValueSampleSizeContent = new StringContent(sSize);
                    formData.Add(ValueSampleSizeContent, "sample_size");

                    HttpContent ValueSubSampleSizeContent = new StringContent(evaluation.Predefined_Combintaions[ind].Subsamples_number.ToString());
                    formData.Add(ValueSubSampleSizeContent, "subsamples_number");

                    // Confirmation is false on the first request. The code below treats a reply
                    // with success false either as an existing combination or as a request to
                    // confirm.
                    HttpContent ConfirmationContent = new StringContent("false");
                    formData.Add(ConfirmationContent, "confirmation");

                    // One handler serves both requests, so they share its cookie container and
                    // redirect setting.
                    var handler = new HttpClientHandler { UseCookies = true };

                    // For any base URL other than the fixed one, a callback is installed that
                    // accepts the server certificate only when no SSL policy errors were reported.
                    if (url != "https://server.example")
                    {
                        handler.ServerCertificateCustomValidationCallback =
                            (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                            {
                                return sslPolicyErrors == SslPolicyErrors.None;
                            };
                    }

                    //SE ACTUALIZA LA COOKIE 
                    handler.CookieContainer = MainViewModel.GetInstance().cookies;

                    // With CookieContainer set to the MainViewModel instance's cookies, both
                    // requests send the cookies held there, and cookies set by the responses are
                    // stored back into it. Redirect responses are handed back as they are instead
                    // of being followed.
                    handler.AllowAutoRedirect = false;

                    // The form goes to /add/combination/, and the reply's Result is later cast to
                    // ResponseAddCombination.
                    var response = await apiService.GetListAsync<ResponseAddCombination>(url, pref, "/add/combination/", formData, handler);
                    if (!response.IsSuccess)
                    {
                        // Only this validation message triggers a check that the assessment still
                        // exists on the server. If GetAssessment returns null, a specific alert
                        // replaces the raw error and the method ends.
                        if (response.Message.Contains("Select a valid choice. That choice is not one of the available choices"))
                        {
                            var exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                            //Si no existe el assessment
                            if (exitAss == null)
                            {
                                await App.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database",
                                    "Please, check if this Assessment doesn't exist in the server database", "Accept");
                                return;
                            }
                        }
                        // Every other failure, and this one when the assessment does exist, shows
                        // the server message as it is and stops.
                        await App.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return;
                    }


                    // The label is rebuilt here with the same rules, because the one built before
                    // the prompt exists only when the combination lacked a sample size.
                    string stGSS = "";
                    string labelOrganism = "";
                    if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                    {
                        labelOrganism = _nameOrgaSel;
                        if (ValueGsFrom != "" && ValueGsto != "")
                        {
                            stGSS = " " + ValueGsFrom + "-" + ValueGsto;
                        }
                    }
                    else
                    {
                        if (evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode != null &&
                            evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode.Length > 0)
                        {
                            stGSS = " " + evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode;
                        }

                        if (evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode != null &&
                            evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode.Length > 0)
                        {
                            if (stGSS != "")
                            {
                                stGSS += "-";
                            }
                            else
                            {
                                stGSS += " ";
                            }

                            stGSS += evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode;
                        }

                        labelOrganism = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                    }

                    stGSS += "/";

                    var combinationLabel = labelOrganism + stGSS +
                            evaluation.Predefined_Combintaions[ind].Rating_type.Code + "/" +
                            evaluation.Predefined_Combintaions[ind].Eval_method_type.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Sample_class + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Code;

                    // A reply that passed IsSuccess but carries success false needs user input. A
                    // use value of 0 means the combination is already on the assessment, and any
                    // other value leads to a confirmation question.
                    var result = (ResponseAddCombination)response.Result;
                    if (result.success == false)
                    {
                        if (result.use == 0)
                        {
                            await Application.Current.MainPage.DisplayAlert("Combination exists",
                                "Combination: " + combinationLabel + " already exist in the Assessment, so it cannot be added again.", "Accept");
                            return;
                        }
                        else
                        {
                            // A use value of 1 is labelled TRAINNING in the question, and every
                            // other non-zero value is labelled ASSESSMENT.
                            string typeU = "ASSESSMENT";
                            if (result.use == 1)
                                typeU = "TRAINNING";


                            // Answering No ends the method with nothing added.
                            var action = await Application.Current.MainPage.DisplayAlert("The following combination will be addedd for " + typeU, combinationLabel + ". Do you want to continue?", "Yes", "No");
                            if (action)
                            {
                                // The confirmed request differs from the first. It sends
                                // organism_code or the combination's organism_type but never the
                                // selected IdOganismType, adds gs_from and gs_to when the view
                                // model values are non-empty, and sets confirmation to true. Crop,
                                // eval method, rating type, part rated code and photo type reuse
                                // the HttpContent objects already added to formData.
                                formData2.Add(CropContent, "crop");

                                if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                                {
                                    HttpContent OrganismTypeCode = new StringContent(IdOrganismoCode.ToString());
                                    formData2.Add(OrganismTypeCode, "organism_code");
                                }
                                else
                                {
                                    HttpContent OrganismTypeContent = new StringContent(evaluation.Predefined_Combintaions[ind].Organism_type.Id.ToString());
                                    formData2.Add(OrganismTypeContent, "organism_type");
                                }

                                formData2.Add(EvalMethodContent, "eval_method");
                                formData2.Add(RatingTypeContent, "rating_type");
                                formData2.Add(PartRateContent, "part_rated_code");
                                formData2.Add(PhotoTypesContent, "photo_type");

                                if (ValueGsFrom != null && ValueGsFrom != "")
                                {
                                    HttpContent GsFromContent = new StringContent(ValueGsFrom.ToString());
                                    formData2.Add(GsFromContent, "gs_from");
                                }

                                if (ValueGsto != null && ValueGsto != "")
                                {
                                    HttpContent GsToContent = new StringContent(ValueGsto.ToString());
                                    formData2.Add(GsToContent, "gs_to");
                                }


                                // The sample size is the same text as in the first request, so the
                                // user is not prompted again.
                                HttpContent ValueSampleSizeContent2 = new StringContent(sSize);
                                formData2.Add(ValueSampleSizeContent2, "sample_size");

                                HttpContent ClassContent2 = new StringContent(evaluation.Predefined_Combintaions[ind].Sample_class.ToString());
                                formData2.Add(ClassContent2, "sample_class");

                                HttpContent ValueSubSampleSizeContent2 = new StringContent(evaluation.Predefined_Combintaions[ind].Subsamples_number.ToString());
                                formData2.Add(ValueSubSampleSizeContent2, "subsamples_number");

                                HttpContent Confirmation2Content = new StringContent("true");
                                formData2.Add(Confirmation2Content, "confirmation");

                                // The same endpoint, prefix and handler are used as in the first
                                // call.
                                var response2 = await apiService.GetListAsync<ResponseAddCombination>(url, pref, "/add/combination/", formData2, handler);
                                if (!response2.IsSuccess)
                                {
                                    // Any failure of the confirmed request, not only the
                                    // validation message, first checks that the assessment still
                                    // exists. If it does, the server message is shown.
                                    var exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                                    //Si no existe el assessment
                                    if (exitAss == null)
                                    {
                                        await App.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database",
                                            "Please, check if this Assessment doesn't exist in the server database", "Accept");
                                        return;
                                    }

                                    await App.Current.MainPage.DisplayAlert("Error", response2.Message, "Accept");
                                }
                                else
                                {
                                    await App.Current.MainPage.DisplayAlert("Added the combintation",
                                                      "The combination has been added successfully", "Accept");
                                    // After a successful add, the assessment is updated from the
                                    // server and the view model is re-initialised with Assesment
                                    // and trial. The add-organism flag is then cleared.
                                    await UpdateAssessment(trial.Id, Assesment.Id);

                                    EditAssessmentViewModelNew(Assesment, trial);
                                    isPopupAddOrganism = false;
                                    // PopAsync runs only when at least one popup is on the stack;
                                    // otherwise the method simply returns.
                                    if (PopupNavigation.Instance.PopupStack.Count < 1)
                                        return;
                                    await PopupNavigation.Instance.PopAsync(true);
                                }
                            }
                        }
                    }
                }
                #endregion
                #region AÑADIR COMBINACIÓN AL ENVIO OFFLINE DE ASSSESSMENTS
                else
                {
                    // Offline, the combination becomes a local PredefinedEvaluationBD record tied
                    // to the current assessment, trial and crop.
                    PredefinedEvaluationBD newPredefinedEval = new PredefinedEvaluationBD();
                    // The id is built from year, month, day, hour, minute, second and tenths of a
                    // second. For example, 2026-02-14 at 09:05:07.3 gives 2602140905073. Two
                    // combinations stored within the same tenth of a second get the same id.
                    newPredefinedEval.Id = long.Parse(DateTime.Now.ToString("yyMMddHHmmssf"));
                    newPredefinedEval.AssessmentId = Assesment.Id;
                    newPredefinedEval.TrailId = trial.Id;
                    newPredefinedEval.CropId = IdCrop;
                    newPredefinedEval.NameCrop = NameCrop;

                    #region NUEVA INDICACION ORGANISM TYPE
                    // For indication id 1, the organism comes from the combination when it has
                    // one. Otherwise it comes from the organism type and code selected in the view
                    // model.
                    if (IdIndication == 1)
                    {
                        //EVALUATION ORGANISM TYPE 
                        if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                        {
                            //SELECT ORGANISM TYPE 
                            if (OrganismTypeValueSel != null)
                            {
                                //ADD ORGANISM TYPE SELECT
                                evaluation.Predefined_Combintaions[ind].Organism_type = new PredefinedOrganismType();
                                // The selected organism type is copied into a new
                                // PredefinedOrganismType on the combination object itself. Later
                                // steps in this method, and anything else holding the same
                                // evaluation object, then see it as the combination's organism
                                // type.
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode = OrganismTypeValueSel.Gs_from_code;
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode = OrganismTypeValueSel.Gs_to_code;
                                evaluation.Predefined_Combintaions[ind].Organism_type.Id = OrganismTypeValueSel.Id;
                                evaluation.Predefined_Combintaions[ind].Organism_type.Name = OrganismTypeValueSel.Name;

                            }

                            // The record takes its organism id, name and code from the view model
                            // selections, whether or not a selection was copied above.
                            newPredefinedEval.OrganismId = IdOganismType;
                            newPredefinedEval.Organism = NameOrganismoType;
                            newPredefinedEval.OrganisCode = IdOrganismoCode;
                        }
                        else
                        {
                            // ORGANISM CODE EXISTS IN SERVER
                            newPredefinedEval.OrganismId = evaluation.Predefined_Combintaions[ind].Organism_type.Id; //NUMBER  
                            // Here the Gs values come from the combination's organism type, and
                            // both OrganismId and Organism_type get its Id.
                            newPredefinedEval.Organism = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                            newPredefinedEval.GsFrom = evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode;
                            newPredefinedEval.GsTo = evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode;
                            newPredefinedEval.Organism_type = evaluation.Predefined_Combintaions[ind].Organism_type.Id;
                        }
                    }
                    else//OTHER INDICATOR
                    {
                        if (!connection)//SIN CONEXIÓN
                        {
                            // The key checked is the one read below for the indication (the
                            // insecticides one for any other indication, which matches nothing).
                            if (Application.Current.Properties.ContainsKey(NameIndication == "HERBICIDES" ? "HevicidesOrganismCode" : NameIndication == "FUNGICIDES" ? "FungicidesOrganismCode" : "InsecticidesOrganismCode"))
                            {
                                // The cached list for the current indication is parsed from an
                                // Application property as OrganismResponse JSON. lOrganism stays
                                // empty when the indication name is none of the three, and becomes
                                // null when the parsed object has no Organism_Codes.
                                var lOrganism = new List<OrganismValue>();

                                if (NameIndication == "INSECTICIDES")
                                {
                                    var fungOrgType = JsonConvert.DeserializeObject<OrganismResponse>(Application.Current.Properties["InsecticidesOrganismCode"].ToString());
                                    if (fungOrgType != null)
                                    {
                                        lOrganism = fungOrgType.Organism_Codes;
                                    }
                                }
                                else
                                {
                                    if (NameIndication == "HERBICIDES")
                                    {
                                        var fungOrgType = JsonConvert.DeserializeObject<OrganismResponse>(Application.Current.Properties["HevicidesOrganismCode"].ToString());
                                        if (fungOrgType != null)
                                        {
                                            lOrganism = fungOrgType.Organism_Codes;
                                        }
                                    }
                                    else
                                    {
                                        if (NameIndication == "FUNGICIDES")
                                        {
                                            var fungOrgType = JsonConvert.DeserializeObject<OrganismResponse>(Application.Current.Properties["FungicidesOrganismCode"].ToString());
                                            if (fungOrgType != null)
                                            {
                                                lOrganism = fungOrgType.Organism_Codes;
                                            }
                                        }
                                    }
                                }


                                if (lOrganism != null)
                                {
                                    foreach (var lOrgaHF in lOrganism)
                                    {
                                        // Each cached entry is matched against NameOrganismo by
                                        // its display text: code, " - ", scientific name. For
                                        // example, code "X1" and name "Y z" give "X1 - Y z". The
                                        // first match sets the organism code id, the organism text
                                        // and the selected Gs range. With no match, those fields
                                        // stay unset.
                                        var nOHF = lOrgaHF.code + " - " + lOrgaHF.Scientific_name;

                                        if (nOHF == NameOrganismo)
                                        {
                                            newPredefinedEval.OrganisCode = lOrgaHF.Id;
                                            newPredefinedEval.Organism = lOrgaHF.code;
                                            newPredefinedEval.GsFrom = ValueGsFrom;
                                            newPredefinedEval.GsTo = ValueGsto;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    // A non-empty selected Gs from value is written onto the combination's
                    // organism type, which is created if missing, together with the selected to
                    // value. This replaces any Gs codes the combination already had, and the
                    // labels below use these values.
                    if (ValueGsFrom != null && ValueGsFrom != "")
                    {
                        if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                        {
                            evaluation.Predefined_Combintaions[ind].Organism_type = new PredefinedOrganismType();
                        }
                        evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode = ValueGsFrom.ToString();
                        evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode = ValueGsto.ToString();
                    }

                    // Eval method, rating type and photo type ids are copied regardless of which
                    // organism branch ran above.
                    newPredefinedEval.EvalMethodId = evaluation.Predefined_Combintaions[ind].Eval_method_type.Id;
                    newPredefinedEval.RatinTypeId = evaluation.Predefined_Combintaions[ind].Rating_type.Id;
                    newPredefinedEval.PhotoTypeId = evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Id;

                    // Organism fields still at their defaults (0 or null) are filled from the
                    // combination's organism type. Values set in the indication branches above
                    // therefore take precedence.
                    if (evaluation.Predefined_Combintaions[ind].Organism_type != null)
                    {
                        if (newPredefinedEval.OrganismId == 0)
                        {
                            newPredefinedEval.OrganismId = evaluation.Predefined_Combintaions[ind].Organism_type.Id; //NUMBER  
                        }

                        if (newPredefinedEval.Organism == null)
                        {
                            newPredefinedEval.Organism = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                        }

                        if (newPredefinedEval.Organism_type == 0)
                        {
                            newPredefinedEval.Organism_type = evaluation.Predefined_Combintaions[ind].Organism_type.Id;
                        }
                    }

                    // This prompt and its label follow the same rules as on the server path.
                    string sSize = "";

                    if (evaluation.Predefined_Combintaions[ind].Sample_size == null)
                    {
                        string stGS = "";
                        string nOrg = "";
                        if (evaluation.Predefined_Combintaions[ind].Organism_type == null)
                        {
                            nOrg = _nameOrgaSel;
                            if (ValueGsFrom != "" && ValueGsto != "")
                            {
                                stGS = " " + ValueGsFrom + "-" + ValueGsto;
                            }
                        }
                        else
                        {
                            if (evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode != null &&
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode.Length > 0)
                            {
                                stGS = " " + evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode;
                            }

                            if (evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode != null &&
                                evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode.Length > 0)
                            {
                                if (stGS != "")
                                {
                                    stGS += "-";
                                }
                                else
                                {
                                    stGS += " ";
                                }

                                stGS += evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode;
                            }

                            // Here the organism name falls back to the record's Organism when the
                            // organism type has no name, as happens for a type created only to
                            // hold Gs values.
                            if (evaluation.Predefined_Combintaions[ind].Organism_type.Name != null)
                            {
                                nOrg = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                            }
                            else
                            {
                                nOrg = newPredefinedEval.Organism;
                            }
                        }

                        stGS += "/";


                        var nameCombination = nOrg + stGS +
                            evaluation.Predefined_Combintaions[ind].Rating_type.Code + "/" +
                            evaluation.Predefined_Combintaions[ind].Eval_method_type.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Sample_class + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Code;

                        do
                        {
                            sSize = await App.Current.MainPage.DisplayPromptAsync("Sample size value required", "The combination " + nameCombination +
                                " needs a sample size:", "Ok", "Cancel", "Enter the sample size here", 6, Keyboard.Numeric);
                            if (sSize == null)
                            {
                                return;
                            }
                        }
                        while (sSize == "");
                        // The entered text is parsed as a long. Text that does not parse throws
                        // and ends in the catch before the record is stored.
                        newPredefinedEval.SampleSize = long.Parse(sSize);
                    }
                    else
                        newPredefinedEval.SampleSize = evaluation.Predefined_Combintaions[ind].Sample_size.Value;

                    // The remaining fields copy the subsample count, the part rated ids, and the
                    // display texts of rating type, method, class, part rated code, photo type and
                    // part rated name.
                    newPredefinedEval.SubsampleNumber = evaluation.Predefined_Combintaions[ind].Subsamples_number;
                    newPredefinedEval.PartRatedId = evaluation.Predefined_Combintaions[ind].Part_rated.Id;
                    newPredefinedEval.PartRatedCodeId = evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Id;
                    newPredefinedEval.RatingType = evaluation.Predefined_Combintaions[ind].Rating_type.Code;
                    newPredefinedEval.Meethod = evaluation.Predefined_Combintaions[ind].Eval_method_type.Name;
                    newPredefinedEval.Class = evaluation.Predefined_Combintaions[ind].Sample_class.ToString();
                    newPredefinedEval.Rated = evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Code;

                    newPredefinedEval.PhotoType = evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Name;
                    newPredefinedEval.Name = evaluation.Predefined_Combintaions[ind].Part_rated.Name;

                    // The record is inserted through dataService before AddPredefiedAssessment
                    // runs, so it is stored whatever that call returns.
                    await dataService.Insert<PredefinedEvaluationBD>(newPredefinedEval);
                    var added = await AddPredefiedAssessment(newPredefinedEval);

                    // The offline label uses only the combination's Gs codes, which the step above
                    // may have set from the selection. Unlike the server-path label, it leaves out
                    // the sample class, e.g. "Abc 12-30/R/M/P/C".
                    var gsRange = "";
                    if (evaluation.Predefined_Combintaions[ind].Organism_type != null)
                    {
                        if (evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode != null &&
                            evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode.Length > 0)
                        {
                            gsRange = " " + evaluation.Predefined_Combintaions[ind].Organism_type.GsFromCode;
                        }

                        if (evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode != null &&
                            evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode.Length > 0)
                        {
                            if (gsRange != "")
                            {
                                gsRange += "-";
                            }
                            else
                            {
                                gsRange += " ";
                            }

                            gsRange += evaluation.Predefined_Combintaions[ind].Organism_type.GsToCode;
                        }
                    }

                    gsRange += "/";

                    var organismName = "";

                    // The organism name comes from the combination's organism type. It falls back
                    // to the record's Organism when the type has no name.
                    if (evaluation.Predefined_Combintaions[ind].Organism_type != null)
                    {
                        if (evaluation.Predefined_Combintaions[ind].Organism_type.Name != null)
                        {
                            organismName = evaluation.Predefined_Combintaions[ind].Organism_type.Name;
                        }
                        else
                        {
                            organismName = newPredefinedEval.Organism;
                        }
                    }

                    // When there is no organism type, or the name is still null or empty, the
                    // record's Organism is used; if that is null too, it adds nothing to the
                    // label.
                    if (organismName == null || organismName == "")
                    {
                        organismName = newPredefinedEval.Organism;
                    }

                    var offlineCombinationLabel = organismName + gsRange +
                            evaluation.Predefined_Combintaions[ind].Rating_type.Code + "/" +
                            evaluation.Predefined_Combintaions[ind].Eval_method_type.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PhotoType.Name + "/" +
                            evaluation.Predefined_Combintaions[ind].Part_rated.PartRatedCode.Code;

                    // A true result tells the user the combination was not saved on the server. A
                    // false result reports that it already exists.
                    if (added)
                    {
                        await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "New combination " + offlineCombinationLabel + " has not been saved in the SelraVan Server", "Accept");
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Combintaion exists", "Selected combination already exists", "Accept");
                    }

                    // As on the server path, the view model is re-initialised, the add-organism
                    // flag is cleared and an open popup is closed. This happens for both results
                    // of AddPredefiedAssessment.
                    EditAssessmentViewModelNew(Assesment, trial);

                    isPopupAddOrganism = false;

                    if (PopupNavigation.Instance.PopupStack.Count < 1)
                        return;
                    await PopupNavigation.Instance.PopAsync(true);
                }
                #endregion
            }
            catch (Exception e)
            {
                // Whatever the failure, the user sees the same fixed alert. The full exception
                // goes to the console and to App Center through Crashes.TrackError.
                await Application.Current.MainPage.DisplayAlert("Error read Part Rated Codes", "Try again later", "Accept");
                Console.WriteLine(e.ToString());
                Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }
        }
        #endregion
    }
}
