/*
 * Reads and updates locally stored assessments and value combinations through the shared SQLite
 * `connection` field of the partial DataService class. Assessment rows (AssesmentBD) keep Crops,
 * PartsRated and PartRatesPen as JSON text and SampleTypes as comma-separated text, so each
 * assessment reader copies the row and then parses those columns into an Assesment model.
 * SavePartRatePen writes the PartRatesPen JSON that these readers later parse, and marks the row
 * with SaveSer in the same statement. The assessment readers differ mainly in their filter, while
 * the three combination readers return rows sorted by Id, or null when the query fails.
 */
using LanriVia.Common.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Media;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriVia.Common.Services
{
    public partial class DataService
    {
        #region "set values background"
        /// <summary>
        /// Method that saves changes in the harvest of part rated for an assessment that does not have an internet signal
        /// </summary>
        public async Task<bool> SavePartRatePen(long IdAssessment, long IdPartRated, int result)
        {
            // The read, merge and write all sit in this one try, so a failed query, malformed JSON
            // or a failed update all end in the catch below.
            try
            {
                // Only PartRatesPen is copied into each projected row. The other AssesmentBD
                // properties stay at their defaults, which is enough because nothing else is read
                // here.
                var assessment = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where Id=?", IdAssessment)).ToArray().Select(t => new AssesmentBD
                {
                    PartRatesPen = t.PartRatesPen,
                }).ToList();

                // Starts empty, so when the row has no stored entries, the entry appended below
                // becomes the only item.
                List<PartRatePen> partRatesPen = new List<PartRatePen>();

                // When no row has this Id, nothing is written and the method still returns true.
                // True therefore means that no exception occurred, not that a row was saved.
                if (assessment != null && assessment.Count > 0)
                {
                    // Serves only as a holder for the parsed PartRatesPen array; none of its other
                    // properties are read or saved.
                    Assesment newAssessment = new Assesment();
                    // If several rows matched, the last one with non-empty JSON wins. Null or
                    // empty text leaves the holder's PartRatesPen as the new Assesment set it.
                    foreach (var item in assessment)
                    {
                        if (item.PartRatesPen !=null && item.PartRatesPen != "")
                        {
                            newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(item.PartRatesPen);
                        }
                    }

                    // Becomes true only when an existing entry has the requested IdPartRated.
                    // While it stays false, the block below appends a new entry.
                    bool found = false;

                    if (newAssessment.PartRatesPen != null)
                    {
                       // Every entry with a matching IdPartRated is updated, not just the first.
                       // Example: with entries for parts 7 and 9, a call with part 9 and result 3
                       // sets part 9's Resul to 3 and keeps part 7 unchanged.
                       foreach (var item in newAssessment.PartRatesPen)
                        {
                            if (item.IdPartRated == IdPartRated)
                            {
                                item.Resul = result;
                                found = true;
                            }
                        }

                        // Carries the updated entries into the list, so an append below adds to
                        // them instead of replacing them.
                        partRatesPen = newAssessment.PartRatesPen.ToList();
                    }
                    

                    // Example: with stored entries for parts 7 and 9, a call with part 12 and
                    // result 5 finds no match. An entry with this assessment Id, part 12 and Resul
                    // 5 is appended, giving three entries.
                    if (!found)
                    {
                        PartRatePen newPartRatePen = new PartRatePen();
                        newPartRatePen.IdAssessment = IdAssessment;
                        newPartRatePen.IdPartRated = IdPartRated;
                        newPartRatePen.Resul = result;

                        partRatesPen.Add(newPartRatePen);
                    }

                    newAssessment.PartRatesPen = partRatesPen.ToArray();

                    // Stored as a plain JSON array. The readers first wrap the column with
                    // SerializeObject and unwrap it with DeserializeObject<string>, and only then
                    // parse this array.
                    var partRatesPenJson = JsonConvert.SerializeObject(newAssessment.PartRatesPen);

                    // The UPDATE runs through QueryAsync, and its returned rows are discarded. It
                    // replaces the whole PartRatesPen column and sets SaveSer for the row with
                    // this Id in one statement.
                    await connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set PartRatesPen = ?, SaveSer = true where Id==?", partRatesPenJson, IdAssessment);
                    
                }

                return true;

            }
            catch (Exception ex)
            {
                // The error is reported to App Center Crashes and not rethrown, so callers only
                // see false.
                Crashes.TrackError(ex);
                return false;
            }
        }

        #endregion "set values background"


        #region "get values background"
        /// <summary>
        /// Returns the latest assessment of the trial whose EvDate is strictly before currentEvDate;
        /// an assessment on the same instant is not counted as previous. Returns null when there is
        /// none or when reading or parsing fails, so callers cannot tell the two apart.
        /// </summary>
        public async Task<Assesment> GetPreviusAssessmentsBD(long trialId, DateTime currentEvDate)
        {
            try
            {
                // Each row is copied field by field. PartRatesPen is wrapped with
                // JsonConvert.SerializeObject, which turns a null column into the text "null" and
                // any other string into a quoted JSON string literal. Sorting by EvDate descending
                // puts the latest assessment first.
                var assessments = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where TrialId=?", trialId)).ToArray().Select(t => new AssesmentBD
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
                    SampleTypes = t.SampleTypes,
                    PartRatesPen = JsonConvert.SerializeObject(t.PartRatesPen),
                    State = t.State,
                    TrialId = t.TrialId,
                    Use = t.Use,
                    User = t.User,
                    SaveSer = t.SaveSer
                }).ToList().OrderByDescending(x=> x.EvDate);

                // Filled only from the first row that qualifies, then returned at once.
                Assesment newAssessment = new Assesment();

                if (assessments != null && assessments.Count() > 0)
                {
                    foreach (var item in assessments)
                    {
                        // Example: sorted EvDates of day 20, day 10 and day 1 with a currentEvDate
                        // of day 15. Day 20 fails the strict test, day 10 passes and is returned,
                        // and day 1 is never read. With a currentEvDate of day 10, the day-10 row
                        // is skipped and day 1 is returned.
                        if(item.EvDate < currentEvDate)
                        {
                            newAssessment.CodeTrial = item.CodeTrial;
                            newAssessment.Comment = item.Comment;
                            // Crops and PartsRated hold JSON arrays. Malformed text throws into
                            // the catch, and the method then returns null.
                            newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(item.Crops);
                            newAssessment.EvDate = item.EvDate;
                            newAssessment.EvNumber = item.EvNumber;
                            newAssessment.Id = item.Id;
                            newAssessment.NumImages = item.NumImages;
                            newAssessment.NumPlots = item.NumPlots;
                            newAssessment.NumPlotsWithImages = item.NumPlotsWithImages;
                            newAssessment.NumPlotsWithAssessments = item.NumPlotsWithAssessments;
                            newAssessment.CopyId = item.CopyId;
                            newAssessment.CancelAssessment = item.CancelAssessment;
                            newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(item.PartsRated);


                            // "null" is the text the projection produced for a null column. In
                            // that case PartRatesPen stays as the new Assesment set it.
                            if (item.PartRatesPen != "null")
                            {
                                // Unwraps the string literal made in the projection, which gives
                                // back the array JSON written by SavePartRatePen.
                                var partRatesPenJson = JsonConvert.DeserializeObject<string>(item.PartRatesPen);

                                newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(partRatesPenJson);
                            }

                            // SampleTypes is stored as the items joined with ',', so the split
                            // gives them back: a stored a,b yields a and b.
                            newAssessment.SampleTypes = item.SampleTypes.Split(',');
                            newAssessment.State = item.State;
                            newAssessment.TrialId = item.TrialId;
                            newAssessment.Use = item.Use;
                            newAssessment.User = item.User;
                            newAssessment.SaveSer = item.SaveSer;

                            // Because of the descending sort, the first match is the latest
                            // assessment before currentEvDate.
                            return newAssessment;
                        }
                    }

                    
                }

                // Reached when the trial has no rows, or when every row's EvDate is equal to or
                // later than currentEvDate.
                return null;

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return null;
        }

        /// <summary>
        /// Builds one Assesment per row of the trial, in the order SQLite returns them, with no
        /// sorting. Parsing is the same as in GetPreviusAssessmentsBD, but there is no try/catch
        /// here, so a failed query or malformed JSON reaches the caller as an exception. An empty
        /// list means the trial has no rows.
        /// </summary>
        public async Task<List<Assesment>> GetAssessmentsBD(long trialId)
        {
            // PartRatesPen is wrapped into a JSON string literal, as in GetPreviusAssessmentsBD,
            // so that the "null" check below can detect a null column.
            var assessments = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where TrialId=?", trialId)).ToArray().Select(t => new AssesmentBD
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
                SampleTypes = t.SampleTypes,
                PartRatesPen = JsonConvert.SerializeObject(t.PartRatesPen),
                State = t.State,
                TrialId = t.TrialId,
                Use = t.Use,
                User = t.User,
                SaveSer = t.SaveSer
            }).ToList();

            // Returned empty when no row matches the trial.
            List<Assesment> assessmentList = new List<Assesment>();

            if (assessments != null && assessments.Count > 0)
            {
                foreach (var item in assessments)
                {
                    // A new instance per row, so the list entries never share state.
                    Assesment newAssessment = new Assesment();

                    newAssessment.CodeTrial = item.CodeTrial;
                    newAssessment.Comment = item.Comment;
                    // Crops and PartsRated are parsed from their JSON arrays. A malformed value
                    // throws straight to the caller.
                    newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(item.Crops);
                    newAssessment.EvDate = item.EvDate;
                    newAssessment.EvNumber = item.EvNumber;
                    newAssessment.Id = item.Id;
                    newAssessment.NumImages = item.NumImages;
                    newAssessment.NumPlots = item.NumPlots;
                    newAssessment.NumPlotsWithImages = item.NumPlotsWithImages;
                    newAssessment.NumPlotsWithAssessments = item.NumPlotsWithAssessments;
                    newAssessment.CopyId = item.CopyId;
                    newAssessment.CancelAssessment = item.CancelAssessment;
                    newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(item.PartsRated);


                    // A null column leaves PartRatesPen unset. Otherwise the value is unwrapped
                    // once and then parsed as a PartRatePen array.
                    if (item.PartRatesPen != "null")
                    {
                        var partRatesPenJson = JsonConvert.DeserializeObject<string>(item.PartRatesPen);

                        newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(partRatesPenJson);
                    }

                    // SampleTypes must not be null. Split is called on it directly, and any
                    // exception reaches the caller.
                    newAssessment.SampleTypes = item.SampleTypes.Split(',');
                    newAssessment.State = item.State;
                    newAssessment.TrialId = item.TrialId;
                    newAssessment.Use = item.Use;
                    newAssessment.User = item.User;
                    newAssessment.SaveSer = item.SaveSer;

                    // Entries keep the row order of the query result.
                    assessmentList.Add(newAssessment);
                }

            }

            return assessmentList;
        }

        /// <summary>
        /// Reads every assessment row regardless of trial. Parsing is the same as in
        /// GetAssessmentsBD, and any query or parse failure reaches the caller as an exception. An
        /// empty table gives an empty list.
        /// </summary>
        public async Task<List<Assesment>> GetAllAssessments()
        {
            // Loads the whole table into memory before any parsing starts.
            var assessments = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD]")).ToArray().Select(t => new AssesmentBD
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
                SampleTypes = t.SampleTypes,
                PartRatesPen = JsonConvert.SerializeObject(t.PartRatesPen),
                State = t.State,
                TrialId = t.TrialId,
                Use = t.Use,
                User = t.User,
                SaveSer = t.SaveSer
            }).ToList();

            List<Assesment> assessmentList = new List<Assesment>();

            if (assessments != null && assessments.Count > 0)
            {
                foreach (var item in assessments)
                {
                    Assesment newAssessment = new Assesment();

                    newAssessment.CodeTrial = item.CodeTrial;
                    newAssessment.Comment = item.Comment;
                    // Same column parsing as the other readers. One malformed row makes the whole
                    // call throw, so no partial list is returned.
                    newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(item.Crops);
                    newAssessment.EvDate = item.EvDate;
                    newAssessment.EvNumber = item.EvNumber;
                    newAssessment.Id = item.Id;
                    newAssessment.NumImages = item.NumImages;
                    newAssessment.NumPlots = item.NumPlots;
                    newAssessment.NumPlotsWithImages = item.NumPlotsWithImages;
                    newAssessment.NumPlotsWithAssessments = item.NumPlotsWithAssessments;
                    newAssessment.CopyId = item.CopyId;
                    newAssessment.CancelAssessment = item.CancelAssessment;
                    newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(item.PartsRated);


                    // The text "null" marks a null column produced by the wrapping in the
                    // projection.
                    if (item.PartRatesPen != "null")
                    {
                        var partRatesPenJson = JsonConvert.DeserializeObject<string>(item.PartRatesPen);

                        newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(partRatesPenJson);
                    }

                    // The caller gets the comma-separated parts of SampleTypes as an array.
                    newAssessment.SampleTypes = item.SampleTypes.Split(',');
                    newAssessment.State = item.State;
                    newAssessment.TrialId = item.TrialId;
                    newAssessment.Use = item.Use;
                    newAssessment.User = item.User;
                    newAssessment.SaveSer = item.SaveSer;

                    assessmentList.Add(newAssessment);
                }

            }

            return assessmentList;
        }

        /// <summary>
        /// Reads all rows and keeps only those whose TrialId equals the Id of some trial in
        /// listTrial. listTrial must not be null, and an empty list gives an empty result.
        /// </summary>
        public async Task<List<Assesment>> GetAllAssessments(List<Trial> listTrial)
        {
            var assessments = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD]")).ToArray().Select(t => new AssesmentBD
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
                SampleTypes = t.SampleTypes,
                PartRatesPen = JsonConvert.SerializeObject(t.PartRatesPen),
                State = t.State,
                TrialId = t.TrialId,
                Use = t.Use,
                User = t.User,
                SaveSer = t.SaveSer
            }).ToList();

            List<Assesment> assessmentList = new List<Assesment>();

            if (assessments != null && assessments.Count > 0)
            {
                foreach (var item in assessments)
                {
                    // Find searches listTrial linearly for each row. Each row is added at most
                    // once, even if listTrial repeats an Id. Example: with trials 3 and 5 and rows
                    // whose TrialId is 3, 4 and 5, only the rows for 3 and 5 are kept.
                    var finded = listTrial.Find(x => x.Id == item.TrialId);

                    // Rows of trials not in listTrial are skipped before any JSON is parsed, so
                    // malformed columns in those rows do not throw.
                    if (finded != null)
                    {
                        Assesment newAssessment = new Assesment();

                        newAssessment.CodeTrial = item.CodeTrial;
                        newAssessment.Comment = item.Comment;
                        newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(item.Crops);
                        newAssessment.EvDate = item.EvDate;
                        newAssessment.EvNumber = item.EvNumber;
                        newAssessment.Id = item.Id;
                        newAssessment.NumImages = item.NumImages;
                        newAssessment.NumPlots = item.NumPlots;
                        newAssessment.NumPlotsWithImages = item.NumPlotsWithImages;
                        newAssessment.NumPlotsWithAssessments = item.NumPlotsWithAssessments;
                        newAssessment.CopyId = item.CopyId;
                        newAssessment.CancelAssessment = item.CancelAssessment;
                        newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(item.PartsRated);


                        // Same null-column handling as the other readers.
                        if (item.PartRatesPen != "null")
                        {
                            var partRatesPenJson = JsonConvert.DeserializeObject<string>(item.PartRatesPen);

                            newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(partRatesPenJson);
                        }

                        newAssessment.SampleTypes = item.SampleTypes.Split(',');
                        newAssessment.State = item.State;
                        newAssessment.TrialId = item.TrialId;
                        newAssessment.Use = item.Use;
                        newAssessment.User = item.User;
                        newAssessment.SaveSer = item.SaveSer;

                        assessmentList.Add(newAssessment);
                    }
                    
                }

            }

            return assessmentList;
        }

        /// <summary>
        /// Returns a list of the rows whose TrialId and Id both match, so an Id that belongs to
        /// another trial gives an empty list. Parsing and error behaviour are the same as in
        /// GetAssessmentsBD.
        /// </summary>
        public async Task<List<Assesment>> GetAssessmentBD(long trialId, long assessmentId)
        {
            // SQLite treats "==" the same as "=", so both conditions are plain equality tests.
            var assessmentsBYId = (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where ((TrialId=?) AND (Id ==?))", trialId, assessmentId)).ToArray().Select(t => new AssesmentBD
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
                SampleTypes = t.SampleTypes,
                PartRatesPen = JsonConvert.SerializeObject(t.PartRatesPen),
                State = t.State,
                TrialId = t.TrialId,
                Use = t.Use,
                User = t.User,
                SaveSer = t.SaveSer
            }).ToList();

            List<Assesment> assessmentList = new List<Assesment>();

            if (assessmentsBYId != null && assessmentsBYId.Count > 0)
            {
                foreach (var item in assessmentsBYId)
                {
                    Assesment newAssessment = new Assesment();

                    newAssessment.CodeTrial = item.CodeTrial;
                    newAssessment.Comment = item.Comment;
                    newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(item.Crops);
                    newAssessment.EvDate = item.EvDate;
                    newAssessment.EvNumber = item.EvNumber;
                    newAssessment.Id = item.Id;
                    newAssessment.NumImages = item.NumImages;
                    newAssessment.NumPlots = item.NumPlots;
                    newAssessment.NumPlotsWithImages = item.NumPlotsWithImages;
                    newAssessment.NumPlotsWithAssessments = item.NumPlotsWithAssessments;
                    newAssessment.CopyId = item.CopyId;
                    newAssessment.CancelAssessment = item.CancelAssessment;
                    newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(item.PartsRated);


                    // PartRatesPen stays unset when the column was null. Otherwise it is unwrapped
                    // and then parsed.
                    if (item.PartRatesPen != "null")
                    {
                        var partRatesPenJson = JsonConvert.DeserializeObject<string>(item.PartRatesPen);
                        
                        newAssessment.PartRatesPen = JsonConvert.DeserializeObject<PartRatePen[]>(partRatesPenJson);
                    }

                    // Throws when SampleTypes is null, and the exception reaches the caller.
                    newAssessment.SampleTypes = item.SampleTypes.Split(',');
                    newAssessment.State = item.State;
                    newAssessment.TrialId = item.TrialId;
                    newAssessment.Use = item.Use;
                    newAssessment.User = item.User;
                    newAssessment.SaveSer = item.SaveSer;

                    assessmentList.Add(newAssessment);
                }

            }

            return assessmentList;
        }



        /// <summary>
        /// Reads the combination rows for one assessment, part-rate Id, plot number and sample
        /// number. Any failure is reported to Crashes and returns null rather than an empty list,
        /// so callers must check for both.
        /// </summary>
        public async Task<List<CombinationsBD>> GetValuesCombination(long _assessId, long _prID, long _numPlot, long _numSample)
        {

            try
            {
             // Each row's listed columns are copied into a new CombinationsBD. OrderBy(Id) gives
             // the result a fixed order, whatever order SQLite returns.
             return (await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?) AND (PartRateId = ?) AND (NumPlot = ?) AND (NumSample = ?))",
                                                                        _assessId, _prID, _numPlot, _numSample))
                    .ToArray().Select(t => new CombinationsBD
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
                // Reported, not rethrown. Null tells the caller the read failed, while an empty
                // list means no rows matched.
                Crashes.TrackError(ex);
                return null;
            }


        }

        /// <summary>
        /// This overload filters by the PartRated text instead of PartRateId and does not filter by
        /// sample. It therefore returns the rows of every sample of that plot, ordered by Id, and
        /// null on failure.
        /// </summary>
        public async Task<List<CombinationsBD>> GetValuesCombination(long _assessId, string _pr, long _numPlot)
        {
            try
            {
                // Parameters bind to the placeholders in order: assessment Id, PartRated text,
                // plot number.
                return (await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD] where ((AssessmentId = ?) AND (PartRated = ?) AND (NumPlot = ?))",
                                                                            _assessId, _pr, _numPlot))
                        .ToArray().Select(t => new CombinationsBD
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
                // A failure gives null, as in the other combination readers.
                Crashes.TrackError(ex);
                return null;
            }


        }

        /// <summary>
        /// Returns every combination row ordered by Id. An empty table gives an empty list, and a
        /// failure gives null.
        /// </summary>
        public async Task<List<CombinationsBD>> GetAllValuesCombination()
        {
            try
            {
                // Loads the whole table in one query, copying the same columns as the filtered
                // readers.
                return (await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD]"))
                        .ToArray().Select(t => new CombinationsBD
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
                // Reported to Crashes; callers get null instead of an exception.
                Crashes.TrackError(ex);
                return null;
            }
        }
        #endregion


    }
}
