using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Resources;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Point = System.Drawing.Point;


namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel: INotifyPropertyChanged {
        
        public async void CommandSeeValues()
        {
            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            IsOkEdit = false;
            IsYesEdit = true;
            isPopupInfo = false;

            goSamplesDetails();
        }
        /// <summary>
        /// When RepeatMessage is set, this only closes the popup and leaves the assessment index
        /// where it is. Otherwise it advances to the next assessment through CommandNoUploadEdit.
        /// </summary>
        public async void CommandNoUploadEditCompRep()
        {

            if (RepeatMessage)
            {

                if (PopupNavigation.Instance.PopupStack.Count() > 0)
                {
                    isPopopUploadDelete = false;
                    await PopupNavigation.Instance.PopAsync(true);
                }

                return;
            }
            CommandNoUploadEdit();
        }
        /// <summary>
        /// Declining one assessment's upload moves IndListAss forward. Past the end of
        /// ListAssessment, the sample phase finishes and the code either jumps to the next trial in
        /// "ALL" mode or shows the summary.
        /// </summary>
        public async void CommandNoUploadEdit()
        {
            // Without an open popup there is nothing to decline, so the index is not advanced.
            // This keeps a repeated tap from skipping assessments.
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                isPopopUploadDelete = false;
                await PopupNavigation.Instance.PopAsync(true);
            }

            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                if(AllListAssessment!= null && typeUploadIV == "ALL")
                {                   
                    NextTrialUpload();
                }
                IndicatorMessageEdit = false;
                return;
            }
            else
            {
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    // IndListAss is reset to 0 before moving on, so the next phase starts from the
                    // first assessment.
                    IndListAss = 0;
                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUpload();
                        return;
                    }
                    await SeeUploadMen();
                    IndicatorMessageEdit = false;
                    return;
                }
                else
                {
                    // The stack is read again after PopAsync. The next trial is only started when
                    // no other popup was left open.
                    var popupStackFin = PopupNavigation.Instance.PopupStack;
                    if (popupStackFin.Count < 1)
                    {
                        if (AllListAssessment != null && typeUploadIV == "ALL")
                        {
                            NextTrialUpload();
                        }
                    }

                    IndicatorMessageEdit = false;
                    return;
                }
            }
        }
        /// <summary>
        /// This is the general-views counterpart of CommandNoUploadEdit. IndicatorMessageEdit is
        /// cleared first, so the indicator is also reset on the early return when no popup is open.
        /// </summary>
        public async void CommandNoUploadEditGeneral()
        {
            IndicatorMessageEdit = false;

            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                isPopopUploadDelete = false;
                await PopupNavigation.Instance.PopAsync(true);
            }
            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                if (AllListAssessment != null && typeUploadIV == "ALL")
                {
                    NextTrialUploadGeneralViews();                    
                }
                IndicatorMessageEdit = false;
                return;
            }
            else
            {
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    IndListAss = 0;
                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUploadGeneralViews();
                        return;
                    }
                    await SeeUploadMenGeneralViews();
                    IndicatorMessageEdit = false;
                    return;
                }
                else
                {
                    var popupStackFin = PopupNavigation.Instance.PopupStack;
                    if (popupStackFin.Count < 1)
                    {
                        if (AllListAssessment != null && typeUploadIV == "ALL")
                        {
                            NextTrialUploadGeneralViews();
                        }

                    }
                    IndicatorMessageEdit = false;
                    return;
                }
            }
        }
        /// <summary>
        /// Finds the index of the first assessment after the run of entries whose TrialId equals
        /// ActualTrialId. It assumes AllListAssessment keeps each trial's assessments next to each
        /// other. Example: trial ids [7,7,9] with ActualTrialId 7 give ind 2, so trial 9 is loaded
        /// next.
        /// </summary>
        private async void NextTrialUpload() {
            var ind = 0;
            foreach (var ass in AllListAssessment)
            {
                if(ass.TrialId == ActualTrialId)
                {                    
                    // The inner loop continues from the first match and skips every following
                    // entry of the same trial. The outer break then stops the foreach, so ind is
                    // not incremented again.
                    for(; ind < AllListAssessment.Count(); ind++) 
                    {
                        if (AllListAssessment[ind].TrialId != ActualTrialId)
                        {
                            break;
                        }
                    }
                    break;
                }
                ind++;
            }
            // If ind is 0, no trial was found before the current one, or the list is empty. If ind
            // equals Count, the current trial was the last one or was not found. Either way the
            // upload chain ends and the summary step runs.
            if(ind != 0 && ind < AllListAssessment.Count()) 
            {              
                ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[ind].TrialId);
                if (ListAssessment != null && ListAssessment.Count > 0)
                {
                    IndListAss = 0;
                    AllNumber = "";
                    IsSamplesUpload = true;
                    // ActualTrialId is moved forward before the upload starts, so the next call to
                    // this method searches past this trial.
                    ActualTrialId = ListAssessment[IndListAss].TrialId;
                    await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                    return;
                }
            }
            
            await SeeUploadMen();
        }
        /// <summary>
        /// This mirrors NextTrialUpload for general views. Assessments with no general images or
        /// videos are skipped here, and a trial with none at all recurses straight on to the
        /// following trial.
        /// </summary>
        private async void NextTrialUploadGeneralViews()
        {
            var ind = 0;
            foreach (var ass in AllListAssessment)
            {
                if (ass.TrialId == ActualTrialId)
                {
                    for (; ind < AllListAssessment.Count(); ind++)
                    {
                        if (AllListAssessment[ind].TrialId != ActualTrialId)
                        {
                            break;
                        }
                    }
                    break;
                }
                ind++;
            }
            if (ind != 0 && ind < AllListAssessment.Count())
            {
                ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[ind].TrialId);
                if (ListAssessment != null && ListAssessment.Count > 0)
                {
                    IndListAss = 0;
                    AllNumber = "";
                    IsSamplesUpload = true;
                    ActualTrialId = ListAssessment[IndListAss].TrialId;

                    // The loop stops at the first assessment that has general views. The command
                    // that handles closing its popup then advances IndListAss from that point.
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            return;
                        }
                        IndListAss = IndListAss + 1;
                    }

                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        // The recursion ends because ActualTrialId has already been advanced, so
                        // each call moves at least one trial further or falls through to the
                        // summary.
                        NextTrialUploadGeneralViews();
                        return;
                    }

                }
            }

             await SeeUploadMenGeneralViews();
        }
        /// <summary>
        /// Both upload flags are forced to true, so the combined analysis popup depends only on
        /// isUploadAnalysis. isUploadAnalysis is cleared before the popup is pushed, so the
        /// analysis opens once per upload run.
        /// </summary>
        public async Task SeeUploadMenGeneralViews()
        {
            if (!BoolUploadSample)
            {
                BoolUploadSample = true;
            }
            if (!BoolUploadGeneral)
            {
                BoolUploadGeneral = true;
            }

            if (BoolUploadSample && BoolUploadGeneral && isUploadAnalysis)
            {
                isUploadAnalysis =false;
                var mainViewModel = MainViewModel.GetInstance();
                mainViewModel.AssessmentAnalysis = new AssessmentAnalysisViewModel(trial,true);
                await mainViewModel.AssessmentAnalysis.getDataAssessment(trial.Id, false);
                await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
            }
        }
        /// <summary>
        /// Same as SeeUploadMenGeneralViews, except that a "no samples" alert is shown when nothing
        /// was uploaded and the run was not started for analysis.
        /// </summary>
        public async Task SeeUploadMen()
        {
                       
            if (!BoolUploadSample)
            {
                if (!isUploadAnalysis)
                {
                    await Application.Current.MainPage.DisplayAlert(
                       "Upload All Samples",
                      "There are no Samples to upload",
                                              "Accept");
                }
                BoolUploadSample = true;
            }
            if (!BoolUploadGeneral)
            {
                BoolUploadGeneral = true;
            }

            if(BoolUploadSample && BoolUploadGeneral && isUploadAnalysis)
            {
                isUploadAnalysis =false;
                var mainViewModel = MainViewModel.GetInstance();
                mainViewModel.AssessmentAnalysis = new AssessmentAnalysisViewModel(trial, true);
                await mainViewModel.AssessmentAnalysis.getDataAssessment(trial.Id, false);
                await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
            }
        }
        /// <summary>
        /// This advances to the next assessment. During the sample phase it uploads that
        /// assessment's samples. Otherwise it searches forward for the next assessment that has
        /// general views. When the samples run out, it switches to general views starting again
        /// from index 0.
        /// </summary>
        public async Task NoUploadEdit()
        {
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
            {                
                return;
            }

            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                if (IsSamplesUpload)
                {
                    await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                    return;
                }
                else
                {
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            break;
                        }
                        IndListAss = IndListAss + 1;
                    }

                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUpload();
                    }


                    return;
                }
            } else
            {
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    IndListAss = 0;
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            break;
                        }
                        IndListAss = IndListAss + 1;
                    }


                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUpload();
                    }

                    return;
                }


            }

        }
        

        public async void CommandNoUpload()
        {
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;
            isPopopUploadDelete = false;
            await PopupNavigation.Instance.PopAsync(true);
        }
        /// <summary>
        /// The total expected sample count is the sum over sample groups of SamplesPlot times the
        /// plot count. For example, groups of 3 and 2 samples with 10 plots give 50. The completion
        /// alert is shown at most once, because _mensajeCompletedPlots stays set afterwards.
        /// </summary>
        public async void SeeCompletedPlot()
        {
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
            {
                TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
            }

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(Assesment.Id);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);
            if (_samples == null)
                return;
            // Samples with images that are not yet uploaded and have no value combination are
            // counted as complete alongside the stored combinations. A combination string longer
            // than 3 characters is treated as holding values, since an empty list serializes as
            // "[]".
            var lSamIma = _samples.FindAll(x => x.forUpload == false && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();

            CombinationsBD notCompComb = listComb.Find(x => x.IsImage == false || x.Combination.Length < 3);

            Sample sComp = _samples.Find(x => x.forUpload == true && x.ImageLocal != "NoImages.png" && x.Combinations.Length >= 4 && x.AssessmentId == Assesment.Id);



            if (!_mensajeCompletedPlots)
            {
                if (await ShowMessageComplete())
                {
                    _mensajeCompletedPlots = true;
                    await Application.Current.MainPage.DisplayAlert(
                        "Complete samples",
                        "All the plots and their samples are completed",
                        "Accept");
                }

            }
        }



        public async Task<bool> SeeMensajeNoImageNoValue()
        {
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
            {
                TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
            }

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(Assesment.Id);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);
            if (_samples == null)
            { return true; }
            var lSamIma = _samples.FindAll(x => x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();
            // Returns false only when the completed samples reach the expected total. A null
            // sample list counts as incomplete.
            if (TotalSamplPlot <= totalComp)
            {
                return false;
            }
            return true;

        }
        
        /// <summary>
        /// When the trial or its plots are missing, the result is true (incomplete). When
        /// DateAssessment or its groups are null, the expected total is 0, so the result is false.
        /// </summary>
        public async Task<bool> SeeMensajeNoImageNoValue(long idAssessment, List<Sample> listSample)
        {
            if (trial == null || trial.Plots == null)
            {
                return true;
            }
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            if(DateAssessment != null && DateAssessment.GroupsSamplesPLot != null)
            {
                foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
                {
                    TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
                }
            }
            

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(idAssessment);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);

            var lSamIma = listSample.FindAll(x => x.ImageLocal !="NoImages.png" && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();
            if (TotalSamplPlot <= totalComp)
            {
                return false;
            }
            return true;

        }
        
        public async void CommandCancelGs()
        {
            isPopupChangeGS = false;
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            await PopupNavigation.Instance.PopAsync(true);
        }
        public async void CommandChangeGS()
        {
            var icon = false;
            if (TitleChangeGs.Contains("Edit Crop"))
            {
                // The save result is a string. "false" means failure, and nothing changes locally.
                // "NoConnection" means the change is kept only on the device, and a warning icon
                // is shown.
                var resulSaveUp = await goSaveChangeGSCrop(Assesment.Id, IdChangeCrop, EntryGSFrom, EntryGSTo);
                if (resulSaveUp == "false")
                {
                    await Application.Current.MainPage.DisplayAlert(
                            "Error saving Crop GSs",
                            "Changes have not been saved in the SelraVan server",
                            "Accept");
                    return;
                }
                else
                {
                    foreach (var crop in Assesment.Crops)
                    {
                        if (crop.Id == IdChangeCrop)
                        {
                            crop.GsFrom = EntryGSFrom;
                            crop.GsTo = EntryGSTo;
                        }
                    }
                    if(resulSaveUp == "NoConnection")
                    {
                        icon = true;
                    }
                    
                }
            }
            else
            {
                var resulSaveUp = await goSaveChangeGSOrganism(Assesment.Id, IdChangeOrganims, EntryGSFrom, EntryGSTo);
                if (resulSaveUp == "false")
                {
                    await Application.Current.MainPage.DisplayAlert(
                            "Error saving Organism GSs",
                            "Changes have not been saved in the SelraVan server",
                            "Accept");
                    return;
                }
                else
                {
                    foreach (var crop in Assesment.Crops)
                    {
                        foreach (var organ in crop.Organisms)
                            if (organ.Id == IdChangeOrganims)
                            {
                                organ.GsFrom = EntryGSFrom;
                                organ.GsTo = EntryGSTo;
                            }
                    }
                    if (resulSaveUp == "NoConnection")
                    {
                        icon = true;
                    }
                }
            }
            CommandCancelGs();

            // The data can be edited only by the user who created the assessment, and only on or
            // after the evaluation date.
            var userN = Application.Current.Properties["LastUserName"].ToString();
            var eDate = Assesment.User == userN;
            if (Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }

            addDataOrganims(false, eDate, Assesment.EvNumber, 0, 0, icon);
            // The assessments are stored to the database only when the server save did not report
            // "NoConnection".
            if (icon)
            {
                await Application.Current.MainPage.DisplayAlert(
                         "There is no Internet connection",
                         "Changes have not been saved in the SelraVan server",
                         "Accept");
            }else{
                var mainViewModel = MainViewModel.GetInstance();
                mainViewModel.TrialAssessments.SaveAssessmentsToDB();

            }

        }
        /// <summary>
        /// ChangeCombination works as a reentrancy guard, so a double tap does not advance the
        /// sample twice. It is cleared on both the success path and the exception path.
        /// </summary>
        public async void CommandNextSample()
        {
            try
            {
                if (ChangeCombination)
                {
                    return;
                }
                ChangeCombination = true;

                if (!IsUpload)
                {
                    CombinationsBD combination = new CombinationsBD();
                    combination.AssessmentId = Assesment.Id;
                    combination.NumSample = NumSampCom;
                    combination.NumPlot = NumPlotCom;
                    combination.NumTreatment = TreatmentCom;
                    combination.PlotId = await GetPlotId(NumPlotCom);
                    combination.PartRateId = partRatesId;
                    combination.PartRated = SuuPR;
                    combination.IsImage = IsImage;
                    combination.IsUpload = IsUpload;
                    combination.Combination = await GetCombinations();
                    IsImage = false;
                    IsUpload = false;
                    // "[]" means no values were entered. In that case the stored combination for
                    // this plot, sample and rated part is deleted instead of saved.
                    if (combination.Combination != "[]")
                    {
                        await dataService.InserOrReplaceCombination(combination);
                        await addDataOrganimsComb(SuuPR, false);
                        await SaveCombintationSample(combination.Combination);
                        addDataCarosuel();
                    }
                    else
                    {
                        await dataService.DeleteCombintationSampleBD(combination, Assesment.Id, (long)numPlotCom, NumSampCom, partRatesId);
                    }

                    if (!_mensajeCompletedPlots)
                    {
                        SeeCompletedPlot();
                    }
                }

                NumSampCom++;
                // Automatic moving between plots is on unless the "ControlSubsamples" setting
                // exists and is not "TRUE".
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("ControlSubsamples"))
                {
                    if (Xamarin.Forms.Application.Current.Properties["ControlSubsamples"].ToString().ToUpper() == "TRUE")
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
                    // Once the sample number passes the plot maximum, completion is checked for
                    // this plot and rated part only. Then the next plot is chosen using the
                    // configured order.
                    if (numMaxSample < NumSampCom)
                    {
                        var listComb = new List<CombinationsBD>();
                        listComb = await dataService.GetCombinationBD(Assesment.Id);

                        var listAllPlotPRComp = listComb.FindAll(x => x.NumPlot == numPlotCom && x.PartRateId == partRatesId && x.Combination.Length > 3);
                        var lSamIma = _samples.FindAll(x => x.PlotNumber == numPlotCom && x.PartRatedId == partRatesId && x.forUpload == false && x.Combinations.Length < 4);
                        var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();

                        if (numMaxSample <= totalComp)
                        {
                            await Application.Current.MainPage.DisplayAlert(
                                "Completed Plot",
                                "All samples of the plot: " + NumPlotCom + " are completed",
                                "OK");
                        }
                        string valueOrderPlots;
                        if (Xamarin.Forms.Application.Current.Properties.ContainsKey("OrderPlots"))
                        {
                            valueOrderPlots = Xamarin.Forms.Application.Current.Properties["OrderPlots"].ToString();
                        }
                        else
                        {
                            valueOrderPlots = "Plot_number";
                        }
                        // The serpentine and replicate orders need block and column data. Without
                        // that data, plots are always taken in plot-number order.
                        if (maxBlock > 0 && maxColumnNumber > 0)
                        {
                            switch (valueOrderPlots)
                            {
                                case "Plot_number":
                                    await OrderNumPlot();
                                    break;
                                case "Serpentine_Across":
                                    await OrderSerpentineAcross();
                                    break;
                                case "Serpentine_Replicates":
                                    await OrderSerpentineReplicates();
                                    break;
                                case "Order_Replicates":
                                    await OrderReplicates();
                                    break;
                                default:
                                    await OrderNumPlot();
                                    break;
                            }
                        }
                        else
                        {
                            await OrderNumPlot();
                        }

                    }
                }
             
                await ChangePlot(numPlotCom, numSampCom);

                ChangeCombination = false;

            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                System.Console.Write(e.StackTrace);
                Crashes.TrackError(e);
                ChangeCombination = false;
            }
        }
        public async Task SaveCombintationSample(string combination)
        {
            try
            {
                var sample = _samples.Find(x => x.PlotNumber == numPlotCom && x.SampleNumber == numSampCom);
                if (sample != null)
                {
                    // A sample that is marked for upload sets IsUpload to false, and one that is
                    // not marked sets it to true. The combination is stored on the sample only
                    // when the sample has a real image.
                    IsUpload = sample.forUpload == true ? false : true;
                    if (sample.ImageLocal != null && sample.ImageLocal != "NoImages.png" && sample.ImageLocal != "")
                    {
                        IsImage = true;
                        await dataService.SaveCombintationSampleBD(Assesment.Id, numPlotCom, NumSampCom, partRatesId, combination);

                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                System.Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }

        }
        public ICommand ButCommandExitEditComb
        {
            get
            {
                return new RelayCommand(CommandExitEditComb);
            }
        }
        public async void CommandExitEditComb()
        {
            SaveCombination();
            GoButCancelCommand();
        }
        public ICommand comMenu => new RelayCommand(MenuSecundary);

        private async void MenuSecundary()
        {
            var MSaction = "";
            MSaction = await Application.Current.MainPage.DisplayActionSheet(
                null, 
                "Cancel",              
                null,
                TxtChangeSamGen,
                "Samples details",
                "Settings",
                "Upload All Samples",
                "Upload All General Views",
                "Delete All Samples",
                "Delete All General Views");

            // DisplayActionSheet returns null when the sheet is dismissed without a choice. Both
            // null and "Cancel" leave the screen unchanged.
            if (MSaction == null || MSaction == "Cancel")
                return;

            if (MSaction == TxtChangeSamGen)
            {
                goChangeSampleGeneral();
                return;
            }

            if (MSaction == "Samples details")
            {
                goSamplesDetails();
            }
            if (MSaction == "Settings")
            {
                goCommSetting();
            }           
            if (MSaction == "Upload All Samples")
            {
                UpdateImagesAssessment();
            }
            if (MSaction == "Upload All General Views")
            {
                UpdateGeneralViewsAssessment();
            }
            if (MSaction == "Delete All Samples")
            {
                DeleteAllSampleAssessment();
            }
            if (MSaction == "Delete All General Views")
            {
                DeleteGeneralView();
            }

        }

        public ICommand commBack 
        {
            get
            {
                return new RelayCommand(goBack);
            }
        }
        public async void goBack()
        {
              
            var popupStack = PopupNavigation.Instance.PopupStack;
            // Back navigation is ignored while a popup is open, so the popup handles its own
            // dismissal first.
            if ( popupStack.Count < 1)
            {
                goInit();
            }
        }



        public async void goInit()
        {            

            var mainViewModel = MainViewModel.GetInstance();
            if (mainViewModel.EditAssessment != null)
            {
                if (!mainViewModel.EditAssessment.IsEnable)
                {
                    var bBack = true;
                    // Past-dated assessments leave without a confirmation prompt. Current or
                    // future ones ask the user first.
                    if (Assesment.EvDate.Date >= DateTime.Now.Date)
                    {
                        bBack = await mainViewModel.EditAssessment.ShowMessageBack();
                    } 
                    
                    if (bBack)
                    {
                        await ((NavigableElement)Application.Current.MainPage).Navigation.PopAsync(false);
                        mainViewModel.GoTrialAssessmentsViewModel();
                    }

                }

            }

            addDataCarosuel();
        }



        public ICommand ButCommandNextPlot
        {
            get
            {
                return new RelayCommand(CommandNextPlot);
            }
        }
    }
}
