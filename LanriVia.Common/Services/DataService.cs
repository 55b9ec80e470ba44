/*
 * Keeps the app's local SQLite data behind a single async connection that the constructor opens
 * before any other method runs. Rows are found by their key columns (assessment, part rated, plot
 * and sample numbers, and for GSChangesBD assessment, crop and organism), not by primary key. Most
 * writes are upserts: a SELECT on those keys decides between an UPDATE written as SQL text and an
 * InsertOrReplace of the whole object. Key numbers are formatted into the SQL text, while string
 * values go in as "?" parameters with null turned into an empty string. Many methods report errors
 * to App Center Crashes and swallow them, but several let them reach the caller.
 */
namespace LanriVia.Common.Services
{
    using LanriVia.Common.Interfaces;
    using LanriVia.Common.Models;
    using Microsoft.AppCenter.Crashes;
    using SQLite;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class DataService
    {
        #region Attributes
        /// <summary>
        /// Shared by every method below. It is assigned only in OpenOrCreateDB, so it stays null if
        /// getting the database path throws.
        /// </summary>
        private SQLiteAsyncConnection connection;
        #endregion

        #region Contructors
        /// <summary>
        /// The constructor does not throw for a database failure, because OpenOrCreateDB catches
        /// and reports its own exceptions.
        /// </summary>
        public DataService()
        {
            // The tables are made before the constructor returns, so a first query finds them. The
            // work runs on the thread pool, so waiting here on the UI thread cannot deadlock.
            Task.Run(() => this.OpenOrCreateDB()).Wait();
        }
        #endregion

        #region Method
        /// <summary>
        /// Opens the connection and makes sure all nine tables exist.
        /// </summary>
        private async Task OpenOrCreateDB()
        {
            try
            {
                // The file path comes from the IApiService implementation that Xamarin's
                // DependencyService resolves, so the location can differ per platform.
                var databasePath = DependencyService.Get<IApiService>().GetDatabasePath();
                this.connection = new SQLiteAsyncConnection(databasePath);
                // CreateTableAsync creates a table only when it is missing. The tables are made
                // one at a time, so an exception here skips every table after it.
                await this.connection.CreateTableAsync<TrialBD>();
                await this.connection.CreateTableAsync<Teams>();
                await this.connection.CreateTableAsync<AssesmentBD>();
                await this.connection.CreateTableAsync<Sample>();
                await this.connection.CreateTableAsync<CombinationsBD>();
                await this.connection.CreateTableAsync<GeneralImage>();
                await this.connection.CreateTableAsync<GSChangesBD>();
                await this.connection.CreateTableAsync<GeneralVideo>();
                await this.connection.CreateTableAsync<PredefinedEvaluationBD>();
            }
            catch (Exception ex)
            {
                // The exception is reported and not rethrown, so the caller goes on even when some
                // tables were not created.
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Unlike InsertOrReplace, this has no catch. A constraint violation or other SQLite error
        /// reaches the caller.
        /// </summary>
        public async Task Insert<T>(T model)
        {
            await this.connection.InsertAsync(model);
        }

        /// <summary>
        /// Replaces the row with the same primary key, or adds one if there is none. Errors are
        /// reported and swallowed, so the caller cannot tell whether the write happened.
        /// </summary>
        public async Task InsertOrReplace<T>(T model)
        {
            try
            {
                await this.connection.InsertOrReplaceAsync(model);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Clears IsImage on every CombinationsBD row with these four key values. When no row
        /// matches, nothing changes and no error is raised.
        /// </summary>
        public async Task CombinationNoImage(long assessId, long partRateId, long numPlot, long numSample)
        {
            try
            {
                // QueryAsync runs the UPDATE. The statement returns no rows, so the returned list
                // is empty and is ignored.
                await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                    "IsImage = false " +
                     " " +
                    " where ((AssessmentId==" + assessId.ToString() + ") AND (PartRateId==" + partRateId.ToString() + ") AND (NumPlot==" + numPlot.ToString() + ") AND (NumSample==" + numSample.ToString() + "))");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Clears IsImage on all combinations of one assessment at once, whatever their part, plot
        /// or sample.
        /// </summary>
        public async Task CombinationNoImageAssessment(long assessId)
        {
            try
            {
                await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                    "IsImage = false " +
                
                    " where (AssessmentId==" + assessId.ToString() + ")");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Upserts a combination by its four key columns. An existing row gets IsImage, IsUpload
        /// and Combination from comb, while any other column keeps its stored value. This method
        /// has no catch, so a failing SELECT or UPDATE reaches the caller.
        /// </summary>
        public async Task InserOrReplaceCombination(CombinationsBD comb)
        {
            // Only the count of this result is used. Any number of matches leads to the update
            // branch.
            var existingCombinations = await this.connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + comb.NumSample.ToString() + "))");
            if (existingCombinations.Count > 0)
            { //update
                // bool.ToString() puts True or False into the SQL text. Combination is bound to
                // the "?" parameter, and null is stored as an empty string.
                await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                    "IsImage = " + comb.IsImage.ToString() + " ,  IsUpload = " + comb.IsUpload.ToString() + ", " +
                    "Combination = ? " +
                     " where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + comb.NumSample.ToString() + "))", comb.Combination ?? "");
            }
            else
            { //insert this
                // No row has these keys, so the whole object is written, including its primary
                // key.
                await this.InsertOrReplace(comb);

            }
        }


        /// <summary>
        /// Moves a combination from combOld's keys to comb's keys. Any row already holding comb's
        /// keys is removed first, then comb is inserted, and then rows with combOld's keys are
        /// deleted. If both objects have the same four key values, that last delete also removes
        /// the row just inserted.
        /// </summary>
        public async Task ReplaceCombination(CombinationsBD comb, CombinationsBD combOld)
        {
            var existingCombinations = await this.connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + comb.NumSample.ToString() + "))");
            // Deleting before inserting leaves only one row with comb's keys, whatever its primary
            // key.
            if (existingCombinations.Count > 0)
            { //delete
                await this.connection.QueryAsync<CombinationsBD>("Delete from [CombinationsBD] where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + comb.NumSample.ToString() + "))");
            }
            //insert this
            await this.InsertOrReplace(comb);
            // This runs whether or not a row was found for comb, so combOld's row is removed in
            // both cases.
            await this.connection.QueryAsync<CombinationsBD>("Delete from [CombinationsBD] where ((" +
               "AssessmentId==" + combOld.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + combOld.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + combOld.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + combOld.NumSample.ToString() + "))");
        }

        /// <summary>
        /// Upserts a sample matched on TrialId, AssessmentId, PlotNumber, SampleNumber and
        /// PartRatedId. Errors are reported and swallowed.
        /// </summary>
        public async Task InserOrReplaceSample(Sample sample)
        {
            try
            {
                // In SQLite, "=" and "==" mean the same thing, so this SELECT and the UPDATE below
                // match the same five columns.
                var existingSamples = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
               "Sample.TrialId=" + sample.TrialId.ToString() +
               ") AND (" +
               "Sample.AssessmentId=" + sample.AssessmentId.ToString() +
               ") AND (" +
               "Sample.PlotNumber=" + sample.PlotNumber.ToString() +
               ") AND (" +
               "Sample.SampleNumber=" + sample.SampleNumber.ToString() +
               ")AND (" +
               "Sample.PartRatedId=" + sample.PartRatedId.ToString() +
               "))");

                // The update rewrites forUpload, Combinations and the three image paths. Any other
                // column of the stored row keeps its value.
                if (existingSamples.Count > 0)
                {
                    //update
                    await this.connection.QueryAsync<Sample>("update [Sample] set forUpload = " + sample.forUpload.ToString() +
                        ", Combinations = ? " +
                         ", ImageUpload = ?" +
                         ", ImageLocal = ?" +
                         ", ImageLocalLow = ?" +
                         " where ((" +
                   "TrialId==" + sample.TrialId.ToString() +
                   ")" +
                   " AND (" +
                   "AssessmentId==" + sample.AssessmentId.ToString() +
                   ")" +
                   " AND (" +
                   "PlotNumber==" + sample.PlotNumber.ToString() +
                   ")" +
                   " AND (" +
                   "SampleNumber==" + sample.SampleNumber.ToString() + ") AND (PartRatedId==?))",
                   sample.Combinations ?? "", sample.ImageUpload ?? "", sample.ImageLocal ?? "", sample.ImageLocalLow ?? "", sample.PartRatedId);
                    // Returning here keeps the insert below from running for a row that was just
                    // updated.
                    return;


                }
                // Reached only when no row matched the five keys.
                await this.InsertOrReplace(sample);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Moves a sample from oldSample's keys to sample's keys: the row with sample's keys is
        /// deleted, then sample is inserted, then oldSample's row is deleted. Errors are reported
        /// and swallowed, so a failure partway leaves the earlier steps in place.
        /// </summary>
        public async Task ReplaceSample(Sample sample, Sample oldSample)
        {
            try
            {
                var existingSamples = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
               "Sample.TrialId=" + sample.TrialId.ToString() +
               ") AND (" +
               "Sample.AssessmentId=" + sample.AssessmentId.ToString() +
               ") AND (" +
               "Sample.PlotNumber=" + sample.PlotNumber.ToString() +
               ") AND (" +
               "Sample.SampleNumber=" + sample.SampleNumber.ToString() +
               ")AND (" +
               "Sample.PartRatedId=" + sample.PartRatedId.ToString() +
               "))");

                // The SELECT matches five columns, but the DELETE below leaves out TrialId. It
                // removes every row with the same assessment, part, plot and sample numbers in any
                // trial.
                if (existingSamples.Count > 0)
                {
                    //delete
                    await this.connection.QueryAsync<Sample>("Delete from [Sample] where ((" +
                   "AssessmentId==" + sample.AssessmentId.ToString() +
                   ")" +
                   " AND (" +
                   "PartRatedId==" + sample.PartRatedId.ToString() +
                   ")" +
                   " AND (" +
                   "PlotNumber==" + sample.PlotNumber.ToString() +
                   ")" +
                   " AND (" +
                   "SampleNumber==" + sample.SampleNumber.ToString() + "))");
                    // The deleted row's image file is removed only on Android. On other platforms the
                    // file stays on disk after its row is deleted.
                    if (Device.RuntimePlatform == Device.Android)
                        if (System.IO.File.Exists(existingSamples[0].ImageLocal))
                            System.IO.File.Delete(existingSamples[0].ImageLocal);
                }
                // The insert runs even when no row was found for sample's keys.
                await this.InsertOrReplace(sample);
                // Like the earlier delete, this matches four columns without TrialId. If oldSample
                // and sample share those values, the row just inserted is deleted too.
                await this.connection.QueryAsync<Sample>("Delete from [Sample] where ((" +
                   "AssessmentId==" + oldSample.AssessmentId.ToString() +
                   ")" +
                   " AND (" +
                   "PartRatedId==" + oldSample.PartRatedId.ToString() +
                   ")" +
                   " AND (" +
                   "PlotNumber==" + oldSample.PlotNumber.ToString() +
                   ")" +
                   " AND (" +
                   "SampleNumber==" + oldSample.SampleNumber.ToString() + "))");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Returns the samples of one trial, assessment, plot and sample number. PartRatedId is not
        /// filtered, so there can be one row for each part rated, or an empty list. This method has
        /// no catch.
        /// </summary>
        public async Task<List<Sample>> GetSamplesBD(long trialId, long assessmentId, long nPlot, long nSamp)
        {
            // Each row is copied into a new Sample. Only the properties listed here are set, and
            // every other property of the returned objects keeps its default value.
            return (await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
                "Sample.TrialId=" + trialId.ToString() +
                ") AND (" +
                "Sample.AssessmentId=" + assessmentId.ToString() +
                ") AND (" +
                "Sample.PlotNumber=" + nPlot.ToString() +
                ") AND (" +
                "Sample.SampleNumber=" + nSamp.ToString() + "))")).Select(t => new Sample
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
                    DegreesImage =t.DegreesImage,
                    Altitude = t.Altitude,
                    Longitude = t.Longitude,
                    Latitud = t.Latitud
                }).ToList();
        }

        /// <summary>
        /// Stores a combination for a plot sample and makes sure a matching Sample row exists,
        /// asking the user how to resolve a conflict with local, unsent data. The result is the
        /// user's choice, or opUser unchanged when nothing was asked. Passing a returned "for this
        /// and all similar conflicts" answer back as opUser on a later call skips the first prompt.
        /// Nothing here catches exceptions.
        /// </summary>
        public async Task<string> InserOrReplaceOnlyCombination(CombinationsBD comb,  string opUser, long trialId)
        {
            // The Sample table names its columns PartRatedId, PlotNumber and SampleNumber, so
            // comb's PartRateId, NumPlot and NumSample are matched against those.
            var queryImg = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRatedId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "PlotNumber==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "SampleNumber==" + comb.NumSample.ToString() + "))");
            // Only the first matching sample is checked. A local path longer than two characters
            // counts as an image, so "ab" does not and "a.jpg" (5 characters) does.
            if (queryImg != null && queryImg.Count > 0)
                if (queryImg[0].ImageLocal != null && queryImg[0].ImageLocal.Length > 2)
                    comb.IsImage = true;
            // The returned value defaults to the caller's choice, so the no-conflict path returns
            // opUser as given.
            string action = opUser;
            var existingCombinations = await this.connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((" +
               "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + comb.PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + comb.NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + comb.NumSample.ToString() + "))");
            // There is a conflict when the stored combination has not been uploaded, or when the
            // first matching sample is marked for upload. Only element 0 of each list is checked.
            if ((existingCombinations != null && existingCombinations.Count > 0 && !existingCombinations[0].IsUpload) || (queryImg != null && queryImg.Count > 0 && queryImg[0].forUpload))
            {
                // With the "take from server for all" choice, the first prompt is skipped and the
                // server combination is applied directly.
                if (opUser != "Take the sample from the server, for this and all similar conflicts")
                {
                    // With the "keep in App for all" choice, the method returns before writing
                    // anything or asking.
                    if (opUser == "Keep the sample in the App, for this and all similar conflicts")
                    {
                        return "Keep the sample in the App, for this and all similar conflicts";
                    }
                    // The empty cancel and destruction texts mean the sheet shows only the four
                    // listed choices.
                    action = await Application.Current.MainPage.DisplayActionSheet("Plot " + comb.NumPlot.ToString() + " Sample " + comb.NumSample.ToString() + ": a conflict exists for this Sample",
                   "", "", "Take the sample from the server", "Keep the sample in the App",
                    "Take the sample from the server, for this and all similar conflicts", "Keep the sample in the App, for this and all similar conflicts");

                    // Dismissing the sheet gives null. Any "keep" answer ends the method here with
                    // no database change, and the answer goes back to the caller.
                    if (action == null || action == "Cancel" || action == "Keep the sample in the App" || action == "Keep the sample in the App, for this and all similar conflicts")
                    {
                        return action;
                    }
                }
                // A local sample exists, so taking the server version would discard it. The user
                // is asked a second time.
                if (queryImg != null && queryImg.Count > 0)
                {
                    //image exists                 
                    if (await Application.Current.MainPage.DisplayActionSheet("Plot " + comb.NumPlot.ToString() + " Sample " + comb.NumSample.ToString() + ": the image in the App will be lost", "", "", "Accept", "Keep the sample in the App") ==
                        "Accept")
                    {
                        // Any answer other than Accept skips this block, so nothing is written but
                        // the first answer is still returned.
                        comb.IsImage = false;
                        // The combination row is updated with IsImage false. If no combination row
                        // exists, this UPDATE changes nothing and no row is inserted.
                        await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                        "IsImage = " + comb.IsImage.ToString() + " ,  IsUpload = " + comb.IsUpload.ToString() + ", Combination = ? " +
                        " where ((" +
                   "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                   " AND (" +
                   "PartRateId==" + comb.PartRateId.ToString() +
                   ")" +
                   " AND (" +
                   "NumPlot==" + comb.NumPlot.ToString() +
                   ")" +
                   " AND (" +
                   "NumSample==" + comb.NumSample.ToString() + "))", comb.Combination ?? "");
                        //if has image local it must be deleted
                        await this.connection.QueryAsync<Sample>("Delete from [Sample] where ((" +
                  "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                  " AND (" +
                  "PartRatedId==" + comb.PartRateId.ToString() +
                  ")" +
                  " AND (" +
                  "PlotNumber==" + comb.NumPlot.ToString() +
                  ")" +
                  " AND (" +
                  "SampleNumber==" + comb.NumSample.ToString() + "))");
                        // This runs after the delete just above, and it uses the fixed sample
                        // number 99999 instead of comb.NumSample. It clears forUpload on whatever
                        // rows match that number.
                        await this.connection.QueryAsync<Sample>("update [Sample] set forUpload = " + false.ToString() + " where ((" +
                    "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                    " AND (" +
                    "PartRatedId==" + comb.PartRateId.ToString() +
                    ")" +
                    " AND (" +
                    "PlotNumber==" + comb.NumPlot.ToString() +
                    ")" +
                    " AND (" +
                    "SampleNumber==" + "99999" + "))");
                    }
                }
                else
                {
                    //Image doesnt exist
                    await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                        "IsImage = " + comb.IsImage.ToString() + " ,  IsUpload = " + comb.IsUpload.ToString() + ", Combination = ? " +
                        " where ((" +
                   "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                   " AND (" +
                   "PartRateId==" + comb.PartRateId.ToString() +
                   ")" +
                   " AND (" +
                   "NumPlot==" + comb.NumPlot.ToString() +
                   ")" +
                   " AND (" +
                   "NumSample==" + comb.NumSample.ToString() + "))", comb.Combination ?? "");
                    //now create empty image sample

                    Sample newSample = new Sample();
                    newSample.AssessmentId = comb.AssessmentId;
                    // The new Sample is a placeholder with no local image: an empty ImageLocal and
                    // fixed image names for the upload and low-resolution fields.
                    newSample.ImageUpload = "ic_upload_Car.png";
                    newSample.PartRated = comb.PartRated;
                    newSample.Combinations = comb.Combination;
                    // Going through text, a PartRateId outside the int range makes int.Parse throw
                    // OverflowException. Nothing here catches it.
                    newSample.PartRatedId = int.Parse(comb.PartRateId.ToString());
                    newSample.forUpload = false;
                    newSample.TreatNumber = comb.NumTreatment;
                    newSample.TrialId = trialId;
                    newSample.PlotNumber = comb.NumPlot;
                    newSample.PlotId = comb.PlotId;
                    newSample.SampleNumber = comb.NumSample;
                    newSample.ImageLocal = "";
                    newSample.ImageLocalLow = "NoImages.png";
                    // This branch is reached only when queryImg, run with the same filter, found
                    // no sample. So this SELECT usually finds nothing and the placeholder is
                    // inserted.
                    var existingSamples = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
                         "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                         " AND (" +
                         "PartRatedId==" + comb.PartRateId.ToString() +
                         ")" +
                         " AND (" +
                         "PlotNumber==" + comb.NumPlot.ToString() +
                         ")" +
                         " AND (" +
                         "SampleNumber==" + comb.NumSample.ToString() + "))");
                    if (existingSamples != null && existingSamples.Count > 0)
                    {
                        // The update matches on four columns without TrialId and rewrites only
                        // forUpload, ImageLocalLow and Combinations. The stored ImageLocal and
                        // ImageUpload stay as they are.
                        await this.connection.QueryAsync<Sample>("update [Sample] set forUpload = false" +
                       ", ImageLocalLow = '" + "NoImages.png" + "'" +
                       ", Combinations = ?" +
                            " where((" +
                "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                " AND (" +
                "PlotNumber==" + comb.NumPlot.ToString() +
                ")" +
                " AND (" +
                "SampleNumber==" + comb.NumSample.ToString() + ") AND (PartRatedId==?))", comb.Combination ?? "", comb.PartRateId);
                    }
                    else
                        await this.InsertOrReplace(newSample);


                }
                // Returns the sheet answer, or the "take all" value that skipped it, so the caller
                // can reuse it.
                return action;
            }
            else
            {
                //existe este combination  pero no hay image
                if (existingCombinations != null && existingCombinations.Count > 0)
                {//update
                    // With no conflict, an existing combination simply takes comb's values,
                    // including the IsImage set above from the sample check.
                    await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                        "IsImage = " + comb.IsImage.ToString() + " ,  IsUpload = " + comb.IsUpload.ToString() + ", Combination = ? " +
                       " where ((" +
                   "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                   " AND (" +
                   "PartRateId==" + comb.PartRateId.ToString() +
                   ")" +
                   " AND (" +
                   "NumPlot==" + comb.NumPlot.ToString() +
                   ")" +
                   " AND (" +
                   "NumSample==" + comb.NumSample.ToString() + "))", comb.Combination ?? "");
                    //now create empty image sample

                    Sample newSample = new Sample();
                    // The placeholder is built the same way as in the conflict branch above.
                    newSample.AssessmentId = comb.AssessmentId;
                    newSample.ImageUpload = "ic_upload_Car.png";
                    newSample.PartRated = comb.PartRated;
                    newSample.Combinations = comb.Combination;
                    newSample.PartRatedId = int.Parse(comb.PartRateId.ToString());
                    newSample.forUpload = false;
                    newSample.TreatNumber = comb.NumTreatment;
                    newSample.TrialId = trialId;
                    newSample.PlotNumber = comb.NumPlot;
                    newSample.PlotId = comb.PlotId;
                    newSample.SampleNumber = comb.NumSample;
                    newSample.ImageLocal = "";
                    newSample.ImageLocalLow = "NoImages.png";
                    var existingSamples = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
                       "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                       " AND (" +
                       "PartRatedId==" + comb.PartRateId.ToString() +
                       ")" +
                       " AND (" +
                       "PlotNumber==" + comb.NumPlot.ToString() +
                       ")" +
                       " AND (" +
                       "SampleNumber==" + comb.NumSample.ToString() + "))");
                    // An existing sample keeps its image paths, and only its upload flag,
                    // low-resolution name and combination text change.
                    if (existingSamples != null && existingSamples.Count > 0)
                    {
                        await this.connection.QueryAsync<Sample>("update [Sample] set forUpload = false" +
                       ", ImageLocalLow = '" + "NoImages.png" + "'" +
                       ", Combinations = ?" +
                            " where((" +
                "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                " AND (" +
                "PlotNumber==" + comb.NumPlot.ToString() +
                ")" +
                " AND (" +
                "SampleNumber==" + comb.NumSample.ToString() + ") AND (PartRatedId==?))", comb.Combination ?? "", comb.PartRateId);
                    }
                    else
                        await this.InsertOrReplace(newSample);
                }
                else
                {
                    // No combination row exists, so comb is written whole before the matching
                    // sample is added or updated.
                    await this.InsertOrReplace(comb);
                    // Same placeholder fields as the other two branches.
                    Sample newSample = new Sample();
                    newSample.AssessmentId = comb.AssessmentId;
                    newSample.ImageUpload = "ic_upload_Car.png";
                    newSample.PartRated = comb.PartRated;
                    newSample.Combinations = comb.Combination;
                    newSample.PartRatedId = int.Parse(comb.PartRateId.ToString());
                    newSample.forUpload = false;
                    newSample.TreatNumber = comb.NumTreatment;
                    newSample.TrialId = trialId;
                    newSample.PlotNumber = comb.NumPlot;
                    newSample.PlotId = comb.PlotId;
                    newSample.SampleNumber = comb.NumSample;
                    newSample.ImageLocal = "";
                    newSample.ImageLocalLow = "NoImages.png";
                    var existingSamples = await this.connection.QueryAsync<Sample>("Select * from [Sample] where ((" +
                       "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                       " AND (" +
                       "PartRatedId==" + comb.PartRateId.ToString() +
                       ")" +
                       " AND (" +
                       "PlotNumber==" + comb.NumPlot.ToString() +
                       ")" +
                       " AND (" +
                       "SampleNumber==" + comb.NumSample.ToString() + "))");
                    // Same update-or-insert step as above, keyed on assessment, plot, sample
                    // number and PartRatedId.
                    if (existingSamples != null && existingSamples.Count > 0)
                    {
                        await this.connection.QueryAsync<Sample>("update [Sample] set forUpload = false" +
                       ", ImageLocalLow = '" + "NoImages.png" + "'" +
                       ", Combinations = ?" +
                            " where((" +
                "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                " AND (" +
                "PlotNumber==" + comb.NumPlot.ToString() +
                ")" +
                " AND (" +
                "SampleNumber==" + comb.NumSample.ToString() + ") AND (PartRatedId==?))", comb.Combination ?? "", comb.PartRateId);
                    }
                    else
                        await this.InsertOrReplace(newSample);
                }
                // In this path no prompt was shown, so this is opUser unchanged.
                return action;
            }
        }

        /// <summary>
        /// Writes combination.Combination into the matching Sample row and into the matching
        /// combination row, both found by the four key parameters and not by the object's own
        /// fields. This method has no catch.
        /// </summary>
        public async Task InserOrReplaceCombinationWithSample (CombinationsBD combination, long AssessmentId, long NumPlot, long NumSample, long PartRateId)
        {
            // Runs first and without checking whether a sample exists. When none matches, no row
            // changes.
            await this.connection.QueryAsync<Sample>("update [Sample] set " +
                         "Combinations = ?" +
                          " where ((" +
                "AssessmentId==" + AssessmentId.ToString() + ")" +
                " AND (" +
                "PartRatedId==" + PartRateId.ToString() +
                ")" +
                " AND (" +
                "PlotNumber==" + NumPlot.ToString() +
                ")" +
                " AND (" +
                "SampleNumber==" + NumSample.ToString() + "))", combination.Combination ?? "");

            var existingCombinations = await this.connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((" +
               "AssessmentId==" + AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + NumSample.ToString() + "))");


            // An existing row gets only its Combination text, and IsImage and IsUpload keep their
            // stored values.
            if (existingCombinations.Count > 0)
            {
                await this.connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set " +
                     "Combination = ?" +
                     " where ((" +
               "AssessmentId==" + AssessmentId.ToString() + ")" +
               " AND (" +
               "PartRateId==" + PartRateId.ToString() +
               ")" +
               " AND (" +
               "NumPlot==" + NumPlot.ToString() +
               ")" +
               " AND (" +
               "NumSample==" + NumSample.ToString() + "))", combination.Combination ?? "");
            }
            else
            {
                // This insert uses the object's own key fields, which may differ from the
                // parameters used in the lookups above.
                await this.InsertOrReplace(combination);
            }
        }

        /// <summary>
        /// Upserts a GSChangesBD row by AssessmentId, CropId and OrganismId. Errors are reported
        /// and swallowed.
        /// </summary>
        public async Task InserOrReplaceGSChange(GSChangesBD gs)
        {
            try
            {
                var existingGsChanges = await this.connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD] where " +
               " ((" +
               "AssessmentId==" + gs.AssessmentId.ToString() + ")" +
               " AND (" +
               "CropId==" + gs.CropId.ToString() +
               ")" +
               " AND (" +
               "OrganismId==" + gs.OrganismId.ToString() +
               "))");

                // The update rewrites only Gs_from and Gs_to, with null stored as an empty string,
                // so the stored Type stays as it was.
                if (existingGsChanges.Count > 0)
                {
                    //update
                    await this.connection.QueryAsync<GSChangesBD>("update [GSChangesBD] set Gs_from = ?, " +
                        " Gs_to = ?" +
                        " where ((" +
                   "AssessmentId==" + gs.AssessmentId.ToString() + ")" +
                   " AND (" +
                   "CropId==" + gs.CropId.ToString() +
                   ")" +
                   " AND (" +
                   "OrganismId==" + gs.OrganismId.ToString() + "))", gs.Gs_from ?? "", gs.Gs_to ?? "");
                    // Returning here keeps the insert below from adding a second row for the same
                    // keys.
                    return;


                }
                await this.InsertOrReplace(gs);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Moves the row found under gsOld's keys to gsNew's keys and keeps its Gs_from, Gs_to and
        /// Type. If there is no such row, gsNew is inserted whole instead.
        /// </summary>
        public async Task InserOrReplaceNewGSChange(GSChangesBD gsOld, GSChangesBD gsNew)
        {
            try
            {
                var gsOldBD = await this.connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD] where " +
               " ((" +
               "AssessmentId==" + gsOld.AssessmentId.ToString() + ")" +
               " AND (" +
               "CropId==" + gsOld.CropId.ToString() +
               ")" +
               " AND (" +
               "OrganismId==" + gsOld.OrganismId.ToString() +
               "))");

                // Only the three key columns change. Another row that already holds gsNew's keys
                // is not checked for or removed, so two rows can end up sharing those keys.
                if (gsOldBD.Count > 0)
                {
                    //update
                    await this.connection.QueryAsync<GSChangesBD>("update [GSChangesBD] set AssessmentId = " + gsNew.AssessmentId.ToString() + ", CropId = " + gsNew.CropId.ToString() + "," +
                        " OrganismId = " + gsNew.OrganismId.ToString() + " where ((" +
                   "AssessmentId==" + gsOld.AssessmentId.ToString() + ")" +
                   " AND (" +
                   "CropId==" + gsOld.CropId.ToString() +
                   ")" +
                   " AND (" +
                   "OrganismId==" + gsOld.OrganismId.ToString() + "))");
                    return;


                }
                // Reached only when gsOld's keys match nothing.
                await this.InsertOrReplace(gsNew);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Returns an empty list when no row matches, but null when the query throws. Callers have
        /// to handle both.
        /// </summary>
        public async Task<List<GSChangesBD>> GetGSChange(long idAss, long idCrop, long idOrgan)
        {
            try
            {
                // Only the six listed properties are copied into the returned objects.
                return (await this.connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD] where " +
            " ((" +
            "AssessmentId==" + idAss.ToString() + ")" +
            " AND (" +
            "CropId==" + idCrop.ToString() +
            ")" +
            " AND (" +
            "OrganismId==" + idOrgan.ToString() +
            "))")).Select(t => new GSChangesBD
            {
                AssessmentId = t.AssessmentId,
                CropId = t.CropId,
                OrganismId = t.OrganismId,
                Type = t.Type,
                Gs_from = t.Gs_from,
                Gs_to = t.Gs_to
            }).ToList();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                // The error has already been reported, and null tells the caller the read failed.
                return null;
            };
        }

        /// <summary>
        /// Reads the whole table into new objects carrying the same six properties. It gives null
        /// on error and an empty list for an empty table.
        /// </summary>
        public async Task<List<GSChangesBD>> GetAllGSChange()
        {
            try
            {
                return (await this.connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD]")).Select(t => new GSChangesBD
                {
                    AssessmentId = t.AssessmentId,
                    CropId = t.CropId,
                    OrganismId = t.OrganismId,
                    Type = t.Type,
                    Gs_from = t.Gs_from,
                    Gs_to = t.Gs_to
                }).ToList();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                return null;
            };
        }

        /// <summary>
        /// Sets the Combinations text of the matching Sample rows, with null stored as an empty
        /// string. No row is created when none matches.
        /// </summary>
        public async Task SaveCombintationSampleBD(long assesmentId, long numPlot, long numSample, long partRatesId, string combination)
        {
            try
            {
                await this.connection.QueryAsync<Sample>("update [Sample] set " +
                       "Combinations = ?" +
                       " where ((" +
               "AssessmentId==" + assesmentId.ToString() + ")" +
               " AND (" +
                "PartRatedId==" + partRatesId.ToString() +
                ")" +
                " AND (" +
               "PlotNumber==" + numPlot.ToString() +
               ")" +
               " AND (" +
               "SampleNumber==" + numSample.ToString() + "))", combination ?? "");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Deletes the combination row found by comb's own keys, then writes comb.Combination into
        /// the Sample rows found by the separate key parameters. The two lookups can point at
        /// different plot samples. Errors are reported and swallowed.
        /// </summary>
        public async Task DeleteCombintationSampleBD(CombinationsBD comb, long assesmentId, long numPlot, long numSample, long partRatesId)
        {
            try
            {
                await this.connection.QueryAsync<CombinationsBD>("Delete from [CombinationsBD] where ((" +
                        "AssessmentId==" + comb.AssessmentId.ToString() + ")" +
                        " AND (" +
                        "PartRateId==" + comb.PartRateId.ToString() +
                        ")" +
                        " AND (" +
                        "NumPlot==" + comb.NumPlot.ToString() +
                        ")" +
                        " AND (" +
                        "NumSample==" + comb.NumSample.ToString() + "))");
                // This runs after the delete, so the Sample row keeps the combination text passed
                // in even though its combination row is gone.
                await this.connection.QueryAsync<Sample>("update [Sample] set " +
                            "Combinations = ?" +
                             " where ((" +
                    "AssessmentId==" + assesmentId.ToString() + ")" +
                    " AND (" +
                    "PartRatedId==" + partRatesId.ToString() +
                    ")" +
                    " AND (" +
                    "PlotNumber==" + numPlot.ToString() +
                    ")" +
                    " AND (" +
                    "SampleNumber==" + numSample.ToString() + "))", comb.Combination ?? "");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Inserts a list of rows of one model type. Errors are reported and swallowed, so the
        /// caller cannot tell whether any row was written.
        /// </summary>
        public async Task Insert<T>(List<T> models)
        {
            try
            {
                // Passing true runs every insert in one transaction, so a failing row rolls back
                // the rows before it and the list is stored entirely or not at all.
                await this.connection.InsertAllAsync(models, true);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }
        #endregion
    }
}
