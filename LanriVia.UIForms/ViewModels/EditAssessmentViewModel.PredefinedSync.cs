/*
 * Keeps predefined evaluations in step between the assessment being edited, the local data store
 * and the server's "/add/combination/" endpoint. A predefined evaluation is a crop, organism,
 * method, rating, part-rated, photo-type, sample and growth-stage set.
 * UpdateAllPredefinedEvaluations reads the stored pending evaluations and posts each through
 * AddEvalutanionsWithoutconfirmation with confirmation "true". After each success it rewrites
 * combination ids, deletes the pending record, and stops at the first failure. The two
 * AddPredefiedAssessment overloads merge pending evaluations into the in-memory Assesment and set
 * the shared PendingUpladComb flag. AddOrganism posts with confirmation "false" first and posts
 * again with "true" only after the user accepts the server's answer; GetAssessment fetches a
 * trial's assessments and can refresh the edited Assesment. Every request uses MainViewModel's
 * cookie container with redirects disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Posts one stored evaluation straight away with confirmation "true", skipping the user
        /// prompt that AddOrganism shows. It returns true only when the server's body reports
        /// success. It returns false when offline, on any rejection, or on an exception, which is
        /// logged and sent to App Center Crashes. On some failures it also deletes the local
        /// assessment or the pending record, so the caller must not use either afterwards.
        /// </summary>
        private async Task<bool> AddEvalutanionsWithoutconfirmation(PredefinedEvaluationBD evaluation)
        {
            try
            {
                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                // Connectivity is checked against the API base URL; with no connection nothing is
                // posted and false is returned, which makes UpdateAllPredefinedEvaluations stop
                // its loop.
                var connection = await apiService.CheckConnectionAsync(urlC);
                if (connection)
                {
                    var url = Application.Current.Resources["UrlAPI"].ToString();
                    var pref = Application.Current.Resources["PrefAPI"].ToString();
                    var formData = new MultipartFormDataContent();
                    // With no cookies held, the last saved user name and password are used to log
                    // in again before posting. This step runs unattended during an offline upload,
                    // so it assumes both values were saved (the name in the application properties,
                    // the password in the secure storage) at an earlier login.
                    if (MainViewModel.GetInstance().cookies == null || MainViewModel.GetInstance().cookies.Count < 1)
                    {
                        var userN = Application.Current.Properties["LastUserName"].ToString();
                        var passW = await SecureStorage.GetAsync("LastPassword");
                        await MainViewModel.GetInstance().Login.GetCookiesAsync(url, pref, "/auth/login/",
                            userN, passW);
                        var uri = new Uri(url+pref+ "/auth/login/");
                        var responseCookies = MainViewModel.GetInstance().cookies.GetCookies(uri).Cast<Cookie>();
                    }
                    // Crop is always sent, so a CropId of 0 goes out as "0" rather than being left
                    // out.
                    var CropContent = new StringContent(evaluation.CropId.ToString());
                    formData.Add(CropContent, "crop");
                    // Only one organism field is sent, picked in this order: OrganismId as
                    // organism_type, then OrganisCode as organism_code, then Organism_type as
                    // organism_type, with 0 meaning unset. Example: OrganismId 0 and OrganisCode
                    // 12 send organism_code=12. If all three are 0, no organism field is sent.
                    if (evaluation.OrganismId != 0)
                    {
                        var OrganismTypeContent = new StringContent(evaluation.OrganismId.ToString());
                        formData.Add(OrganismTypeContent, "organism_type");
                    }
                    else
                    {
                        if (evaluation.OrganisCode != 0)
                        {
                            var OrganismCodeContent = new StringContent(evaluation.OrganisCode.ToString());
                            formData.Add(OrganismCodeContent, "organism_code");
                        }
                        else
                        {
                            if (evaluation.Organism_type != 0)
                            {
                                var OrganismTypeContent = new StringContent(evaluation.Organism_type.ToString());
                                formData.Add(OrganismTypeContent, "organism_type");
                            }
                        }
                    }
                    // number1 only receives the parse result and is never read; the original
                    // string is what gets sent.
                    int number1 = 0;
                    // A growth stage is sent only when it is non-empty and parses as an int.
                    // Example: "13" is sent as gs_to=13, while "BBCH13" or "" is left out of the
                    // form. The same rule applies to gs_from below.
                    if (evaluation.GsTo != null && evaluation.GsTo != "" && int.TryParse(evaluation.GsTo,out number1))
                    {
                        var GsToContent = new StringContent(evaluation.GsTo.ToString());
                        formData.Add(GsToContent, "gs_to");
                    }
                    if (evaluation.GsFrom != null && evaluation.GsFrom != "" && int.TryParse(evaluation.GsFrom, out number1))
                    {
                        var GsFromContent = new StringContent(evaluation.GsFrom.ToString());
                        formData.Add(GsFromContent, "gs_from");
                    }
                    // The remaining ids and sizes are sent unconditionally through ToString, so a
                    // zero value is posted as "0" rather than omitted.
                    var EvalMethodContent = new StringContent(evaluation.EvalMethodId.ToString());
                    formData.Add(EvalMethodContent, "eval_method");
                    var RatingTypeContent = new StringContent(evaluation.RatinTypeId.ToString());
                    formData.Add(RatingTypeContent, "rating_type");
                    var PartRateContent = new StringContent(evaluation.PartRatedCodeId.ToString());
                    formData.Add(PartRateContent, "part_rated_code");
                    var PhotoTypesContent = new StringContent(evaluation.PhotoTypeId.ToString());
                    formData.Add(PhotoTypesContent, "photo_type");
                    var ValueSampleSizeContent = new StringContent(evaluation.SampleSize.ToString());
                    formData.Add(ValueSampleSizeContent, "sample_size");
                    var ClassContent = new StringContent(evaluation.Class.ToString());
                    formData.Add(ClassContent, "sample_class");
                    var ValueSubSampleSizeContent = new StringContent(evaluation.SubsampleNumber.ToString());
                    formData.Add(ValueSubSampleSizeContent, "subsamples_number");
                    // "true" asks the server to add the combination at once, with no proposal step
                    // in between.
                    var ConfirmationContent = new StringContent("true");
                    formData.Add(ConfirmationContent, "confirmation");
                    // The handler shares MainViewModel's cookie container, so the session cookies
                    // from the login above, or from an earlier one, go with the request. With
                    // AllowAutoRedirect off, a redirect comes back as a response instead of being
                    // followed.
                    var handler = new HttpClientHandler()
                    {
                        UseCookies = true,
                    };
                    handler.CookieContainer = MainViewModel.GetInstance().cookies;
                    handler.AllowAutoRedirect = false;

                    // The response's Result is cast to ResponseAddCombination below, and its
                    // Message is checked for "Wrong parameters".
                    var response = await apiService.GetListAsync<ResponseAddCombination>(url, pref, "/add/combination/",
                        formData, handler);

                    // With no result, or a "Wrong parameters" message, the assessment is looked up
                    // on the server; if it is gone, the user is told and the assessment is removed
                    // from the local store. Either way the evaluation was not added.
                    if (response.Result == null || (response.Message != null && response.Message.Contains("Wrong parameters")))
                    {
                        // GetAssessment returns null both when the assessment is not in the
                        // trial's list and when the session has expired.
                        var exitAss = await GetAssessment(evaluation.TrailId, evaluation.AssessmentId);
                        if (exitAss == null)
                        {
                            await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server databases", "Trial " + trial.Code + " Assessment " + Assesment.EvNumber
                                        + ":"+Environment.NewLine+"This Assessment can not be updated because it doesn't exist in the server."+Environment.NewLine+"It will be removed from the app!", "Accept");
                            await dataService.DeleteAssessmentNotUpload(evaluation.AssessmentId);
                        }
                        return false;
                    }

                    // From here a body exists; the success flag decides between the error handling
                    // and clearing the pending flag.
                    var result = (ResponseAddCombination)response.Result;
                    if (!result.success)
                    {
                        // Here the assessment is only reported as missing; unlike the branch
                        // above, nothing is deleted locally.
                        var exitAss = await GetAssessment(evaluation.TrailId, evaluation.AssessmentId);
                        if (exitAss == null)
                        {
                            await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                            return false;
                        }
                        await Application.Current.MainPage.DisplayAlert("Error add a predefined evaluation", evaluation.DisplayData + " "+ result.errors, "Accept");
                        // An "already exists" error means the server already holds this
                        // combination. Deleting the pending record keeps it from being posted
                        // again on the next sync. Any other error keeps the record for a later
                        // attempt.
                        if (result.errors.Contains("Selected combination already exists") || result.errors.Contains("Combination already exist"))
                        {
                            await dataService.DeletePredefinedEvaluation(evaluation.Id);
                        }
                        return false;
                    }
                    // The flag set by the AddPredefiedAssessment overloads is cleared once the
                    // server accepts this evaluation.
                    PendingUpladComb = false;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are written to the console and tracked in Crashes, and are reported
                // to the caller only as false.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Merges every stored pending evaluation for each crop of Assesment into that crop's
        /// organisms. A Combination is appended wherever an organism has no matching one. Returns
        /// true when at least one combination was appended. The stored list is read again for each
        /// organism, so one pending evaluation can be appended to several organisms of the same
        /// crop.
        /// </summary>
        private async Task<bool> AddPredefiedAssessment()
        {
            var change = false;
            foreach (var cropAss in Assesment.Crops)
            {
                foreach (var orgaCrop in cropAss.Organisms)
                {
                    List<PredefinedEvaluationBD> listPred = await dataService.GetPredefinedEvaluationAss(Assesment.Id, cropAss.Id);
                    foreach (var predIns in listPred)
                    {
                        // Crops are matched by name because the stored record keeps the crop name
                        // rather than the crop's id in Assesment.
                        if (cropAss.CropType.Name == predIns.NameCrop)
                        {
                            bool exit = false;
                            // A match needs equal method name, rating type code, photo type code
                            // and part-rated code, plus equal organism growth stages; the organism
                            // type itself is not compared. Example: everything equal except the
                            // organism's GsFrom "10" against the record's "12" gives no match, so
                            // a new combination is appended.
                            foreach (var predComb in orgaCrop.Combinations)
                            {
                                if (predComb.EvalMethodType.Name == predIns.Meethod && predComb.RatingType.Code == predIns.RatingType
                                && predComb.PartRated.PhotoType.Code == predIns.PhotoType && predComb.PartRated.PartRatedCode.Code == predIns.Rated
                                && orgaCrop.GsFrom == predIns.GsFrom && orgaCrop.GsTo == predIns.GsTo)
                                {
                                    exit = true;
                                    break;
                                }
                            }
                            if (!exit)
                            {
                                // The new combination takes its Id and sizes from the stored
                                // record. Only the codes and names used by the match above are
                                // filled in, along with the part-rated and photo-type ids.
                                var newComb = new Combination();
                                newComb.Id = predIns.Id;
                                newComb.Sample_size = predIns.SampleSize;
                                newComb.Subsamples_number = predIns.SubsampleNumber;
                                newComb.PartRated = new PartRated();
                                newComb.PartRated.Id = predIns.PartRatedId;
                                newComb.PartRated.Name = predIns.Name;
                                newComb.PartRated.PhotoType = new PhotoType();
                                newComb.PartRated.PhotoType.Id = predIns.PhotoTypeId;
                                newComb.PartRated.PhotoType.Code = predIns.PhotoType;
                                newComb.PartRated.PartRatedCode = new PartRatedCode();
                                newComb.PartRated.PartRatedCode.Code = predIns.Rated;
                                newComb.RatingType = new RatingType();
                                newComb.RatingType.Code = predIns.RatingType;
                                newComb.EvalMethodType = new EvalMethodType();
                                newComb.EvalMethodType.Name = predIns.Meethod;
                                newComb.Class = predIns.Class;
                                // Combinations is an array, so it is copied to a list, extended
                                // and reassigned.
                                var lisComb = orgaCrop.Combinations.ToList();
                                lisComb.Add(newComb);
                                orgaCrop.Combinations = lisComb.ToArray();
                                // The organism's growth stages are overwritten with the record's.
                                // Later records in the same pass are then matched against these
                                // new values.
                                orgaCrop.GsTo = predIns.GsTo;
                                orgaCrop.GsFrom = predIns.GsFrom;
                                exit = false;
                                change = true;
                                PendingUpladComb = true;
                            }
                        }
                    }
                }
            }
            return change;
        }

        /// <summary>
        /// Adds a single pending evaluation to Assesment. If any organism of a crop with the same
        /// name already holds a matching combination, it returns false at once; here the organism
        /// type name is compared too. Otherwise each such crop gets a new Organism carrying the new
        /// combination, and Assesment.PartsRated gets an entry if the name is missing. Returns true
        /// when a crop received a new organism.
        /// </summary>
        private async Task<bool> AddPredefiedAssessment(PredefinedEvaluationBD predIns)
        {
            var added = false;
            foreach (var cropAss in Assesment.Crops)
            {
                if (cropAss.CropType.Name == predIns.NameCrop)
                {
                    // exitComb ends up as the combinations of the last organism whose growth
                    // stages equal the record's, or stays empty if none do.
                    var exitComb = new Combination[0];
                    foreach (var orgaCrop in cropAss.Organisms)
                    {
                        foreach (var predComb in orgaCrop.Combinations)
                        {
                            if(orgaCrop.OrganismType.Name == predIns.Organism && predComb.EvalMethodType.Name == predIns.Meethod && predComb.RatingType.Code == predIns.RatingType
                                && predComb.PartRated.PhotoType.Code == predIns.PhotoType && predComb.PartRated.PartRatedCode.Code == predIns.Rated
                                && orgaCrop.GsFrom == predIns.GsFrom && orgaCrop.GsTo == predIns.GsTo)
                            {
                                // A duplicate ends the whole method with false, so crops after
                                // this one are not visited.
                                return false;
                            }
                        }
                        if ( orgaCrop.GsFrom == predIns.GsFrom && orgaCrop.GsTo == predIns.GsTo)
                        {
                            exitComb = orgaCrop.Combinations;
                        }
                    }
                    // Each matching crop gets a fresh Organism; existing organisms with the same
                    // type are not reused.
                    var newOrga = new Organism();
                    var newComb = new Combination();
                    newComb.Id = predIns.Id;
                    newComb.Sample_size = predIns.SampleSize;
                    newComb.Subsamples_number = predIns.SubsampleNumber;
                    newComb.PartRated = new PartRated();
                    newComb.PartRated.Id = predIns.PartRatedId;
                    newComb.PartRated.Name = predIns.Name;
                    newComb.PartRated.PhotoType = new PhotoType();
                    newComb.PartRated.PhotoType.Id = predIns.PhotoTypeId;
                    newComb.PartRated.PhotoType.Code = predIns.PhotoType;
                    var exitPr = false;
                    // Existing parts rated are compared by Name against the evaluation's part
                    // rated name, and an entry built from the evaluation is appended when none
                    // matches.
                    foreach (var pr in Assesment.PartsRated)
                    {
                        if(pr.Name == predIns.Name)
                        {
                            exitPr = true;
                        }
                    }
                    if(exitPr == false)
                    {
                        var prNew = new PartRated();
                        prNew.Name = predIns.Name;
                        prNew.Id = predIns.PartRatedId;
                        var prAs = Assesment.PartsRated.ToList();
                        prAs.Add(prNew);
                        Assesment.PartsRated = prAs.ToArray();
                    }
                    newComb.PartRated.PartRatedCode = new PartRatedCode();
                    newComb.PartRated.PartRatedCode.Code = predIns.Rated;
                    newComb.RatingType = new RatingType();
                    newComb.RatingType.Code = predIns.RatingType;
                    newComb.EvalMethodType = new EvalMethodType();
                    newComb.EvalMethodType.Name = predIns.Meethod;
                    newComb.Class = predIns.Class;
                    // The list is seeded from newOrga only when exitComb has entries and
                    // newOrga.Combinations is non-null. Otherwise the new organism holds newComb
                    // alone.
                    var lisComb = new List<Combination>();
                    if (exitComb != null && exitComb.Count() > 0)
                    {
                        if (newOrga != null && newOrga.Combinations != null)
                        {
                            lisComb = newOrga.Combinations.ToList();
                        }
                    }
                    lisComb.Add(newComb);
                    newOrga.Combinations = lisComb.ToArray();
                    // Growth stages and the organism type name come straight from the record;
                    // OrganismType has only its Name set.
                    newOrga.GsTo = predIns.GsTo;
                    newOrga.GsFrom = predIns.GsFrom;
                    newOrga.OrganismType = new OrganismType();
                    newOrga.OrganismType.Name = predIns.Organism;
                    PendingUpladComb = true;
                    // Organisms is an array, so it is copied, extended and reassigned, just as
                    // Combinations is above.
                    var listOrg = cropAss.Organisms.ToList();
                    listOrg.Add(newOrga);
                    cropAss.Organisms = listOrg.ToArray();
                    added = true;
                }
            }
            return added;
        }

        /// <summary>
        /// Uploads all stored pending evaluations in the order the store returns them. After each
        /// success it fetches the server copy of that assessment and updates combination ids in the
        /// store through ChangeCombinationsId. Fetching the server copy also refreshes Assesment
        /// when it is the one being edited. It then deletes the pending record. The first failure
        /// breaks the loop, so the rest stay stored. Example: with three records where the second
        /// is rejected, the first is uploaded and deleted, and the second and third are kept.
        /// </summary>
        public async Task UpdateAllPredefinedEvaluations()
        {
            try
            {

                string urlC = Application.Current.Resources["UrlAPI"].ToString();
                var connection = await apiService.CheckConnectionAsync(urlC);
                if (connection)
                {
                    List<PredefinedEvaluationBD> listPred = await dataService.GetAllPredefinedEvaluationAss();
                    foreach (var PredEvalPend in listPred)
                    {
                        var result = await AddEvalutanionsWithoutconfirmation(PredEvalPend);
                        if (result)
                        {
                            var asssess = await GetAssessment(PredEvalPend.TrailId, PredEvalPend.AssessmentId);
                            await dataService.ChangeCombinationsId(asssess, PredEvalPend);
                            await dataService.DeletePredefinedEvaluation(PredEvalPend.Id);
                        }
                        else
                        {
                            break;
                        }
                    }
                    // A refresh runs whenever records were read, even if the first one failed. It
                    // uses the ids of the edited trial and assessment, not those of the uploaded
                    // records.
                    if (listPred != null && listPred.Count > 0)
                    {
                        await UpdateAssessment(trial.Id, Assesment.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors; exceptions are handled inside.
        /// It builds the form from the view-model fields and first posts with confirmation "false"
        /// to get the server's verdict. If that first post succeeds outright, nothing more happens:
        /// no alert and no refresh. Otherwise it either reports an existing combination or asks the
        /// user and posts again with "true".
        /// </summary>
        private async void AddOrganism()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var formData = new MultipartFormDataContent();
                var formData2 = new MultipartFormDataContent();
                var CropContent = new StringContent(IdCrop.ToString());
                formData.Add(CropContent, "crop");

                // For the INSECTICIDES indication an organism type is required and is sent as
                // organism_type. Every other indication sends IdOrganismoCode as organism_code
                // without checking it.
                if (NameIndication == "INSECTICIDES")
                {
                    if (IdOganismType == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error Organism type", "This field is required", "Accept");
                        return;
                    }
                    var OrganismTypeContent = new StringContent(IdOganismType.ToString());
                    formData.Add(OrganismTypeContent, "organism_type");
                }
                else
                {
                    var OrganismCodeContent = new StringContent(IdOrganismoCode.ToString());
                    formData.Add(OrganismCodeContent, "organism_code");
                }
                var EvalMethodContent = new StringContent(IdEvalMethod.ToString());
                formData.Add(EvalMethodContent, "eval_method");
                var ClassContent = new StringContent(ValueClass.ToString());
                formData.Add(ClassContent, "sample_class");
                var RatingTypeContent = new StringContent(IdRatingType.ToString());
                formData.Add(RatingTypeContent, "rating_type");
                var PartRateContent = new StringContent(IdPartRateCodes.ToString());
                formData.Add(PartRateContent, "part_rated_code");
                var PhotoTypesContent = new StringContent(IdPhotoTypes.ToString());
                formData.Add(PhotoTypesContent, "photo_type");
                // Sizes and growth stages are optional and are sent only when non-empty. Unlike
                // the unattended upload, the growth stages are not checked to parse as numbers.
                if (ValueSampleSize != null && ValueSampleSize != "")
                {
                    var ValueSampleSizeContent = new StringContent(ValueSampleSize.ToString());
                    formData.Add(ValueSampleSizeContent, "sample_size");
                }
                if (ValueSubSampleSize != null && ValueSubSampleSize != "")
                {
                    var ValueSubSampleSizeContent = new StringContent(ValueSubSampleSize.ToString());
                    formData.Add(ValueSubSampleSizeContent, "subsamples_number");
                }
                if (ValueGsFrom != null && ValueGsFrom != "")
                {
                    var GsFromContent = new StringContent(ValueGsFrom.ToString());
                    formData.Add(GsFromContent, "gs_from");
                }
                if (ValueGsto != null && ValueGsto != "")
                {
                    var GsToContent = new StringContent(ValueGsto.ToString());
                    formData.Add(GsToContent, "gs_to");
                }
                // "false" makes the server only evaluate the combination; its success flag and use
                // value below drive the next step.
                var ConfirmationContent = new StringContent("false");
                formData.Add(ConfirmationContent, "confirmation");

                var handler = new HttpClientHandler()
                {
                    UseCookies = true,
                };
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                var response = await apiService.GetListAsync<ResponseAddCombination>(url, pref, "/add/combination/",
                    formData, handler);

                // When the request itself fails, the assessment's existence on the server is
                // checked first. That lookup decides which alert the user sees.
                if (!response.IsSuccess)
                {
                    var exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                    if(exitAss == null)
                    {
                        await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                        return;
                    }
                    await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                    return;
                }

                var result = (ResponseAddCombination)response.Result;
        
                if (!result.success)
                {
                    // A use of 0 means the combination already exists. A use of 1 is labelled
                    // TRAINNING, and any other value is labelled ASSESSMENT in the prompt.
                    if (result.use == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Combintaion exists", "Selected combination already exists", "Accept");
                        return;
                    }
                    var type1 = "ASSESSMENT";
                    if (result.use == 1)
                    {
                        type1 = "TRAINNING";
                    }
                    // Growth-stage text for the prompt. Example: GsFrom "12" and GsTo "30" give "
                    // 12-30/"; only GsTo "30" gives " 30/"; neither gives "/".
                    var stGS = "";
                    if(ValueGsFrom != null && ValueGsFrom.Length > 0)
                    {
                        stGS = " " + ValueGsFrom;
                    }
                    if(ValueGsto != null && ValueGsto.Length > 0)
                    {
                        if (stGS != "")
                        {
                            stGS += "-";
                        }
                        else
                        {
                            stGS += " ";
                        }
                        stGS += ValueGsto;
                    }
                    stGS += "/";
                    // The prompt reads organism, stages, type, calculation, class, sample size
                    // unit and part name, separated by "/".
                    string nameCombination = _nameOrgaSel+ stGS + _typeSel +"/"+ _CalSel + "/" + ValueClass.ToString() + "/" + ssuSelect + "/" + NamePart; 
                    var action = await Application.Current.MainPage.DisplayAlert("The following combination will be addedd for " + type1 + "", nameCombination+". Do you want to continue?","Yes","No");
                    if(action == true)
                    {
                        // The second form carries the same fields as the first, but with
                        // confirmation "true". It reuses several content objects from the first
                        // form and is sent through the same handler.
                        formData2.Add(CropContent, "crop");
                        if (NameIndication == "INSECTICIDES")
                        {
                            var OrganismTypeContent2 = new StringContent(IdOganismType.ToString());
                            formData2.Add(OrganismTypeContent2, "organism_type");
                        }
                        else
                        {
                            var OrganismCodeContent2 = new StringContent(IdOrganismoCode.ToString());
                            formData2.Add(OrganismCodeContent2, "organism_code");
                        }
                        formData2.Add(EvalMethodContent, "eval_method");
                        formData2.Add(ClassContent, "sample_class");
                        formData2.Add(RatingTypeContent, "rating_type");
                        formData2.Add(PartRateContent, "part_rated_code");
                        formData2.Add(PhotoTypesContent, "photo_type");
                        if (ValueSampleSize != null && ValueSampleSize != "")
                        {
                            var ValueSampleSizeContent2 = new StringContent(ValueSampleSize.ToString());
                            formData2.Add(ValueSampleSizeContent2, "sample_size");
                        }
                        if (ValueSubSampleSize != null && ValueSubSampleSize != "")
                        {
                            var ValueSubSampleSizeContent2 = new StringContent(ValueSubSampleSize.ToString());
                            formData2.Add(ValueSubSampleSizeContent2, "subsamples_number");
                        }
                        if (ValueGsFrom != null && ValueGsFrom != "")
                        {
                            var GsFromContent2 = new StringContent(ValueGsFrom.ToString());
                            formData2.Add(GsFromContent2, "gs_from");
                        }
                        if (ValueGsto != null && ValueGsto != "")
                        {
                            var GsToContent2 = new StringContent(ValueGsto.ToString());
                            formData2.Add(GsToContent2, "gs_to");
                        }
                        var Confirmation2Content = new StringContent("true");
                        formData2.Add(Confirmation2Content, "confirmation");

                        var response2 = await apiService.GetListAsync<ResponseAddCombination>(url, pref, "/add/combination/",
                            formData2, handler);

                        // Failures of the second request are handled the same way as those of the
                        // first.
                        if (!response2.IsSuccess)
                        {
                            var exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                            if (exitAss == null)
                            {
                                await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                                return;
                            }
                            await Application.Current.MainPage.DisplayAlert("Error", response2.Message, "Accept");
                            return;
                        }

                        await Application.Current.MainPage.DisplayAlert("Added the combintation", "The combination has been added successfully", "Accept");
                        // After success the assessment is reloaded from the server and the view
                        // model is rebuilt. The add-organism popup flag is cleared, and the top
                        // popup is popped only if the stack is not empty.
                        await UpdateAssessment(trial.Id, Assesment.Id);
                        EditAssessmentViewModelNew(Assesment, trial);
                        isPopupAddOrganism = false;
                        var isPopup = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack;
                        if (isPopup.Count < 1)
                        {
                            return;
                        }
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                    }
                } 
            }
            catch (Exception ex)
            {
                // Any exception shows a generic retry alert, is logged to the console and is
                // tracked in Crashes.
                await Application.Current.MainPage.DisplayAlert("Error read Part Rated Codes", "Try again later", "Accept");
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return;
            }
        }

        /// <summary>
        /// Looks up one assessment by fetching every assessment of the trial. Example: idTrial 7
        /// requests url + pref + "/info/assessments/?trial_id=7". It returns the entry whose Id
        /// equals idAssessment, or null when none does; callers read null as the assessment missing
        /// on the server.
        /// </summary>
        private async Task<Assesment> GetAssessment(long idTrial, long idAssessment)
        {
            var url = Application.Current.Resources["UrlAPI"].ToString();
            var pref = Application.Current.Resources["PrefAPI"].ToString();
            var handler = new HttpClientHandler()
            {
                UseCookies = true,
            };
            handler.CookieContainer = MainViewModel.GetInstance().cookies;
            handler.AllowAutoRedirect = false;

            // The client uses the shared cookie container, so a request without a valid session is
            // answered differently from one with a valid session.
            using (var client = new HttpClient(handler))
            {
                var urlGet = "/info/assessments/";
                urlGet += "?trial_id=" + idTrial.ToString();
                var urlNew = url + pref + urlGet;
                var responseGet = await client.GetAsync(urlNew);
                // Redirects are disabled, so a 302 Found means the server redirected, which is
                // taken as an expired session. The user is sent to a new LoginPage and null is
                // returned.
                if (responseGet.StatusCode == HttpStatusCode.Found)
                {
                    await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                    return null;
                }
                var result = await responseGet.Content.ReadAsStringAsync();
                // Null values and unknown members are ignored, so extra or empty fields from the
                // server do not make deserialization fail.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                var list = JsonConvert.DeserializeObject<TrialAssesment>(result, settings);
                var response = new Response
                {
                    IsSuccess = true,
                    Result = list,
                };
                if (!response.IsSuccess)
                {
                    return null;
                }
                TrialAssesment myAssess = (TrialAssesment)response.Result;
                List<Assesment> lAssessment = myAssess.Trial_assessments;
                // The first entry with a matching Id wins; later duplicates are never seen.
                foreach (var ass in lAssessment)
                {
                    if (ass.Id == idAssessment)
                    {
                        // Besides returning the matching assessment, this also overwrites the
                        // crops and parts rated of the assessment being edited when that is the one
                        // asked for, so such a caller refreshes the local state as a side effect.
                        if (ass.Id == Assesment.Id)
                        {
                            Assesment.Crops = ass.Crops;
                            Assesment.PartsRated = ass.PartsRated;
                        }
                        return ass;
                    }
                }
            }
            return null;
        }
    }
}
