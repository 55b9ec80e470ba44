/*
 * Lets the user edit one plot of a trial assessment. It saves the plot on screen, moves its stored
 * values and photos to another plot, loads the values and previous-assessment hints of a chosen
 * plot and sample, picks a sample size unit, and changes the samples-per-plot count. GoMovePlot
 * writes the current entries through GetCombinations and the data service, moves records from the
 * current plot to the chosen target, and then calls ChangePlot to refill the entry list.
 * ChangePlot rebuilds DataCombination in up to three passes and sets IsImage, IsUpload and IsMove.
 * State such as NumPlotCom, NumSampCom, partRatesId and _samples is shared across these steps.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        #region Commands
        private bool isMove;

        /// <summary>
        /// The cut icon: the plot on screen can still be moved (not uploaded, assessment not past).
        /// </summary>
        public bool IsMove
        {
            get { return isMove; }
            set
            {
                // The change event is raised only when the value really changes, so setting the
                // same value does not refresh bindings.
                if (isMove != value)
                {
                    isMove = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMove)));
                }
            }
        }

        /// <summary>
        /// Each read of the property wraps GoMovePlot in a new RelayCommand.
        /// </summary>
        public ICommand SelectMovePlot => new RelayCommand(GoMovePlot);

        /// <summary>
        /// Moves the current plot's stored combinations and photo samples to a plot the user picks
        /// from a sheet. First it saves the entries on screen, then it offers targets, confirms an
        /// overwrite, replaces the records, and shows the target plot. Any exception is shown in an
        /// alert and tracked.
        /// </summary>
        public async void GoMovePlot()
        {
            try
            {
                

                // The entries on screen are saved first, and only while the plot is not uploaded,
                // so the records copied below include the latest edits.
                if (!IsUpload)
                {
                    CombinationsBD combination = new CombinationsBD();
                    combination.AssessmentId = Assesment.Id;
                    combination.NumSample = NumSampCom;
                    combination.NumPlot = NumPlotCom;
                    combination.NumTreatment = TreatmentCom;
                    // The plot id is looked up by the current plot number.
                    combination.PlotId = await GetPlotId(numPlotCom);
                    combination.PartRateId = partRatesId;
                    combination.PartRated = ssuPR;
                    combination.IsImage = IsImage;
                    combination.IsUpload = IsUpload;
                    combination.Combination = await GetCombinations();
                    // These flags are copied into the record before they are cleared, so clearing
                    // them does not change what is saved.
                    IsImage = false;
                    IsUpload = false;
                    // GetCombinations returns "[]" when no entry has text, and then nothing is
                    // written.
                    if (combination.Combination != "[]")
                    {
                        await dataService.InserOrReplaceCombination(combination);
                        await addDataOrganimsComb(SuuPR, false);
                        await SaveCombintationSample(combination.Combination);
                    }
                }

                
               
                // Targets are plots whose samples in _samples are all marked forUpload, with at
                // least one such sample, and the current plot is left out. Plots with any sample
                // not marked forUpload are never offered.
                List<string> nPlots = new List<string>();
                var plotsList = trial.Plots.OrderBy(p => p.Number).ToList();
                
                foreach (Plot plot in plotsList)
                {
                    Sample samplesU = _samples.Find(x => x.PlotNumber == plot.Number && x.forUpload);
                    
                    if (samplesU != null)
                    {
                        if (plot.Number == NumPlotCom)
                        {
                            continue;
                        }

                        Sample samplesND = _samples.Find(z => z.PlotNumber == plot.Number && !z.forUpload);
                        if(samplesND == null)
                        {
                            // Each entry reads like "12 (Treat. number: 3)". The parse below
                            // relies on the plot number being the text before the last "(".
                            nPlots.Add(plot.Number.ToString() + " (Treat. number: "+ plot.TreatNumber+")");
                        }
                    }
                }

                string action = await Application.Current.MainPage.DisplayActionSheet("Select Plot where to paste current Plot data&image:", "Cancel", null, nPlots.ToArray());
                
                // DisplayActionSheet returns the cancel text, or null when the sheet is dismissed,
                // so both mean that nothing is moved: the current plot's values, cleared by the
                // save above, are shown again.
                if (action == null || action == "Cancel") {
                   await ChangePlot(NumPlotCom, NumSampCom);
                   return;
                }
                // For "12 (Treat. number: 3)" the last "(" is at index 3, so the substring "12 "
                // is trimmed to "12". Cancel and dismissal are handled above, so any action text
                // here is a listed entry.
                var pTo = action.LastIndexOf("(");
                string numPSt = action.Substring(0, pTo).Trim();

                // Every plot offered in the sheet has a forUpload sample, so a picked target finds
                // one here. The copy loops below read its plot id, number and treatment.
                Sample sampleN = _samples.Find(y => y.PlotNumber == long.Parse(numPSt) && y.forUpload);
                List<CombinationsBD> listValueComb = await dataService.GetValuesCombination(Assesment.Id, ssuPR, long.Parse(numPSt));

                if (sampleN != null)
                {
                    bool existCombination = false;
                    if (listValueComb != null)
                    {
                        foreach (CombinationsBD com in listValueComb)
                        {
                            // A combination text counts only when it is longer than three
                            // characters, so an empty "[]" does not trigger the warning.
                            if(com.Combination != null && com.Combination.Length > 3)
                            {
                                existCombination = true;
                            }
                        }
                    }
                    // The overwrite warning is shown only when the target already has combination
                    // text, a real photo path, or stored values. Answering No shows the current
                    // plot's values again and stops the method before anything is moved.
                    if (sampleN.Combinations.Count() > 3 || (sampleN.ImageLocal != null && sampleN.ImageLocal != "NoImages.png" && sampleN.ImageLocal != "") || existCombination)
                    {
                        bool actionValue = await Application.Current.MainPage.DisplayAlert("", "Selected Plot has already images or evaluations that will be lost.\nDo you want to continue?", "Yes", "No");
                        if (!actionValue)
                        {
                            await ChangePlot(NumPlotCom, NumSampCom);
                            return;
                        }
                    }
                   

                }


                // The source data is every stored combination for the current plot and part rate,
                // plus its forUpload samples that have a real photo.
                List<CombinationsBD> listValueCombCopy = await dataService.GetValuesCombination(Assesment.Id, ssuPR, NumPlotCom);
                List<Sample> samplesToCopy = _samples.FindAll(y => y.PlotNumber == NumPlotCom && y.forUpload && y.ImageLocal != "NoImages.png");
                long movPlot = 0;
                long movSample = 0;

                // Both copying and the photo deletion run only when the source combination list
                // was returned as non-null.
                if (listValueCombCopy != null)
                {
                    foreach (CombinationsBD combC in listValueCombCopy)
                    {
                        // Each copy keeps the source record's Id, sample number and values, and
                        // takes only the plot number, plot id and treatment from the target.
                        // ReplaceCombination gets both the new and the old record.
                        CombinationsBD combNew = new CombinationsBD();
                        combNew.NumPlot = sampleN.PlotNumber;
                        combNew.PlotId = sampleN.PlotId;
                        combNew.NumTreatment = sampleN.TreatNumber;
                        movPlot = sampleN.PlotNumber;
                        movSample = combC.NumSample;
                        combNew.Id = combC.Id;
                        combNew.AssessmentId = combC.AssessmentId;
                        combNew.Combination = combC.Combination;
                        combNew.IsImage = combC.IsImage;
                        combNew.IsUpload = combC.IsUpload;
                        combNew.NumSample = combC.NumSample;
                        combNew.PartRateId = combC.PartRateId;
                        combNew.PartRated = combC.PartRated;
                        await dataService.ReplaceCombination(combNew, combC);
                    }
                    foreach (Sample sampC in samplesToCopy)
                    {
                        // Each copied sample keeps its photo paths, sample number and combination
                        // text, and moves to the target plot's id, number and treatment.
                        Sample samNew = new Sample();
                        samNew.PlotId = sampleN.PlotId;
                        samNew.PlotNumber = sampleN.PlotNumber;
                        samNew.TreatNumber = sampleN.TreatNumber;
                        samNew.TrialId = sampC.TrialId;
                        samNew.AssessmentId = sampC.AssessmentId;
                        samNew.ImageLocal = sampC.ImageLocal;
                        samNew.ImageLocalLow = sampC.ImageLocalLow;
                        samNew.ImageUpload = sampC.ImageUpload;
                        samNew.PartRated = sampC.PartRated;
                        samNew.SampleNumber = sampC.SampleNumber;
                        samNew.Combinations = sampC.Combinations;
                        samNew.PartRatedId = sampC.PartRatedId;
                        samNew.forUpload = sampC.forUpload;
                        movPlot = sampleN.PlotNumber;
                        movSample = sampC.SampleNumber;
                        await dataService.ReplaceSample(samNew, sampC);
                        // The carousel is refreshed after each replaced sample.
                        await addDataCarosuel();
                    }
                    // movSample holds the number of the last record handled, and the sample loop
                    // runs last. So the target is shown at the last copied sample's number, or at
                    // the last combination's number when no photo sample was copied. This call is
                    // not awaited.
                    if (movPlot != 0 && movSample != 0)
                    {
                        ChangePlot(movPlot, movSample);
                    }

                    // When the source plot had no real photo, the target plot's own photos are
                    // removed, so it is left without photos like the source.
                    if (samplesToCopy == null || samplesToCopy.Count() < 1)
                    {
                        // Each sample is tested for the placeholder image: placeholders stay, as
                        // deleting by their shared "NoImages.png" would remove every placeholder.
                        List<Sample> samplesDel = _samples.FindAll(y => y.PlotNumber == long.Parse(numPSt) && y.forUpload && y.ImageLocal != "NoImages.png");
                        foreach (Sample sampDel in samplesDel)
                        {
                            // The image is removed through the data service. On Android the file
                            // at that path is also deleted when it exists.
                            dataService.DeleteImageSample(sampDel.ImageLocal, false);
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                if (File.Exists(sampDel.ImageLocal))
                                {
                                    File.Delete(sampDel.ImageLocal);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure in saving, choosing or moving ends here. The user sees the message
                // and the exception is tracked.
                await Application.Current.MainPage.DisplayAlert("Error select plot", ex.Message, "ACCEPT");
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Selects a plot and sample and rebuilds DataCombination for them. It can run up to three
        /// passes: template entries with previous-assessment values, then stored combination
        /// values, then the matching sample's own values, and each later pass replaces the list.
        /// Exceptions are written to the console and tracked.
        /// </summary>
        public async Task ChangePlot(long numPlot, long numSample)
        {
            try
            {
                List<CombinationsBD> listComb = new List<CombinationsBD>();
                // IsImage and IsUpload start false. They then take the flags of the last stored
                // record that matches plot, sample and part rate; with no match they stay false.
                listComb = await dataService.GetCombinationBD(Assesment.Id);
                IsImage = false;
                IsUpload = false;

                if (listComb != null)
                {
                    foreach (CombinationsBD combi in listComb)
                    {
                        if (combi.NumPlot == numPlot && combi.NumSample == numSample && combi.PartRateId == partRatesId)
                        {
                            IsImage = combi.IsImage;
                            IsUpload = combi.IsUpload;
                        }
                    }
                }

                var plotsList = trial.Plots.OrderBy(p => p.Number).ToList();

                foreach (Plot plot in plotsList)
                {
                    // Only the first plot with this number is used, because the loop breaks after
                    // handling it. An unknown number leaves the current plot fields unchanged.
                    if (plot.Number == numPlot)
                    {
                        NumPlotCom = plot.Number;
                        plotId = plot.Id;
                        NumSampCom = numSample;
                        TreatmentCom = plot.TreatNumber;
                        numColumnNumber = plot.ColumnNumber;
                        numBlock = plot.Block;

                        // The previous assessment of the same trial is looked up by evaluation
                        // date. Its values are used only when the stored setting below enables
                        // them.
                        Assesment prevAssess = await dataService.GetPreviusAssessmentsBD(Assesment.TrialId, Assesment.EvDate);

                        List<CombinationsBD> listValueComb = await dataService.GetValuesCombination(Assesment.Id,partRatesId, NumPlotCom, NumSampCom);

                        List<CombinationsBD> listValueCombPrev = new List<CombinationsBD>();
                        bool prevAss = false;
                        // The "PreviusAssessment" property turns on previous values when its text
                        // is "true" in any letter case. A missing key leaves them off.
                        if (Application.Current.Properties.ContainsKey("PreviusAssessment"))
                        {
                            if (Application.Current.Properties["PreviusAssessment"].ToString().ToUpper() == "TRUE")
                            {
                                prevAss = true;

                            }
                        }
                        if (prevAss && prevAssess != null)
                        {
                            listValueCombPrev = await dataService.GetValuesCombination(prevAssess.Id, partRatesId, NumPlotCom, NumSampCom);
                        }

                        // First pass: every template entry is copied with empty entry text. It is
                        // editable unless the plot is uploaded or the assessment date is before
                        // today.
                        List<EditCombination> newEditComb = new List<EditCombination>();

                        foreach (EditCombination dataCom in dataCombination)
                        {
                            EditCombination dataN = new EditCombination();
                            dataN.Id = dataCom.Id;
                            dataN.Crop = dataCom.Crop;
                            dataN.Variety = dataCom.Variety;
                            dataN.Organism = dataCom.Organism;
                            dataN.RatingType = dataCom.RatingType;
                            dataN.Class = dataCom.Class == null ? "1" : dataCom.Class;
                            dataN.Meethod = dataCom.Meethod;
                            dataN.Class = dataCom.Class;
                            dataN.Rated = dataCom.Rated;
                            dataN.PhotoType = dataCom.PhotoType;
                            dataN.Size = dataCom.Size;
                            dataN.Entrytext = "";
                            dataN.IsEnab = !IsUpload;
                            if (Assesment.EvDate.Date < DateTime.Now.Date )
                            {
                                dataN.IsEnab = false;
                            }
                            dataN.Use = dataCom.Use;
                            dataN.Name = dataCom.Name;

                            if (listValueCombPrev != null && listValueCombPrev.Count > 0)
                            {
                                var settings = new JsonSerializerSettings { Culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name) };

                                // Only the first previous record is read. Its JSON is parsed with
                                // the current culture.
                                CombinationValue[] combValPrev = JsonConvert.DeserializeObject<CombinationValue[]>(listValueCombPrev[0].Combination, settings);
                                // The exit flag resets for each previous value. When several
                                // values match the same entry, the last match in the array sets
                                // PrevValue.
                                foreach (CombinationValue cobmVal in combValPrev)
                                {
                                    bool exit = false;
                                    foreach (Crop crop in prevAssess.Crops)
                                    {
                                        foreach (Organism organism in crop.Organisms)
                                        {
                                            foreach (Combination comb in organism.Combinations)
                                            {
                                                if (comb.Id == cobmVal.Id)
                                                {
                                                    // A previous value is matched by growth stage range,
                                                    // organism, rating type, method, part rated code,
                                                    // photo type and name. In this pass a range that
                                                    // builds to just "-", meaning both ends are empty,
                                                    // is accepted for any size.
                                                    if (!exit && (dataN.Size.Trim() == (organism.GsFrom + "-" + organism.GsTo).Trim() || (organism.GsFrom + "-" + organism.GsTo).Trim() == "-") &&
                                                        (dataN.Organism == organism.OrganismType.Name && dataN.RatingType == comb.RatingType.Code
                                                        && dataN.Meethod == comb.EvalMethodType.Name && dataN.Rated == comb.PartRated.PartRatedCode.Code && dataN.PhotoType == comb.PartRated.PhotoType.Code) && dataN.Name == comb.PartRated.Name)
                                                    {
                                                        // The previous value is shown with a decimal comma,
                                                        // so 2.5 becomes "2,5".
                                                        dataN.PrevValue = cobmVal.Value.ToString().Replace('.', ',');
                                                        exit = true;
                                                    }

                                                }
                                                if (exit)
                                                {
                                                    break;
                                                }
                                            }
                                            if (exit)
                                            {
                                                break;
                                            }
                                        }
                                        if (exit)
                                        {
                                            break;
                                        }
                                    }

                                }

                            }

                            newEditComb.Add(dataN);


                        }

                        DataCombination = newEditComb.OrderBy(c => c.Id).ToList();
                        // Second pass, run only when stored values exist for this plot and sample:
                        // entries are rebuilt from the list just set, and PrevValue is worked out
                        // again in the same way.
                        if (listValueComb != null && listValueComb.Count > 0)
                        {
                            List<EditCombination> newEditComb2 = new List<EditCombination>();

                            foreach (EditCombination dataCom in dataCombination)
                            {
                                EditCombination dataN = new EditCombination();
                                dataN.Id = dataCom.Id;
                                dataN.Crop = dataCom.Crop;
                                dataN.Variety = dataCom.Variety;
                                dataN.Organism = dataCom.Organism;
                                dataN.RatingType = dataCom.RatingType;
                                dataN.Meethod = dataCom.Meethod;
                                dataN.Class = dataCom.Class;
                                dataN.Rated = dataCom.Rated;
                                dataN.PhotoType = dataCom.PhotoType;
                                dataN.Use = dataCom.Use;
                                dataN.Name = dataCom.Name;
                                dataN.Size = dataCom.Size;
                                dataN.IsEnab = !IsUpload;
                                if (Assesment.EvDate.Date < DateTime.Now.Date)
                                {
                                    dataN.IsEnab = false;
                                }
                                var settings = new JsonSerializerSettings { Culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name) };

                                // Values come from the first stored record only. An entry whose Id
                                // has no value there keeps null entry text, not "".
                                CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(listValueComb[0].Combination, settings);
                                foreach (CombinationValue combV in combVal)
                                {
                                    if (dataN.Id == combV.Id)
                                    {
                                        dataN.IsEnab = !IsUpload;
                                        if (Assesment.EvDate.Date < DateTime.Now.Date)
                                        {
                                            dataN.IsEnab = false;
                                        }
                                        dataN.Entrytext = combV.Value.ToString().Replace('.', ',');
                                        // The image and upload flags are taken from the stored
                                        // record whenever any entry matches it, so they can differ
                                        // from the flags set at the top.
                                        IsImage = listValueComb[0].IsImage;
                                        IsUpload = listValueComb[0].IsUpload;
                                    }
                                }
                                
                                if (listValueCombPrev != null && listValueCombPrev.Count > 0)
                                {
                                    
                                    CombinationValue[] combValPrev = JsonConvert.DeserializeObject<CombinationValue[]>(listValueCombPrev[0].Combination, settings);
                                    foreach (CombinationValue cobmVal in combValPrev)
                                    {
                                        bool exit = false;
                                        foreach (Crop crop in prevAssess.Crops)
                                        {
                                            foreach (Organism organism in crop.Organisms)
                                            {
                                                foreach (Combination comb in organism.Combinations)
                                                {
                                                    if (comb.Id == cobmVal.Id)
                                                    {
                                                        // As in the pass above, an empty range ("-") is
                                                        // accepted for any size.
                                                        if (!exit  && (dataN.Size.Trim() == (organism.GsFrom + "-" + organism.GsTo).Trim() || (organism.GsFrom + "-" + organism.GsTo).Trim() == "-")
                                                            && (dataN.Organism == organism.OrganismType.Name && dataN.RatingType == comb.RatingType.Code
                                                            && dataN.Meethod == comb.EvalMethodType.Name && dataN.Rated == comb.PartRated.PartRatedCode.Code && dataN.PhotoType == comb.PartRated.PhotoType.Code) && dataN.Name == comb.PartRated.Name)
                                                        {
                                                            dataN.PrevValue = cobmVal.Value.ToString().Replace('.', ',');
                                                            exit = true;
                                                        }

                                                    }
                                                    if (exit)
                                                    {
                                                        break;
                                                    }
                                                }
                                                if (exit)
                                                {
                                                    break;
                                                }
                                            }
                                            if (exit)
                                            {
                                                break;
                                            }
                                        }

                                    }

                                }

                                newEditComb2.Add(dataN);
                            }
                            // isPopupEditCombination is set whenever stored or sample values were
                            // loaded into the list.
                            isPopupEditCombination = true;

                            DataCombination = newEditComb2.OrderBy(c => c.Id).ToList();
                        }
                        break;
                    }
                }
                // A sample for this plot, sample number and part rate wins over the stored
                // combinations, because the third pass below replaces the list again.
                Sample sampleN = _samples.Find(x => x.PlotNumber == numPlot && x.SampleNumber == numSample && x.PartRatedId == partRatesId);

                if (sampleN != null)
                {
                    // A sample not marked forUpload counts as uploaded. The photo flag needs a
                    // real path that is not the placeholder or empty.
                    IsUpload = !sampleN.forUpload;
                    if(sampleN.ImageLocal != null && sampleN.ImageLocal != "NoImages.png" && sampleN.ImageLocal != "" && partRatesId == sampleN.PartRatedId)
                    {
                        IsImage = true;
                    }
                    else
                    {
                        IsImage = false;
                    }
                    List<EditCombination> newEditComb = new List<EditCombination>();
                    

                    foreach (EditCombination dataCom in dataCombination)
                    {
                        EditCombination dataN = new EditCombination();
                        dataN.Id = dataCom.Id;
                        dataN.Crop = dataCom.Crop;
                        dataN.Variety = dataCom.Variety;
                        dataN.Organism = dataCom.Organism;
                        dataN.RatingType = dataCom.RatingType;
                        dataN.Meethod = dataCom.Meethod;
                        dataN.Class = dataCom.Class;
                        dataN.Rated = dataCom.Rated;
                        dataN.PhotoType = dataCom.PhotoType;
                        dataN.Size = dataCom.Size;
                        dataN.Use = dataCom.Use;
                        dataN.Name = dataCom.Name;
                        // PrevValue is carried over from the current list, not worked out again.
                        dataN.PrevValue = dataCom.PrevValue;
                        var settings = new JsonSerializerSettings { Culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name) };

                        // Unlike the second pass, values from the sample's JSON keep their own
                        // ToString form with no comma replacement. An entry with no matching Id
                        // keeps null text.
                        CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(sampleN.Combinations, settings);
                        foreach (CombinationValue combV in combVal)
                        {
                            if (dataCom.Id == combV.Id)
                            {

                                dataN.Entrytext = combV.Value.ToString();
                            }
                        }
                        // Editability is set again from the upload flag just read from the sample,
                        // and it is still blocked for past assessment dates.
                        dataN.IsEnab = !IsUpload;
                        if (Assesment.EvDate.Date < DateTime.Now.Date)
                        {
                            dataN.IsEnab = false;
                        }

                        newEditComb.Add(dataN);
                    }
                    isPopupEditCombination = true;
                    DataCombination = newEditComb.OrderBy(c => c.Id).ToList();

                }
                // The plot can be moved only when it is not uploaded and the assessment date is
                // today or later.
                IsMove = !IsUpload && Assesment.EvDate.Date >= DateTime.Now.Date;

            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); Console.Write(ex.StackTrace);  Crashes.TrackError(ex); }
        }
        /// <summary>
        /// Builds the JSON array of entered values by hand. Entries with no text are skipped, and
        /// with none at all the result is "[]". Example: entries 7 = "3,14159" and 9 = "5." give
        /// [{"id":7, "value":3.14},{"id":9, "value":5}].
        /// </summary>
        async Task<string> GetCombinations()
        {
            string sCombination = "[";

            foreach (EditCombination dataBM in DataCombination)
            {
                if (dataBM.Entrytext != null && dataBM.Entrytext.Length > 0)
                {
                    // A decimal comma becomes a point and one trailing point is dropped. The
                    // replacement keeps the length, so the original text's length also indexes the
                    // last character here.
                    string valueComb = dataBM.Entrytext.Replace(',', '.');
                    if (valueComb.Substring(dataBM.Entrytext.Length - 1, 1) == ".")
                    {
                        valueComb = valueComb.Substring(0, valueComb.Length - 1);
                    }



                    // A separator is added only after "[" is followed by an earlier object.
                    if (sCombination.Length > 2)
                    {
                        sCombination = sCombination + ",";
                    }
                    int posSep = valueComb.IndexOf('.');
                    // More than two decimals are cut, not rounded: "2.999" has its point at 1 and
                    // length 5, so it becomes "2.99". Text starting with a point, such as ".555",
                    // is not cut.
                    if (posSep > 0 && (valueComb.Length - posSep) > 3)
                    {
                        valueComb = valueComb.Substring(0, posSep + 3);
                    }
                    // A trailing ".0" is removed, so "5.0" becomes "5". "5.00" and "12.50" stay as
                    // they are.
                    if (posSep > 0 && valueComb.Length > 2)
                    {
                        if (valueComb.Substring(valueComb.Length - 2, 2) == ".0")
                        {
                            valueComb = valueComb.Substring(0, valueComb.Length - 2);
                        }
                    }
                    // The value text goes into the JSON without quotes or checks, so it must
                    // already read as a number.
                    sCombination = sCombination +
                        "{\"id\":" + dataBM.Id.ToString() + ", " +
                        "\"value\":" + valueComb + "}";
                }
            }

            sCombination = sCombination + "]";

            return sCombination;
        }

        /// <summary>
        /// Each read of the property wraps GoSampleSizeCommand in a new RelayCommand.
        /// </summary>
        public ICommand SampleSizeCommand => new RelayCommand(GoSampleSizeCommand);
        /// <summary>
        /// Fills the selection list with the photo types read through LoadPhotoTypesFromAPI and
        /// opens the list popup. Nothing happens while the sample size button is off, or when no
        /// type list is returned.
        /// </summary>
        public async void GoSampleSizeCommand()
        {
            if (EnableSampleSizeUnit == buttonOFF)
                return;
            List<string> listSampleSize = new List<string>();
            List<PhotoTypes> lPhotoTypes = await LoadPhotoTypesFromAPI();

            if (lPhotoTypes == null)
            {
                return;
            }

            // The loaded photo types are kept in listPhotoTypesSel, and the shown strings follow
            // the same order.
            listPhotoTypesSel = lPhotoTypes;
            foreach (PhotoTypes photoType in lPhotoTypes)
            {
                // Each entry is shown as "Name - Description".
                listSampleSize.Add(photoType.Name + " - " + photoType.Description);
            }

            // The same list is given to ListElements and AllListElment.
            ListElements = listSampleSize;
            AllListElment = ListElements;
            TitleSelect = "Select Sample Size Unit:";


            await PopupNavigation.Instance.PushAsync(new PopupListSelect(), true);
        }
        #endregion Commands
        #region Methods
        /// <summary>
        /// Asks for a new samples-per-plot count for one part rated and saves it. Offline it is
        /// saved locally as pending, online it is sent to the server, and then the organism list is
        /// rebuilt. The assessment can be edited only by its owner, and only when its date is not
        /// past, which is what each eDate value works out. Exceptions, including a missing
        /// "LastUserName" property, are logged and tracked.
        /// </summary>
        public async void goSamplePlot(GropsSamplePlot samplePlot)
        {
            try
            {

                if (samplePlot != null)
                {
                    // Ownership compares the assessment's user with the last stored user name.
                    string userN = Application.Current.Properties["LastUserName"].ToString();
                    bool isOwner = this.Assesment.User == userN;

                    if (isOwner)
                    {
                        long oldSamplesPlot = samplePlot.SamplesPlot;
                        // Input is limited to 3 digits with a numeric keyboard. Text that is not a
                        // number, such as "-" or nothing, gets the wrong-value alert.
                        string result = await Application.Current.MainPage.DisplayPromptAsync("Samples/plot", "What's the number samples/plot?", "ACCEPT", "CANCEL", samplePlot.SamplesPlot.ToString(), 3, Keyboard.Numeric, samplePlot.SamplesPlot.ToString());
         

                        // A null result means the prompt was cancelled. The list is then rebuilt
                        // with no part-rate change.
                        if (result != null)
                        {
                            // Only whole numbers from 1 to 250 are taken. For example "0" or "300"
                            // get the alert below.
                            if (int.TryParse(result, out int valueSamples) && valueSamples >= 1 && valueSamples <= 250)
                            { 
                                // An unchanged count does nothing at all, not even a refresh of
                                // the list.
                                if (oldSamplesPlot != int.Parse(result))
                                {
                                    string urlC = Application.Current.Resources["UrlAPI"].ToString();
                                    // The connection is checked against the API address stored in
                                    // the application resources.
                                    var connection = await apiService.CheckConnectionAsync(urlC);
                                    if (!connection)
                                    {
                                        await Application.Current.MainPage.DisplayAlert("There is no Internet connection", "Changes have not been saved in the SelraVan server", "Accept");
                                        PartRatePen prPen = new PartRatePen();
                                        prPen.IdAssessment = samplePlot.IdAssessment;
                                        prPen.IdPartRated = samplePlot.IdPartRated;
                                        prPen.Resul = int.Parse(result);

                                        // Offline, the new count is stored locally as pending for
                                        // this assessment and part rated.
                                        bool savePRP = await dataService.SavePartRatePen(this.Assesment.Id, samplePlot.IdPartRated, int.Parse(result));

                                        string evNum = this.Assesment.EvNumber;

                                        bool eDate = this.Assesment.User == userN;
                                        if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                                        {
                                            eDate = false;
                                        }

                                        // The list is rebuilt with the part rate and new count
                                        // only if the pending save worked, and with zeros
                                        // otherwise. The last argument is true on this offline
                                        // path.
                                        if (savePRP)
                                        {
                                            addDataOrganims(false, eDate, evNum, samplePlot.IdPartRated, int.Parse(result), true);
                                        }
                                        else
                                        {
                                            addDataOrganims(false, eDate, evNum, 0, 0, true);
                                        }
                                    }
                                    else
                                    {
                                        // Pending part-rate counts of this assessment are handled
                                        // first, before the current change is sent.
                                        await SavePartRatesPen(this.Assesment.Id);

                                        // The new count is sent to the server. Its result decides
                                        // whether the list shows the new count.
                                        bool correct = await goSavePartRate(samplePlot.IdAssessment, samplePlot.IdPartRated, int.Parse(result));

                                        if (correct)
                                        {
                                            bool eDate = this.Assesment.User == userN;
                                            if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                                            {
                                                eDate = false;
                                            }
                                            string evNum = this.Assesment.EvNumber;
                                            addDataOrganims(false, eDate, evNum, samplePlot.IdPartRated, int.Parse(result), false);
                                        }
                                        else
                                        {
                                            string evNum = this.Assesment.EvNumber;

                                            bool eDate = this.Assesment.User == userN;
                                            if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                                            {
                                                eDate = false;
                                            }

                                            addDataOrganims(false, eDate, evNum, 0, 0, false);
                                            // The server did not take the count: the assessment keeps the old one.
                                            return;
                                        }
                                    }
                                    // The in-memory assessment is updated offline and once the server
                                    // took the count, so later screens see the new sample count.
                                    foreach (Crop crop in Assesment.Crops)
                                    {
                                        foreach (Organism organism in crop.Organisms)
                                        {
                                            foreach (Combination comb in organism.Combinations)
                                            {
                                                if (comb.PartRated.Id == samplePlot.IdPartRated)
                                                {
                                                    comb.Subsamples_number = int.Parse(result);
                                                }
                                            }
                                        }
                                    }
                                    // Online, the assessments are also stored, as the growth-stage
                                    // change does, so reopening the assessment keeps the new count.
                                    if (connection)
                                    {
                                        MainViewModel.GetInstance().TrialAssessments.SaveAssessmentsToDB();
                                    }

                                }
                            }
                            else
                            {
                                // The wrong-value alert is followed by a list rebuild with no
                                // part-rate change.
                                await Application.Current.MainPage.DisplayAlert("Wrong value", "The value should be from 1 to 250", "ACCEPT");
                                string evNum = this.Assesment.EvNumber;
                                bool eDate = this.Assesment.User == userN;
                                if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                                {
                                    eDate = false;
                                }

                                addDataOrganims(false, eDate, evNum, 0, 0, false);
                            }
                        }
                        else
                        {
                            string evNum = this.Assesment.EvNumber;
                            bool eDate = this.Assesment.User == userN;
                            if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                            {
                                eDate = false;
                            }

                            addDataOrganims(false, eDate, evNum, 0, 0, false);
                        }

                    }
                    else
                    {
                        // A user who is not the owner gets the list rebuilt with eDate false,
                        // since the ownership test already failed.
                        string evNum = this.Assesment.EvNumber;
                        bool eDate = this.Assesment.User == userN;
                        if (this.Assesment.EvDate.Date < DateTime.Now.Date)
                        {
                            eDate = false;
                        }

                        addDataOrganims(false, eDate, evNum, 0, 0, false);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); Console.Write(ex.StackTrace); Crashes.TrackError(ex); }
        }
          
                       
            
        #endregion Methods
    }
}
