/*
 * Builds the model behind the edit-assessment screen from the current assessment's crops,
 * organisms and combinations, and fetches organism lists from the web API. addDataOrganims walks
 * every crop, organism and combination and turns each combination into a DataGrop row, grouped by
 * crop name. It also collects per-part-rated sample counts and, when samples exist, fills each
 * row's current value from saved samples or locally stored combinations. The finished model is
 * published to DateAssessment. UpdateSettingAssessment reads the sample-images setting, sets
 * titles and icons, then starts addDataOrganims, which awaits addDataOrganimsComb to build
 * DataCombination for the part rated named by PRCarrusel. Both API loaders share MainViewModel's
 * cookie container, treat HTTP 302 as an expired session and return null on any failure.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Declared async void, so callers cannot await it and the result appears only when
        /// DateAssessment is set at the end. vNotas drives VisibleNotas and eDate drives date and
        /// note editing. evNumber becomes the assessment code. A non-zero idPartRate replaces the
        /// sample count of the part rated with that id by valuePR. iconW forces SaveSer to true
        /// instead of copying it from the assessment.
        /// </summary>
        public async void addDataOrganims(bool vNotas, bool eDate, string evNumber, long idPartRate, long valuePR, bool iconW = false)
        {
            try
            {
                // A fresh model is filled completely and only assigned to DateAssessment at the
                // end, so bound views see a single change rather than a half-built object.
                EditAssessmentClass assess = new EditAssessmentClass();
                assesment.Id = Assesment.Id;
                assess.CodeTrial = Assesment.CodeTrial;
                assess.Code = evNumber;
                if (iconW)
                {
                    assess.SaveSer = true;
                }
                else
                {
                    assess.SaveSer = Assesment.SaveSer;
                }
                assess.Comment = Assesment.Comment;
                assess.VisibleNotas = false;
                assess.userAssess = Assesment.User;
                assess.Date = Assesment.EvDate.ToString("yyyy-MM-dd");
                assess.EvDate = Assesment.EvDate;
                assess.NumPlots = Assesment.NumPlots;

                List<GropsAssessment> list = new List<GropsAssessment>();

                // varDis becomes true only when at least two crops carry different non-empty
                // varieties, and nVari keeps the first non-empty one. For example, varieties "A",
                // "", "A" give nVari "A" and varDis false, while "A", "B" give varDis true. Empty
                // varieties are ignored in both cases.
                bool varDis = false;
                string nVari = "";
                foreach (Crop crop in Assesment.Crops)
                {
                    if(crop.Variety != "")
                    {
                        if(nVari == "")
                        {
                            nVari = crop.Variety;
                        }
                        else
                        {
                            if(nVari != crop.Variety)
                            {
                                varDis = true;
                            }
                        }
                    }
                }

                foreach (Crop crop in Assesment.Crops)
                {
                    // Organisms and combinations are sorted by Id so row order stays stable
                    // between rebuilds regardless of the order the lists were loaded in.
                    foreach (Organism organism in crop.Organisms.OrderBy(o => o.Id).ToList())
                    {

                        foreach (Combination comb in organism.Combinations.OrderBy(r => r.Id).ToList())
                        {
                            DataGrop data = new DataGrop();
                            data.Organism = organism.OrganismType.Name;
                            // Variety is shown per row only when crops differ; when they agree,
                            // the single variety is put into the group name further down instead.
                            if (varDis)
                            {
                                data.Variety = crop.Variety;
                            }
                            else
                            {
                                data.Variety = "";
                            }
                            data.RatingType = comb.RatingType.Code;
                            data.Meethod = comb.EvalMethodType.Name;
                            data.Rated = comb.PartRated.PartRatedCode.Code;
                            data.PhotoType = comb.PartRated.PhotoType.Code;
                            // A size label is built when either bound is non-empty, so a missing
                            // bound leaves a blank side. For example, GsFrom "12" and GsTo null
                            // give " 12-".
                            if ((organism.GsFrom != null && organism.GsFrom != "") || (organism.GsTo != null && organism.GsTo != ""))
                            {
                                data.Size = " " + organism.GsFrom + "-" + organism.GsTo;
                            }
                            else
                            {
                                data.Size = "";
                            }

                            data.SampleSize = comb.Sample_size;
                            data.IdOrganism = organism.Id;
                            data.Indication = organism.OrganismType.Indication;
                            // A combination without a class is shown as class "1".
                            data.Class = (comb.Class == null) ? "1" : comb.Class;
                            // Rows for the organism named "NNNNN" get no GS label at all; every
                            // other row gets one of the labels below.
                            if (data.Organism != "NNNNN")
                            {
                                // Both bounds must be non-null and at least one non-empty; ".0" is
                                // stripped so "12.0" / "20.0" shows as "GS: 12 / 20". Otherwise
                                // the placeholder "GS__/__" is used.
                                if ((organism.GsFrom != null && organism.GsTo != null) && (organism.GsFrom != "" || organism.GsTo != ""))
                                {
                                    data.Gs = "GS: " + organism.GsFrom.Replace(".0", "") + " / " + organism.GsTo.Replace(".0", "");
                                }
                                else
                                {
                                    data.Gs = "GS__/__";
                                }
                            
                                // When IconUpload holds that image name, the first locally stored
                                // GS change for this organism (crop id passed as 0) replaces the
                                // label. For example, Gs_from "30" with empty Gs_to gives "GS:
                                // 30/", and empty Gs_from with Gs_to "40" gives "GS: _/40".
                                if (IconUpload == "ic_upload_off.png")
                                {
                                    List<GSChangesBD> gsNoConnection = await dataService.GetGSChange(Assesment.Id, 0, organism.Id);
                                    if (gsNoConnection != null && gsNoConnection.Count > 0)
                                    {
                                        data.Gs = "GS: ";
                                        if (gsNoConnection[0].Gs_from != null && gsNoConnection[0].Gs_from != "")
                                        {
                                            data.Gs += gsNoConnection[0].Gs_from + "/";
                                        }
                                        else
                                        {
                                            data.Gs += "_/";
                                        }
                                        if (gsNoConnection[0].Gs_to != null && gsNoConnection[0].Gs_to != "")
                                        {
                                            data.Gs += gsNoConnection[0].Gs_to;
                                        }
                                        else
                                        {
                                            data.Gs = data.Gs ?? "";
                                        }
                                    }
                                }
                            }
                            // The lambda captures this iteration's organism and crop; foreach
                            // variables are fresh per iteration in C#, so each row's command opens
                            // the change screen for its own organism.
                            data.ChangeGsOrganism = new Command(() => goChangeGsOrganism(organism, crop.CropType.Name, crop.Variety));
                            bool newGrop = true;
                            // Rows are grouped by a key of the crop type name, plus "/" and the
                            // shared variety when all varieties agree. For example, crop "Wheat"
                            // with sole variety "V1" goes to group "Wheat/V1". The first group
                            // with that name takes the row, so crops with the same type name share
                            // one group.
                            foreach(GropsAssessment gAss in list)
                            {
                                string nomCrVar = crop.CropType.Name;
                                if(!varDis && nVari != "")
                                {
                                    nomCrVar = nomCrVar + "/" + nVari;
                                }
                                if(gAss.name == nomCrVar)
                                {
                                    gAss.Add(data);
                                    newGrop = false;
                                    break;
                                }
                            }
                            if(newGrop)
                            {
                                // A new group starts with the crop's own GS bounds, using "__" as
                                // the placeholder for a missing bound, and carries the current
                                // IsSampleImages flag.
                                GropsAssessment gropAss = new GropsAssessment();
                                gropAss.Add(data);
                                gropAss.name = crop.CropType.Name;
                                if (!varDis && nVari != "")
                                {
                                    gropAss.name = gropAss.name + "/" + nVari;
                                }
                                gropAss.GsFrom = "__";
                                if (crop.GsFrom != null && crop.GsFrom != "")
                                {
                                    gropAss.GsFrom = crop.GsFrom;
                                }
                                gropAss.GsTo = "__";
                                if (crop.GsTo != null && crop.GsTo != "")
                                {
                                    gropAss.GsTo = crop.GsTo;
                                }
                                gropAss.IsSample = IsSampleImages;
                                // In the same IconUpload mode, the first locally stored GS change
                                // for this crop (organism id 0) overrides both bounds, with "__"
                                // for empty values. Sample mode is switched off for the group even
                                // when no stored change exists.
                                if (IconUpload == "ic_upload_off.png")
                                {
                                    List<GSChangesBD> gsNoConnection = await dataService.GetGSChange(Assesment.Id, crop.Id, 0);
                                    if (gsNoConnection != null && gsNoConnection.Count > 0 )
                                    {
                                        if (gsNoConnection[0].Gs_from != null && gsNoConnection[0].Gs_from != "")
                                        {
                                            gropAss.GsFrom = gsNoConnection[0].Gs_from;
                                        }
                                        else
                                        {
                                            gropAss.GsFrom = "__";
                                        }
                                        if (gsNoConnection[0].Gs_to != null && gsNoConnection[0].Gs_to != "")
                                        {
                                            gropAss.GsTo = gsNoConnection[0].Gs_to;
                                        }
                                        else
                                        {
                                            gropAss.GsTo = "__";
                                        }
                                    }
                                    gropAss.IsSample = false;
                                }
                               
                                gropAss.IconAddOrgPre = _iconAddOrgPre;
                                gropAss.GoAddOrg = new Command(() => goAddOrgRat(crop.CropType.Name, crop.Variety));
                                // The command captures the group object itself, so a GS change
                                // made through it can update that group's bounds in place.
                                gropAss.ChangeGsCrop = new Command(() => goChangeGsCrop(gropAss, crop.Id));
                                list.Add(gropAss);
                            }

                            // Sample-plot entries are keyed by part-rated name. An existing entry
                            // keeps the largest Subsamples_number seen, so combinations with 3 and
                            // 5 subsamples leave 5. A matching idPartRate then replaces the count
                            // with valuePR.
                            bool exitG = false;
                            if(assess.GroupsSamplesPLot != null)
                            {
                                foreach(GropsSamplePlot gropSP in assess.GroupsSamplesPLot)
                                {
                                    if(gropSP.PartRates == comb.PartRated.Name)
                                    {
                                        if(gropSP.SamplesPlot < comb.Subsamples_number)
                                        {
                                            gropSP.SamplesPlot = comb.Subsamples_number;
                                        }

                                        if(idPartRate != 0)
                                        {
                                            if (idPartRate != 0 && idPartRate == comb.PartRated.Id)
                                            {
                                                gropSP.SamplesPlot = valuePR;
                                            }
                                        }

                                        exitG = true;
                                        break;
                                    }
                                }
                            }

                            //Caso no connection
                            string urlC = Application.Current.Resources["UrlAPI"].ToString();
                            // The connection check runs once per combination. When the API is
                            // unreachable, pending results stored locally for the assessment
                            // overwrite SamplesPlot on every entry with the same IdPartRated.
                            // Because it runs before the new entry below is added, it only touches
                            // entries created in earlier iterations.
                            bool connection = await apiService.CheckConnectionAsync(urlC);
                            if (!connection)
                            {
                                List<PartRatePen> prPen = await dataService.GetPartRatePen(Assesment.Id);

                                if (prPen != null)
                                {

                                    foreach (PartRatePen partRate in prPen)
                                    {
                                        if (assess.GroupsSamplesPLot != null)
                                        {
                                            foreach (GropsSamplePlot gropSP in assess.GroupsSamplesPLot)
                                            {
                                                if (gropSP.IdPartRated == partRate.IdPartRated)
                                                {
                                                    gropSP.SamplesPlot = partRate.Resul;

                                                }
                                            }
                                        }
                                    }
                                }

                            }
                            //fin connection

                            if(!exitG)
                            {
                                // A part-rated name not seen yet gets its own entry, seeded with
                                // this combination's subsample count or valuePR when idPartRate
                                // matches.
                                GropsSamplePlot gSamplePlot = new GropsSamplePlot();
                                gSamplePlot.PartRates = comb.PartRated.Name;
                                gSamplePlot.SamplesPlot = comb.Subsamples_number;

                                if (idPartRate != 0)
                                {
                                    if (idPartRate != 0 && idPartRate == comb.PartRated.Id)
                                    {
                                        gSamplePlot.SamplesPlot = valuePR;
                                    }
                                }

                                gSamplePlot.IdAssessment = Assesment.Id;
                                gSamplePlot.IdPartRated = comb.PartRated.Id;
                                // IdPartRated starts as the combination's part-rated id. It is
                                // then replaced by the id of the last assessment part rated with
                                // the same name, so the entry uses the assessment's own id.
                                foreach (PartRated partR in Assesment.PartsRated)
                                {
                                    if (partR.Name == comb.PartRated.Name)
                                    {
                                        gSamplePlot.IdPartRated = partR.Id;
                                    }
                                }
                                if (assess.GroupsSamplesPLot == null)
                                {
                                    assess.GroupsSamplesPLot = new List<GropsSamplePlot>();
                                }
                                assess.GroupsSamplesPLot.Add(gSamplePlot);
                            }

                        }
                    }
                }
               
                if(assess.GroupsSamplesPLot != null)
                {
                    // The list height reserves 25 units per sample-plot entry, so 4 entries give
                    // 100 and no entries give 0.
                    assess.HeightList = 25 * assess.GroupsSamplesPLot.Count();
                }
                else
                {
                    assess.HeightList = 0;
                }


                assess.gropsAssessments = list;
                assess.VisibleNotas = vNotas;
                assess.EnabledDate = eDate;
                assess.EnabledDateNote = !eDate;
                assess.NoteReadOnly = !eDate;

                // The date is underlined only when it can be edited, and notes become read-only
                // whenever the date is not editable.
                if (eDate)
                {
                    assess.Uline = TextDecorations.Underline;
                }
                else
                {
                    assess.Uline = TextDecorations.None;
                }

                assess.NotesCommand = new Command(GoNotesCommand);
                assess.SaveNotesCommand = new Command(GoSaveNotesCommand);
                assess.SelectCode = new Command(GoSelectCode);
                assess.ShowMessage = new Command(ShowMessageComm);
                // Current values are filled only outside the combination popup and only when at
                // least one sample-plot entry exists. numMaxSample first takes the first entry's
                // count. The entry named PRCarrusel then overrides it and sets partRatesId, with
                // the last match winning.
                if (assess != null && !isPopupEditCombination)
                {
                    
                    if (assess.GroupsSamplesPLot != null && assess.GroupsSamplesPLot.Count()>0)
                    {
                        numMaxSample = assess.GroupsSamplesPLot[0].SamplesPlot;
                        // This must finish before the loops below, because it rebuilds
                        // DataCombination for PRCarrusel and the loops read that list.
                        await addDataOrganimsComb(PRCarrusel);
                        if (DataCombination != null)
                        {
                            foreach (GropsSamplePlot gropSP in assess.GroupsSamplesPLot)
                            {
                                if (gropSP.PartRates == PRCarrusel)
                                {
                                    numMaxSample = gropSP.SamplesPlot;
                                    partRatesId = gropSP.IdPartRated;
                                }
                            }

                            // Only rows of the first group are given values. A row matches a
                            // combination when method, organism, photo type, size, rated code and
                            // rating type are all equal.
                            foreach (DataGrop groupAss in assess.gropsAssessments[0].dataGrop)
                            {
                                foreach (EditCombination dataCom in DataCombination)
                                {
                                    if (groupAss.Meethod == dataCom.Meethod && groupAss.Organism == dataCom.Organism && groupAss.PhotoType == dataCom.PhotoType && groupAss.Size == dataCom.Size && groupAss.Rated == dataCom.Rated && groupAss.RatingType == dataCom.RatingType)
                                    {
                                        // Plot and sample numbers default to the stored counters
                                        // and are replaced by the carousel texts when those are
                                        // set. int.Parse throws on non-numeric text, which ends in
                                        // the outer catch with DateAssessment unchanged.
                                        long nSample = NumSampCom;
                                        long nPlot = numPlotCom;
                                        if (SampleCarrusel != null && SampleCarrusel != "")
                                        {
                                            if (isPopupEditCombination)
                                            {
                                                nSample = NumPlotCom;
                                            }
                                            else
                                            {
                                                nSample = int.Parse(SampleCarrusel);
                                            }
                                        }
                                        if (PlotCarrusel != null && PlotCarrusel != "")
                                        {
                                            if (isPopupEditCombination)
                                            {
                                                nPlot = NumSampCom;
                                            }
                                            else
                                            {
                                                nPlot = int.Parse(PlotCarrusel);
                                            }
                                        }
                                        if (_samples != null)
                                        {
                                            // Find returns the first saved sample with this plot,
                                            // sample number and part-rated id, or null, which
                                            // sends the lookup to the local combination store
                                            // instead.
                                            Sample vComb = _samples.Find(x => x.PlotNumber == nPlot && x.SampleNumber == nSample && x.PartRatedId == partRatesId);
                                            if(groupAss.ValueComb == null)
                                            {
                                                groupAss.ValueComb = "";
                                            }
                                            if (vComb != null)
                                            {
                                                // JSON numbers are read with a culture created from
                                                // the current UI culture's name, so values are
                                                // parsed the way the device formats them.
                                                var settings = new JsonSerializerSettings()
                                                {
                                                    Culture = System.Globalization.CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.CurrentCulture.Name)
                                                };
                                                // The sample's Combinations text is a JSON array of
                                                // id/value pairs, and the value whose Id equals this
                                                // combination's Id becomes the row's ValueComb. The
                                                // variety check passes when both are empty, which is
                                                // the case whenever varieties do not differ.
                                                CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(vComb.Combinations, settings);
                                                foreach (CombinationValue combV in combVal)
                                                {
                                                    if (dataCom.Id == combV.Id)
                                                    {
                                                        if (groupAss.Variety == null || groupAss.Variety == dataCom.Variety)
                                                        {
                                                            groupAss.ValueComb = combV.Value.ToString();
                                                        }
                                                    }
                                                }
                                            }else
                                            {
                                                // The fallback takes the first local combination
                                                // record for this assessment with the same plot,
                                                // sample and PRCarrusel name whose combination text
                                                // is longer than 3 characters.
                                                List<CombinationsBD> listComb = new List<CombinationsBD>();
                                                listComb = await dataService.GetCombinationBD(Assesment.Id);
                                                CombinationsBD exitComb = listComb.Find(x => x.NumPlot == nPlot && x.PartRated == PRCarrusel && x.NumSample == nSample && x.Combination.Length > 3);
                                                if(exitComb != null)
                                                {
                                                    var settings = new JsonSerializerSettings()
                                                    {
                                                        Culture = System.Globalization.CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.CurrentCulture.Name)
                                                    };
                                                    CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(exitComb.Combination, settings);
                                                    foreach (CombinationValue combV in combVal)
                                                    {
                                                        if (dataCom.Id == combV.Id)
                                                        {
                                                            if (groupAss.Variety == null || groupAss.Variety == dataCom.Variety)
                                                            {
                                                                groupAss.ValueComb = combV.Value.ToString();
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // This flags pending combination uploads on the first group, when there is one.
                if(PendingUpladComb && assess.gropsAssessments.Count > 0)
                {
                    assess.gropsAssessments[0].ChangeComb = true;
                }
                // IsWaiting is cleared only on this success path; an exception skips it and leaves
                // it as it was.
                DateAssessment = assess;
                IsWaiting = false;
            }
            catch (Exception ex)
            {
                // Any failure is written to the console and reported to App Center Crashes, and
                // the previously published DateAssessment stays in place.
                Console.WriteLine(ex);
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// The "SampleImages" property set to "TRUE" in any letter case, or missing altogether,
        /// selects sample images; any other value selects general views. IsSampleImages always ends
        /// as the opposite of the isGeneralImage field. Titles, icons and the toggle text follow
        /// from that choice. The method then starts addDataOrganims without awaiting it.
        /// </summary>
        public async void UpdateSettingAssessment(bool bAddDataCarrosuel)
        {
            if (Application.Current.Properties.ContainsKey("SampleImages"))
            {
                if (Application.Current.Properties["SampleImages"].ToString().ToUpper() == "TRUE")
                {
                    IsGeneralImage = false;
                }
                else
                {
                    IsGeneralImage = true;
                    IsSampleImages = false;
                }
            }
            else
            {
                IsGeneralImage = false;
            }
            
            IsSampleImages = !isGeneralImage;

            if (IsSampleImages)
            {
                TxtChangeSamGen = "Change to General Views";
            }
            else
            {
                TxtChangeSamGen = "Change to Sample images";
            }
            
            if (IsGeneralImage)
            {
                // For general views, an evaluation date before today clears the combination icon;
                // otherwise the camera icon is shown.
                if (Assesment.EvDate.Date < DateTime.Now.Date)
                {
                    IconCombination = "";
                }
                else
                {
                    IconCombination = "ic_videocam.png";
                }
                TxtTitle = "General Views";
            }
            else
            {
                IconCombination = "ic_list_alt.png";
                TxtTitle = "Samples";
            }
            if(bAddDataCarrosuel)
            {
                addDataCarosuel();
            }
            

            // The "LastUserName" property must exist, otherwise the dictionary indexer throws. The
            // date is editable only for the assessment's own user and only when the evaluation
            // date is today or later.
            string userN = Application.Current.Properties["LastUserName"].ToString();
            string evNum = Assesment.EvNumber;
            bool eDate = Assesment.User == userN;
            if (Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }
            addDataOrganims(false, eDate, evNum, 0, 0);
        }

        /// <summary>
        /// Builds an EditCombination for every combination, but keeps only those whose part-rated
        /// name equals namePR. The kept rows are sorted by Id into DataCombination, which
        /// addDataOrganims then reads. SuuPR records the requested name first, so it is set even if
        /// building fails.
        /// </summary>
        public async Task addDataOrganimsComb(string namePR, bool bMen = false)
        {
            try
            {
                SuuPR = namePR;
                List<EditCombination> listComb = new List<EditCombination>();

                // Same variety rule as in addDataOrganims: varDis is true only when two non-empty
                // varieties differ.
                bool bisNN = false;
                bool varDis = false;
                string nVari = "";
                foreach (Crop crop in Assesment.Crops)
                {
                    if (crop.Variety != "")
                    {
                        if (nVari == "")
                        {
                            nVari = crop.Variety;
                        }
                        else
                        {
                            if (nVari != crop.Variety)
                            {
                                varDis = true;
                            }
                        }
                    }
                }
                foreach (Crop crop in Assesment.Crops)
                {
                    foreach (Organism organism in crop.Organisms)
                    {

                        foreach (Combination comb in organism.Combinations)
                        {
                            EditCombination data = new EditCombination();
                            data.Id = comb.Id;
                            // For an organism whose name contains "NNNNN", the crop type name is
                            // shown in the Crop column. Other organisms show their own name plus
                            // the GS range. Size is assigned again below for every row, so that
                            // later value is the one kept.
                            if (organism.OrganismType.Name.Contains("NNNNN"))
                            {
                                bisNN = true;
                                data.Crop = crop.CropType.Name;
                                data.Size = "";
                            }
                            else
                            {
                                data.Crop = organism.OrganismType.Name;
                                if ((organism.GsFrom != null && organism.GsFrom != "") || (organism.GsTo != null && organism.GsTo != ""))
                                {
                                    data.Crop = data.Crop + " " + organism.GsFrom + "-" + organism.GsTo;
                                }
                            }
                            if (varDis)
                            {
                                data.Variety = crop.Variety;
                            }
                            else
                            {
                                data.Variety = "";
                            }
                            data.Organism = organism.OrganismType.Name;
                            if ((organism.GsFrom != null && organism.GsFrom != "") || (organism.GsTo != null && organism.GsTo != ""))
                            {
                                data.Size = " " + organism.GsFrom + "-" + organism.GsTo;
                            }
                            else
                            {
                                data.Size = "";
                            }
                            data.RatingType = comb.RatingType.Code;
                            data.Meethod = comb.EvalMethodType.Name;
                            data.Class = (comb.Class == null) ? "1" : comb.Class;
                            data.Rated = comb.PartRated.PartRatedCode.Code;
                            data.PhotoType = comb.PartRated.PhotoType.Code;
                            data.Name = comb.PartRated.Name;
                            data.Entrytext = "";

                            // A combination is editable only while no upload is in progress and
                            // the evaluation date is not in the past.
                            data.IsEnab = !IsUpload;

                            if (Assesment.EvDate.Date < DateTime.Now.Date)
                            {
                                data.IsEnab = false;
                            }

                            data.Use = "";

                            // Only the first character of Use is kept and a missing value shows
                            // "?". An empty string makes Substring throw, which ends in the catch
                            // below.
                            if (comb.Use != null)
                            {
                                data.Use = comb.Use.Substring(0, 1);
                            }
                            else
                            {
                                data.Use = "?";
                            }

                            // bisNN is set while scanning every combination, so the alert can
                            // appear even when no combination of that organism is kept for namePR.
                            if (comb.PartRated.Name == namePR)
                            {
                                listComb.Add(data);
                            }
                        }
                    }
                }
                DataCombination = listComb.OrderBy(c => c.Id).ToList();
                // The alert is shown only when the caller asks for it through bMen.
                if (bisNN && bMen)
                {

                    // The alert is posted to the UI thread and not awaited, so this method returns
                    // before the user dismisses it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Alert", "Only for visualization purpose: Organism NNNNN has been replaced by Crop", "Accept");
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
            }

        }

        /// <summary>
        /// Sends a GET for organism indications to the configured API base and prefix and returns
        /// the Indications list. It returns null after an expired session, an error status or an
        /// exception, so callers must handle null.
        /// </summary>
        async Task<List<Indications>> LoadOrganismIndicationFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();

                var handler = new HttpClientHandler
                {
                    UseCookies = true
                };

                if (url != "https://trials-api.example")
                {
                    handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                }

                // Reusing the shared cookie container sends the logged-in session cookies with
                // this request.
                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                // Automatic redirects are turned off so that a redirect to the login page surfaces
                // as 302 and can be detected below.
                handler.AllowAutoRedirect = false;

                using (var client = new HttpClient(handler))
                {

                    var urlGet = "/info/organism_indications/";

                    var urlNew = $"{url}{pref}{urlGet}";
                    var responseGet = await client.GetAsync(urlNew);
                    // A 302 response is taken as an expired session: the user is told, the main
                    // page is replaced with the login page, and null is returned.
                    if(responseGet.StatusCode == System.Net.HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();


                    //Para cuando la respuesta(responseGet) viene en null.
                    var settings = new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    // The body is deserialized before the status is checked, so a non-JSON error
                    // body throws and is handled by the catch block rather than the error branch.
                    var list = JsonConvert.DeserializeObject<OrganismIndicationResponse>(resultGet, settings);

                    var response = new Response
                    {
                        IsSuccess = responseGet.IsSuccessStatusCode,
                        Message = resultGet,
                        Result = list
                    };
                    // On a non-success status the raw response body is shown to the user as the
                    // error message.
                    if (!response.IsSuccess)
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", response.Message, "Accept");
                        return null;
                    }

                    var organisms = (OrganismIndicationResponse)response.Result;


                    return organisms.Indications;
                }
            }
            catch (Exception ex)
            {
                // Any exception shows a retry alert, is logged and tracked, and yields null.
                await Application.Current.MainPage.DisplayAlert("Error read indication", "Try again later", "Accept");
                Console.WriteLine(ex);
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }

        }

        /// <summary>
        /// Sends a GET for organism codes filtered by IdIndication and IdCrop, using the same
        /// session handling as the indications loader. It returns Organism_Codes, or null when that
        /// list is missing or any step fails.
        /// </summary>
        async Task<List<OrganismValue>> LoadOrganismFromAPI()
        {
            try
            {
                var url = Application.Current.Resources["UrlAPI"].ToString();
                var pref = Application.Current.Resources["PrefAPI"].ToString();
                var handler = new HttpClientHandler
                {
                    UseCookies = true
                };

                if (url != "https://trials-api.example")
                {
                    handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                }

                handler.CookieContainer = MainViewModel.GetInstance().cookies;
                handler.AllowAutoRedirect = false;

                using (var client = new HttpClient(handler))
                {
                    var urlGet = $"/info/organism_codes/";
                    // The ids are appended as plain query values; for example IdIndication 4 and
                    // IdCrop 9 give "?indication=4&crop=9".
                    urlGet = urlGet + "?indication=" + IdIndication + "&crop=" + IdCrop;


                    var urlNew = $"{url}{pref}{urlGet}";
                    var responseGet = await client.GetAsync(urlNew);
                    if (responseGet.StatusCode == System.Net.HttpStatusCode.Found)
                    {
                        await Application.Current.MainPage.DisplayAlert("Session has expired", "You need to login again", "Accept");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                        return null;
                    }
                    var resultGet = await responseGet.Content.ReadAsStringAsync();

                    //Para cuando la respuesta(responseGet) viene en null.
                    var settings = new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    // When the server rejects a choice, the method checks whether the assessment
                    // still exists. If it does not, the user is told, the screen is disabled
                    // through IsEnable and null is returned. If it does exist, processing
                    // continues with the same body.
                    if(resultGet.Contains("Select a valid choice. That choice is not one of the available choices"))
                    {
                        Assesment exitAss = await GetAssessment(Assesment.TrialId, Assesment.Id);
                        if(exitAss == null)
                        {
                            await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server database", "Please, check if this Assessment doesn't exist in the server database", "Accept");
                            IsEnable = false;

                            return null;
                        }
                    }

                    var list = JsonConvert.DeserializeObject<OrganismResponse>(resultGet, settings);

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

                    var organisms = (OrganismResponse)response.Result;

                    // A response without organism codes yields null rather than an empty list.
                    if (organisms.Organism_Codes != null)
                    {
                        return organisms.Organism_Codes;
                    }
                    return null;


                }
            }
            catch (Exception ex)
            {
                // Failures show the same alert as the indications loader, are logged and tracked,
                // and yield null.
                await Application.Current.MainPage.DisplayAlert("Error read indication", "Try again later", "Accept");
                Console.WriteLine(ex);
                Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return null;
            }

        }
    }
}
