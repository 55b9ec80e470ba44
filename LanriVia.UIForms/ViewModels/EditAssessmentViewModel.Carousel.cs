/*
 * Fills the carousel of the assessment edit screen and its header fields (plot, sample, treatment,
 * part rated, upload icon) for the current MyPosition. addDataCarosuel works in one of two modes,
 * chosen by IsGeneralImage. In sample mode it reads samples from dataService, seeding and storing
 * one placeholder sample per plot when there are none, and builds entries from samples with images
 * plus entries for non-image combinations not already shown. In general mode it builds entries
 * from general images followed by general videos. Both modes replace MyDataSource; sample mode
 * also keeps the sorted samples in _samples. The loaders at the bottom wrap dataService reads for
 * trial and Assesment.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {

        #region function IMG
        /// <summary>
        /// Does nothing unless trial and Assesment are set; a failure at any step is caught below,
        /// so header fields and MyDataSource may keep values set before the throw.
        /// </summary>
        public async Task addDataCarosuel()
        {
            try
            {
                // With trial or Assesment missing, MyDataSource, the header and IsVisibleCarrusel
                // keep their previous values.
                if (trial != null && Assesment != null)
                {
                    if (!IsGeneralImage)
                    {
                        List<Sample> samples = new List<Sample>();
                        // The empty list created above is replaced by whatever the store returns
                        // for this trial and assessment.
                        samples = await LoadSamplesFromBD();
                        // With no samples stored, one placeholder per plot is created so each plot
                        // has a row; SampleNumber 99999 and PartRatedId int.MaxValue mark these
                        // rows throughout the method.
                        if (samples == null || samples.Count <= 0)
                        {
                            foreach (Plot p in trial.Plots)
                            {
                                Sample s = new Sample();
                                s.TrialId = trial.Id;
                                s.AssessmentId = assesment.Id;
                                s.PlotNumber = p.Number;
                                s.PlotId = p.Id;
                                s.SampleNumber = 99999;
                                s.TreatNumber = p.TreatNumber;
                                s.PartRatedId = int.MaxValue;
                                s.Combinations = "";
                                s.forUpload = true;
                                s.PartRated = "";
                                s.ImageLocal = "NoImages.png";
                                s.ImageLocalLow = "NoImages.png";
                                s.ImageUpload = "";
                                samples.Add(s);
                            }
                            // Placeholders are persisted, so the next call finds them and skips
                            // this seeding.
                            await dataService.Insert(samples);
                        }

                        // Sorting by plot, then part rated, then sample keeps the carousel in plot
                        // order. Placeholders carry int.MaxValue as PartRatedId, so within a plot
                        // they sort after every real part rated. The same ordered list is stored
                        // in _samples; the header below is set again from the carousel entry shown.
                        samples = samples
                                .OrderBy(p => (p.PlotNumber, p.PartRatedId, p.SampleNumber))
                                .ToList();


                        // _samples receives the sorted list, so indexes into it follow plot, part
                        // rated, sample order.
                        _samples = samples;

                        // MyPosition indexes the carousel, which can hold more entries than the
                        // sample list (value-only samples): past samples.Count the header is left
                        // to the carousel entry shown, below.
                        if (samples != null && MyPosition < samples.Count)
                        {
                            // Sample numbers 99999 (placeholder) and 0 both show an empty sample
                            // field instead of a number.
                            PlotCarrusel = samples[MyPosition].PlotNumber.ToString();
                            if (samples[MyPosition].SampleNumber == 99999 || samples[MyPosition].SampleNumber == 0)
                            {
                                SampleCarrusel = "";
                            }
                            else
                            {
                                SampleCarrusel = samples[MyPosition].SampleNumber.ToString();
                            }

                            TreatCarrusel = samples[MyPosition].TreatNumber.ToString();
                            PRCarrusel = samples[MyPosition].PartRated;
                            // The upload icon is shown when forUpload is false and cleared when it
                            // is true; the same rule is applied to every carousel entry below.
                            if (!samples[MyPosition].forUpload)
                            {
                                ImageUpload = "ic_upload_Car.png";
                            }
                            else
                            {
                                ImageUpload = "";
                            }
                        }
                        else if (samples == null)
                        {
                            PlotCarrusel = "__";
                            SampleCarrusel = "__";
                            TreatCarrusel = "__";
                            PRCarrusel = "__";
                        }

                        // The list is rebuilt from scratch on each call, so MyDataSource is
                        // replaced as a whole, never merged.
                        List<CarouselData> carusel = new List<CarouselData>();
                        if (samples != null)
                        {
                            List<CombinationsBD> listComb = new List<CombinationsBD>();
                            listComb = await dataService.GetCombinationBD(Assesment.Id);
                            // Combinations are walked in plot, then sample order, which sets the
                            // order in which value-only entries are appended for a plot.
                            listComb = listComb.OrderBy(x => (x.NumPlot, x.NumSample)).ToList();

                            foreach (Sample samp in samples)
                            {
                                if (samp != null)
                                {
                                    // The CarouselData constructor receives the upload flag,
                                    // sample id, sample number text and part rated id text; the
                                    // fields set after it fill the display values.
                                    CarouselData carouselData = new CarouselData(samp.forUpload, samp.Id, samp.SampleNumber.ToString(), samp.PartRatedId.ToString());
                                    carouselData.ImageSor = samp.ImageLocalLow;
                                    carouselData.ImageCarr = samp.ImageLocalLow;
                                    // Android entries are rotated 90 degrees and iOS entries 0; on
                                    // any other platform Rotation keeps whatever CarouselData
                                    // starts with.
                                    if (Device.RuntimePlatform == "iOS")
                                    {
                                        carouselData.Rotation = 0;
                                    }
                                    else if (Device.RuntimePlatform == "Android")
                                    {
                                        carouselData.Rotation = 90;
                                    }
                                    if (!samp.forUpload)
                                    {
                                        carouselData.ImageUpload = "ic_upload_Car.png";
                                    }
                                    else
                                    {
                                        carouselData.ImageUpload = "";
                                    }
                                    carouselData.index = 0;
                                    carouselData.NumPlotCar = samp.PlotNumber;
                                    // A placeholder gets sample number 0 and empty text, matching
                                    // the header rule for 99999 above.
                                    if (samp.SampleNumber == 99999)
                                    {
                                        carouselData.NumSampleCar = 0;
                                        carouselData.TextSample = "";
                                    }
                                    else
                                    {
                                        carouselData.NumSampleCar = samp.SampleNumber;
                                        carouselData.TextSample = samp.SampleNumber.ToString();
                                    }
                                    carouselData.TextPR = samp.PartRated;
                                    carouselData.DegreesImage = samp.DegreesImage;
                                    carouselData.TextTreat = samp.TreatNumber.ToString();
                                    // Only real samples with a local image become carousel
                                    // entries; placeholders (99999) and samples without ImageLocal
                                    // are built but dropped here.
                                    if (samp.SampleNumber != 99999 && samp.ImageLocal != null && samp.ImageLocal.Length > 0)
                                    {
                                        carusel.Add(carouselData);
                                    }

                                    

                                    // This key list is created anew for each sample, so its
                                    // duplicate check only spans the combinations walked for the
                                    // current sample.
                                    List<string> lPlotPrId = new List<string>();
                                    foreach (CombinationsBD vComb in listComb)
                                    {
                                        // Only combinations of this sample's plot that are not
                                        // images are considered; when a plot has several samples,
                                        // the same combinations are walked once per sample.
                                        if (vComb.NumPlot == samp.PlotNumber && !vComb.IsImage)
                                        {
                                            bool exitComb = false;
                                            // A combination is skipped when an entry with the same
                                            // plot, sample number and part rated text is already
                                            // in the carousel, whether it came from a sample or
                                            // from an earlier combination.
                                            foreach (CarouselData car1 in carusel)
                                            {
                                                if (car1.NumPlotCar == vComb.NumPlot && car1.NumSampleCar == vComb.NumSample && car1.TextPR == vComb.PartRated)
                                                {
                                                    exitComb = true;
                                                }
                                            }
                                            if (exitComb)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                bool exist = false;
                                                foreach (string plotpr in lPlotPrId)
                                                {
                                                    // The key joins plot, sample and part rated as text;
                                                    // for plot 101, sample 2 and part rated "Leaf" it is
                                                    // "1012Leaf".
                                                    string srComp = vComb.NumPlot.ToString() + vComb.NumSample.ToString() + vComb.PartRated;
                                                    if (plotpr == srComp)
                                                    {
                                                        exist = true;
                                                    }
                                                }

                                                // For a placeholder sample the key check is
                                                // bypassed, so the entry is added whenever the
                                                // carousel check above did not skip it.
                                                if (!exist || samp.SampleNumber == 99999)
                                                {
                                                    string srComp = vComb.NumPlot.ToString() + vComb.NumSample.ToString() + vComb.PartRated;
                                                    lPlotPrId.Add(srComp);
                                                    // The id passed is read from a throwaway Sample
                                                    // built from this combination's trial, assessment,
                                                    // plot, sample number and part rated id; that Sample
                                                    // is not stored. The upload flag is the inverse of
                                                    // IsUpload.
                                                    CarouselData carouselData1 = new CarouselData(!vComb.IsUpload, new Sample { TrialId = samp.TrialId, AssessmentId = samp.AssessmentId, PlotNumber = vComb.NumPlot, SampleNumber = vComb.NumSample, PartRatedId = (int)vComb.PartRateId }.Id, vComb.NumSample.ToString(), vComb.PartRateId.ToString());
                                                    // Combination entries have no photo, so both image
                                                    // fields show the no-image picture.
                                                    carouselData1.ImageSor = "NoImages.png";
                                                    carouselData1.ImageCarr = "NoImages.png";
                                                    if (Device.RuntimePlatform == "iOS")
                                                    {
                                                        carouselData1.Rotation = 0;
                                                    }
                                                    else if (Device.RuntimePlatform == "Android")
                                                    {
                                                        carouselData1.Rotation = 90;
                                                    }
                                                    // Here the icon follows IsUpload directly,
                                                    // consistent with the inverted flag passed to the
                                                    // constructor.
                                                    if (vComb.IsUpload)
                                                    {
                                                        carouselData1.ImageUpload = "ic_upload_Car.png";
                                                    }
                                                    else
                                                    {
                                                        carouselData1.ImageUpload = "";
                                                    }
                                                    carouselData1.index = 0;
                                                    carouselData1.NumPlotCar = vComb.NumPlot;
                                                    carouselData1.NumSampleCar = vComb.NumSample;
                                                    carouselData1.TextSample = vComb.NumSample.ToString();
                                                    carouselData1.TextPR = vComb.PartRated;
                                                    // Treatment text comes from the combination rather
                                                    // than from the sample being walked.
                                                    carouselData1.TextTreat = vComb.NumTreatment.ToString();
                                                    carusel.Add(carouselData1);
                                                }
                                            }
                                            

                                         
                                        }
                                    }
                                }

                            }

                        }


                        // LINQ OrderBy is stable, so entries with equal plot and sample numbers
                        // keep their insertion order; for plot 5 sample 1, a photo entry added
                        // before a combination entry stays ahead of it.
                        MyDataSource = carusel
                               .OrderBy(x => x.NumPlotCar).ThenBy(y => y.NumSampleCar )
                               .ToList();

                        // The carousel leaves out placeholders and adds value-only samples, so its
                        // positions differ from the sample list's: the header follows the entry shown.
                        if (MyPosition < MyDataSource.Count)
                        {
                            CarouselData shown = MyDataSource[MyPosition];
                            PlotCarrusel = shown.NumPlotCar.ToString();
                            SampleCarrusel = shown.TextSample;
                            TreatCarrusel = shown.TextTreat;
                            PRCarrusel = shown.TextPR;
                            ImageUpload = shown.ImageUpload;
                        }

                        if (MyDataSource != null)
                        {
                            // Assigning MyPosition its own value passes the current index through
                            // its setter again after MyDataSource has been replaced.
                            int pos = MyPosition;
                            MyPosition = pos;
                        }

                        // The carousel is shown only when at least one entry was built; a trial
                        // with only placeholders and no combinations hides it.
                        if (carusel.Count > 0)
                        {
                            IsVisibleCarrusel = true;
                        }
                        else
                        {
                            IsVisibleCarrusel = false;
                        }



                    }
                    else
                    {
                        // General mode hides the sample carousel flag, clears IsSampleImages and
                        // sets the toggle text that offers switching back to sample images.
                        IsVisibleCarrusel = false;
                        IsSampleImages = false;
                        TxtChangeSamGen = "Change to Sample images";
                        List<CarouselData> carusel = new List<CarouselData>();

                        // Returns null only when trial or Assesment is missing, which the guard
                        // above already excludes here.
                        List<GeneralImage> generalImage = await LoadGeneralImageFromBD();

                        // Videos are fetched for the same trial and assessment and appended after
                        // all images.
                        List<GeneralVideo> generalVideo = await dataService.GetGeneralVideoBD(trial.Id, Assesment.Id);
                        if (generalImage != null)
                        {
                            foreach (GeneralImage gImage in generalImage)
                            {
                                if (gImage != null)
                                {
                                    // General entries pass null for the id, sample number and part
                                    // rated id, since they belong to no sample.
                                    CarouselData carouselData = new CarouselData(gImage.forUpload, null, null, null);
                                    carouselData.ImageSor = gImage.ImageLocalLow;
                                    carouselData.ImageCarr = gImage.ImageLocalLow;
                                    if (Device.RuntimePlatform == "iOS")
                                    {
                                        carouselData.Rotation = 0;
                                    }
                                    else if (Device.RuntimePlatform == "Android")
                                    {
                                        carouselData.Rotation = 90;
                                    }
                                    if (!gImage.forUpload)
                                    {
                                        carouselData.ImageUpload = "ic_upload_Car.png";
                                    }
                                    else
                                    {
                                        carouselData.ImageUpload = "";
                                    }
                                    carouselData.index = 0;
                                    // General images and videos have no plot, so all of them share
                                    // plot 0 and the sort below keeps them as added: images, then
                                    // videos, the order the header reads MyPosition in.
                                    carouselData.NumPlotCar = 0;
                                    // ImageNumber fills NumSampleCar, though the later sort only
                                    // uses NumPlotCar, so this value does not reorder entries.
                                    carouselData.NumSampleCar = gImage.ImageNumber;
                                    carouselData.TextSample = "";
                                    carouselData.TextPR = "";
                                    carouselData.TextTreat = "";
                                    carouselData.DegreesImage = gImage.DegreesImage;
                                    carusel.Add(carouselData);
                                }


                            }
                            foreach (GeneralVideo gVid in generalVideo)
                            {
                                if (gVid != null)
                                {
                                    CarouselData carouselData = new CarouselData(gVid.forUpload, null, null, null);
                                    // A video entry's source is ImageLocal, while the carousel
                                    // picture is a play icon on iOS and the low-resolution image
                                    // elsewhere.
                                    carouselData.ImageSor = gVid.ImageLocal;
                                    if (Device.RuntimePlatform == "iOS")
                                    {
                                        carouselData.ImageCarr = "ic_play_icon.png";
                                    }
                                    else
                                    {carouselData.ImageCarr = gVid.ImageLocalLow; }
                                   
                                    // Videos are never rotated, unlike images on Android.
                                    carouselData.Rotation = 0;
                                    if (!gVid.forUpload)
                                    {
                                        carouselData.ImageUpload = "ic_upload_Car.png";
                                    }
                                    else
                                    {
                                        carouselData.ImageUpload = "";
                                    }
                                    carouselData.index = 0;
                                    carouselData.NumPlotCar = 0;
                                    carouselData.NumSampleCar = gVid.VideoNumber;
                                    carouselData.TextSample = "";
                                    carouselData.TextPR = "";
                                    carouselData.TextTreat = "";
                                    carusel.Add(carouselData);
                                }
                            }
                            // MyPosition counts images first, then videos, matching the order
                            // entries were added.
                            if (generalImage != null && generalImage.Count() > MyPosition)
                            {
                                NumImageGen = "General Image: " + generalImage[MyPosition].ImageNumber.ToString();
                                if (!generalImage[MyPosition].forUpload)
                                {
                                    ImageUpload = "ic_upload_Car.png";
                                }
                                else
                                {
                                    // When forUpload is true the header takes the record's own
                                    // ImageUpload value instead of clearing it as sample mode
                                    // does.
                                    ImageUpload = generalImage[MyPosition].ImageUpload;
                                }
                            }
                            else
                            {
                                // The position is shifted past the images to index the videos:
                                // with 3 images and 2 videos, MyPosition 4 gives pos 1, the second
                                // video.
                                int pos = MyPosition;
                                if (generalImage != null)
                                {
                                    pos -= generalImage.Count();
                                }
                                if (generalVideo.Count() > pos)
                                {
                                    NumImageGen = "General Video: " + generalVideo[pos].VideoNumber.ToString();
                                    if (!generalVideo[pos].forUpload)
                                    {
                                        ImageUpload = "ic_upload_Car.png";
                                    }
                                    else
                                    {
                                        ImageUpload = generalVideo[pos].ImageUpload;
                                    }
                                }
                                else
                                {
                                    // A position past both lists is reset to the first entry and
                                    // the header is cleared.
                                    MyPosition = 0;
                                    NumImageGen = "";
                                    ImageUpload = "";
                                }
                              
                            }
                        }


                        // Every general entry has plot 0, so this stable sort leaves the
                        // images-then-videos order unchanged.
                        MyDataSource = carusel
                               .OrderBy(x => x.NumPlotCar)
                               .ToList();
                    }




                }
            }
            catch (Exception ex)
            {

                // The exception is logged to the console and reported through App Center Crashes
                // but not rethrown, so callers see the task complete normally.
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        #endregion

        #region Load objets DB
        /// <summary>
        /// Takes the trial and assessment ids from its arguments instead of the view model's
        /// current trial and Assesment.
        /// </summary>
        private async Task<List<GeneralImage>> LoadGeneralImageFromBD(long Idtrial, long IdAssessemnt)
        {
            List<GeneralImage> generalImage = new List<GeneralImage>();
            generalImage = await dataService.GetGeneralImageBD(Idtrial, IdAssessemnt);

            return generalImage;
        }
        /// <summary>
        /// Returns null, not an empty list, when the assessment or trial is missing; callers must
        /// check for null before iterating.
        /// </summary>
        private async Task<List<GeneralImage>> LoadGeneralImageFromBD()
        {
            if (Assesment == null || trial == null)
            {
                return null;
            }
            List<GeneralImage> generalImage = new List<GeneralImage>();
            generalImage = await dataService.GetGeneralImageBD(trial.Id, Assesment.Id);

            return generalImage;
        }

       

        /// <summary>
        /// Reads trial.Id and Assesment.Id without a null check, so it depends on the caller having
        /// checked both, as addDataCarosuel does first.
        /// </summary>
        private async Task<List<Sample>> LoadSamplesFromBD()
        {
            List<Sample> samples = new List<Sample>();
            samples = await dataService.GetSamplesBD(trial.Id, Assesment.Id);
            return samples;
        }
        #endregion
    }
}
