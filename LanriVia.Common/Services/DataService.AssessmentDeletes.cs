/*
 * Deletes an assessment's locally held sample images, general images and videos, and evaluation
 * combinations that are not yet uploaded, each after the user confirms through alert dialogs on
 * the main page. Sample deletion works one row at a time from the highest sample number down, and
 * after each delete it shifts the later samples in the same plot and rated part down by one to
 * close the gap. Image and video files are removed from disk only when running on Android. Errors
 * are reported to App Center Crashes and are not rethrown; the string-returning methods hand back
 * a status instead.
 */
using System;
using SQLite;
using LanriVia.Common.Models;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using System.IO;
using Microsoft.AppCenter.Crashes;

namespace LanriVia.Common.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Runs up to two confirmations: one for sample images, then one for unuploaded
        /// evaluations. Declining the first returns at once, so the evaluation step is never
        /// offered. Returns nothing; the outcome is shown only through dialogs.
        /// </summary>
        public async Task DeleteAllSamplesAssessment(long assessmentId)
        {
            try
            {
                // Stays "NoDelete" unless at least one of the two stages deletes something. It
                // decides whether the closing "no Samples" alert appears.
                string statusDel = "NoDelete";
                // Only samples still marked for upload and holding a real image are candidates;
                // rows whose ImageLocal is the 'NoImages.png' placeholder are left alone.
                var sampleList = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId=?) AND (forUpload == true) AND (ImageLocal != 'NoImages.png'))", assessmentId);
                if (sampleList.Count > 0)
                {
                    var answer = await Application.Current.MainPage.DisplayAlert("Delete all Samples", "Are you sure you want to delete all Sample images in this Assessment (already uploaded images will still be shown in the carrussel)", "Yes", "No");
                    if (answer)
                    {
                        // Highest sample numbers first: renumbering only moves samples above the
                        // deleted one, so the numbers read for the samples still to delete stay
                        // right.
                        foreach (var sample in sampleList.OrderByDescending(s => s.SampleNumber))
                        {
                            // The row is matched by its image path, so any other row sharing that
                            // path is removed too.
                            await connection.ExecuteAsync("delete from [Sample] where ImageLocal=?", sample.ImageLocal);
                            // Looks up the later samples in the same assessment, plot and rated
                            // part as the deleted sample. These rows are then shifted down by one.
                            var samplesAfterDelete = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId==?) AND (PlotNumber==?) AND (SampleNumber > ?) AND (PartRatedId==?))", sample.AssessmentId, sample.PlotNumber, sample.SampleNumber, sample.PartRatedId);
                            // The update loop reads SampleNumber from this list, so each update
                            // targets the number a row had before this loop changed anything.
                            var laterSamples = samplesAfterDelete.Select(t => new Sample
                            {
                                TrialId = t.TrialId,
                                AssessmentId = t.AssessmentId,
                                ImageLocal = t.ImageLocal,
                                ImageLocalLow = t.ImageLocalLow,
                                ImageUpload = t.ImageUpload,
                                PartRated = t.PartRated,
                                PlotId = t.PlotId,
                                PlotNumber = t.PlotNumber,
                                SampleNumber = t.SampleNumber,
                                TreatNumber = t.TreatNumber,
                                Block = t.Block,
                                ColumnNumber = t.ColumnNumber,
                                Combinations = t.Combinations,
                                PartRatedId = t.PartRatedId,
                                forUpload = t.forUpload,
                                DegreesImage = t.DegreesImage,
                                Altitude = t.Altitude,
                                Longitude = t.Longitude,
                                Latitud = t.Latitud
                            }).ToList();
                            foreach (var item in laterSamples)
                            {
                                // Example: if the deleted sample was 2 and the later rows 3, 4 and
                                // 5 are taken in that order, they become 2, 3 and 4.
                                long newNumber = item.SampleNumber - 1;
                                await connection.QueryAsync<Sample>("update [Sample] set  SampleNumber = ? where ((AssessmentId==?) AND (PartRatedId==?) AND (PlotNumber==?) AND (SampleNumber==?))", newNumber, item.AssessmentId, item.PartRatedId, item.PlotNumber, item.SampleNumber);
                            }
                            
                            // Files are deleted only on Android. On other platforms the database
                            // row goes but the file at ImageLocal is kept.
                            if (Device.RuntimePlatform == Device.Android)//android
                            {
                                if (File.Exists(sample.ImageLocal))
                                {
                                    File.Delete(sample.ImageLocal);
                                }
                            }
                            // Called with the deleted sample's own keys and its original number,
                            // after the later samples have already been shifted down.
                            await CombinationNoImage(sample.AssessmentId,sample.PartRatedId,sample.PlotNumber,sample.SampleNumber);
                        }
                        // Set once after the loop, so any confirmed and non-empty image stage
                        // counts as a deletion, whatever the evaluation stage does next.
                        statusDel = "DeleteSamples";
                    }
                    else
                    {
                        // Leaves the method entirely, skipping both the evaluation stage and the
                        // closing alert.
                        return;
                    }
                }
                // This stage runs when there were no images, or after the images were deleted.
                // Only combinations with no image and no upload are considered.
                var pendingCombinations = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId=?) AND (IsImage == false) AND (IsUpload == false))", assessmentId);
                if (pendingCombinations.Count > 0)
                {
                    var deleteEvaluations = await Application.Current.MainPage.DisplayAlert("Delete all Samples", "Are you sure you want to delete all Sample evaluations in this Assessment?", "Yes", "No");
                    if (deleteEvaluations)
                    {
                        // The delete uses the same filter as the query above, so it removes
                        // exactly the rows that were counted.
                        await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId==?) AND (IsImage == false) AND (IsUpload == false))", assessmentId);
                        statusDel = "DeleteSamples";
                    }
                }
                // Also reached when combinations existed but the user declined and no images were
                // deleted; the "no Samples" alert then still appears.
                if (statusDel == "NoDelete")
                {
                    await Application.Current.MainPage.DisplayAlert("Delete all Samples", "There are no Samples to delete", "Accept");
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Returns "No_Image" when no candidate samples exist, "No_Delete" when the user declines
        /// or an exception occurs, and "Delete" after processing. The caller supplies the text of
        /// the first dialog.
        /// </summary>
        public async Task<string> DeleteImagesAssessment(long assessmentId, string message)
        {
            try
            {
                // Uses the same candidate filter as DeleteAllSamplesAssessment: marked for upload
                // and not the placeholder image.
                var sampleList = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId=?) AND (forUpload == true) AND (ImageLocal != 'NoImages.png'))", assessmentId);
                if (sampleList.Count > 0)
                {
                    var deleteImages = await Application.Current.MainPage.DisplayAlert("Delete images", message, "Yes", "No");
                    if (deleteImages)
                    {
                        // Asked once, before the loop. The single answer applies to every sample
                        // deleted below.
                        var deleteEvaluations = await Application.Current.MainPage.DisplayAlert("Delete combinations", "Do you want to delete also the evaluations associated with the image?", "Yes", "No");
                        foreach (var sample in sampleList.OrderByDescending(s => s.SampleNumber))
                        {
                            await connection.ExecuteAsync("delete from [Sample] where ImageLocal=?", sample.ImageLocal);
                            // Same renumbering lookup as in DeleteAllSamplesAssessment, in the
                            // same order, keyed on the deleted sample.
                            var samplesAfterDelete = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId==?) AND (PlotNumber==?) AND (SampleNumber > ?) AND (PartRatedId==?))", sample.AssessmentId, sample.PlotNumber, sample.SampleNumber, sample.PartRatedId);
                            var laterSamples = samplesAfterDelete.Select(t => new Sample
                            {
                                TrialId = t.TrialId,
                                AssessmentId = t.AssessmentId,
                                ImageLocal = t.ImageLocal,
                                ImageLocalLow = t.ImageLocalLow,
                                ImageUpload = t.ImageUpload,
                                PartRated = t.PartRated,
                                PlotId = t.PlotId,
                                PlotNumber = t.PlotNumber,
                                SampleNumber = t.SampleNumber,
                                TreatNumber = t.TreatNumber,
                                Block = t.Block,
                                ColumnNumber = t.ColumnNumber,
                                Combinations = t.Combinations,
                                PartRatedId = t.PartRatedId,
                                forUpload = t.forUpload,
                                DegreesImage = t.DegreesImage,
                                Altitude = t.Altitude,
                                Longitude = t.Longitude,
                                Latitud = t.Latitud
                            }).ToList();
                            foreach (var item in laterSamples)
                            {
                                long newNumber = item.SampleNumber - 1;
                                await connection.QueryAsync<Sample>("update [Sample] set  SampleNumber = ? where ((AssessmentId==?) AND (PartRatedId==?) AND (PlotNumber==?) AND (SampleNumber==?))", newNumber, item.AssessmentId, item.PartRatedId, item.PlotNumber, item.SampleNumber);
                            }
                            
                            if (Device.RuntimePlatform == Device.Android)//android
                            {
                                if (File.Exists(sample.ImageLocal))
                                {
                                    File.Delete(sample.ImageLocal);
                                }
                            }
                            if (deleteEvaluations)
                            {
                                // Combinations use their own column names (PartRateId, NumPlot,
                                // NumSample). They are matched on the deleted sample's original
                                // number, not on the shifted numbers of the later samples.
                                await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", sample.AssessmentId, sample.PartRatedId, sample.PlotNumber, sample.SampleNumber);
                            }

                        }
                        // Returned even when some rows were already gone, because the outcome of
                        // each individual delete is not checked.
                        return "Delete";
                    }
                    else
                    {
                        return "No_Delete";
                    }
                }
                else
                {
                    return "No_Image";
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // An exception partway through the loop still gives "No_Delete", even though
                // earlier samples may already be deleted.
                return "No_Delete";
            }
        }
        /// <summary>
        /// One confirmation covers both general images and general videos. Returns "Delete" if
        /// anything was removed, "No_Delete" on a declined dialog, "No_Image" when nothing matched,
        /// and "Error" on an exception.
        /// </summary>
        public async Task<string> DeleteImagesVideosGenAssessment(long assessmentId, string message)
        {
            try
            {
                // Records whether the user has already agreed, so that the video stage does not
                // ask a second time.
                Boolean confirmed = false;
                // Stays "No_Image" when both lists are empty, and is set to "Delete" once the
                // first row is removed.
                string result = "No_Image";

                var listImages = await connection.QueryAsync<GeneralImage>("Select * from [GeneralImage] where ((AssessmentId=?) AND (forUpload == true))", assessmentId);
                if (listImages.Count > 0)
                {
                    confirmed = true;
                    // Shown only when images exist. Declining here returns before the videos are
                    // even queried.
                    var answer = await Application.Current.MainPage.DisplayAlert("Delete All General Views", message, "Yes", "No");
                    if (answer)
                    {
                        // Unlike samples, general images carry no numbering to shift, so they are
                        // removed in query order.
                        foreach (var image in listImages)
                        {
                            await connection.ExecuteAsync("delete from [GeneralImage] where ImageLocal=?", image.ImageLocal);

                            if (Device.RuntimePlatform == Device.Android)//android
                            {
                                if (File.Exists(image.ImageLocal))
                                {
                                    File.Delete(image.ImageLocal);
                                }
                                // Each general image may have a low-resolution copy, and that file
                                // is removed as well.
                                if (File.Exists(image.ImageLocalLow))
                                {
                                    File.Delete(image.ImageLocalLow);
                                }
                            }
                            result = "Delete";
                        }
                    }
                    else
                    {
                        // Declining here also leaves every general video in place.
                        return "No_Delete";
                    }
                }
                var listVideos = await connection.QueryAsync<GeneralVideo>("Select * from [GeneralVideo] where ((AssessmentId=?) AND (forUpload == true))", assessmentId);
                if (listVideos.Count > 0)
                {
                    // Asks only when there were no images, because image deletion already sets
                    // confirmed.
                    if (!confirmed)
                    {
                        var answer = await Application.Current.MainPage.DisplayAlert("Delete All General Views", message, "Yes", "No");
                        if (answer)
                        {
                            confirmed = true;
                        }
                        else
                        {
                            return "No_Delete";
                        }
                    }
                    
                    // Reached only with confirmed true. Both earlier paths either set it or return.
                    if (confirmed)
                    {
                        foreach (var video in listVideos)
                        {
                            // Video rows store their file path in an ImageLocal column too, and
                            // they are matched on it.
                            await connection.ExecuteAsync("delete from [GeneralVideo] where ImageLocal=?", video.ImageLocal);

                            if (Device.RuntimePlatform == Device.Android)//android
                            {
                                if (File.Exists(video.ImageLocal))
                                {
                                    File.Delete(video.ImageLocal);
                                }
                                if (File.Exists(video.ImageLocalLow))
                                {
                                    File.Delete(video.ImageLocalLow);
                                }
                            }
                            result = "Delete";
                        }
                    }
                }
                // The informational alert appears only when both lists were empty; in that case
                // result is still "No_Image".
                if (listImages.Count == 0 && listVideos.Count == 0)
                {
                    await Application.Current.MainPage.DisplayAlert("Delete All General Views", "There are no General Images or Videos to delete", "Accept");
                }

                return result;
                
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return "Error";
            }
        }
        /// <summary>
        /// Deletes all of the assessment's unuploaded evaluations that have no image, in one
        /// statement. Returns "Delete" on success, "Cancel" when the user declines, and "No_Delete"
        /// when nothing matches or an exception occurs.
        /// </summary>
        public async Task<string> DeleteCombinationsNoImageAssessment(long assessmentId, string message)
        {
            try
            {
                // Same filter as the evaluation stage in DeleteAllSamplesAssessment; combinations
                // with an image, or already uploaded, are kept.
                var combinations = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId=?) AND (IsImage == false) AND (IsUpload == false))", assessmentId);
                if (combinations.Count > 0)
                {
                    var result = await Application.Current.MainPage.DisplayAlert("Delete all Samples", message, "Yes", "No");
                    if (result)
                    {
                        await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId==?) AND (IsImage == false) AND (IsUpload == false))", assessmentId);
                        // The confirmation alert is awaited before returning, so the caller
                        // continues only after the user dismisses it.
                        await Application.Current.MainPage.DisplayAlert("Delete all Samples", "Delete all Sample evaluations in this Assessment", "Accept");
                        return "Delete";
                    }
                    else
                    {
                        return "Cancel";
                    }
                }
                else
                {
                    // "No_Delete" here means there was nothing to delete. It differs from
                    // "Cancel", which means the user declined.
                    return "No_Delete";
                }
               
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return "No_Delete";
            }
        }
    }
}
