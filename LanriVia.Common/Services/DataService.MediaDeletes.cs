/*
 * Reads locally stored assessments and removes sample images, general images and videos from the
 * SQLite store through the shared connection, keeping sample numbering and combination rows in
 * step. The two assessment readers turn AssesmentBD rows into Assesment objects. In those rows,
 * crops and rated parts are JSON text and sample types are a comma-separated string. The sample
 * deleters remove Sample rows by image path. They then delete the CombinationsBD rows keyed by
 * assessment, part, plot and sample number, pass those keys to CombinationNoImage, or renumber
 * them. The trial-wide deleters may ask the user through a Xamarin.Forms alert first and report
 * the outcome as a string, and every public method catches its own exceptions and reports them to
 * App Center Crashes instead of throwing.
 */
using LanriVia.Common.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace LanriVia.Common.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Builds the list of non-cancelled assessments whose SaveSer column matches true, calling
        /// UpadateAssessment for each one it returns. The SQL text is built by concatenating
        /// true.ToString(), so the clause reads SaveSer=True.
        /// </summary>
        public async Task<List<Assesment>> UpdateAssessmentPendingUpload()
        {
            try
            {
                var storedRows = await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where SaveSer=" + true.ToString());
                // Copies each row field by field into a fresh AssesmentBD; the loop below reads
                // only from these copies.
                List<AssesmentBD> assessmentBDs = storedRows.ToArray().Select(t => new AssesmentBD()
                {
                    CodeTrial = t.CodeTrial,
                    Comment = t.Comment,
                    Crops = t.Crops,
                    EvDate=t.EvDate,
                    EvNumber = t.EvNumber,
                    Id = t.Id,
                    NumImages = t.NumImages,
                    NumPlots = t.NumPlots,
                    NumPlotsWithImages = t.NumPlotsWithImages,
                    NumPlotsWithAssessments = t.NumPlotsWithAssessments,
                    CopyId = t.CopyId,
                    CancelAssessment = t.CancelAssessment,
                    PartsRated = t.PartsRated,
                    SampleTypes=t.SampleTypes,
                    State = t.State,
                    TrialId = t.TrialId,
                    Use = t.Use,
                    User = t.User,
                    SaveSer = t.SaveSer
                }).ToList();
                List<Assesment> pendingAssessments = new List<Assesment>();
                if(assessmentBDs !=null && assessmentBDs.Count>0)
                {
                    foreach(AssesmentBD assessmentBD in assessmentBDs)
                    {
                        // Cancelled rows are skipped entirely: they are left out of the result and
                        // UpadateAssessment is not called for them.
                        if(!assessmentBD.CancelAssessment)
                        {
                            Assesment assessment = new Assesment();
                            assessment.CodeTrial = assessmentBD.CodeTrial;
                            assessment.Comment = assessmentBD.Comment;
                            // Crops and PartsRated are stored as JSON text and deserialized into
                            // arrays here; malformed JSON makes Json.NET throw, and the whole
                            // method then returns null.
                            assessment.Crops = JsonConvert.DeserializeObject<Crop[]>(assessmentBD.Crops); 
                            assessment.EvDate = assessmentBD.EvDate;
                            assessment.EvNumber = assessmentBD.EvNumber;
                            assessment.Id = assessmentBD.Id;
                            assessment.NumImages = assessmentBD.NumImages;
                            assessment.NumPlots = assessmentBD.NumPlots;
                            assessment.NumPlotsWithImages = assessmentBD.NumPlotsWithImages;
                            assessment.NumPlotsWithAssessments = assessmentBD.NumPlotsWithAssessments;
                            assessment.CopyId = assessmentBD.CopyId;
                            assessment.CancelAssessment = assessmentBD.CancelAssessment;
                            assessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(assessmentBD.PartsRated);
                            // SampleTypes is a comma-separated string, so "A,B" becomes a
                            // two-element array. A null value makes Split throw, which also ends
                            // in a null result.
                            assessment.SampleTypes = (assessmentBD.SampleTypes).Split(',');
                            assessment.State = assessmentBD.State;
                            assessment.TrialId = assessmentBD.TrialId;
                            assessment.Use = assessmentBD.Use;
                            assessment.User = assessmentBD.User;
                            assessment.SaveSer = assessmentBD.SaveSer;
                            pendingAssessments.Add(assessment);
                            // Called only after the assessment has been added to the result, with
                            // its id, number, date and comment plus false.
                            UpadateAssessment(assessmentBD.Id, assessmentBD.EvNumber, assessmentBD.EvDate, assessmentBD.Comment,false);
                        }
                    }
                }
                return pendingAssessments;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // A null return means failure. A successful call with nothing pending returns an
                // empty list instead, so callers must handle both.
                return null;
            }
        }
        /// <summary>
        /// Returns every assessment with CopyId above zero, converted the same way as in
        /// UpdateAssessmentPendingUpload but with cancelled ones included. GetAllAssessments is
        /// awaited after the list is built and its result is not used here. An exception from it,
        /// like any other, turns the return into null.
        /// </summary>
        public async Task<List<Assesment>> GetAssessmentPendingCopy()
        {
            try
            {
                // CopyId > 0 leaves out both zero and negative values.
                var storedRows = await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where CopyId > 0");
                List<AssesmentBD> assessmentBDs = storedRows.ToArray().Select(t => new AssesmentBD()
                {
                    CodeTrial = t.CodeTrial,
                    Comment = t.Comment,
                    Crops = t.Crops,
                    EvDate = t.EvDate ,
                    EvNumber = t.EvNumber,
                    Id = t.Id,
                    NumImages = t.NumImages,
                    NumPlots = t.NumPlots,
                    NumPlotsWithImages = t.NumPlotsWithImages,
                    NumPlotsWithAssessments = t.NumPlotsWithAssessments,
                    CopyId = t.CopyId,
                    CancelAssessment=t.CancelAssessment,
                    PartsRated =t.PartsRated,
                    SampleTypes = t.SampleTypes,
                    State = t.State,
                    TrialId = t.TrialId,
                    Use = t.Use,
                    User = t.User,
                    SaveSer = t.SaveSer
                }).ToList();
                List<Assesment> pendingCopies = new List<Assesment>();
                if (assessmentBDs != null && assessmentBDs.Count > 0)
                {
                    foreach (AssesmentBD assessmentBD in assessmentBDs)
                    {
                        Assesment assessment = new Assesment();
                        assessment.CodeTrial = assessmentBD.CodeTrial;
                        assessment.Comment = assessmentBD.Comment;
                        assessment.Crops = JsonConvert.DeserializeObject<Crop[]>(assessmentBD.Crops);
                        assessment.EvDate = assessmentBD.EvDate;
                        assessment.EvNumber = assessmentBD.EvNumber;
                        assessment.Id = assessmentBD.Id;
                        assessment.NumImages = assessmentBD.NumImages;
                        assessment.NumPlots = assessmentBD.NumPlots;
                        assessment.NumPlotsWithImages = assessmentBD.NumPlotsWithImages;
                        assessment.NumPlotsWithAssessments = assessmentBD.NumPlotsWithAssessments;
                        assessment.CopyId = assessmentBD.CopyId;
                        assessment.CancelAssessment = assessmentBD.CancelAssessment;
                        assessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(assessmentBD.PartsRated);
                        // Same comma split as above; a null SampleTypes throws and the method
                        // returns null.
                        assessment.SampleTypes = (assessmentBD.SampleTypes).Split(',');
                        assessment.State = assessmentBD.State;
                        assessment.TrialId = assessmentBD.TrialId;
                        assessment.Use = assessmentBD.Use;
                        assessment.User = assessmentBD.User;
                        assessment.SaveSer = assessmentBD.SaveSer;
                        pendingCopies.Add(assessment);
                    }
                }
                await GetAllAssessments();
                return pendingCopies;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
        /// <summary>
        /// Removes every Sample row whose ImageLocal equals imageSource, then decides what happens
        /// to the evaluation stored for that sample in CombinationsBD. With imageSample true, the
        /// user is asked only when such combination rows exist: Yes deletes them, No hands the keys
        /// to CombinationNoImage. With imageSample false, CombinationNoImage is called without
        /// asking. The image file itself is not deleted here, and nothing happens when no Sample
        /// row matches.
        /// </summary>
        public async Task DeleteImageSample(string imageSource, bool imageSample)
        {
            try
            {
                List<Sample> storedSamples = await connection.QueryAsync<Sample>("Select * from [Sample] where ImageLocal=?", imageSource);
                if (storedSamples.Count > 0)
                {
                    // All rows with this path are deleted before the copy below is made from the
                    // rows read earlier.
                    await connection.ExecuteAsync("delete from [Sample] where ImageLocal=?", imageSource);
                    // deletedSamples has at least one element here, since storedSamples was non-empty. When
                    // several samples share the same ImageLocal, all of them are deleted, but only
                    // the first one's keys drive the combination handling.
                    List<Sample> deletedSamples = storedSamples.Select(t => new Sample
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
                        Latitud=t.Latitud
                    }).ToList();
                    if (deletedSamples != null)
                    {
                        if (imageSample == true)
                        {
                            // CombinationsBD names its columns PartRateId, NumPlot and NumSample;
                            // they are matched against the sample's PartRatedId, PlotNumber and
                            // SampleNumber.
                            List<CombinationsBD> combinations = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", deletedSamples[0].AssessmentId, deletedSamples[0].PartRatedId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber);
                            // When the sample has no stored evaluation, nothing more is done and
                            // CombinationNoImage is not called.
                            if (combinations.Count > 0)
                            {
                                // The prompt needs Application.Current.MainPage to be set, and the
                                // method waits here until the user answers.
                                bool deleteEvaluation = await Application.Current.MainPage.DisplayAlert("Delete Sample", "Do you want to delete also the sample evaluation?", "Yes", "No");
                                if (deleteEvaluation== true)
                                {
                                    // The delete runs through QueryAsync, and the list it returns
                                    // is ignored.
                                    await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", deletedSamples[0].AssessmentId, deletedSamples[0].PartRatedId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber);
                                }
                                else
                                {
                                    await CombinationNoImage(deletedSamples[0].AssessmentId, deletedSamples[0].PartRatedId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber);
                                }
                            }
                        }
                        else
                        {
                            // On this path CombinationNoImage is called even if no combination row
                            // exists for these keys.
                            await CombinationNoImage(deletedSamples[0].AssessmentId, deletedSamples[0].PartRatedId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber);
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Removes every GeneralImage row whose ImageLocal equals imageSource. The rows are read as
        /// Sample objects, which sqlite-net fills by matching column names, and only their count is
        /// used. The file on disk is left in place.
        /// </summary>
        public async Task DeleteImageGeneral(string imageSource, bool imageSample)//para quitar la imagen general
        {
            try
            {
                List<Sample> storedImages = await connection.QueryAsync<Sample>("Select * from [GeneralImage] where ImageLocal=?", imageSource);
                if (storedImages.Count > 0)
                {
                    await connection.ExecuteAsync("delete from [GeneralImage] where ImageLocal=?", imageSource);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Removes every GeneralVideo row whose ImageLocal equals videoSource and, on Android only,
        /// the file at that path. On other platforms, or when no row matches, the file stays on
        /// disk.
        /// </summary>
        public async Task DeleteVideo(string videoSource)
        {
            try
            {
                List<GeneralVideo>  storedVideos = await connection.QueryAsync<GeneralVideo>("Select * from [GeneralVideo] where ImageLocal=?", videoSource);
                if (storedVideos.Count > 0)
                {
                    await connection.ExecuteAsync("delete from [GeneralVideo] where ImageLocal=?", videoSource);
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if(File.Exists(videoSource))
                        {
                            File.Delete(videoSource);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Removes an image by path from whichever table holds it. Sample rows are tried first.
        /// They are deleted together with the evaluation stored for that sample number, and the
        /// later samples of the same assessment, plot and part are renumbered down by one in both
        /// Sample and CombinationsBD. On Android the file is then deleted. Only when no Sample row
        /// matches is GeneralImage tried, and its row and Android file are removed.
        /// </summary>
        public async Task updateImageSample(string imageSource) //para quitar la imagen de sample
        {
            try
            {
                List<Sample> storedSamples = await connection.QueryAsync<Sample>("Select * from [Sample] where ImageLocal=?", imageSource);
                if (storedSamples.Count > 0)
                {
                    // Every Sample row with this path is deleted, and the first one read supplies
                    // the keys for the steps below.
                    await connection.ExecuteAsync("delete from [Sample] where ImageLocal=?", imageSource);
                    List<Sample> deletedSamples = storedSamples.Select(t => new Sample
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
                        Latitud=t.Latitud
                    }).ToList();
                    // Later samples share the deleted sample's assessment, plot and part and have
                    // a strictly higher SampleNumber, so the deleted number itself is not matched.
                    List<Sample> laterSampleRows = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId==?) AND (PlotNumber==?) AND (SampleNumber > ?) AND (PartRatedId==?))", deletedSamples[0].AssessmentId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber, deletedSamples[0].PartRatedId);
                    List<Sample> laterSamples = laterSampleRows.Select(t => new Sample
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
                        Latitud=t.Latitud
                    }).ToList();
                    // The deleted sample's evaluation goes with it, so the next sample's
                    // combinations do not land on a number that still holds it.
                    await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", deletedSamples[0].AssessmentId, deletedSamples[0].PartRatedId, deletedSamples[0].PlotNumber, deletedSamples[0].SampleNumber);
                    // Renumbering closes the gap left by the deleted sample. For example, if a
                    // plot and part have samples 1, 2, 3 and 4, deleting 2 turns 3 into 2 and 4
                    // into 3. Each update matches on the number read into laterSamples before the loop
                    // started.
                    foreach (var laterSample in laterSamples)
                    {
                        long newSampleNumber = laterSample.SampleNumber - 1;
                        // Sample and CombinationsBD rows are renumbered with the same old and new
                        // values, so each evaluation stays attached to its sample.
                        await connection.QueryAsync<Sample>("update [Sample] set  SampleNumber = ? where ((AssessmentId==?) AND (PartRatedId==?) AND (PlotNumber==?) AND (SampleNumber==?))", newSampleNumber, laterSample.AssessmentId, laterSample.PartRatedId, laterSample.PlotNumber, laterSample.SampleNumber);
                        await connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set NumSample = ? where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", newSampleNumber, laterSample.AssessmentId, laterSample.PartRatedId, laterSample.PlotNumber, laterSample.SampleNumber);
                    }
                    // The file is removed only after all database changes, so an exception before
                    // this point leaves it on disk.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if (File.Exists(imageSource))
                        {
                            File.Delete(imageSource);
                        }
                    }
                }
                else
                {
                    // Reached only when no Sample row used this path.
                    List<GeneralImage> storedImages = await connection.QueryAsync<GeneralImage>("Select * from [GeneralImage] where ImageLocal=?", imageSource);
                    if (storedImages.Count > 0)
                    {
                        await connection.ExecuteAsync("delete from [GeneralImage] where ImageLocal=?", imageSource);
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            if (File.Exists(imageSource))
                            {
                                File.Delete(imageSource);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Deletes the assessment's CombinationsBD rows that have IsImage and IsUpload both false,
        /// after asking the user only when bMessage is true. Returns "Delete" after deleting and
        /// "Cancel" when the user answers No. It returns "No_Delete" both when nothing matches and
        /// when an exception occurs, so callers cannot tell those two apart. The other trial
        /// methods in this file spell their refusal result "NoDelete".
        /// </summary>
        public async Task<string> DeleteCombinationsNoImageTrial(long assessId, string message, bool bMessage)
        {
            try
            {
                List<CombinationsBD> pendingCombinations = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId=?) AND (IsImage == false) AND (IsUpload == false))", assessId);
                if (pendingCombinations.Count > 0)
                {
                    // result stays true when no prompt is shown, so the delete goes ahead without
                    // asking.
                    var result=true;
                    if(bMessage==true)
                    {
                        result = await Application.Current.MainPage.DisplayAlert("Delete all Samples",message,"Yes", "No");
                    }
                    if(result==true)
                    {
                        await connection.QueryAsync<CombinationsBD>("Delete from [CombinationsBD] where ((AssessmentId=?) AND (IsImage == false) AND (IsUpload == false))", assessId);
                        return "Delete";
                    }
                    else
                    {
                        return "Cancel";
                    }                    
                }
                // Reached when the assessment has no combination rows that are both without image
                // and not uploaded.
                return "No_Delete";
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return "No_Delete";
            }
        }
        /// <summary>
        /// Deletes every image sample of the trial marked forUpload, except rows whose ImageLocal
        /// is 'NoImages.png', after an optional prompt. For each one it calls CombinationNoImage,
        /// removes the Sample rows sharing its path, renumbers the later samples in both tables
        /// and, on Android, deletes the file. Returns "Delete", "NoDelete" when the user refuses,
        /// "NoImage" when nothing matches, and "Error" on an exception. Work done before an
        /// exception is not undone, because each step runs as a separate statement.
        /// </summary>
        public async Task<String> DeleteImagesTrial(long trialId, string message, bool bMessage)
        {
            try
            {
                List<Sample> samplesForUpload = await connection.QueryAsync<Sample>("Select * from [Sample] where ((TrialId == ?) AND (forUpload == true) AND (ImageLocal != 'NoImages.png'))", trialId);
                if (samplesForUpload.Count > 0)
                {
                    var result = true;
                    if (bMessage == true)
                    {
                        result = await Application.Current.MainPage.DisplayAlert("Delete all Samples", message, "Yes", "No");
                    }
                    if (result == true)
                    {
                        // Highest sample numbers first: renumbering only moves samples above the
                        // deleted one, so the numbers read for the samples still to delete stay
                        // right.
                        foreach (Sample sample in samplesForUpload.OrderByDescending(s => s.SampleNumber))
                        {
                            // The image is taken off this sample's values before the later samples
                            // move onto its number.
                            await CombinationNoImage(sample.AssessmentId, sample.PartRatedId, sample.PlotNumber, sample.SampleNumber);
                            // Deletes by path alone, so any other Sample row pointing to the same
                            // file goes too.
                            await connection.ExecuteAsync("delete from [Sample] where ImageLocal=?", sample.ImageLocal);
                            // Example: samples 1 to 5 exist in one plot and part, and 2 and 4 are
                            // to be deleted. Sample 4 goes first and 5 becomes 4; then 2 goes, 3
                            // becomes 2, and the former 5 becomes 3. Later samples found here are
                            // only rows left out of samplesForUpload, because higher-numbered
                            // marked ones in the same group were already deleted.
                            List<Sample> laterSampleRows = await connection.QueryAsync<Sample>("Select * from [Sample] where ((AssessmentId==?) AND (PlotNumber==?) AND (SampleNumber > ?) AND (PartRatedId==?))", sample.AssessmentId, sample.PlotNumber, sample.SampleNumber, sample.PartRatedId);
                            List<Sample> laterSamples = laterSampleRows.Select(t => new Sample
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
                                Latitud=t.Latitud
                            }).ToList();
                            foreach (var laterSample in laterSamples)
                            {
                                long newSampleNumber = laterSample.SampleNumber - 1;
                                await connection.QueryAsync<Sample>("update [Sample] set  SampleNumber = ? where ((AssessmentId==?) AND (PartRatedId==?) AND (PlotNumber==?) AND (SampleNumber==?))", newSampleNumber, laterSample.AssessmentId, laterSample.PartRatedId, laterSample.PlotNumber, laterSample.SampleNumber);
                                await connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set NumSample = ? where ((AssessmentId==?) AND (PartRateId==?) AND (NumPlot==?) AND (NumSample==?))", newSampleNumber, laterSample.AssessmentId, laterSample.PartRatedId, laterSample.PlotNumber, laterSample.SampleNumber);
                            }
                            // Android only; on other platforms the image files stay on disk.
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                if (File.Exists(sample.ImageLocal))
                                {
                                    File.Delete(sample.ImageLocal);
                                }
                            }
                        }
                        return "Delete";
                    }
                    else
                    {
                        return "NoDelete";
                    }
                }
                return "NoImage";
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return "Error";
            }
        }
        /// <summary>
        /// Deletes the trial's general images and videos marked forUpload, asking the user at most
        /// once when bMessage is true. Images go first, and answering No there returns "NoDelete"
        /// before any video is looked at. If there were no images, the prompt is shown for the
        /// videos instead. On Android, both the ImageLocal and ImageLocalLow files of each row are
        /// removed. Returns "Delete" when anything was deleted, "NoImage" when neither table had
        /// matching rows, and "Error" on an exception, keeping whatever was already deleted.
        /// </summary>
        public async Task<String> DeleteImagesVideosGenTrial(long trialId, string message, bool bMessage)
        {
            try
            {
                // Stays "NoImage" only if both queries come back empty.
                string valueReturn = "NoImage";
                // imagesFound records that general images were found, so a single prompt covers both the
                // images and the videos.
                bool imagesFound = false;
                List<GeneralImage> generalimage = await connection.QueryAsync<GeneralImage>("Select * from [GeneralImage] where ((TrialId=?) AND (forUpload == true))", trialId);
                if (generalimage.Count > 0)
                {
                    imagesFound = true;
                    var result = true;
                    if (bMessage == true)
                    {
                        result = await Application.Current.MainPage.DisplayAlert("Delete All General Views", message, "Yes", "No");
                        // Clearing bMessage also stops any later prompt in this call.
                        bMessage = false;
                    }
                    if (result == true)
                    {
                        foreach (GeneralImage image in generalimage)
                        {
                            // Deletes by path, so every GeneralImage row sharing this path goes,
                            // including rows of other trials.
                            await connection.ExecuteAsync("delete from [GeneralImage] where ImageLocal=?", image.ImageLocal);
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                if (File.Exists(image.ImageLocal))
                                {
                                    File.Delete(image.ImageLocal);
                                }
                                if (File.Exists(image.ImageLocalLow))
                                {
                                    File.Delete(image.ImageLocalLow);
                                }
                            }
                        }
                        valueReturn = "Delete";
                    }
                    else
                    {
                        return "NoDelete";
                    }
                }
                List<GeneralVideo> generalvideo = await connection.QueryAsync<GeneralVideo>("Select * from [GeneralVideo] where ((TrialId=?) AND (forUpload == true))", trialId);
                if (generalvideo.Count > 0)
                {
                    // The prompt is skipped when images were found, since reaching this point then
                    // means the image branch either showed no prompt or got Yes.
                    if (imagesFound == false)
                    {
                        var result = true;
                        if (bMessage == true)
                        {
                            result = await Application.Current.MainPage.DisplayAlert("Delete All General Views", message, "Yes", "No");
                        }
                        if (result == false)
                        {
                            return "NoDelete";
                        }
                    }
                    foreach (GeneralVideo video in generalvideo)
                    {
                        // Deletes by path, so every GeneralVideo row sharing this path goes,
                        // including rows of other trials.
                        await connection.ExecuteAsync("delete from [GeneralVideo] where ImageLocal=?", video.ImageLocal);
                        if (Device.RuntimePlatform == Device.Android)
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
                    }
                    // Set whether or not images were deleted before, so deleting only videos also
                    // reports "Delete".
                    valueReturn = "Delete";
                }
                return valueReturn;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return "Error";
            }
        }
    }
}
