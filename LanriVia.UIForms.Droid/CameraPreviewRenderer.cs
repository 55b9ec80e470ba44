/*
 * Renders CameraPreview on Android as a shutter button, drives the device camera and turns each
 * shot into image files and local rows. OnElementChanged opens the camera and, for sample images,
 * picks the part rated and the first plot and sample to shoot; OnShutter starts a capture, and
 * OnPictureTaken asks for values before or after saving as CameraViewModel.VisualAssessmentCamera
 * says, stores the Sample and its values, then calls NextSample to move on. State comes from
 * CameraPreview's static fields (_trial, _assessment, _samples, _listNumPlots, _numPlot, _PR),
 * which must be set before the element attaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.CustomViews;
using LanriVia.UIForms.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Camera = Android.Hardware.Camera;

[assembly: ExportRenderer(typeof(CameraPreview), typeof(LanriVia.UIForms.Droid.CameraPreviewRenderer))]

namespace LanriVia.UIForms.Droid
{
    /// <summary>
    /// The rear camera of the camera page with its shutter. Each picture is stored in the app's image folder
    /// (with a low-resolution copy for the carousel) as the next sample of the plot and part rated set on the
    /// CameraPreview, or as the next general view of the assessment.
    /// </summary>
    public class CameraPreviewRenderer : ViewRenderer<CameraPreview, LinearLayout>, Camera.IPictureCallback
    {
        /// <summary>
        /// The device camera, opened when an element is attached, then stopped, released and set to
        /// null when the element goes away.
        /// </summary>
        private Camera camera;
        private DataService dataService;
        /// <summary>
        /// Part rated being photographed; null when the assessment has no combinations, which
        /// leaves plot null and the shutter doing nothing.
        /// </summary>
        private PartRated partRated;
        /// <summary>
        /// Samples per plot for partRated, never below 1, set by SelectPartRated.
        /// </summary>
        private long samplesPlot;
        /// <summary>
        /// Plot to photograph next; null once every plot in CameraPreview._listNumPlots has all its
        /// samples.
        /// </summary>
        private Plot plot;
        /// <summary>
        /// 1-based sample number inside plot, set by NextSample.
        /// </summary>
        private long numSample;
        /// <summary>
        /// True from the shutter tap until OnPictureTaken ends, so taps in between are dropped.
        /// </summary>
        private bool isTaking;

        public CameraPreviewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CameraPreview> e)
        {
            base.OnElementChanged(e);
            // With no new element the renderer is being detached: the camera is stopped and
            // released so it can be opened again.
            if (e.NewElement == null)
            {
                camera?.StopPreview();
                camera?.Release();
                camera = null;
                return;
            }
            // Each attach gets a new data service and a new layout holding only the shutter
            // button.
            dataService = new DataService();
            var shutter = new Android.Widget.Button(Context) { Text = "SHUTTER" };
            shutter.Click += OnShutter;
            var layout = new LinearLayout(Context);
            layout.AddView(shutter);
            SetNativeControl(layout);
            // Camera.Open() with no argument opens the first back-facing camera of the legacy
            // Android Camera API.
            camera = Camera.Open();
            camera.StartPreview();
            if (CameraPreview._isSampleImages)
            {
                // In sample mode the part rated and its samples per plot are set before any plot
                // is chosen, because NextSample counts by them.
                SelectPartRated();
                // With no part rated to rate there is nothing to photograph (shown as plots completed).
                if (partRated != null && CameraPreview._listNumPlots.Count > 0)
                {
                    // Starts at CameraPreview._numPlot when it is non-zero, else at the first
                    // number in _listNumPlots; a number matching no trial plot gives null.
                    plot = PlotOf(CameraPreview._numPlot != 0 ? CameraPreview._numPlot : long.Parse(CameraPreview._listNumPlots.First()));
                    NextSample();
                }
            }
        }

        /// <summary>
        /// Status text for the page, e.g. plot 101 and sample 2 give "camera: Plot 101 | Sample 2 |
        /// SSU/PR: " followed by the part rated name.
        /// </summary>
        public override string ToString()
        {
            if (!CameraPreview._isSampleImages)
            {
                return "camera: general view";
            }
            return plot == null ? "camera: plots completed" : "camera: Plot " + plot.Number + " | Sample " + numSample + " | SSU/PR: " + partRated?.Name;
        }

        private void OnShutter(object sender, EventArgs e)
        {
            // Taps during a capture, and taps in sample mode once no plot is left, are ignored.
            if (isTaking || (CameraPreview._isSampleImages && plot == null))
            {
                return;
            }
            isTaking = true;
            var properties = Xamarin.Forms.Application.Current.Properties;
            // The sound is on unless the app property "CheckedSound" exists and reads other than
            // "TRUE" in any letter case.
            camera.EnableShutterSound(!properties.ContainsKey("CheckedSound") || properties["CheckedSound"].ToString().ToUpper() == "TRUE");
            // The third argument is the JPEG callback, so OnPictureTaken receives the compressed
            // bytes; isTaking stays set until it ends.
            camera.TakePicture(null, null, this);
        }

        /// <summary>
        /// async void: nothing awaits it, so every exception is caught here, and the finally always
        /// frees the shutter again.
        /// </summary>
        public async void OnPictureTaken(byte[] data, Camera camera)
        {
            try
            {
                CameraViewModel cameraViewModel = MainViewModel.GetInstance().Camera;
                // "[]" is an empty JSON list; later a text longer than 2 characters means values
                // were given.
                string combinations = "[]";
                // "Before" asks for values before anything is saved, "After" saves the files first
                // and asks then; any other mode never asks.
                string mode = CameraViewModel.VisualAssessmentCamera;
                if (CameraPreview._isSampleImages && mode == "Before")
                {
                    combinations = await cameraViewModel.AskValues(partRated.Name, plot.Number, numSample, plot.TreatNumber, CameraPreview._DataCombination);
                    // A null answer (popup cancelled) drops the picture: nothing is saved and the
                    // same sample stays current.
                    if (combinations == null)
                    {
                        return;
                    }
                }
                // Pictures go to a "Pictures" folder under the app's personal folder, created when
                // missing.
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Pictures");
                Directory.CreateDirectory(folder);
                // The last known location may be null; latitude and longitude then fall back to 0
                // and altitude to null.
                Xamarin.Essentials.Location location = await Geolocation.GetLastKnownLocationAsync();
                // General view: the picture is saved as the assessment's next general image and no
                // sample changes.
                if (!CameraPreview._isSampleImages)
                {
                    await SaveGeneralImage(data, folder, location, cameraViewModel.DegreesImage);
                    return;
                }
                // Built from the same five parts as Sample.Id, e.g. trial 3, assessment 7, plot
                // 101, sample 2, part rated 5 give "IMG_3_7_101_2_5"; a retake of one sample
                // writes over its files.
                string name = "IMG_" + CameraPreview._trial.Id + "_" + CameraPreview._assessment.Id + "_" + plot.Number + "_" + numSample + "_" + partRated.Id;
                Sample sample = new Sample
                {
                    TrialId = CameraPreview._trial.Id,
                    AssessmentId = CameraPreview._assessment.Id,
                    PlotId = plot.Id,
                    PlotNumber = plot.Number,
                    SampleNumber = numSample,
                    TreatNumber = plot.TreatNumber,
                    PartRatedId = (int)partRated.Id,
                    PartRated = partRated.Name,
                    Combinations = combinations,
                    ImageUpload = "",
                    forUpload = true,
                    DegreesImage = cameraViewModel.DegreesImage,
                    Latitud = location?.Latitude ?? 0,
                    Longitude = location?.Longitude ?? 0,
                    Altitude = location?.Altitude
                };
                SaveFiles(data, folder, name, out string imageLocal, out string imageLocalLow);
                sample.ImageLocal = imageLocal;
                sample.ImageLocalLow = imageLocalLow;
                // In "After" mode a cancelled popup keeps the picture with "[]" as its values.
                if (mode == "After")
                {
                    sample.Combinations = await cameraViewModel.AskValues(partRated.Name, plot.Number, numSample, plot.TreatNumber, CameraPreview._DataCombination) ?? "[]";
                }
                // Values typed for this plot and sample and not sent yet go with the photo when the popup gave none.
                CombinationsBD typed = (await dataService.GetCombinationBD(sample.AssessmentId)).Find(c => c.PartRateId == partRated.Id && c.NumPlot == plot.Number && c.NumSample == numSample && !c.IsUpload);
                // Popup values win when longer than "[]"; otherwise values typed for the same part
                // rated, plot and sample and not uploaded yet are used, and with none the sample
                // keeps "[]".
                sample.Combinations = sample.Combinations.Length > 2 || typed == null ? sample.Combinations : typed.Combination;
                await dataService.InserOrReplaceSample(sample);
                // Only a sample with values gets a value row marked as the image's.
                if (sample.Combinations.Length > 2)
                {
                    // An existing row of typed values becomes the image's too (IsImage), so UploadAll sends its values with the photo only.
                    await dataService.InserOrReplaceCombination(new CombinationsBD
                    {
                        AssessmentId = sample.AssessmentId, PartRateId = partRated.Id, PartRated = partRated.Name, PlotId = plot.Id, NumPlot = plot.Number,
                        NumSample = numSample, NumTreatment = plot.TreatNumber, Combination = sample.Combinations, IsImage = true, IsUpload = false
                    });
                }
                // The shared list is what NextSample checks, so this sample now counts as having a
                // picture.
                CameraPreview._samples.Add(sample);
                NextSample();
            }
            catch (Exception ex)
            {
                // Failures are written to the console and sent to App Center Crashes, and the
                // camera stays usable.
                Console.WriteLine(ex.ToString());
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            finally
            {
                isTaking = false;
            }
        }

        private async System.Threading.Tasks.Task SaveGeneralImage(byte[] data, string folder, Xamarin.Essentials.Location location, string degreesImage)
        {
            List<GeneralImage> generalImages = await dataService.GetGeneralImageBD(CameraPreview._trial.Id, CameraPreview._assessment.Id);
            // The number is the smallest from 1 not used by this assessment's general images, e.g.
            // 1, 2 and 4 taken give 3, so a gap is filled first.
            long number = 1;
            while (generalImages.Any(g => g.ImageNumber == number))
            {
                number++;
            }
            // General files are named by trial, assessment and that number, e.g. "IMG_G_3_7_3".
            SaveFiles(data, folder, "IMG_G_" + CameraPreview._trial.Id + "_" + CameraPreview._assessment.Id + "_" + number, out string imageLocal, out string imageLocalLow);
            await dataService.Insert(new GeneralImage
            {
                TrialId = CameraPreview._trial.Id,
                AssessmentId = CameraPreview._assessment.Id,
                ImageNumber = number,
                ImageLocal = imageLocal,
                ImageLocalLow = imageLocalLow,
                ImageUpload = "",
                forUpload = true,
                DegreesImage = degreesImage,
                Latitud = location?.Latitude ?? 0,
                Longitude = location?.Longitude ?? 0,
                Altitude = location?.Altitude
            });
        }

        // The picture as taken, and a copy at a quarter of its size for the carousel.
        private static void SaveFiles(byte[] data, string folder, string name, out string imageLocal, out string imageLocalLow)
        {
            // Both paths share the folder and name, the low copy adding "_low"; existing files of
            // the same name are overwritten.
            imageLocal = System.IO.Path.Combine(folder, name + ".jpg");
            imageLocalLow = System.IO.Path.Combine(folder, name + "_low.jpg");
            File.WriteAllBytes(imageLocal, data);
            // The bytes are decoded only to build the low copy; integer division by 4 turns e.g.
            // 4000×3000 into 1000×750.
            Bitmap bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
            Bitmap low = Bitmap.CreateScaledBitmap(bitmap, bitmap.Width / 4, bitmap.Height / 4, true);
            using (FileStream stream = File.Create(imageLocalLow))
            {
                // The low copy is JPEG at quality 80; the full picture keeps the camera's own
                // bytes.
                low.Compress(Bitmap.CompressFormat.Jpeg, 80, stream);
            }
            // Recycle frees both bitmaps' native pixel memory now instead of at garbage
            // collection.
            bitmap.Recycle();
            low.Recycle();
        }

        // The part rated shown in the carousel, else the assessment's first one; its samples per plot come from its combinations.
        private void SelectPartRated()
        {
            // Every combination of every crop and organism of the assessment; an organism with
            // null Combinations adds none.
            List<Combination> combinations = CameraPreview._assessment.Crops.SelectMany(c => c.Organisms).SelectMany(o => o.Combinations ?? new Combination[0]).ToList();
            // The first part rated named like CameraPreview._PR, else the first one listed; null
            // when there are no combinations.
            partRated = combinations.Select(c => c.PartRated).FirstOrDefault(p => p.Name == CameraPreview._PR) ?? combinations.Select(c => c.PartRated).FirstOrDefault();
            // The largest Subsamples_number among that part rated's combinations, at least 1, e.g.
            // 3 and 5 give 5 and none gives 1.
            samplesPlot = Math.Max(1, combinations.Where(c => c.PartRated.Id == partRated?.Id).Select(c => c.Subsamples_number).DefaultIfEmpty(1).Max());
        }

        /// <summary>
        /// First trial plot with that number, or null when there is none.
        /// </summary>
        private Plot PlotOf(long number)
        {
            return CameraPreview._trial.Plots.FirstOrDefault(p => p.Number == number);
        }

        // The first sample number without a picture on the plot; once all its samples have one, the next plot.
        private void NextSample()
        {
            // Loops until a plot with a missing sample is found or no plot is left.
            while (plot != null)
            {
                numSample = 1;
                // Counts up past sample numbers that already have a real picture for this plot and
                // part rated, e.g. pictures for 1 and 2 but not 3 give 3; a gap is filled before
                // higher numbers.
                while (CameraPreview._samples.Any(s => s.PlotNumber == plot.Number && s.PartRatedId == partRated.Id && s.SampleNumber == numSample && s.ImageLocal != "NoImages.png"))
                {
                    numSample++;
                }
                // Within samplesPlot the plot still needs a picture and stays current.
                if (numSample <= samplesPlot)
                {
                    return;
                }
                // Otherwise the next plot in _listNumPlots is taken, and past the last one plot
                // becomes null; a plot whose number is not in the list gives -1 here, so the walk
                // restarts at the list's first plot.
                int index = CameraPreview._listNumPlots.IndexOf(plot.Number.ToString());
                plot = index + 1 < CameraPreview._listNumPlots.Count ? PlotOf(long.Parse(CameraPreview._listNumPlots[index + 1])) : null;
            }
        }
    }
}
