/*
 * Adds the toolbar and popup actions of the assessment editing screen to the
 * EditAssessmentViewModel class. These actions record general videos, open the sample combination
 * editor on the next plot and sample to fill, and edit growth stage ranges for organisms and
 * crops. They also add organisms or predefined evaluations, start or cancel uploads, delete local
 * media, switch between sample and general images, and open the details, settings and camera
 * pages. Most methods set bound properties first and then push an Rg popup or a navigation page.
 * The settings "ControlSubsamples", "SampleImages" and "LastUserName" from
 * Application.Current.Properties steer several methods, and IsEnable serves as a busy flag that
 * blocks starting uploads or the camera a second time.
 */
using LanriVia.Common.Interfaces;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Services;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using LanriVia.UIForms.Views;
using Microsoft.AppCenter.Crashes;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Prepares the upload confirmation popup for general images and videos. It sets the fields
        /// the popup binds to and then pushes the popup, so nothing is uploaded here.
        /// </summary>
        public async Task goUploadImaVidGenAssessment(long idTrial , string codeTrial, string evNumber) 
        {

            EvNumberPopup = evNumber;
            CodePopup = codeTrial;
            // When no trial code is given, it is read from the stored trial with this id. If no
            // stored trial is found, CodePopup stays null.
            if (codeTrial == null)
            {
                var storedTrial = await dataService.GetTrailId(idTrial);
                if (storedTrial != null)
                {
                    CodePopup = storedTrial.Code;
                }
            }
            // typeUploadIV picks the branch, and each branch sets the question text the popup
            // shows.
            if(typeUploadIV == "ALL")
            {
                TextUpdateGeneral = "Do you want to upload the General Images and Videos of the Assessment?";
            }
            else if (typeUploadIV == "TRIAL")
            {
                TextUpdateGeneral = "Do you want to upload the General Images and Videos of the Assessment?";
            }
            else
            {
                TextUpdateGeneral = "Do you want to upload the General Images and Videos of the Assessment?";
            }

            // These flags are set before the push so the popup opens in upload mode with the edit
            // indicator hidden.
            isPopopUploadDelete = true;
            IndicatorMessageEdit = false;

            await PopupNavigation.PushAsync(new PopupUploadMessageGeneral(), true);
        }       
        
        /// <summary>
        /// Records a general video for the current trial and assessment, stores it under a numbered
        /// file name with a thumbnail, and saves a local record marked for upload. Any exception is
        /// logged to the console and to App Center instead of being rethrown, because an async void
        /// method has no caller that could catch it.
        /// </summary>
        public async void goVideo()
        {
          
            try
            {
                if (cameraService == null)
                {
                    cameraService = new CameraService();
                }

                // The videos already stored for this trial and assessment decide the number of the
                // new one.
                List<GeneralVideo> generalVideos = await dataService.GetGeneralVideoBD(trial.Id, Assesment.Id);

                // Finds the lowest VideoNumber from 1 upward that is still free. For example, with
                // videos 1, 2 and 4, numbers 1 and 2 are found, 3 is not, and the loop stops at 3.
                // With videos 1, 2 and 3 the loop runs past the count and gives 4. With no videos
                // it gives 1.
                int numVideo = 1;
                bool exit = false;
                while (numVideo <= generalVideos.Count() && !exit)
                {
                    exit = true;
                    foreach (GeneralVideo vid in generalVideos)
                    {
                        if (vid.VideoNumber == numVideo)
                        {                       
                            exit = false;
                            break;
                        }
                    }
                    if (!exit)
                    {
                        numVideo++;
                    }
                    else
                    {
                        break;
                    }
                }

                // The name has the form AF_V_<trialId>_<assessmentId>_<number>, which is used for
                // both the .mp4 file and the .jpg thumbnail.
                var nameVideo = "AF_V_" + trial.Id.ToString() + "_" + Assesment.Id.ToString() + "_" + numVideo.ToString();
                nameVideo = nameVideo.Replace('/', '_');
                // A null result means no video was recorded, and in that case nothing is stored.
                MediaFile file = await cameraService.TakeVideo();
                if (file != null)
                {
                    var apiSer = DependencyService.Get<IApiService>();
                    string videoPath = apiSer.GetVideoPath();
                    // The target folder is created if it is missing. CreateDirectory does nothing
                    // when the folder already exists.
                    System.IO.Directory.CreateDirectory(videoPath);


                    string newVideo = videoPath + nameVideo + ".mp4";

                    // File.Copy without overwrite throws when the target exists, so on Android a
                    // leftover file with the same name is removed first.
                    if (Xamarin.Forms.Device.RuntimePlatform == Device.Android)
                    {
                        if (File.Exists(newVideo))
                        {
                            File.Delete(newVideo);
                        }
                    }
                    
                    // The captured file is copied into the app video folder, and then the
                    // temporary capture is deleted and disposed.
                    File.Copy(@file.Path, newVideo);
                    File.Delete(@file.Path);
                    file.Dispose();

                    var thumbPath = videoPath;
                    System.IO.Directory.CreateDirectory(videoPath);
                    string newThumbVideo = thumbPath + nameVideo + ".jpg";

                    if (Xamarin.Forms.Device.RuntimePlatform == Device.Android)
                    {
                        if (File.Exists(newThumbVideo))
                        {
                            File.Delete(newThumbVideo);
                        }
                    }

                    // The thumbnail is written next to the video with the same base name, and its
                    // path becomes ImageLocalLow.
                    apiSer.GenerateThumbImage(newVideo, 1, newThumbVideo);

                    // An empty ImageUpload together with forUpload = true marks the video as
                    // stored locally but not yet uploaded.
                    GeneralVideo generalVideo = new GeneralVideo();
                    generalVideo.AssessmentId = Assesment.Id;
                    generalVideo.TrialId = trial.Id;
                    generalVideo.ImageLocal = newVideo;
                    generalVideo.ImageLocalLow = newThumbVideo;
                    generalVideo.ImageUpload = "";
                    generalVideo.forUpload = true;
                    generalVideo.VideoNumber = numVideo;
                    await dataService.Insert(generalVideo);

                    // Called after the insert so the carousel data includes the new video.
                    addDataCarosuel();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }
        }
        
        /// <summary>
        /// This toolbar button has two uses. With the list icon it opens the combination editor;
        /// with any other non-empty icon it records a video instead. In combination mode it loads
        /// the first part rated found, picks the plot and sample to edit next, shows the popup, and
        /// fills any values already stored for that plot and sample.
        /// </summary>
        public async void goCombination() //Combination 
        {
            try
            {
                if (IconCombination == "")
                { return; }

                if (IconCombination != "ic_list_alt.png")
                {
                    goVideo();
                    return;
                }
                // Cleared on every call so the "complete samples" alert can show again during this
                // pass.
                _mensajeCompletedPlots = false;
                //Carga primer ssu que encuentre
                foreach (Organism org in Assesment.Crops[0].Organisms)
                {
                    if (org.Combinations != null && org.Combinations.Count() > 0)
                    {
                        SuuPR = org.Combinations[0].PartRated.Name;
                        await addDataOrganimsComb(SuuPR, false);
                        break;
                    }

                }

                List<CombinationsBD> listComb = new List<CombinationsBD>();
                listComb = await dataService.GetCombinationBD(Assesment.Id);

                // Sorting by the (NumPlot, NumSample) tuple puts the rows in plot order and then
                // sample order, so the later loops end on the highest sample of a plot.
                listComb = listComb.OrderBy(x => (x.NumPlot,x.NumSample)).ToList();

                // Takes the sample limit and the part rated id from the group whose PartRates
                // matches SuuPR. If several groups match, the last one wins.
                foreach (GropsSamplePlot grSsSp in DateAssessment.GroupsSamplesPLot)
                {
                    if(grSsSp.PartRates == SuuPR)
                    {
                        numMaxSample = grSsSp.SamplesPlot;
                        partRatesId = grSsSp.IdPartRated;
                    }
                }

                List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList();

                // Starts at the lowest-numbered plot. An empty plot list makes the [0] index
                // throw, and the catch below logs it.
                NumPlotCom = 1;
                if (plotsList != null)
                {
                    NumPlotCom = plotsList[0].Number;
                    plotId = plotsList[0].Id;
                    TreatmentCom = plotsList[0].TreatNumber;                    
                }

                if (listComb != null)
                {
                    // Among rows for this part rated on the chosen plot, the last one in sorted
                    // order wins. With samples 1 to 3 saved, NumSampCom becomes 4.
                    foreach (CombinationsBD combi in listComb)
                    {
                        if(combi.PartRateId == partRatesId && combi.NumPlot == numPlotCom)
                        {
                            NumPlotCom = combi.NumPlot;
                            plotId = combi.PlotId;
                            NumSampCom = combi.NumSample + 1;
                            TreatmentCom = combi.NumTreatment;
                            IsImage = false;
                            IsUpload = false;
                        }
                    }
                    // "ControlSubsamples" turns on automatic plot selection. A missing key counts
                    // as on, and any value other than "TRUE" (case ignored) counts as off.
                    if (Application.Current.Properties.ContainsKey("ControlSubsamples"))
                    {
                        if (Application.Current.Properties["ControlSubsamples"].ToString().ToUpper() == "TRUE")
                        {
                            isAuto = true;
                        }
                        else
                        {
                            isAuto = false;
                        }
                    }
                    else
                    {
                        isAuto = true;
                    }
                    if (isAuto)
                    {
                        bool exitPlot = false;
                        // Walks the plots in order. For each one it advances to the next sample
                        // while the saved sample number is below numMaxSample. It stops at the
                        // first plot with no sample where forUpload is false in _samples, and
                        // opens that plot at sample 1.
                        foreach (Plot plot in plotsList)
                        {
                            foreach (CombinationsBD combi in listComb)
                            {
                                if (numMaxSample > combi.NumSample)
                                {
                                    if (combi.PartRateId == partRatesId && combi.NumPlot == plot.Number)
                                    {
                                        NumPlotCom = combi.NumPlot;
                                        plotId = combi.PlotId;
                                        NumSampCom = combi.NumSample + 1;
                                        TreatmentCom = combi.NumTreatment;
                                        IsImage = false;
                                        IsUpload = false;
                                    }

                                }

                            }

                            Sample actu = _samples.Find(x => x.PlotNumber == plot.Number && x.forUpload == false);
                            if (actu != null)
                            { }
                            else
                            {
                                NumPlotCom = plot.Number;
                                plotId = plot.Id;
                                TreatmentCom = plot.TreatNumber;
                                NumSampCom = 1;
                                exitPlot = true;
                                break;                                                                
                            }
                        }
                        // No plot was free, so the part rated is changed by ChangeSuuPrIncomp.
                        if (!exitPlot)
                        {
                            ChangeSuuPrIncomp(ssuPR);
                        }

                        // The completion alert is shown at most once per call, and only when
                        // ShowMessageComplete reports that everything is done.
                        if(!_mensajeCompletedPlots)
                        {
                            if(await ShowMessageComplete())
                            {
                                _mensajeCompletedPlots = true;
                                await Application.Current.MainPage.DisplayAlert("Complete samples", "All the plots and their samples are completed", "Accept");

                            }
                            
                        }                        
                    }
                }
                else //En este caso va a ser el primer plot y la primera combinacion
                {
                    // With no stored combinations the editor opens on sample 1 of the first plot
                    // chosen above.
                    numSampCom = 1;
                    IsImage = false;
                    IsUpload = false;
                }

                // The notice about the NNNNN organism is queued on the main thread once, even if
                // several entries match.
                foreach (EditCombination dataComx in dataCombination)
                {
                    if (dataComx.Organism.Contains("NNNNN"))
                    {

                        Device.BeginInvokeOnMainThread(async () =>
                        {

                            await Application.Current.MainPage.DisplayAlert("Alert", "Only for visualization purpose: Organism NNNNN has been replaced by Crop", "Accept");

                        });
                        break;
                    }
                }
                // The push is not awaited, so the stored values below are filled while the popup
                // is opening.
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PopupEditCombination());
                isPopupEditCombination = true;

                // Reads stored values for this part rated, plot and sample. Only the first row
                // returned is used.
                List<CombinationsBD> listValueComb = await dataService.GetValuesCombination(Assesment.Id, partRatesId, NumPlotCom, NumSampCom);


                if (listValueComb != null && listValueComb.Count > 0)
                {

                    var bMenC = false;
                    foreach (EditCombination dataCom in dataCombination)
                    {


                        // The JSON is read with the current culture, so decimal values parse with
                        // the device's number format.
                        var settings = new JsonSerializerSettings { Culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name) };
                        CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(listValueComb[0].Combination, settings);

                        foreach (CombinationValue combV in combVal)
                        {
                            // Entries are matched to stored values by Id. IsImage and IsUpload are
                            // copied from the stored row each time a value matches.
                            if (dataCom.Id == combV.Id)
                            {
                                dataCom.Entrytext = combV.Value.ToString();
                                IsImage = listValueComb[0].IsImage;
                                IsUpload = listValueComb[0].IsUpload;
                                if (bMenC == false)
                                {
                                    if (dataCom.Organism.Contains("NNNNN"))
                                    {

                                        bMenC = true;
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {

                                            await Application.Current.MainPage.DisplayAlert("Alert", "Only for visualization purpose: Organism NNNNN has been replaced by Crop", "Accept");

                                        });

                                    }
                                }
                            }
                        }



                    }
                }

                // Applies the chosen plot and sample number after all the values above are filled.
                ChangePlot(numPlotCom, numSampCom);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Opens the popup for editing an organism's growth stage range. Only the user who owns the
        /// assessment may do this, and only for an organism type whose Indication is 2; for other
        /// types an alert is shown. Other users get no response.
        /// </summary>
        public async void goChangeGsOrganism(Organism organism, string cropName, string variety)
        {
            var userN = Application.Current.Properties["LastUserName"].ToString();
            var bPermiso = Assesment.User == userN ? true : false;
            if (bPermiso == true)
            {
                if (organism.OrganismType.Indication != 2)
                {
                    await Application.Current.MainPage.DisplayAlert("Edit Organism GS", "This Assessment has no editable Pest Gs fields", "Accept");
                    return;
                }
                isPopupChangeGS = true;
                TitleChangeGs = "Edit Organism GSs: ";
                SubTitleChangeGs = cropName;
                if (variety != "")
                {
                    SubTitleChangeGs += " / " + variety;
                }

                SubTitleChangeGs += " / " + organism.OrganismType.Name;

                // A trailing ".0" is removed for display, for example "12.0" becomes "12". A value
                // of exactly ".0" has length 2 and is kept unchanged.
                if (organism.GsFrom.Length > 2 && organism.GsFrom.Substring(organism.GsFrom.Length - 2, 2) == ".0")
                {
                    EntryGSFrom = organism.GsFrom.Substring(0, organism.GsFrom.Length - 2);
                }
                else
                {
                    EntryGSFrom = organism.GsFrom;
                }
                if (organism.GsTo.Length > 2 && organism.GsTo.Substring(organism.GsTo.Length - 2, 2) == ".0")
                {
                    EntryGSTo = organism.GsTo.Substring(0, organism.GsTo.Length - 2);
                }
                else
                {
                    EntryGSTo = organism.GsTo;
                }
                // The organism id is stored so the popup knows which record to update.
                // IdChangeCrop is not set on this path.
                IdChangeOrganims = organism.Id;
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PopupChangeGS());
            }
        }

        /// <summary>
        /// Opens the same growth stage popup for a crop group. It shares the owner check with the
        /// organism version and stores IdChangeCrop instead of an organism id.
        /// </summary>
        public void goChangeGsCrop(GropsAssessment groupAssess, long idChangeCrop)
        {
            var userN = Application.Current.Properties["LastUserName"].ToString();
            var bPermiso = Assesment.User == userN ? true : false;
            if (bPermiso == true)
            {
                isPopupChangeGS = true;
                TitleChangeGs = "Edit Crop GSs: ";
                SubTitleChangeGs = groupAssess.name;
                string entryGSF = "";
                // The "__" value is shown as an empty entry rather than as text.
                if (groupAssess.GsFrom != "__")
                {
                    entryGSF = groupAssess.GsFrom;
                }
                EntryGSFrom = entryGSF;

                string entryGST = "";
                if (groupAssess.GsTo != "__")
                {
                    entryGST = groupAssess.GsTo;
                }
                EntryGSTo = entryGST;
                IdChangeCrop = idChangeCrop;
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PopupChangeGS());
            }
        }

        /// <summary>
        /// Offers to add either a predefined evaluation or a specific organism. The second option
        /// is offered only when the API server can be reached. The call returns at once unless the
        /// add icon is the enabled one.
        /// </summary>
        public async void goAddOrgRat(string cropsName, string varietyName)
        {

            if (_iconAddOrgPre != "ic_add_circle_outline" ) { return; }

            string[] optionsEvaluation = new string[2];
            optionsEvaluation[0] = "Add a predefined Evaluation";
            String urlC = Application.Current.Resources["UrlAPI"].ToString();
            Boolean connection = await apiService.CheckConnectionAsync(urlC);
            if (connection)
            {
                optionsEvaluation[1] = "Add a specific Organism";
            }
            else
            {
                // With no connection the second slot is left null, so only the predefined option
                // carries text.
                optionsEvaluation[1] = null;
            }
            // Get the action of the user
            var action = await Application.Current.MainPage.DisplayActionSheet("Select option:", "Cancel", "", optionsEvaluation.ToArray());

            // End the action if the user just cancel
            if (action == null || action == "Cancel")
            {
                return;
            }
            // Entry values are cleared before either popup opens, so values from an earlier add do
            // not carry over.
            ValueSampleSize = "";
            ValueSubSampleSize = "";
            ValueGsFrom = "";
            ValueGsto = "";
            if (action == "Add a specific Organism")
            {
                AddNonPredefinedEvaluantion(cropsName, varietyName);
                isPopupPrefEva = false;
            }
            if (action == "Add a predefined Evaluation")
            {
                AddPredefinedEvaluantion(cropsName, varietyName);
                isPopupPrefEva = true;
            }
        }

        /// <summary>
        /// Prepares and opens the popup for adding a specific organism. The selection chain starts
        /// with the crop enabled, the indication selected and every later selector off, so the user
        /// has to pick each step in order.
        /// </summary>
        public void AddNonPredefinedEvaluantion(string cropsName, string varietyName)
        {
            ValueClass = 1;
            isPopupAddOrganism = true;
                       
            VisibleAddOrganism = false;
            VisibleGsAddOrganism = false;
            VisibleOrganismType = false;
            if (varietyName == "")
            {
                IsVisibleVariety = false;
            }
            else
            {
                IsVisibleVariety = true;
            }
            Variety = varietyName;
            // When IsEnable is set, the visibility flags above are applied but the prompts, the
            // crop id and the popup are skipped.
            if (IsEnable)
            {
                return;
            }

            NameCrop = "Select organism:";
            if (cropsName != null)
            {
                if (cropsName.Length > 0)
                {
                    NameCrop = cropsName;
                }
            }
            NameIndication = "Select Indication:";
            NameOrganismo = "Select Organism:";
            NameOrganismoType = "Select Organism Type:";
            NameType = "Select Rating Type:";
            NameCalc = "Select CALC Method:";
            NamePart = "Select Part Rated";
            SampleSizeUnit = "Select Sample Size Unit:";

            EnabledCrop = buttonON;
            EnabledInd = buttonSel;
            EnabledBut = buttonOFF;
            EnabledOrg = buttonOFF;
            EnabledOrgType = buttonOFF;
            EnabledType = buttonOFF;
            EnabledCalc = buttonOFF;
            EnabledPart = buttonOFF;
            EnableSampleSizeUnit = buttonOFF;

            // Without a variety, IdCrop comes from the first crop with this name. With a variety
            // there is no break, so the last crop matching both name and variety wins. If no crop
            // matches, IdCrop keeps its earlier value.
            foreach (Crop crop in Assesment.Crops)
            {
                if(crop.CropType.Name == cropsName)
                {
                    if(varietyName == null || varietyName == "")
                    {
                        IdCrop = crop.Id;
                        break;
                    }
                    else
                    {
                        if(crop.Variety == varietyName)
                        {
                            IdCrop = crop.Id;
                        }
                    }
                }
            }
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PopupAddOrganismPage());
        }

        /// <summary>
        /// Like AddNonPredefinedEvaluantion, but for the predefined evaluations popup. It has its
        /// own set of enabled selectors and also hides the sample value entry.
        /// </summary>
        public void AddPredefinedEvaluantion(string cropsName, string varietyName)
        {
            isPopupAddOrganism = true;
            isPopupPrefEva = true;

            VisibleAddOrganism = false;
            VisibleGsAddOrganism = false;
            VisibleOrganismType = false;
            VisibleAddValueSample = false;

            if (varietyName == "")
            {
                IsVisibleVariety = false;
            }
            else
            {
                IsVisibleVariety = true;
            }
            Variety = varietyName;
            if (IsEnable)
            {
                return;
            }

            NameCrop = "Select organism:";
            if (cropsName != null)
            {
                if (cropsName.Length > 0)
                {
                    NameCrop = cropsName;
                }
            }
            NameIndication = "Select Indication:";
            NameOrganismo = "Select Organism:";
            EvalName = "Select Organism Type:";
            DescriptionEvalution = "";

            EnabledCrop = buttonON;
            EnabledInd = buttonSel;
            EnabledEvalName = buttonOFF;
            EnabledOrgPred = buttonOFF;
            EnabledCalc = buttonOFF;
            EnabledPart = buttonOFF;
            EnableSampleSizeUnit = buttonOFF;

            // Uses the same crop lookup as the specific-organism path: the first match without a
            // variety, or the last match with one.
            foreach (Crop crop in Assesment.Crops)
            {
                if (crop.CropType.Name == cropsName)
                {
                    if (varietyName == null || varietyName == "")
                    {
                        IdCrop = crop.Id;
                        break;
                    }
                    else
                    {
                        if (crop.Variety == varietyName)
                        {
                            IdCrop = crop.Id;
                        }
                    }
                }
            }
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PopupAddPredefinedEvaluations());
        }

        /// <summary>
        /// Asks for confirmation and, on yes, only sets boolCancelUpload. Nothing in this method
        /// stops an upload directly.
        /// </summary>
        public async void goCancelUpload()
        {
            var action = await Application.Current.MainPage.DisplayAlert("Cancellation upload", "you want to cancel the upload?", "Yes", "No");

            if (action)
            {
                boolCancelUpload = true;
            }
        }

        /// <summary>
        /// The text passed in is the confirmation question for the delete. The carousel is reloaded
        /// afterwards, and IsRunning shows the busy indicator while this runs.
        /// </summary>
        public async void DeleteGeneralView()
        {
            IsRunning = true;
            await dataService.DeleteImagesVideosGenAssessment(Assesment.Id, "Are you sure you want to delete all General Images and Videos in this Assessment? (already uploaded images and videos will still be shown in the carrussel)");

            addDataCarosuel();
            IsRunning = false;
        }

        /// <summary>
        /// Deletes every sample of this assessment through the data service and then reloads the
        /// carousel.
        /// </summary>
        public async void DeleteAllSampleAssessment()
        {
            IsRunning = true;
            await dataService.DeleteAllSamplesAssessment(Assesment.Id);
            addDataCarosuel();
            IsRunning = false;
        }

        /// <summary>
        /// Uploads every sample of this assessment. The connection check comes first, and IsEnable
        /// then works as a busy flag, so a second tap while uploading returns without doing
        /// anything.
        /// </summary>
        public async void UpdateImagesAssessment()
        {
            IsYesEdit = true;
            IndicatorMessageEdit = false;

            String url = Application.Current.Resources["UrlAPI"].ToString();
            Boolean connection = await apiService.CheckConnectionAsync(url);
            if (!connection)
            {
                await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                IsRunning = false;
                return;
            }
            // IsEnable is set only after the connection check passes, so a failed check never
            // leaves it set.
            if (IsEnable)
            { return; }
            IsEnable = true;

            IsRunning = true;
            // The "ASSESSMENT" scope with this trial and assessment id limits the upload to this
            // assessment. The flags are reset only after the awaited upload finishes.
            await UploadAllSamples("ASSESSMENT", Assesment.TrialId, Assesment.Id, null, null);
            IsEnable = false;
            IsRunning = false;

        }

        /// <summary>
        /// Works the same way as UpdateImagesAssessment, but uploads the general images and videos
        /// instead of samples, and does not set IsYesEdit.
        /// </summary>
        public async void UpdateGeneralViewsAssessment()
        {
            IndicatorMessageEdit = false;

            String url = Application.Current.Resources["UrlAPI"].ToString();
            Boolean connection = await apiService.CheckConnectionAsync(url);
            if (!connection)
            {
                await Application.Current.MainPage.DisplayAlert("There is no Internet connectionr", "Uploading is disabled when there is no connection with the SelraVan server", "Accept");
                IsRunning = false;
                return;
            }
            if (IsEnable)
            { return; }
            IsEnable = true;

            IsRunning = true;
            await UploadAllGeneralViews("ASSESSMENT", Assesment.TrialId, Assesment.Id, null);
            IsEnable = false;
            IsRunning = false;
        }

        /// <summary>
        /// Switches between sample and general images. The two stored settings are always written
        /// as opposites.
        /// </summary>
        public async void goChangeSampleGeneral()
        {
            if (IsSampleImages)
            {
                Application.Current.Properties["SampleImages"] = "False";
                Application.Current.Properties["GeneralImages"] = "True";
            }
            else
            {
                Application.Current.Properties["SampleImages"] = "True";
                Application.Current.Properties["GeneralImages"] = "False";
            }

            // The settings are saved before UpdateSettingAssessment runs, so that method and later
            // sessions see the new mode.
            await Application.Current.SavePropertiesAsync();
            UpdateSettingAssessment(true);
            
            // Moves the carousel back to its first item, because the previous position may not
            // exist in the other list.
            MyPosition = 0;
        }

        /// <summary>
        /// Opens the samples details page with all stored combination values. Plot numbers are
        /// passed only in sample images mode; otherwise the list is empty.
        /// </summary>
        private async void goSamplesDetails()
        {
            var mainViewModel = MainViewModel.GetInstance();
            List<CombinationsBD> listValueComb = await dataService.GetValuesCombination(assesment.Id);
            List<long> nPlots = new List<long>();
            if(isSampleImages)
            {
                List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList();
                foreach (Plot plot in plotsList)
                {
                    nPlots.Add(plot.Number);

                }
            }
            // The details view model is placed on the shared MainViewModel instance before the
            // page is pushed.
            mainViewModel.SamplesDetails = new SamplesDetailsViewModel(MyDataSource, Assesment, listValueComb, numMaxSample, nPlots);
            await Application.Current.MainPage.Navigation.PushAsync(new SamplesDetailsView());
        }

        /// <summary>
        /// Creates a new settings view model on each call, so the settings page starts fresh every
        /// time it opens.
        /// </summary>
        public async void goCommSetting()
        {
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            mainViewModel.SettingAssessment = new SettingAssessmentViewMode();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new SettingAssessmentView());
        }
        
        /// <summary>
        /// Prepares the camera view model for a picture. On Android, location must be on first; if
        /// it is off, the user is sent to the settings and the method returns. The method also
        /// returns while IsEnable is set, when the camera icon is not the enabled one, or when
        /// automatic control finds every sample complete in sample images mode.
        /// </summary>
        public async void goToCamera()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                var apiSer = DependencyService.Get<IApiService>();
                var gpsStatus = apiSer.isGpsAvailable();
                if (!gpsStatus)
                {
                    await App.Current.MainPage.DisplayAlert("Location data is required to take pictures.", "Please activate Location option in your mobile phone", "Accept");
                    apiSer.OpenSettings();
                    return;
                }
            }            

            if (IsEnable)
                return;

            if (IconCamara != "ic_camera.png")
            {
                return;
            }

            // Reads the same "ControlSubsamples" setting as goCombination, with the same default
            // of on when the key is missing.
            if (Application.Current.Properties.ContainsKey("ControlSubsamples"))
            {
                if (Application.Current.Properties["ControlSubsamples"].ToString().ToUpper() == "TRUE")
                {
                    isAuto = true;
                }
                else
                {
                    isAuto = false;
                }
            }
            else
            {
                isAuto = true;
            }
            if (isAuto)
            {
                if (await IsComplentsSamplesPlots() && IsSampleImages)
                {

                    // The alert is not awaited, so the method returns while the alert is still
                    // showing.
                    Application.Current.MainPage.DisplayAlert("Plots completed", "All the samples in all SSU/ PR options are completed", "Accept");
                    return;
                }
            }
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            int numPlot = 0;
            List<String> nPlots = new List<String>();
            if (isSampleImages)
            {
                // "__" means no plot is shown in the carousel, and numPlot stays 0. Any other
                // value has to be an integer, or int.Parse throws.
                if (PlotCarrusel != "__")
                {
                    numPlot = int.Parse(PlotCarrusel);
                }
                List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList();
                foreach (Plot plot in plotsList)
                {
                    nPlots.Add(plot.Number.ToString());

                }
            }
            if (mainViewModel.Camera == null)
            {
                mainViewModel.Camera = new CameraViewModel();
            }
            // The camera view model receives the assessment, the local samples, the trial, the
            // plot numbers as strings, the current plot and part rated, and the image mode.
            mainViewModel.Camera = new CameraViewModel(Assesment, _samples, trial, nPlots, numPlot, PRCarrusel, IsSampleImages);
        }
    }
}
