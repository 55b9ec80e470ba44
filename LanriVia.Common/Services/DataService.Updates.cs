/*
 * Stores and updates the app's local SQLite records: upload flags on combinations, samples, images
 * and videos, each user's team rows, and trial and assessment data converted between API models
 * and database rows. Array and nested fields are flattened on write, either as comma-joined text
 * or as JSON, and rebuilt on read by splitting or deserializing, so each read mirrors its insert.
 * Most methods catch every exception, report it to App Center Crashes and return nothing or null.
 * InsertTrial, GetAllTrails, GetTrailId, GetPartRatePen and the generic Update, UpdateAll and
 * Delete let exceptions reach the caller. All methods go through the class's shared connection
 * field.
 */
#pragma warning disable CS0168 //Warning que la variable está declara y no se usa.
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
    /// <summary>
    /// DataService service in charge of creating CRUD operations.
    /// </summary>
    public partial class DataService
    {
        /// <summary>
        /// Sets IsUpload on the single combination row that matches all four key values taken from
        /// comb; the other fields of comb are not read.
        /// </summary>
        public async Task UpdateCombinationUpload(CombinationsBD comb)
        {
            try
            {
                // The keys are spliced into the SQL text, so AssessmentId 12, PartRateId 3,
                // NumPlot 101 and NumSample 2 give "where ((AssessmentId==12) AND (PartRateId==3)
                // AND (NumPlot==101) AND (NumSample==2))". No matching row means nothing changes
                // and no error is raised.
                await connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set IsUpload = " + "true" + " where " +
                    "((AssessmentId==" + comb.AssessmentId + ") AND " +
                    "(PartRateId==" + comb.PartRateId + ") AND " +
                    "(NumPlot==" + comb.NumPlot + ") AND " +
                    "(NumSample==" + comb.NumSample + "))");

            }
            catch (Exception ex)
            {
                // The error is only reported and not rethrown, so the caller cannot tell whether
                // the flag was written.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Same update as the overload above, for callers that hold the four key values without a
        /// CombinationsBD object.
        /// </summary>
        public async Task UpdateCombinationUpload(long AssessmentId, long PartRateId, long NumPlot, long NumSample)
        {
            try
            {
                await connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set IsUpload = " + "true" + " where " +
                    "((AssessmentId==" + AssessmentId + ") AND " +
                    "(PartRateId==" + PartRateId + ") AND " +
                    "(NumPlot==" + NumPlot + ") AND " +
                    "(NumSample==" + NumSample + "))");

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        public async Task UpdateSampleForUpload(Sample sample)
        {
            try
            {
                // A sample row is identified by TrialId, AssessmentId, PlotNumber and SampleNumber
                // together. The forUpload value is written as its ToString text.
                await connection.QueryAsync<Sample>("update [Sample] set forUpload = " + sample.forUpload + " where " +
         "((TrialId==" + sample.TrialId + ") AND " +
         "(AssessmentId==" + sample.AssessmentId + ") AND " +
         "(PlotNumber==" + sample.PlotNumber + ") AND " +
         "(SampleNumber==" + sample.SampleNumber + "))");
                // Decides whether the local image file goes. If the CheckedDelete property is
                // missing, the file is deleted. If it is present, the file is deleted only when
                // its text is "true" in any letter case. Any other value keeps the file.
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("CheckedDelete"))
                {
                    if ((Xamarin.Forms.Application.Current.Properties["CheckedDelete"]).ToString().ToUpper() == "TRUE")
                    {
                        // Files are removed only on Android; on other platforms only the database
                        // row changes.
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                        {
                            // File.Exists returns false for a null or missing path, so a sample
                            // without a local image skips the delete without throwing.
                            if (File.Exists(sample.ImageLocal))
                            {
                                File.Delete(sample.ImageLocal);
                            }
                        }
                    }
                }
                else
                {
                    // Branch for a missing CheckedDelete property, so deletion is the default.
                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                    {
                        if (File.Exists(sample.ImageLocal))
                        {
                            File.Delete(sample.ImageLocal);
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }
        /// <summary>
        /// Rows are matched on TrialId and AssessmentId only, so every GeneralImage row of that
        /// trial and assessment gets the same forUpload value.
        /// </summary>
        public async Task UpdateGeneralImageForUpload(GeneralImage generalImage)
        {
            try
            {
                await connection.QueryAsync<GeneralImage>("update [GeneralImage] set forUpload = " + generalImage.forUpload + " where " +
         "((TrialId==" + generalImage.TrialId + ") AND " +
         "(AssessmentId==" + generalImage.AssessmentId + "))");
                // Same keep-or-delete rule for the local file as in UpdateSampleForUpload.
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("CheckedDelete"))
                {
                    if ((Xamarin.Forms.Application.Current.Properties["CheckedDelete"]).ToString().ToUpper() == "TRUE")
                    {
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                        {
                            if (File.Exists(generalImage.ImageLocal))
                            {
                                File.Delete(generalImage.ImageLocal);
                            }
                        }
                    }
                }
                else
                {
                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                    {
                        if (File.Exists(generalImage.ImageLocal))
                        {
                            File.Delete(generalImage.ImageLocal);
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }

        /// <summary>
        /// Enables or disables one team row, found by its IdPrimay value.
        /// </summary>
        public async Task UpdateTeam(string id, bool isEnable)
        {
            try
            {
                // The id is bound as a parameter, while isEnable is spliced as C# text, "True" or
                // "False".
                await connection.QueryAsync<Teams>("update [Teams] set IsEnable = " + isEnable + " where " +
                "(IdPrimay==?)", id);

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }
        /// <summary>
        /// Syncs the user's Teams rows with userData.Groups by name. A group without a row gets a
        /// new enabled row, and a row without a matching group is deleted. Rows that already exist
        /// keep their IsEnable value.
        /// </summary>
        public async Task UpdateAllTeams(User userData)
        {
            try
            {
                // A snapshot taken before any insert, so the delete loop below only sees rows that
                // existed when the method started.
                List<Teams> teamsOfDataBase = (await connection.QueryAsync<Teams>("Select * from [Teams] where UserValue == ?", userData.Username)).ToArray().Select(t => { return new Teams() { Id = t.Id, IdPrimay = t.IdPrimay, UserValue = t.UserValue, Name = t.Name, IsEnable = t.IsEnable }; }).ToList();
                foreach (Groups group in userData.Groups)
                {
                    // Matching is by Name only. A group whose Id changed but whose name stayed the
                    // same is not re-inserted.
                    if (teamsOfDataBase.Find(x => x.Name == group.Name) == null)
                    {
                        Teams newTeam = new Teams();
                        // The key is the username joined directly to the group name, so user "u1"
                        // and group "G1" give "u1G1".
                        newTeam.IdPrimay = userData.Username + group.Name;
                        newTeam.Id = group.Id;
                        newTeam.Name = group.Name;
                        newTeam.IsEnable = true;
                        newTeam.UserValue = userData.Username;
                        await connection.InsertAsync(newTeam);
                    }
                }
                // Second pass, where rows whose name no longer appears among the user's groups are
                // removed.
                foreach (var team in teamsOfDataBase)
                {
                    var findGroup = Array.Find(userData.Groups, s => s.Name == team.Name);
                    if (findGroup == null)
                    {
                        // Deletes by UserValue and Name, so every row of that user with that name
                        // is removed, not only the one being looped over.
                        await connection.QueryAsync<Teams>("delete from [Teams] where " +
                          "((UserValue=?) AND " +
                          " (Name=?))", team.UserValue, team.Name);
                    }
                }

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }
        /// <summary>
        /// Returns the user's team rows, copied field by field into new Teams objects.
        /// </summary>
        public async Task<List<Teams>> GetAllTeamsUser(string userName)
        {
            try
            {
                return (await connection.QueryAsync<Teams>("Select * from [Teams] where UserValue == ?", userName)).ToArray().Select(t => { return new Teams() { Id = t.Id, IdPrimay = t.IdPrimay, UserValue = t.UserValue, Name = t.Name, IsEnable = t.IsEnable }; }).ToList();

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                // A failure returns null, while a user with no teams gets an empty list, so
                // callers must handle both.
                return null;
            }
        }
        /// <summary>
        /// Same update-then-delete flow as UpdateGeneralImageForUpload. The video's file path is
        /// read from its ImageLocal property.
        /// </summary>
        public async Task UpdateGeneralVideoForUpload(GeneralVideo generaVideo)
        {
            try
            {
                // Matched on TrialId and AssessmentId only, like the general image rows.
                await connection.QueryAsync<GeneralVideo>("update [GeneralVideo] set forUpload = " + generaVideo.forUpload + " where " +
         "((TrialId==" + generaVideo.TrialId + ") AND " +
         "(AssessmentId==" + generaVideo.AssessmentId + "))");
                // Same keep-or-delete rule for the local file as in UpdateSampleForUpload.
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("CheckedDelete"))
                {
                    if ((Xamarin.Forms.Application.Current.Properties["CheckedDelete"]).ToString().ToUpper() == "TRUE")
                    {
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                        {
                            if (File.Exists(generaVideo.ImageLocal))
                            {
                                File.Delete(generaVideo.ImageLocal);
                            }
                        }
                    }
                }
                else
                {
                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                    {
                        if (File.Exists(generaVideo.ImageLocal))
                        {
                            File.Delete(generaVideo.ImageLocal);
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }

        }
        /// <summary>
        /// Marks matching samples as not for upload and sets their low-resolution image name to the
        /// placeholder 'NoImages.png'. Rows are chosen from comb's AssessmentId, NumPlot and
        /// NumSample.
        /// </summary>
        public async Task UpdateSampleNotImage(Sample sample, CombinationsBD comb)
        {
            try
            {
                // There is no TrialId condition, so every sample row with those three values is
                // changed.
                await connection.QueryAsync<Sample>("update [Sample] set forUpload = false, ImageLocalLow = 'NoImages.png' where " +
        "((AssessmentId==" + comb.AssessmentId + ") AND " +
        "(PlotNumber==" + comb.NumPlot + ") AND " +
        "(SampleNumber==" + comb.NumSample + "))");

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }
        /// <summary>
        /// Resets every sample of one plot in an assessment, whatever its SampleNumber, clearing
        /// forUpload, setting the placeholder images and storing comb.PartRated.
        /// </summary>
        public async Task UpdateSampleComb(CombinationsBD comb)
        {
            try
            {
                // PartRated is bound through the ? parameter; the assessment and plot numbers are
                // spliced into the text.
                await connection.QueryAsync<Sample>("update [Sample] set forUpload = false, ImageLocalLow = 'NoImages.png', ImageUpload = 'ic_upload_Car.png', PartRated = ? where " +
        "((AssessmentId==" + comb.AssessmentId + ") AND " +
        "(PlotNumber==" + comb.NumPlot + ") )", comb.PartRated);

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }
        /// <summary>
        /// Converts API trials to TrialBD rows and inserts them all. A null list inserts an empty
        /// list.
        /// </summary>
        public async Task InsertTrial(List<Trial> trials)
        {
            List<TrialBD> trialBDs = new List<TrialBD>();
            if (trials != null)
            {
                foreach (Trial trial in trials)
                {
                    TrialBD trialBD = new TrialBD();
                    trialBD.Code = trial.Code;
                    // Crops and Organisms are stored comma-joined, and GetAllTrails splits them
                    // back. An item that itself contains a comma comes back as two items.
                    trialBD.Crops = string.Join(",", trial.Crops);
                    trialBD.Id = trial.Id;
                    trialBD.NumAssessments = trial.NumAssessments;
                    trialBD.NumImages = trial.NumImages;
                    trialBD.NumPlots = trial.NumPlots;
                    trialBD.Organisms = string.Join(",", trial.Organisms);
                    trialBD.StringCrops = trial.StringCrops;
                    trialBD.StringOrganisms = trial.StringOrganisms;
                    trialBD.Owner_group_id = trial.Owner_group_id;
                    trialBD.Latest_assessment_date = trial.Latest_assessment_date;
                    trialBD.Title = trial.Title;
                    trialBD.Use = trial.Use;
                    trialBD.Year = trial.Year;
                    // Plots and Organism_codes are stored as JSON text and deserialized in
                    // GetAllTrails and GetTrailId.
                    trialBD.Plots = JsonConvert.SerializeObject(trial.Plots);
                    trialBD.Organism_codes = JsonConvert.SerializeObject(trial.Organism_codes);
                    trialBDs.Add(trialBD);
                }
            }
            // The true argument runs the inserts in one transaction, so a failing row rolls back
            // the whole batch. There is no catch here, so the exception reaches the caller.
            await connection.InsertAllAsync(trialBDs, true);
        }
        /// <summary>
        /// Batch version of InsertAssessment, with two differences: SaveSer is always stored as
        /// false, and PartRatesPen is not copied.
        /// </summary>
        public async Task InsertAssessments(List<Assesment> assesments)
        {
            try
            {
                List<AssesmentBD> assesmentBDList = new List<AssesmentBD>();
                if (assesments != null)
                {
                    foreach (Assesment assesment in assesments)
                    {
                        AssesmentBD assesmentBD = new AssesmentBD();
                        assesmentBD.CodeTrial = assesment.CodeTrial;
                        assesmentBD.Comment = assesment.Comment;
                        // Crops and PartsRated become JSON text, while SampleTypes is
                        // comma-joined. A null SampleTypes makes string.Join throw, which the
                        // catch below reports, and then no row of the batch is inserted.
                        assesmentBD.Crops = JsonConvert.SerializeObject(assesment.Crops);
                        assesmentBD.EvDate = assesment.EvDate;
                        assesmentBD.EvNumber = assesment.EvNumber;
                        assesmentBD.Id = assesment.Id;
                        assesmentBD.NumImages = assesment.NumImages;
                        assesmentBD.NumPlots = assesment.NumPlots;
                        assesmentBD.NumPlotsWithImages = assesment.NumPlotsWithImages;
                        assesmentBD.NumPlotsWithAssessments = assesment.NumPlotsWithAssessments;
                        assesmentBD.PartsRated = JsonConvert.SerializeObject(assesment.PartsRated);
                        assesmentBD.SampleTypes = string.Join(",", assesment.SampleTypes);
                        assesmentBD.State = assesment.State;
                        assesmentBD.TrialId = assesment.TrialId;
                        assesmentBD.Use = assesment.Use;
                        assesmentBD.User = assesment.User;
                        assesmentBD.CopyId = assesment.CopyId;
                        assesmentBD.CancelAssessment = assesment.CancelAssessment;
                        assesmentBD.SaveSer = false;


                        assesmentBDList.Add(assesmentBD);

                    }
                }
                // Inserts the batch in one transaction.
                await connection.InsertAllAsync(assesmentBDList, true);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Inserts one assessment, keeping its SaveSer and PartRatesPen values. A null argument
        /// does nothing.
        /// </summary>
        public async Task InsertAssessment(Assesment assesment)
        {
            try
            {

                if (assesment != null)
                {

                    AssesmentBD assesmentBD = new AssesmentBD();
                    assesmentBD.CodeTrial = assesment.CodeTrial;
                    assesmentBD.Comment = assesment.Comment;
                    assesmentBD.Crops = JsonConvert.SerializeObject(assesment.Crops);
                    assesmentBD.EvDate = assesment.EvDate;
                    assesmentBD.EvNumber = assesment.EvNumber;
                    assesmentBD.Id = assesment.Id;
                    assesmentBD.NumImages = assesment.NumImages;
                    assesmentBD.NumPlots = assesment.NumPlots;
                    assesmentBD.NumPlotsWithImages = assesment.NumPlotsWithImages;
                    assesmentBD.NumPlotsWithAssessments = assesment.NumPlotsWithAssessments;
                    assesmentBD.PartsRated = JsonConvert.SerializeObject(assesment.PartsRated);
                    assesmentBD.SampleTypes = string.Join(",", assesment.SampleTypes);
                    assesmentBD.State = assesment.State;
                    assesmentBD.TrialId = assesment.TrialId;
                    assesmentBD.Use = assesment.Use;
                    assesmentBD.User = assesment.User;
                    assesmentBD.CopyId = assesment.CopyId;
                    assesmentBD.CancelAssessment = assesment.CancelAssessment;
                    assesmentBD.SaveSer = assesment.SaveSer;
                    // A null PartRatesPen is stored as null rather than the JSON text "null".
                    // GetAllPartRatePen and GetPartRatePen skip such rows.
                    assesmentBD.PartRatesPen = assesment.PartRatesPen == null ? null : JsonConvert.SerializeObject(assesment.PartRatesPen);

                    await connection.InsertAsync(assesmentBD);

                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);

            }
        }

        //Update inserted records
        public async Task Update<T>(T model)
        {
            // sqlite-net finds the row by the model type's primary key. There is no catch, so
            // failures reach the caller.
            await connection.UpdateAsync(model);
        }

        public async Task UpdateAll<T>(List<T> models)
        {

            // Updates each model by its primary key. There is no catch, so failures reach the
            // caller.
            await connection.UpdateAllAsync(models);
        }

        //Delete records
        public async Task Delete<T>(T model)
        {
            // Deletes the row with the model's primary key. There is no catch, so failures reach
            // the caller.
            await connection.DeleteAsync(model);
        }

        /// <summary>
        /// Reads every stored trial, newest first, and rebuilds the API model from the flattened
        /// columns.
        /// </summary>
        public async Task<List<Trial>> GetAllTrails()
        {
            // Sorted descending on the date part of Latest_assessment_date, ignoring the time of
            // day, then on Id. For two trials on the same day with Ids 5 and 9, trial 9 comes
            // first.
            List<TrialBD> trialDBList = (await connection.QueryAsync<TrialBD>("Select * from [TrialBD]")).ToArray().
            Select(t => {
                return new TrialBD()
                {
                    Code = t.Code,
                    Crops = string.Join(",", t.Crops),
                    Id = t.Id,
                    NumAssessments = t.NumAssessments,
                    NumImages = t.NumImages,
                    NumPlots = t.NumPlots,
                    Organisms = string.Join(",", t.Organisms),
                    StringCrops = t.StringCrops,
                    StringOrganisms = t.StringOrganisms,
                    Owner_group_id = t.Owner_group_id,
                    Latest_assessment_date = t.Latest_assessment_date,
                    Title = t.Title,
                    Plots = t.Plots,
                    Year = t.Year,
                    Organism_codes = t.Organism_codes,
                    Use = t.Use,
                };
            }).OrderByDescending(x => (x.Latest_assessment_date.Date.Ticks, x.Id)).ToList();

            List<Trial> trials = new List<Trial>();
            if (trialDBList != null)
            {
                foreach (TrialBD trialBD in trialDBList)
                {
                    Trial trial = new Trial();
                    trial.Code = trialBD.Code;
                    // Reverses the comma join from InsertTrial, so "a,b" gives ["a","b"] and an
                    // empty string gives one empty element. A null column throws
                    // NullReferenceException here, and nothing catches it in this method.
                    trial.Crops = trialBD.Crops.Split(',');
                    trial.Id = trialBD.Id;
                    trial.NumAssessments = trialBD.NumAssessments;
                    trial.NumImages = trialBD.NumImages;
                    trial.NumPlots = trialBD.NumPlots;
                    trial.Organisms = trialBD.Organisms.Split(',');
                    trial.StringCrops = trialBD.StringCrops;
                    trial.StringOrganisms = trialBD.StringOrganisms;
                    trial.Owner_group_id = trialBD.Owner_group_id;
                    trial.Latest_assessment_date = trialBD.Latest_assessment_date;
                    trial.Title = trialBD.Title;
                    trial.Use = trialBD.Use;
                    trial.Year = trialBD.Year;
                    // Rebuilds the arrays from the JSON stored by InsertTrial.
                    trial.Plots = JsonConvert.DeserializeObject<Plot[]>(trialBD.Plots);
                    trial.Organism_codes = JsonConvert.DeserializeObject<OrganismCodes[]>(trialBD.Organism_codes); ;
                    trials.Add(trial);
                }
            }

            return trials;
        }

        /// <summary>
        /// Returns the trial with the given Id, or null when there is none.
        /// </summary>
        public async Task<Trial> GetTrailId(long idTrial)
        {
            // The Id is spliced into the SQL text. The projection and sort match GetAllTrails.
            List<TrialBD> trialDBList = (await connection.QueryAsync<TrialBD>("Select * from [TrialBD] where Id = " + idTrial)).ToArray().
            Select(t => {
                return new TrialBD()
                {
                    Code = t.Code,
                    Crops = string.Join(",", t.Crops),
                    Id = t.Id,
                    NumAssessments = t.NumAssessments,
                    NumImages = t.NumImages,
                    NumPlots = t.NumPlots,
                    Organisms = string.Join(",", t.Organisms),
                    StringCrops = t.StringCrops,
                    StringOrganisms = t.StringOrganisms,
                    Owner_group_id = t.Owner_group_id,
                    Latest_assessment_date = t.Latest_assessment_date,
                    Title = t.Title,
                    Plots = t.Plots,
                    Year = t.Year,
                    Organism_codes = t.Organism_codes,
                    Use = t.Use,

                };
            }).OrderByDescending(x => (x.Latest_assessment_date.Date.Ticks, x.Id)).ToList();


            // Only the first row after sorting is converted, because the loop returns on its first
            // pass.
            if (trialDBList != null && trialDBList.Count > 0)
            {
                foreach (TrialBD trialBD in trialDBList)
                {
                    Trial trial = new Trial();
                    trial.Code = trialBD.Code;
                    trial.Crops = trialBD.Crops.Split(',');
                    trial.Id = trialBD.Id;
                    trial.NumAssessments = trialBD.NumAssessments;
                    trial.NumImages = trialBD.NumImages;
                    trial.NumPlots = trialBD.NumPlots;
                    trial.Organisms = trialBD.Organisms.Split(',');
                    trial.StringCrops = trialBD.StringCrops;
                    trial.StringOrganisms = trialBD.StringOrganisms;
                    trial.Owner_group_id = trialBD.Owner_group_id;
                    trial.Latest_assessment_date = trialBD.Latest_assessment_date;
                    trial.Title = trialBD.Title;
                    trial.Use = trialBD.Use;
                    trial.Year = trialBD.Year;
                    trial.Plots = JsonConvert.DeserializeObject<Plot[]>(trialBD.Plots);
                    trial.Organism_codes = JsonConvert.DeserializeObject<OrganismCodes[]>(trialBD.Organism_codes); ;
                    return trial;
                }


            }

            // Reached when no row has this Id.
            return null;


        }

        /// <summary>
        /// Collects the PartRatePen entries of all stored assessments into one flat list.
        /// </summary>
        public async Task<List<PartRatePen>> GetAllPartRatePen()
        {
            try
            {
                // In SQL, a NULL column fails the != '' test, so both null and empty rows are
                // filtered out here. The projection keeps only the PartRatesPen column.
                List<AssesmentBD> assesmentBDList = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where PartRatesPen != ''")).ToArray().Select(t => { return new AssesmentBD() { PartRatesPen = t.PartRatesPen }; }).ToList();
                List<PartRatePen> partRatesPens = new List<PartRatePen>();

                if (assesmentBDList != null && assesmentBDList.Count > 0)
                {
                    foreach (AssesmentBD assesmentBD in assesmentBDList)
                    {
                        // Repeats the null and empty check in memory before deserializing.
                        if (assesmentBD.PartRatesPen != null && assesmentBD.PartRatesPen != "")
                        {
                            // Each matching row adds its entries, so the result holds the
                            // PartRatesPen of all rows.
                            partRatesPens.AddRange(JsonConvert.DeserializeObject<PartRatePen[]>(assesmentBD.PartRatesPen));

                        }
                    }
                }


                return partRatesPens;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                // A failure, such as malformed JSON, returns null; no stored entries gives an
                // empty list.
                return null;
            }
        }

        /// <summary>
        /// Returns the PartRatePen entries of one assessment, or an empty list when it has none.
        /// </summary>
        public async Task<List<PartRatePen>> GetPartRatePen(long IdAssessment)
        {
            List<AssesmentBD> assesmentBDList = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where Id=" + IdAssessment)).ToArray().Select(t => { return new AssesmentBD() { PartRatesPen = t.PartRatesPen }; }).ToList();
            List<PartRatePen> partRatesPens = new List<PartRatePen>();

            if (assesmentBDList != null && assesmentBDList.Count > 0)
            {
                foreach (AssesmentBD assesmentBD in assesmentBDList)
                {
                    if (assesmentBD.PartRatesPen != null && assesmentBD.PartRatesPen != "")
                    {
                        // Replaces the list rather than appending to it, so if several rows
                        // matched, the last non-empty one would win.
                        partRatesPens = JsonConvert.DeserializeObject<PartRatePen[]>(assesmentBD.PartRatesPen).ToList();

                    }
                }
            }


            // Deserialization errors are not caught here and reach the caller.
            return partRatesPens;

        }

    }
}
