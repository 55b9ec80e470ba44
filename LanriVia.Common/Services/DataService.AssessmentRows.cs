/*
 * Reads and deletes assessment data in the local SQLite database through the shared connection
 * field of the partial DataService class. Each read method runs one parameterised query and copies
 * the rows field by field into new model objects, usually sorted by a number column. Most methods
 * catch any exception, report it to App Center with Crashes.TrackError and then return null, false
 * or nothing, so callers learn of a failure only from the return value. The delete methods span
 * related tables: removing a sample also touches its CombinationsBD row, and clearing an
 * assessment's samples also removes their image files on Android. GetSamplesBD, DeleteAllTrials
 * and DeleteSamples have no handler, so their exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanriVia.Common.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;

namespace LanriVia.Common.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Loads every CombinationsBD row of one assessment, sorted by Id ascending. An assessment
        /// with no rows gives an empty list, but a failed query gives null, so callers must check
        /// for both.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<CombinationsBD>> GetValuesCombination(long _assessId)
        {
            try
            {
                var rows = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?))", _assessId);
                // ToArray materialises the query result first. Each row is then copied into a
                // fresh object: only the eleven listed fields carry over, and any other property
                // keeps the value a new instance starts with.
                return rows.ToArray().Select(t => new CombinationsBD
                {
                    Id = t.Id,
                    AssessmentId = t.AssessmentId,
                    Combination = t.Combination,
                    IsImage = t.IsImage,
                    IsUpload = t.IsUpload,
                    NumPlot = t.NumPlot,
                    PlotId = t.PlotId,
                    NumSample = t.NumSample,
                    PartRateId = t.PartRateId,
                    PartRated = t.PartRated,
                    NumTreatment = t.NumTreatment
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                // The exception is reported to App Center and not rethrown, so the null below is
                // the only sign of failure.
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Both keys must match. For assessment 5 and crop 3, a row with AssessmentId 5 and CropId
        /// 4 is left out. The result is sorted by Id, and null is returned on error.
        /// </summary>
        public async System.Threading.Tasks.Task<List<PredefinedEvaluationBD>> GetPredefinedEvaluationAss(long _assessId, long _cropId)
        {
            try
            {
                var rows = await connection.QueryAsync<PredefinedEvaluationBD>("Select * from [PredefinedEvaluationBD] where ((AssessmentId = ?) AND (CropId = ?))", _assessId, _cropId);

                return rows.ToArray().Select(t => new PredefinedEvaluationBD
                {
                    Id = t.Id,
                    AssessmentId = t.AssessmentId,
                    TrailId = t.TrailId,
                    CropId = t.CropId,
                    NameCrop = t.NameCrop,
                    OrganismId = t.OrganismId,
                    EvalMethodId = t.EvalMethodId,
                    RatinTypeId = t.RatinTypeId,
                    PartRatedId = t.PartRatedId,
                    PartRatedCodeId = t.PartRatedCodeId,
                    Organism_type = t.Organism_type,
                    PhotoTypeId = t.PhotoTypeId,
                    SampleSize = t.SampleSize,
                    SubsampleNumber = t.SubsampleNumber,
                    Organism = t.Organism,
                    RatingType = t.RatingType,
                    Class = t.Class,
                    Meethod = t.Meethod,
                    Rated = t.Rated,
                    PhotoType = t.PhotoType,
                    Size = t.Size,
                    Entrytext = t.Entrytext,
                    GsFrom = t.GsFrom,
                    GsTo = t.GsTo,
                    OrganisCode = t.OrganisCode,
                    Name = t.Name
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Same copy and ordering as the crop-filtered overload, but it keeps every crop of the
        /// assessment. For assessment 5, rows with CropId 3 and CropId 4 are both returned.
        /// </summary>
        public async System.Threading.Tasks.Task<List<PredefinedEvaluationBD>> GetPredefinedEvaluationAss(long _assessId)
        {
            try
            {
                var rows = await connection.QueryAsync<PredefinedEvaluationBD>("Select * from [PredefinedEvaluationBD] where (AssessmentId = ?)", _assessId);

                return rows.ToArray().Select(t => new PredefinedEvaluationBD
                {
                    Id = t.Id,
                    AssessmentId = t.AssessmentId,
                    TrailId = t.TrailId,
                    CropId = t.CropId,
                    NameCrop = t.NameCrop,
                    OrganismId = t.OrganismId,
                    EvalMethodId = t.EvalMethodId,
                    RatinTypeId = t.RatinTypeId,
                    PartRatedId = t.PartRatedId,
                    PartRatedCodeId = t.PartRatedCodeId,
                    Organism_type = t.Organism_type,
                    PhotoTypeId = t.PhotoTypeId,
                    SampleSize = t.SampleSize,
                    SubsampleNumber = t.SubsampleNumber,
                    Organism = t.Organism,
                    RatingType = t.RatingType,
                    Class = t.Class,
                    Meethod = t.Meethod,
                    Rated = t.Rated,
                    PhotoType = t.PhotoType,
                    Size = t.Size,
                    Entrytext = t.Entrytext,
                    GsFrom = t.GsFrom,
                    GsTo = t.GsTo,
                    OrganisCode = t.OrganisCode,
                    Name = t.Name
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Has no filter, so every PredefinedEvaluationBD row of every assessment is loaded into
        /// memory at once, sorted by Id. Returns null on error.
        /// </summary>
        public async System.Threading.Tasks.Task<List<PredefinedEvaluationBD>> GetAllPredefinedEvaluationAss()
        {
            try
            {
                var rows = await connection.QueryAsync<PredefinedEvaluationBD>("Select * from [PredefinedEvaluationBD]");

                return rows.ToArray().Select(t => new PredefinedEvaluationBD
                {
                    Id = t.Id,
                    AssessmentId = t.AssessmentId,
                    TrailId = t.TrailId,
                    CropId = t.CropId,
                    NameCrop = t.NameCrop,
                    OrganismId = t.OrganismId,
                    EvalMethodId = t.EvalMethodId,
                    RatinTypeId = t.RatinTypeId,
                    PartRatedId = t.PartRatedId,
                    PartRatedCodeId = t.PartRatedCodeId,
                    Organism_type = t.Organism_type,
                    PhotoTypeId = t.PhotoTypeId,
                    SampleSize = t.SampleSize,
                    SubsampleNumber = t.SubsampleNumber,
                    Organism = t.Organism,
                    RatingType = t.RatingType,
                    Class = t.Class,
                    Meethod = t.Meethod,
                    Rated = t.Rated,
                    PhotoType = t.PhotoType,
                    Size = t.Size,
                    Entrytext = t.Entrytext,
                    GsFrom = t.GsFrom,
                    GsTo = t.GsTo,
                    OrganisCode = t.OrganisCode,
                    Name = t.Name
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Has no try/catch, so a failed query throws to the caller instead of returning null.
        /// There is no OrderBy either, so the rows keep whatever order SQLite returns them in.
        /// </summary>
        public async System.Threading.Tasks.Task<List<Sample>> GetSamplesBD(long trialId, long assessmentId)
        {
            // Both TrialId and AssessmentId must match. A sample stored under the right assessment
            // but a different trial is not returned.
            var rows = await connection.QueryAsync<Common.Models.Sample>("Select * from [Sample] where ((Sample.TrialId=?) AND (Sample.AssessmentId=?))", trialId, assessmentId);

            return rows.ToArray().Select(t => new Common.Models.Sample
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
        }

        /// <summary>
        /// Sorted by ImageNumber rather than by insertion order. LINQ's OrderBy is stable, so two
        /// images with the same number keep their query order.
        /// </summary>
        public async System.Threading.Tasks.Task<List<GeneralImage>> GetGeneralImageBD(long trialId, long assessmentId)
        {
            try
            {
                var rows = await connection.QueryAsync<GeneralImage>("Select * from [GeneralImage] where ((GeneralImage.TrialId=?) AND (GeneralImage.AssessmentId=?))", trialId, assessmentId);
                return rows.ToArray().Select(t => new GeneralImage
                {
                    TrialId = t.TrialId,
                    AssessmentId = t.AssessmentId,
                    ImageLocal = t.ImageLocal,
                    ImageLocalLow = t.ImageLocalLow,
                    ImageUpload = t.ImageUpload,
                    forUpload = t.forUpload,
                    ImageNumber = t.ImageNumber,
                    DegreesImage = t.DegreesImage,
                    Altitude = t.Altitude,
                    Longitude = t.Longitude,
                    Latitud = t.Latitud

                }).OrderBy(x => x.ImageNumber).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Sorted by VideoNumber and filtered on both trial and assessment. Only the seven listed
        /// fields are copied, and null is returned on error.
        /// </summary>
        public async System.Threading.Tasks.Task<List<GeneralVideo>> GetGeneralVideoBD(long trialId, long assessmentId)
        {
            try
            {
                var rows = await connection.QueryAsync<GeneralVideo>("Select * from [GeneralVideo] where ((GeneralVideo.TrialId=?) AND (GeneralVideo.AssessmentId=?))", trialId, assessmentId);
                return rows.ToArray().Select(t => new GeneralVideo
                {
                    TrialId = t.TrialId,
                    AssessmentId = t.AssessmentId,
                    ImageLocal = t.ImageLocal,
                    ImageLocalLow = t.ImageLocalLow,
                    ImageUpload = t.ImageUpload,
                    forUpload = t.forUpload,
                    VideoNumber = t.VideoNumber
                }).OrderBy(x => x.VideoNumber).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the same filter as GetValuesCombination and copies the same eleven fields in a
        /// different order. The result is sorted by Id, and null is returned on error.
        /// </summary>
        public async System.Threading.Tasks.Task<List<CombinationsBD>> GetCombinationBD(long assessmentId)
        {
            try
            {
                var rows = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where (CombinationsBD.AssessmentId=?)", assessmentId);
                return rows.ToArray().Select(t => new CombinationsBD
                {
                    Id = t.Id,
                    Combination = t.Combination,
                    AssessmentId = t.AssessmentId,
                    NumPlot = t.NumPlot,
                    PlotId = t.PlotId,
                    NumSample = t.NumSample,
                    IsImage = t.IsImage,
                    IsUpload = t.IsUpload,
                    PartRateId = t.PartRateId,
                    PartRated = t.PartRated,
                    NumTreatment = t.NumTreatment
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
        
        /// <summary>
        /// Deletes the GSChangesBD rows that match all three ids at once. A failure is tracked and
        /// swallowed, and the Task has no result, so a caller can't tell whether anything was
        /// removed.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteGSChange(long assessmentID, long cropId, long organismId)
        {
            try
            {
                _ = await connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD] where ((AssessmentId=?) AND  (CropId=?) AND (OrganismId=?))", assessmentID, cropId, organismId);
                // The delete runs through QueryAsync and its result is discarded, so the number of
                // removed rows isn't known here.
                _ = await connection.QueryAsync<GSChangesBD>("delete from [GSChangesBD] where ((AssessmentId=?) AND  (CropId=?) AND (OrganismId=?))", assessmentID, cropId, organismId);
                _ = await connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD] where ((AssessmentId=?) AND  (CropId=?) AND (OrganismId=?))", assessmentID, cropId, organismId);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Removes every combination row of the assessment. ExecuteAsync's affected-row count is
        /// discarded, and an error is tracked, not rethrown.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteCombinationsAss(long assessmentID)
        {
            try
            {
                _ = await connection.ExecuteAsync("delete from [CombinationsBD] where AssessmentId=?", assessmentID);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Removes one sample and its combination row. sampleID must hold at least five
        /// dash-separated parts in the order TrialId, AssessmentId, PlotNumber, SampleNumber,
        /// PartRatedId. For example, "12-34-5-2-7" targets trial 12, assessment 34, plot 5, sample
        /// 2 and part rated 7. A null sampleID or one with fewer than five parts throws inside the
        /// try, and the method returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DeleteSampleId(string sampleID, string NumSampleCar, string PartRateId)
        {
            try
            {
                // Split is not limited. Parts beyond the fifth are ignored, and a dash inside any
                // key would shift every later key by one position.
                string[] keyParts = sampleID.Split('-');

                _ = await connection.QueryAsync<Sample>("Select * from [Sample] where ((TrialId=?) AND (AssessmentId = ?)  AND (PlotNumber=?) AND(SampleNumber = ?)  AND (PartRatedId=?))", keyParts[0], keyParts[1], keyParts[2], keyParts[3], keyParts[4]);
                _ = await connection.QueryAsync<Sample>("Select * from [Sample] where ((TrialId=?) AND (AssessmentId = ?))", keyParts[0], keyParts[1]);

                _ = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?)  AND (NumPlot=?) AND (PartRateId=?))", keyParts[1], keyParts[2], PartRateId);
                _ = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?)  AND (NumPlot=?) AND(NumSample = ?))", keyParts[1], keyParts[2], NumSampleCar);
                _ = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?)  AND (NumPlot=?))", keyParts[1], keyParts[2]);
                _ = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?)  AND (NumPlot=?) AND (NumSample = ?)  AND (PartRateId=?))", keyParts[1], keyParts[2], NumSampleCar, PartRateId);

                // The test is an exact string match. Sample "1" keeps its Sample row with
                // Combinations cleared to an empty string, while any other value, including "01",
                // deletes the row. Either way the matching combination row is removed below.
                if (NumSampleCar == "1") {
                    _ = await connection.QueryAsync<Sample>("update [Sample] set  Combinations = '' where ((TrialId=?) AND (AssessmentId = ?)  AND (PlotNumber=?) AND(SampleNumber = ?)  AND (PartRatedId=?))", keyParts[0], keyParts[1], keyParts[2], keyParts[3], keyParts[4]);
                } else {
                    _ = await connection.QueryAsync<Sample>("Delete from [Sample] where ((TrialId=?) AND (AssessmentId = ?)  AND (PlotNumber=?) AND(SampleNumber = ?)  AND (PartRatedId=?))", keyParts[0], keyParts[1], keyParts[2], keyParts[3], keyParts[4]);
                }
               
                // The combination row is removed in both branches. It is matched on assessment,
                // plot, the NumSampleCar argument and the PartRateId argument. These come from the
                // separate parameters rather than from keyParts[3] and keyParts[4], so both pairs must
                // describe the same sample for the Sample and CombinationsBD changes to line up.
                _ = await connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where ((AssessmentId = ?)  AND (NumPlot=?) AND (NumSample = ?)  AND (PartRateId=?))", keyParts[1], keyParts[2], NumSampleCar, PartRateId);

                // True means every statement ran, not that any row changed. A key with no matching
                // rows still reaches this line.
                return true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes every Sample row of an assessment and, on Android, the local image files those
        /// rows point to. The rows are read before the delete because the file paths can't be
        /// recovered once the rows are gone.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteSamplestionsAss(long assessmentID)
        {
            try
            {
                var samplesList = await connection.QueryAsync<Common.Models.Sample>("Select * from [Sample] where AssessmentId=?", assessmentID.ToString());

                // Rows are deleted before any file. If a File.Delete call throws, the rows are
                // already gone, the loop stops, later files stay on disk and the error is only
                // tracked.
                _ = await connection.ExecuteAsync("delete from [Sample] where AssessmentId=?", assessmentID);

                if (samplesList.Count > 0)
                {
                    // Copies the read rows into new Sample objects. Only ImageLocal is read from
                    // the copies below.
                    var sampleCopies = samplesList.ToArray().Select(t => new Sample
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
                        Latitud = t.Latitud,
                    }).ToList();

                    if (sampleCopies != null)
                    {
                        foreach (var sample in sampleCopies)
                        {
                            // Files are removed only when running on Android; on other platforms
                            // the rows go but the files stay. File.Exists returns false for a null
                            // or empty path, so samples without a local image are skipped.
                            if (Device.RuntimePlatform == Device.Android
                                && File.Exists(sample.ImageLocal))
                            {
                                File.Delete(sample.ImageLocal);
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
        /// Removes every TrialBD row without a filter. There is no handler, so a failure reaches
        /// the caller.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteAllTrials()
        {
            _ = await connection.QueryAsync<TrialBD>("delete from [TrialBD]");
        }

        /// <summary>
        /// Removes every Sample row of every assessment but leaves image files on disk. There is no
        /// handler, so a failure reaches the caller.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteSamples()
        {
            _ = await connection.QueryAsync<Common.Models.Sample>("delete from [Sample]");
        }

        /// <summary>
        /// Warns about stored assessments of a trial that are missing from the server list, then
        /// deletes all of that trial's AssesmentBD rows. Awaiting the method therefore includes the
        /// time the user spends dismissing the alerts.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteAssessment(long trialId, List<Assesment> assesments)
        {
            try
            {
                // Loads the trial's stored assessments before deleting them, because the alert
                // text needs them. Of the copied fields, only Id, CopyId, CodeTrial and EvNumber
                // are read below.
                var assessDB = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where TrialId=?", trialId)).ToArray().Select(t => new AssesmentBD
                {
                    CodeTrial = t.CodeTrial,
                    Comment = t.Comment,
                    Crops = t.Crops,
                    EvDate = t.EvDate,
                    EvNumber = t.EvNumber,
                    Id = t.Id,
                    NumImages = t.NumImages,
                    NumPlots = t.NumPlots,
                    NumPlotsWithImages = t.NumPlotsWithImages,
                    NumPlotsWithAssessments = t.NumPlotsWithAssessments,
                    CopyId = t.CopyId,
                    CancelAssessment = t.CancelAssessment,
                    PartsRated = t.PartsRated,
                    SampleTypes = JsonConvert.SerializeObject(t.SampleTypes),
                    State = t.State,
                    TrialId = t.TrialId,
                    Use = t.Use,
                    User = t.User,
                    SaveSer = t.SaveSer
                }).ToList();

                foreach (AssesmentBD storedAssessment in assessDB)
                {
                    // Matches on Id only. A null assesments list throws here when at least one
                    // stored row exists, the catch is reached and the delete below is skipped.
                    // With no stored rows the loop never runs and the delete still happens.
                    bool exist = assesments.Exists(x => x.Id == storedAssessment.Id);

                    // The alert appears only for rows that are missing from the server list and
                    // have CopyId below 1. Rows with CopyId of 1 or more are removed without a
                    // warning.
                    if (!exist && storedAssessment.CopyId < 1)
                    {
                        // Each alert is awaited, so the user accepts them one at a time and the
                        // delete waits for all of them. This needs Application.Current.MainPage to
                        // be set; if the call throws, the catch is reached and no row is deleted.
                        await Application.Current.MainPage.DisplayAlert("Assessment doesn't exist in the server databases", "Trial " + storedAssessment.CodeTrial + " Assessment " + storedAssessment.EvNumber + ":" + Environment.NewLine + "This Assessment can not be updated because it doesn't exist in the server." + Environment.NewLine + "It will be removed from the app!", "Accept");
                    }
                }

                // Every assessment of the trial is deleted, including those found in the server
                // list. The check above only decides which ones trigger an alert.
                _ = await connection.QueryAsync<AssesmentBD>("delete from [AssesmentBD] where AssesmentBD.TrialId = ?", trialId);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Returns the assessment's combination rows, sorted by Id, with the same filter and the
        /// same eleven copied fields as GetValuesCombination. Returns null on error and an empty
        /// list when nothing matches.
        /// </summary>
        public async System.Threading.Tasks.Task<List<CombinationsBD>> GetCombinationInfo(long assessmentID)
        {
            try
            {
                var rows = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where AssessmentId = ?", assessmentID);
                return rows.ToArray().Select(t => new CombinationsBD
                {
                    Id = t.Id,
                    AssessmentId = t.AssessmentId,
                    Combination = t.Combination,
                    IsImage = t.IsImage,
                    IsUpload = t.IsUpload,
                    NumPlot = t.NumPlot,
                    PlotId = t.PlotId,
                    NumSample = t.NumSample,
                    PartRateId = t.PartRateId,
                    PartRated = t.PartRated,
                    NumTreatment = t.NumTreatment
                }).OrderBy(x => x.Id).ToList();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
