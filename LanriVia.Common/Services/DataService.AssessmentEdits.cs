/*
 * Reads and edits assessments stored in SQLite through the DataService connection, along with the
 * samples, general images, combination rows, predefined evaluations and GS change rows filed under
 * an assessment id. Loading turns AssesmentBD rows into Assesment models by parsing JSON text for
 * crops and parts rated. Most writes are single SQL statements sent through QueryAsync, with ids
 * written into the SQL text and other values bound to ? marks. SaveAssessChangeIdSample moves one
 * assessment's rows to a new id and rewrites the combination ids stored in text. To do so it pairs
 * assessmentOld's crops, organisms and combinations with assessmentNew's. Every method except
 * ChangeCombinationsId catches exceptions, reports them to App Center Crashes and returns null,
 * false or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanriVia.Common.Models;
using Newtonsoft;
using Newtonsoft.Json;
using SQLite;

namespace LanriVia.Common.Services
{
    public partial class DataService
    {

        /// <summary>
        /// Returns the cancelled assessments of one trial as Assesment models. The query picks
        /// AssesmentBD rows with this TrialId whose CancelAssessment is true, and the loop builds
        /// one model per row. No match gives an empty list. Any exception gives null instead of a
        /// partial list, and that includes a JSON parse error in a single row.
        /// </summary>
        public async System.Threading.Tasks.Task<List<Assesment>> LoadAssessmentCancel(long trialId)
        {

            // The trialId value goes into the SQL text itself. CancelAssessment = true selects
            // only rows with the flag set, such as the rows marked by CancelAssessmentUpdate.
            try
            {
                // The projection copies the stored SampleTypes text, the items joined with ',',
                // and the loop below splits it back into the items.
                var assessments= (await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD] where ((TrialId = " + trialId + ") AND (CancelAssessment = true))")).ToArray().Select(
                    t => new AssesmentBD()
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
                        State = t.State,
                        TrialId = t.TrialId,
                        Use = t.Use,
                        User = t.User,
                        SaveSer = t.SaveSer
                    }).ToList();
                // The list starts empty, so a trial with no cancelled rows returns an empty list
                // rather than null. Callers can tell that apart from the null of the failure path.
                List<Assesment> assessmentsReturn = new List<Assesment>();
                // ToList never yields null, so the Count test is what decides; with zero rows the
                // loop is skipped.
                if (assessments != null && assessments.Count > 0)
                {
                    foreach (var assessmentBD in assessments)
                    {
                        Assesment newAssessment = new Assesment();
                        newAssessment.CodeTrial = assessmentBD.CodeTrial;
                        newAssessment.Comment = assessmentBD.Comment;
                        // Crops holds a JSON array of Crop objects. Text that does not parse
                        // throws here and ends the whole call in the catch.
                        newAssessment.Crops = JsonConvert.DeserializeObject<Crop[]>(assessmentBD.Crops);
                        newAssessment.EvDate = assessmentBD.EvDate;
                        newAssessment.EvNumber = assessmentBD.EvNumber;
                        newAssessment.Id = assessmentBD.Id;
                        newAssessment.NumImages=assessmentBD.NumImages;
                        newAssessment.NumPlots = assessmentBD.NumPlots;
                        newAssessment.NumPlotsWithImages = assessmentBD.NumPlotsWithImages;
                        newAssessment.NumPlotsWithAssessments = assessmentBD.NumPlotsWithAssessments;
                        newAssessment.CopyId = assessmentBD.CopyId;
                        newAssessment.CancelAssessment = assessmentBD.CancelAssessment;
                        // PartsRated is parsed the same way into a PartRated array, with the same
                        // effect on failure.
                        newAssessment.PartsRated = JsonConvert.DeserializeObject<PartRated[]>(assessmentBD.PartsRated);
                        // This throws when SampleTypes is null. The inserts always store the
                        // joined text, never null, so it does not fail here.
                        newAssessment.SampleTypes = assessmentBD.SampleTypes.Split(',');
                        newAssessment.State = assessmentBD.State;
                        newAssessment.TrialId = assessmentBD.TrialId;
                        newAssessment.Use = assessmentBD.Use;
                        newAssessment.User = assessmentBD.User;
                        newAssessment.SaveSer = assessmentBD.SaveSer;

                        // Models are added in the order the query returned the rows. The SQL has
                        // no ORDER BY, so that order is whatever SQLite yields.
                        assessmentsReturn.Add(newAssessment);
                    }
                }
                return assessmentsReturn;


            }
            catch (Exception ex)
            {
                // The error is sent to App Center Crashes and swallowed. Null is returned, so the
                // caller must check for it before using the list.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return null;
            }

        }
        /// <summary>
        /// Sets only the EvNumber of the AssesmentBD row with this Id. The new number is passed as
        /// a ? parameter, while id is placed in the SQL text. An id with no row changes nothing and
        /// raises no error. Any exception is reported and swallowed, so the caller gets no signal
        /// of failure.
        /// </summary>
        public async System.Threading.Tasks.Task UpadateAssessmentNewEvNumber(long id, string ev_number)
        {
            try
            {
                // QueryAsync runs the update and returns an empty list, which is ignored. == is
                // SQLite's equality operator, the same as =.
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set EvNumber = ? where Id==" + id, ev_number));
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Writes EvNumber, EvDate, Comment and SaveSer of one AssesmentBD row in a single
        /// statement. The first three are bound to the ? marks in that order, while saveSer and id
        /// are placed in the SQL text.
        /// </summary>
        public async System.Threading.Tasks.Task UpadateAssessment(long id, string ev_number, DateTime ev_date,string comment, bool saveSer)
        {

            try
            {
                // saveSer is turned into text by string concatenation, which gives True or False,
                // and SQLite reads these as its boolean keywords. The values after the SQL must
                // follow the order of the three ? marks.
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set EvNumber = ?, EvDate = ?, Comment = ?, SaveSer = "+ saveSer+" where Id==" + id, ev_number, ev_date, comment));
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Changes only the SaveSer flag of the row with this Id and leaves its other columns as
        /// they are. Like the other update helpers, it reports errors and returns normally.
        /// </summary>
        public async System.Threading.Tasks.Task UpadateSaveSerAssessment(long id, bool saveSer)
        {

            try
            {
                // Both values go into the SQL text. With no row for id, the statement updates
                // nothing.
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set SaveSer = " + saveSer + " where Id==" + id));
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Rewrites the combination text of each CombinationsBD row of the assessment, replacing
        /// the predefined evaluation's id with the id of a matching assessment combination. A
        /// combination matches when its evaluation method name, part rated name and rating type
        /// code equal predEval's Meethod, Name and RatingType. Its organism's GS bounds must also
        /// equal predEval's, or predEval must leave them null. There is no try block, so any
        /// exception reaches the caller.
        /// </summary>
        public async System.Threading.Tasks.Task ChangeCombinationsId(Assesment assessment, PredefinedEvaluationBD predEval)
        {
            // Reads every combination row of this assessment. assessment.Id is placed in the SQL
            // text.
            var combinationRows = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD]  where AssessmentId == " + assessment.Id);
            string combinationText = "";
            if (combinationRows != null)
            {
                var combinations = combinationRows.ToArray();
                if (combinations != null)
                {
                    for (int p = 0; p < combinations.Length; p++) 
                    {
                        // Rows with null or empty Combination text are skipped and receive no
                        // update at all.
                        if (combinations[p].Combination != null && combinations[p].Combination != "")
                        {
                            // Each row starts from its own stored text, so replacements do not
                            // carry from one row to the next.
                            combinationText = combinations[p].Combination;
                            // With a null Crops array, or a crop with null Organisms, that row or
                            // crop gets no write.
                            if (assessment.Crops != null)
                            {
                                for (int i = 0; i < assessment.Crops.Length; i++)
                                {
                                    if (assessment.Crops[i].Organisms != null)
                                    {
                                        for (int h = 0; h < assessment.Crops[i].Organisms.Length; h++)
                                        {
                                            if (assessment.Crops[i].Organisms[h].Combinations != null)
                                            {
                                                // A null GsFrom on predEval accepts any organism
                                                // start value; otherwise the two must be equal. For
                                                // example, with predEval GsFrom null and GsTo "20",
                                                // an organism with GsTo "20" passes whatever its
                                                // GsFrom is.
                                                if (assessment.Crops[i].Organisms[h].GsFrom == predEval.GsFrom || predEval.GsFrom == null)
                                                {
                                                    // GsTo follows the same rule, and both bounds must
                                                    // pass before the organism's combinations are
                                                    // checked.
                                                    if (assessment.Crops[i].Organisms[h].GsTo == predEval.GsTo || predEval.GsTo == null)
                                                    {
                                                        for (int j = 0; j < assessment.Crops[i].Organisms[h].Combinations.Length; j++)
                                                        {
                                                            // All three fields must match. Matching is by names
                                                            // and a code, not by ids. When several combinations
                                                            // match, the first one in loop order rewrites the
                                                            // token. Later ones find it already gone, unless the
                                                            // first kept the same id.
                                                            if (assessment.Crops[i].Organisms[h].Combinations[j].EvalMethodType.Name == predEval.Meethod &&
                                                                assessment.Crops[i].Organisms[h].Combinations[j].PartRated.Name == predEval.Name
                                                                && assessment.Crops[i].Organisms[h].Combinations[j].RatingType.Code == predEval.RatingType)
                                                            {
                                                                // The trailing comma is part of the token, so only
                                                                // entries that end with a comma are replaced, and a
                                                                // digit before it means the tail of a longer id,
                                                                // which is left alone.
                                                                string oldIdToken = predEval.Id.ToString() + ",";
                                                                string newIdToken = assessment.Crops[i].Organisms[h].Combinations[j].Id.ToString() + ",";
                                                                // For example, with predEval.Id 7 and combination Id
                                                                // 31, "7,17,7," becomes "31,17,31,". The "17," entry
                                                                // is kept because a digit stands before its "7,".
                                                                combinationText = Regex.Replace(combinationText, "(?<![0-9])" + oldIdToken, newIdToken);
                                                            }

                                                        }
                                                    }
                                                }
                                            }

                                        }
                                        // Runs once per crop that has organisms, after all of that
                                        // crop's organisms are handled. The text keeps building
                                        // across crops, so the last write holds every replacement.
                                        // The row is found by assessment, part rate, plot and
                                        // sample numbers, and the new text is the one ? parameter.
                                        await (connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set Combination=? where ((AssessmentId ==" + assessment.Id + ") AND (PartRateId==" + combinations[p].PartRateId + ") AND (NumPlot==" + combinations[p].NumPlot + ") AND (NumSample==" + combinations[p].NumSample + "))", combinationText));
                                        // Passes the same rewritten text and the row's plot,
                                        // sample and part rate values to SaveCombintationSampleBD
                                        // after each CombinationsBD write. So it is also called
                                        // once per crop with organisms.
                                        await SaveCombintationSampleBD(assessment.Id, combinations[p].NumPlot, combinations[p].NumSample, combinations[p].PartRateId, combinationText);
                                    }

                                }

                            }
                        }
                    }
              
                }
            }
        }

        /// <summary>
        /// Updates EvNumber of the row with Id assId, with the same statement as
        /// UpadateAssessmentNewEvNumber. The number is a ? parameter, and errors are reported, not
        /// thrown.
        /// </summary>
        public async System.Threading.Tasks.Task SetChangeEvNumber(long assId, string newEvNumber)
        {

            try
            {
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set EvNumber = ? where Id ==" + assId + "", newEvNumber));
            }
            catch(Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }

        }

        /// <summary>
        /// Moves an assessment and its rows from idOld to idNew. Then it rewrites the stored
        /// combination ids from assessmentOld's structure to assessmentNew's. The order is: move
        /// the dependent rows; map predefined evaluation crop ids; renumber the AssesmentBD row;
        /// rewrite the Sample and CombinationsBD text; record GS pairs; move the GSChangesBD rows.
        /// It returns true when every step finishes and false on any exception. A failure does not
        /// undo the statements that already ran.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SaveAssessChangeIdSample(long idOld, long idNew, Assesment assessmentOld, Assesment assessmentNew)
        {
          
            try
            {
                // Dependent rows are moved before the assessment row itself. The later combination
                // passes query by idNew and depend on these moves.
                await (connection.QueryAsync<Sample>("update [Sample] set AssessmentId=" + idNew + " where AssessmentId ==" + idOld + ""));
                await (connection.QueryAsync<GeneralImage>("update [GeneralImage] set AssessmentId=" + idNew + " where AssessmentId ==" + idOld + ""));
                await (connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set AssessmentId = " + idNew + " where AssessmentId==" + idOld + ""));
                await (connection.QueryAsync<PredefinedEvaluationBD>("update [PredefinedEvaluationBD]set AssessmentId = " + idNew + " where AssessmentId==" + idOld + ""));
                // Crops are paired by position, assessmentOld.Crops[i] with
                // assessmentNew.Crops[i]. assessmentNew needs at least as many crops as
                // assessmentOld. Otherwise the index throws and the method returns false, with the
                // moves above already applied.
                if (assessmentNew.Crops != null && assessmentNew.Crops.Count() > 0 && assessmentOld.Crops != null && assessmentOld.Crops.Count() > 0)
                {
                    for (int i = 0; i < assessmentOld.Crops.Count(); i++)
                    {
                        // Matches on CropId alone, so every PredefinedEvaluationBD row holding the
                        // old crop id gets the new one, not only the rows of this assessment. For
                        // example, with old crop 5 and new crop 9 at position 0, every CropId 5
                        // becomes 9.
                        await (connection.QueryAsync<PredefinedEvaluationBD>("update [PredefinedEvaluationBD]set CropId = " + assessmentNew.Crops[i].Id+" where CropId==" + assessmentOld.Crops[i].Id + ""));
                    }
                }

                // Reads the old row before it is renumbered, while it can still be found by idOld.
                var assessments =await connection.QueryAsync<AssesmentBD>("Select * from [AssesmentBD]  where Id == " + idOld + "");
                // Stays empty when PartRatesPen is null, and the update below then stores that
                // empty string.
                string partRatesPen = "";
                if(assessments!=null)
                {
                    // ToArray never returns null. An empty result makes assessmentRows[0] throw,
                    // so a row with idOld must exist for the method to return true.
                    var assessmentRows = assessments.ToArray();
                    if(assessmentRows!=null)
                    {
                        if(assessmentRows[0].PartRatesPen != null)
                        {
                            // Only the IdAssessment values equal to idOld change, so other ids
                            // holding the same digits keep them. For example, with idOld 12 and
                            // idNew 40, "IdAssessment":12, becomes "IdAssessment":40, and an
                            // IdPartRated of 112 stays.
                            partRatesPen = assessmentRows[0].PartRatesPen.Replace("\"IdAssessment\":" + idOld + ",", "\"IdAssessment\":" + idNew + ",");
                        }
                    }
                }
                // Changes the row's own Id to idNew and sets CopyId to 0. A later
                // CancelAssessmentUpdate keyed on the earlier CopyId value therefore no longer
                // reaches this row. PartRatesPen is bound as the single ? parameter.
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set CopyId = 0, Id=" + idNew + ", PartRatesPen = ? where Id ==" + idOld + "", partRatesPen));

                // This repeats the move above. By this point no PredefinedEvaluationBD row
                // still has idOld unless one was added in between.
                await (connection.QueryAsync<PredefinedEvaluationBD>("update [PredefinedEvaluationBD] set AssessmentId = " + idNew + " where AssessmentId==" + idOld + ""));

                // This query uses idNew because the samples were moved above.
                var samples = await connection.QueryAsync<Sample>("Select * from [Sample]  where AssessmentId == " + idNew + "");
                // Set per sample at the start of each pass, and written back only for samples that
                // have combination text.
                string sampleCombinations;
                if (samples != null)
                {
                    var sampleList = samples.ToArray();
                    if (sampleList != null)
                    {
                        for (int p = 0; p < sampleList.Length; p++) 
                        {
                            // Samples with null or empty text are not rewritten.
                            if (sampleList[p].Combinations != null&&sampleList[p].Combinations!="")
                            {
                                sampleCombinations = sampleList[p].Combinations;
                                if (assessmentOld.Crops != null && assessmentNew.Crops != null)
                                {
                                    for (int i = 0; i < assessmentOld.Crops.Length; i++)
                                    {
                                        // The new crop at the same position must also have
                                        // organisms; otherwise that crop gets no rewrite and no
                                        // write.
                                        if (assessmentOld.Crops[i].Organisms != null && assessmentNew.Crops[i].Organisms != null)
                                        {
                                            for (int h = 0; h < assessmentOld.Crops[i].Organisms.Length; h++)
                                            {
                                                if (assessmentOld.Crops[i].Organisms[h].Combinations != null && assessmentOld.Crops[i].Organisms[h].Combinations.Count() > 0)
                                                {
                                                    // Each old organism is compared with every organism
                                                    // of the new crop at the same position, not only
                                                    // with the one at its own index.
                                                    for (int h2 = 0; h2 < assessmentNew.Crops[i].Organisms.Length; h2++)
                                                    {
                                                        if (assessmentNew.Crops[i].Organisms[h2].Combinations != null && assessmentNew.Crops[i].Organisms[h2].Combinations.Count() > 0)
                                                        {
                                                            // Organisms pair only when both GsFrom and GsTo are
                                                            // equal. For example, an old organism with "10" and
                                                            // "30" pairs with a new one holding the same two
                                                            // values, wherever it sits in the array.
                                                            if (assessmentOld.Crops[i].Organisms[h].GsFrom == assessmentNew.Crops[i].Organisms[h2].GsFrom && assessmentOld.Crops[i].Organisms[h].GsTo == assessmentNew.Crops[i].Organisms[h2].GsTo)
                                                            {
                                                                for (int j = 0; j < assessmentOld.Crops[i].Organisms[h].Combinations.Length; j++)
                                                                {
                                                                    for (int j2 = 0; j2 < assessmentNew.Crops[i].Organisms[h2].Combinations.Length; j2++)
                                                                    {
                                                                        // Combinations pair when both the part rated id and
                                                                        // the evaluation method id are equal; the rating
                                                                        // type is not compared here. For example, old
                                                                        // combination 12 paired with new combination 48
                                                                        // turns "12,3," into "48,3,".
                                                                        if (assessmentOld.Crops[i].Organisms[h].Combinations[j].PartRated.Id == assessmentNew.Crops[i].Organisms[h2].Combinations[j2].PartRated.Id &&
                                                                            assessmentOld.Crops[i].Organisms[h].Combinations[j].EvalMethodType.Id == assessmentNew.Crops[i].Organisms[h2].Combinations[j2].EvalMethodType.Id)
                                                                        {

                                                                            // The trailing comma and the digit test before the
                                                                            // id stop one id from matching the end of a longer
                                                                            // one. For example, "5," is not matched in "15,".
                                                                            // The last entry in the list is changed only if it
                                                                            // also ends with a comma.
                                                                            string oldIdToken = assessmentOld.Crops[i].Organisms[h].Combinations[j].Id.ToString() + ",";
                                                                            string newIdToken = assessmentNew.Crops[i].Organisms[h2].Combinations[j2].Id.ToString() + ",";
                                                                            // Each pair rewrites the string left by the previous
                                                                            // pair, so all matching pairs apply in loop order.
                                                                            sampleCombinations = Regex.Replace(sampleCombinations, "(?<![0-9])" + oldIdToken, newIdToken);
                                                                        }

                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                            // This runs once per crop, after that crop's organisms
                                            // are processed. The crops build on the same sampleCombinations
                                            // value, so each write stores everything replaced up
                                            // to that crop. The row is found by plot, sample and
                                            // part rated, not by a row id.
                                            await (connection.QueryAsync<Sample>("update [Sample] set Combinations=? where ((AssessmentId ==" + idNew + ") AND (PartRatedId==" + sampleList[p].PartRatedId + ") AND (PlotNumber==" + sampleList[p].PlotNumber + ") AND (SampleNumber==" + sampleList[p].SampleNumber + "))", sampleCombinations));
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
                // This repeats the sample pass for the CombinationsBD rows that were moved
                // above, using the same matching rules.
                var combinationRows = await connection.QueryAsync<CombinationsBD>("Select * from [CombinationsBD]  where AssessmentId == " + idNew + "");
                // Reset from the stored text for each row that has text. Rows with empty text skip
                // the write.
                string combinationText = "";
                if (combinationRows != null)
                {
                    var combinations = combinationRows.ToArray();
                    if (combinations != null)
                    {
                        for (int p = 0; p < combinations.Length; p++)
                        {
                            if (combinations[p].Combination != null && combinations[p].Combination != "")
                            {
                                combinationText = combinations[p].Combination;
                                if (assessmentOld.Crops != null && assessmentNew.Crops != null)
                                {
                                    for (int i = 0; i < assessmentOld.Crops.Length; i++)
                                    {
                                        if (assessmentOld.Crops[i].Organisms != null && assessmentNew.Crops[i].Organisms != null)
                                        {
                                            for (int h = 0; h < assessmentOld.Crops[i].Organisms.Length; h++)
                                            {
                                                if (assessmentOld.Crops[i].Organisms[h].Combinations != null && assessmentOld.Crops[i].Organisms[h].Combinations.Count() > 0)
                                                {
                                                    for (int h2 = 0; h2 < assessmentNew.Crops[i].Organisms.Length; h2++)
                                                    {
                                                        if (assessmentNew.Crops[i].Organisms[h2].Combinations != null && assessmentNew.Crops[i].Organisms[h2].Combinations.Count() > 0)
                                                        {
                                                            if (assessmentOld.Crops[i].Organisms[h].GsFrom == assessmentNew.Crops[i].Organisms[h2].GsFrom && assessmentOld.Crops[i].Organisms[h].GsTo == assessmentNew.Crops[i].Organisms[h2].GsTo)
                                                            {
                                                                for (int j = 0; j < assessmentOld.Crops[i].Organisms[h].Combinations.Length; j++)
                                                                {
                                                                    for (int j2 = 0; j2 < assessmentNew.Crops[i].Organisms[h2].Combinations.Length; j2++)
                                                                    {
                                                                        if (assessmentOld.Crops[i].Organisms[h].Combinations[j].PartRated.Id == assessmentNew.Crops[i].Organisms[h2].Combinations[j2].PartRated.Id &&
                                                                            assessmentOld.Crops[i].Organisms[h].Combinations[j].EvalMethodType.Id == assessmentNew.Crops[i].Organisms[h2].Combinations[j2].EvalMethodType.Id)
                                                                        {

                                                                            string oldIdToken = assessmentOld.Crops[i].Organisms[h].Combinations[j].Id.ToString() + ",";
                                                                            string newIdToken = assessmentNew.Crops[i].Organisms[h2].Combinations[j2].Id.ToString() + ",";
                                                                            combinationText = Regex.Replace(combinationText, "(?<![0-9])" + oldIdToken, newIdToken);
                                                                        }

                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                            // Uses the same key form as the Sample write, with
                                            // this table's PartRateId, NumPlot and NumSample
                                            // columns. There is one write per crop that has
                                            // organisms on both sides.
                                            await (connection.QueryAsync<CombinationsBD>("update [CombinationsBD] set Combination=? where ((AssessmentId ==" + idNew + ") AND (PartRateId==" + combinations[p].PartRateId + ") AND (NumPlot==" + combinations[p].NumPlot + ") AND (NumSample==" + combinations[p].NumSample + "))", combinationText));
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
                //Cambiar el gs del copiador
                if (assessmentOld.Crops != null && assessmentNew.Crops != null)
                {
                    // Both objects are created once. Their fields are overwritten before each
                    // InserOrReplaceNewGSChange call, which receives the same two instances every
                    // time.
                    var oldCropGs = new GSChangesBD();
                    var newCropGs = new GSChangesBD();
                    for (int i = 0; i < assessmentOld.Crops.Length; i++)
                    {
                        // Only crops with a non-empty GsFrom or GsTo produce crop records. A crop
                        // with both null or empty is skipped here, but its organisms are still
                        // checked below.
                        if ((assessmentOld.Crops[i].GsFrom != null && assessmentOld.Crops[i].GsFrom != "") ||
                            (assessmentOld.Crops[i].GsTo != null && assessmentOld.Crops[i].GsTo != ""))
                        {
                            for (int h = 0; h < assessmentNew.Crops.Length; h++)
                            {
                                // Compares the new crop at position i with each new crop h by
                                // CropType name. So h equal to i always passes, and every other
                                // new crop with the same type name gets a record too.
                                if (assessmentNew.Crops[i].CropType.Name == assessmentNew.Crops[h].CropType.Name)
                                {
                                    oldCropGs.AssessmentId = assessmentOld.Id;
                                    oldCropGs.CropId = assessmentOld.Crops[i].Id;
                                    oldCropGs.OrganismId = 0;
                                    // Both records carry the old crop's GsFrom and GsTo and differ
                                    // only in assessment id and crop id. OrganismId 0 marks a crop
                                    // record.
                                    oldCropGs.Gs_from = assessmentOld.Crops[i].GsFrom;
                                    oldCropGs.Gs_to = assessmentOld.Crops[i].GsTo;
                                    oldCropGs.Type = "Crop";

                                    newCropGs.AssessmentId = assessmentNew.Id;
                                    newCropGs.CropId = assessmentNew.Crops[h].Id;
                                    newCropGs.OrganismId = 0;
                                    newCropGs.Gs_from = assessmentOld.Crops[i].GsFrom;
                                    newCropGs.Gs_to = assessmentOld.Crops[i].GsTo;
                                    newCropGs.Type = "Crop";
                                   await InserOrReplaceNewGSChange(oldCropGs, newCropGs);
                                }
                            }
                        
                        }
                        // Organisms are checked at every crop position, whether or not the crop
                        // itself had GS values.
                        if (assessmentOld.Crops[i].Organisms != null && assessmentNew.Crops[i].Organisms != null)
                        {
                            for (int j = 0; j < assessmentOld.Crops[i].Organisms.Length; j++)
                            {
                                if ((assessmentOld.Crops[i].Organisms[j].GsFrom != null && assessmentOld.Crops[i].Organisms[j].GsFrom != "") ||
                                    (assessmentOld.Crops[i].Organisms[j].GsTo != null && assessmentOld.Crops[i].Organisms[j].GsTo != ""))
                                {
                                    for (int h = 0; h < assessmentNew.Crops[i].Organisms.Length; h++)
                                    {
                                        // Organisms pair by OrganismType name within the same crop
                                        // position, and each new organism with that name gets a
                                        // record.
                                        if (assessmentOld.Crops[i].Organisms[j].OrganismType.Name == assessmentNew.Crops[i].Organisms[h].OrganismType.Name)
                                        {

                                            oldCropGs.AssessmentId = assessmentOld.Id;
                                            // CropId 0 together with Type "Organism" marks an
                                            // organism record, the mirror of the crop records
                                            // above.
                                            oldCropGs.CropId = 0;
                                            oldCropGs.OrganismId = assessmentOld.Crops[i].Organisms[j].Id;
                                            oldCropGs.Gs_from = assessmentOld.Crops[i].Organisms[j].GsFrom;
                                            oldCropGs.Gs_to = assessmentOld.Crops[i].Organisms[j].GsTo;
                                            oldCropGs.Type = "Organism";

                                            newCropGs.AssessmentId = assessmentNew.Id;
                                            newCropGs.CropId = 0;
                                            newCropGs.OrganismId = assessmentNew.Crops[i].Organisms[h].Id;
                                            // As with crops, the new record takes the old
                                            // organism's GS values.
                                            newCropGs.Gs_from = assessmentOld.Crops[i].Organisms[j].GsFrom;
                                            newCropGs.Gs_to = assessmentOld.Crops[i].Organisms[j].GsTo;
                                            newCropGs.Type = "Organism";

                                            await InserOrReplaceNewGSChange(oldCropGs, newCropGs);
                                        }
                                    }
                                  
                                }
                            }


                        }
                    }
                    // Reads the GSChangesBD rows still filed under idOld. Each is moved to idNew,
                    // with its crop or organism id translated to assessmentNew's.
                    var gsRows = await connection.QueryAsync<GSChangesBD>("Select * from [GSChangesBD]  where AssessmentId == " + idOld + "");
                    if (gsRows != null)
                    {
                        var gsList = gsRows.ToArray();
                        if (gsList != null)
                        {
                            for (int i = 0; i < gsList.Length; i++)
                            {
                                if (assessmentOld.Crops != null && assessmentNew.Crops != null)
                                {
                                    // Both ids start from the row's own values, so an id that is
                                    // not translated is written back unchanged.
                                    long newCropId = gsList[i].CropId;
                                    long newOrgnismId = gsList[i].OrganismId;
                                    for (int h = 0; h < assessmentOld.Crops.Length; h++)
                                    {
                                        // A crop record is found by its old crop id and given the
                                        // new crop at the same position. For example, a row
                                        // (idOld, CropId 5, OrganismId 0) becomes (idNew, 9, 0)
                                        // when new crop 9 sits at old crop 5's position.
                                        if (gsList[i].CropId != 0 && assessmentOld.Crops[h].Id == gsList[i].CropId)
                                        {

                                            newCropId = assessmentNew.Crops[h].Id;
                                            // The WHERE picks the row by its original assessment,
                                            // crop and organism ids. Break then stops the crop
                                            // loop for this row.
                                            await (connection.QueryAsync<GSChangesBD>("update [GSChangesBD] set AssessmentId = " + idNew + ", CropId = " + newCropId + ", OrganismId = " + newOrgnismId + " where ((AssessmentId==" + idOld + ") AND (CropId==" + gsList[i].CropId + ") AND (OrganismId==" + gsList[i].OrganismId + "))"));
                                            break;
                                            
                                            
                                        }
                                        if (assessmentOld.Crops[h].Organisms != null && assessmentNew.Crops[h].Organisms != null)
                                        {
                                            for (int j = 0; j < assessmentOld.Crops[h].Organisms.Length; j++)
                                            {
                                                // An organism record is found by its old organism id
                                                // within crop h. It is mapped to the first organism
                                                // of new crop h with the same OrganismType name, and
                                                // break leaves only the inner loop.
                                                if (gsList[i].OrganismId != 0 && assessmentOld.Crops[h].Organisms[j].Id == gsList[i].OrganismId)
                                                {
                                                    for (int kg = 0; kg < assessmentNew.Crops[h].Organisms.Length; kg++)
                                                    {
                                                        if (assessmentOld.Crops[h].Organisms[j].OrganismType.Name == assessmentNew.Crops[h].Organisms[kg].OrganismType.Name)
                                                        {
                                                            newOrgnismId = assessmentNew.Crops[h].Organisms[kg].Id;
                                                            // newCropId still holds the row's own CropId here,
                                                            // since a crop match would have left the loop. For
                                                            // example, (idOld, 0, 21) becomes (idNew, 0, 57)
                                                            // when old organism 21 matches new organism 57 by
                                                            // type name.
                                                            await (connection.QueryAsync<GSChangesBD>("update [GSChangesBD] set AssessmentId = " + idNew + ", CropId = " + newCropId + ", OrganismId = " + newOrgnismId + " where ((AssessmentId==" + idOld + ") AND (CropId==" + gsList[i].CropId + ") AND (OrganismId==" + gsList[i].OrganismId + "))"));
                                                            break;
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
                // Reached only after every step ran without an exception. GSChangesBD rows that
                // matched no crop or organism stay under idOld.
                return true;
               
            }catch(Exception ex)
            {
                // The error is reported and swallowed. False tells the caller that some of the
                // steps may already have been applied.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }

        }
        /// <summary>
        /// Clears PartRatesPen of one assessment to an empty string rather than NULL. It returns
        /// true even when no row has that id, and false only when the statement throws.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DeletePartRatesPen(long id)
        {
            try
            {
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set PartRatesPen = '' where Id ==" + id + ""));
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }

        }
        /// <summary>
        /// Marks as cancelled every AssesmentBD row whose CopyId equals id, which may be several
        /// rows or none. The test is on CopyId, not Id. LoadAssessmentCancel later returns these
        /// rows for their trial.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CancelAssessmentUpdate(long id)
        {
            try
            {
                // true is written straight into the SQL text as SQLite's boolean keyword.
                await (connection.QueryAsync<AssesmentBD>("update [AssesmentBD] set CancelAssessment = true where CopyId =="+id));
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
        }
        /// <summary>
        /// Removes the PredefinedEvaluationBD rows with this Id. A missing id deletes nothing and
        /// still returns true.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DeletePredefinedEvaluation(long idPre)
        {
            try
            {
                await (connection.QueryAsync<PredefinedEvaluationBD>("delete from [PredefinedEvaluationBD] where Id = " + idPre + ""));
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
        }
        /// <summary>
        /// Deletes an assessment row, then the CombinationsBD, Sample, GSChangesBD and
        /// PredefinedEvaluationBD rows filed under its id, one statement after another. If a
        /// statement throws, the deletes before it stay done and false is returned.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DeleteAssessmentNotUpload(long idAss)
        {
            try
            {
                // The Id column is qualified with the table name. The other deletes use the
                // AssessmentId column of their own tables.
                await (connection.QueryAsync<AssesmentBD>("delete from [AssesmentBD] where AssesmentBD.Id = " + idAss + ""));
                await (connection.QueryAsync<CombinationsBD>("delete from [CombinationsBD] where AssessmentId=" + idAss + ""));
                await (connection.QueryAsync<Sample>("delete from [Sample] where AssessmentId=" + idAss + ""));
                await (connection.QueryAsync<GSChangesBD>("delete from [GSChangesBD] where AssessmentId=" + idAss + ""));
                await (connection.QueryAsync<PredefinedEvaluationBD>(("select * from [PredefinedEvaluationBD] where AssessmentId = "+ idAss + "")));
                // This delete is what removes the predefined evaluations. An assessment id with no
                // rows deletes nothing, and the method still returns true.
                await (connection.QueryAsync<PredefinedEvaluationBD>("delete from [PredefinedEvaluationBD] where AssessmentId = " + idAss + ""));
                await (connection.QueryAsync<PredefinedEvaluationBD>(("select * from [PredefinedEvaluationBD] where AssessmentId = " + idAss + "")));
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
        }

    }

}
