/*
 * Pins DataService's storage rules against a real SQLite file, one fresh temporary folder per
 * test. InitializeAsync points HOME at that folder before DataService is built, so its database is
 * created there. It also sets up Forms with the Android activity and a new Application.
 * DisposeAsync empties the SQLite connection pool before deleting the folder and restoring HOME.
 * Comb and Samp build combination and sample rows for assessment 340, trial 12 and part rated 7,
 * while Combs and Samples read them back. Each test then stores rows and asserts which key each
 * upsert, move, delete, renumbering or id remapping uses.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// The storage rules of DataService, run against a real SQLite file in a temporary folder.
    /// </summary>
    public class DataServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// The assessment every helper row belongs to; a few tests add a second assessment, 341, to
        /// check it is left alone.
        /// </summary>
        private const long Ass = 340;
        private const long TrialId = 12;
        /// <summary>
        /// A new GUID per instance. xUnit builds one instance per test, so each test gets its own
        /// empty folder and database.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanrivia-ds-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// HOME as it was before the test, put back in DisposeAsync.
        /// </summary>
        private readonly string home = Environment.GetEnvironmentVariable("HOME");
        private DataService data;

        public Task InitializeAsync()
        {
            // The device keeps the app's files in its personal folder, under HOME.
            Directory.CreateDirectory(folder);
            // Done before new DataService below, so its database opens under this folder and not
            // under the real home.
            Environment.SetEnvironmentVariable("HOME", folder);
            Forms.Init(new LanriVia.UIForms.Droid.MainActivity(), null);
            Application.Current = new Application();
            data = new DataService();
            return Task.CompletedTask;
        }

        public Task DisposeAsync()
        {
            // Closes the pooled connections first, so the database file is no longer held open
            // when the folder is deleted.
            SQLite.SQLiteAsyncConnection.ResetPool();
            Environment.SetEnvironmentVariable("HOME", home);
            Application.Current = null;
            Directory.Delete(folder, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Defaults to part rated 7 ("PLOT"), not uploaded and without a photo, for assessment 340.
        /// </summary>
        private static CombinationsBD Comb(long plot, long sample, string value, bool upload = false, bool image = false)
        {
            return new CombinationsBD { AssessmentId = Ass, PartRateId = 7, PartRated = "PLOT", NumPlot = plot, NumSample = sample, Combination = value, IsUpload = upload, IsImage = image };
        }

        /// <summary>
        /// Defaults to no photo, not pending upload and an empty JSON array "[]" as the values.
        /// </summary>
        private static Sample Samp(long plot, long sample, string image = "", bool pending = false, string value = "[]")
        {
            return new Sample { TrialId = TrialId, AssessmentId = Ass, PartRatedId = 7, PlotNumber = plot, SampleNumber = sample, ImageLocal = image, forUpload = pending, Combinations = value };
        }

        private async Task<List<CombinationsBD>> Combs() => await data.GetCombinationBD(Ass);

        /// <summary>
        /// Sorted by plot, then sample, so tests can compare sequences in a fixed order.
        /// </summary>
        private async Task<List<Sample>> Samples() => (await data.GetSamplesBD(TrialId, Ass)).OrderBy(s => s.PlotNumber).ThenBy(s => s.SampleNumber).ToList();

        [Fact]
        public async Task InserOrReplaceCombination_UpdatesTheRowOfTheSameKeyAndAddsOtherKeys()
        {
            // The key is assessment, part rated, plot and sample. The second call has the same key
            // (plot 5, sample 1), so it overwrites the value and the IsUpload flag. The third
            // call, with sample 2, adds a row.
            await data.InserOrReplaceCombination(Comb(5, 1, "[{\"id\":1,\"value\":2}]"));
            await data.InserOrReplaceCombination(Comb(5, 1, "[{\"id\":1,\"value\":3}]", upload: true));
            await data.InserOrReplaceCombination(Comb(5, 2, "[{\"id\":1,\"value\":4}]"));

            var rows = (await Combs()).OrderBy(c => c.NumSample).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal("[{\"id\":1,\"value\":3}]", rows[0].Combination);
            Assert.True(rows[0].IsUpload);
            Assert.Equal(2, rows[1].NumSample);
        }

        [Fact]
        public async Task ReplaceCombination_MovesTheValueToAnotherPlotAndLeavesOneRow()
        {
            await data.InserOrReplaceCombination(Comb(5, 1, "old"));
            await data.InserOrReplaceCombination(Comb(6, 1, "stale"));

            // Takes the new row first and the old one second. The plot 5 row disappears, and its
            // value lands on plot 6, overwriting "stale", so a single row is left.
            await data.ReplaceCombination(Comb(6, 1, "moved"), Comb(5, 1, "old"));

            var row = Assert.Single(await Combs());
            Assert.Equal(6, row.NumPlot);
            Assert.Equal("moved", row.Combination);
        }

        [Fact]
        public async Task InserOrReplaceSample_KeepsTheOtherColumnsOfAStoredSample()
        {
            // DegreesImage and PlotId are set only on this first store, to show that a later store
            // keeps them.
            var first = Samp(5, 1, "a.jpg", true, "v1");
            first.DegreesImage = "90º";
            first.PlotId = 701;
            await data.InserOrReplaceSample(first);
            var otherPart = Samp(5, 1, "other.jpg", true, "v8");
            otherPart.PartRatedId = 8;
            // Same plot and sample but part rated 8, so it is a separate row that the store below
            // must not touch.
            await data.InserOrReplaceSample(otherPart);

            // Replaces the photo, the values and forUpload of the part 7 row. The asserts show
            // that DegreesImage "90º" and PlotId 701 survive.
            await data.InserOrReplaceSample(Samp(5, 1, "b.jpg", false, "v2"));

            var row = Assert.Single(await Samples(), s => s.PartRatedId == 7);
            Assert.Equal(("b.jpg", "v2", false), (row.ImageLocal, row.Combinations, row.forUpload));
            Assert.Equal(("90º", 701L), (row.DegreesImage, row.PlotId));
            row = Assert.Single(await Samples(), s => s.PartRatedId == 8);
            Assert.Equal(("other.jpg", "v8", true), (row.ImageLocal, row.Combinations, row.forUpload));
        }

        [Fact]
        public async Task ReplaceSample_MovesThePhotoAndDeletesOnlyTheFileOfTheRowItReplaces()
        {
            // Empty files on disk, so the test can see which photo the replace deletes.
            string moved = Path.Combine(folder, "moved.jpg"), replaced = Path.Combine(folder, "replaced.jpg");
            File.WriteAllText(moved, "");
            File.WriteAllText(replaced, "");
            await data.InserOrReplaceSample(Samp(5, 1, moved, true));
            await data.InserOrReplaceSample(Samp(6, 1, replaced, true));

            // Moves the plot 5 sample onto plot 6. The row already on plot 6 is replaced and its
            // file replaced.jpg is deleted. moved.jpg belongs to the moving row and is kept.
            await data.ReplaceSample(Samp(6, 1, moved, true), Samp(5, 1, moved, true));

            var row = Assert.Single(await Samples());
            Assert.Equal((6L, moved), (row.PlotNumber, row.ImageLocal));
            Assert.True(File.Exists(moved));
            Assert.False(File.Exists(replaced));
        }

        [Fact]
        public async Task UpdateAll_UpdatesEachModelOfTheListByItsKey()
        {
            await data.InsertOrReplace(new PredefinedEvaluationBD { Id = 1, AssessmentId = Ass });
            await data.InsertOrReplace(new PredefinedEvaluationBD { Id = 2, AssessmentId = Ass });

            // Each model is matched by its Id, so rows 1 and 2 get their names "A" and "B" and no
            // row is added.
            await data.UpdateAll(new List<PredefinedEvaluationBD> { new PredefinedEvaluationBD { Id = 1, AssessmentId = Ass, Name = "A" }, new PredefinedEvaluationBD { Id = 2, AssessmentId = Ass, Name = "B" } });

            Assert.Equal(new[] { "A", "B" }, (await data.GetPredefinedEvaluationAss(Ass)).OrderBy(p => p.Id).Select(p => p.Name));
        }

        [Fact]
        public async Task GeneralImageAndVideo_StoredAgainUnderTheirNumber_ReplaceTheirRow()
        {
            // The second pass stores image and video number 1 again, and the asserts expect only
            // the second names to remain.
            foreach (var name in new[] { "first", "second" })
            {
                await data.InsertOrReplace(new GeneralImage { TrialId = TrialId, AssessmentId = Ass, ImageNumber = 1, ImageLocal = name + ".jpg" });
                await data.InsertOrReplace(new GeneralVideo { TrialId = TrialId, AssessmentId = Ass, VideoNumber = 1, ImageLocal = name + ".mp4" });
            }

            Assert.Equal("second.jpg", Assert.Single(await data.GetGeneralImageBD(TrialId, Ass)).ImageLocal);
            Assert.Equal("second.mp4", Assert.Single(await data.GetGeneralVideoBD(TrialId, Ass)).ImageLocal);
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("2", false)]
        public async Task DeleteSampleId_KeepsSampleOneWithoutValuesAndDeletesOthers_AndAlwaysTheCombination(string number, bool kept)
        {
            // DeleteSampleId takes its numbers as strings, the first being a dash-joined key:
            // trial, assessment, plot, sample, part rated; here "12-340-5-1-7" for n = 1.
            long n = long.Parse(number);
            await data.InserOrReplaceSample(Samp(5, n, "a.jpg", value: "v"));
            await data.InserOrReplaceCombination(Comb(5, n, "v"));

            // The combination is always deleted. Sample 1 is kept with its values cleared to "",
            // while sample 2 loses its row. When nothing is kept, Assert.All below passes on the
            // empty list.
            Assert.True(await data.DeleteSampleId($"{TrialId}-{Ass}-5-{n}-7", number, "7"));

            Assert.Empty(await Combs());
            var samples = await Samples();
            Assert.Equal(kept, samples.Count == 1);
            Assert.All(samples, s => Assert.Equal("", s.Combinations));
        }

        [Fact]
        public async Task UpdateImageSample_DeletesThePhotoSampleAndRenumbersTheLaterOnesWithTheirValues()
        {
            for (long n = 1; n <= 3; n++)
            {
                await data.InserOrReplaceSample(Samp(5, n, "p" + n + ".jpg"));
                await data.InserOrReplaceCombination(Comb(5, n, "v" + n));
            }

            // Found by its photo name. Sample 2 and its values are deleted, and sample 3's sample
            // and combination both become number 2.
            await data.updateImageSample("p2.jpg");

            Assert.Equal(new[] { ("p1.jpg", 1L), ("p3.jpg", 2L) }, (await Samples()).Select(s => (s.ImageLocal, s.SampleNumber)));
            Assert.Equal(new[] { ("v1", 1L), ("v3", 2L) }, (await Combs()).OrderBy(c => c.NumSample).Select(c => (c.Combination, c.NumSample)));
        }

        [Fact]
        public async Task DeleteImagesTrial_DeletesOnlyPendingPhotosAndTakesTheImageOffTheirValues()
        {
            await data.InserOrReplaceSample(Samp(5, 1, "pending.jpg", pending: true));
            await data.InserOrReplaceSample(Samp(5, 2, "pending2.jpg", pending: true));
            await data.InserOrReplaceSample(Samp(5, 3, "uploaded.jpg"));
            await data.InserOrReplaceCombination(Comb(5, 1, "v1", image: true));
            await data.InserOrReplaceCombination(Comb(5, 3, "v3", image: true));

            // Deletes only the samples with forUpload set (numbers 1 and 2) and returns "Delete".
            // The uploaded sample 3 is renumbered to 1, and so is its combination v3, which keeps
            // IsImage. Combination v1 stays but loses its image flag. A second call finds nothing
            // pending and returns "NoImage".
            Assert.Equal("Delete", await data.DeleteImagesTrial(TrialId, "", false));

            var left = Assert.Single(await Samples());
            Assert.Equal(("uploaded.jpg", 1L), (left.ImageLocal, left.SampleNumber));
            Assert.Equal(("v3", 1L), (await Combs()).Where(c => c.IsImage).Select(c => (c.Combination, c.NumSample)).Single());
            Assert.False((await Combs()).Single(c => c.Combination == "v1").IsImage);
            Assert.Equal("NoImage", await data.DeleteImagesTrial(TrialId, "", false));
        }

        [Fact]
        public async Task DeleteCombinationsNoImageTrial_DeletesOnlyValuesNotUploadedAndWithoutPhoto()
        {
            await data.InserOrReplaceCombination(Comb(5, 1, "pending"));
            await data.InserOrReplaceCombination(Comb(5, 2, "uploaded", upload: true));
            await data.InserOrReplaceCombination(Comb(5, 3, "photo", image: true));

            // Only "pending" (not uploaded, no photo) is removed, and the call returns "Delete".
            // Calling again with nothing left to remove returns "No_Delete".
            Assert.Equal("Delete", await data.DeleteCombinationsNoImageTrial(Ass, "", false));

            Assert.Equal(new[] { "photo", "uploaded" }, (await Combs()).Select(c => c.Combination).OrderBy(v => v));
            Assert.Equal("No_Delete", await data.DeleteCombinationsNoImageTrial(Ass, "", false));
        }

        [Fact]
        public async Task InserOrReplaceOnlyCombination_WithoutConflict_StoresTheServerValueAndAnEmptySample()
        {
            await data.InserOrReplaceCombination(Comb(5, 1, "local", upload: true));
            foreach (var plot in new long[] { 5, 7 })
            {
                await data.InserOrReplaceSample(Samp(plot, 1));
                var otherPart = Samp(plot, 1, "other.jpg", value: "v8");
                otherPart.PartRatedId = 8;
                await data.InserOrReplaceSample(otherPart);
            }

            // The first call gets "" and returns an answer, which is passed to the two later
            // calls. The server value overwrites the local one at plot 5. Plot 6 had no sample, so
            // one is created for part 7. Plot 7 had one already and still ends with one.
            var answer = await data.InserOrReplaceOnlyCombination(Comb(5, 1, "server", upload: true), "", TrialId);
            await data.InserOrReplaceOnlyCombination(Comb(6, 1, "new", upload: true), answer, TrialId);
            await data.InserOrReplaceOnlyCombination(Comb(7, 1, "seven", upload: true), answer, TrialId);

            Assert.Equal(new[] { "new", "server", "seven" }, (await Combs()).Select(c => c.Combination).OrderBy(v => v));
            Assert.Equal(new[] { "v8", "v8" }, (await Samples()).Where(s => s.PartRatedId == 8).Select(s => s.Combinations));
            var samples = (await Samples()).Where(s => s.PartRatedId == 7).ToList();
            Assert.Equal(new[] { 5L, 6L, 7L }, samples.Select(s => s.PlotNumber));
            // Every part 7 sample ends with the NoImages.png placeholder and without a pending
            // upload. The part 8 samples keep their values "v8".
            Assert.All(samples, s => Assert.Equal(("NoImages.png", false), (s.ImageLocalLow, s.forUpload)));
        }

        [Fact]
        public async Task GSChange_SameKeyUpdatesTheStagesAndNewKeyMovesTheRow()
        {
            var gs = new GSChangesBD { AssessmentId = Ass, CropId = 55, Type = "Crop", Gs_from = "10", Gs_to = "20" };
            // The key is assessment and crop. The second store has the same key, so it updates the
            // stages to 11 and 21 but leaves Type as "Crop".
            await data.InserOrReplaceGSChange(gs);
            await data.InserOrReplaceGSChange(new GSChangesBD { AssessmentId = Ass, CropId = 55, Type = "Other", Gs_from = "11", Gs_to = "21" });

            var row = Assert.Single(await data.GetAllGSChange());
            Assert.Equal(("Crop", "11", "21"), (row.Type, row.Gs_from, row.Gs_to));

            // Moves the stored row to the key (341, 56). Gs_from stays "11", the stored value,
            // even though gs still holds "10".
            await data.InserOrReplaceNewGSChange(gs, new GSChangesBD { AssessmentId = 341, CropId = 56 });
            row = Assert.Single(await data.GetAllGSChange());
            Assert.Equal((341L, 56L, "11"), (row.AssessmentId, row.CropId, row.Gs_from));
        }

        [Fact]
        public async Task StoredTrialAndAssessment_ReadBackAsTheServerSentThem()
        {
            // Arrays and nested objects are stored and must read back as sent.
            await data.InsertTrial(new List<Trial> { new Trial { Id = TrialId, Code = "T-12", Crops = new[] { "WHEAT", "CORN" }, Organisms = new[] { "AMARE" }, Plots = new[] { new Plot { Id = 701, Number = 101, TreatNumber = 1 } } } });
            await data.InsertAssessments(new List<Assesment> { new Assesment { Id = Ass, TrialId = TrialId, EvNumber = "A01", NumPlotsWithAssessments = 3, SaveSer = true, SampleTypes = new[] { "PLOT", "PLANT" },
                Crops = new[] { new Crop { Id = 55, CropType = new CropType { Name = "WHEAT" } } }, PartsRated = new[] { new PartRated { Id = 7, Name = "PLOT" } } } });

            var trial = await data.GetTrailId(TrialId);
            Assert.Equal(new[] { "WHEAT", "CORN" }, trial.Crops);
            Assert.Equal(101, Assert.Single(trial.Plots).Number);
            var ass = Assert.Single(await data.GetAssessmentsBD(TrialId));
            // SaveSer was sent as true but reads back false, so an assessment stored from the
            // server starts with no pending save.
            Assert.Equal(("A01", 3L, false), (ass.EvNumber, ass.NumPlotsWithAssessments, ass.SaveSer));
            Assert.Equal("WHEAT", Assert.Single(ass.Crops).CropType.Name);
            Assert.Equal(7, Assert.Single(ass.PartsRated).Id);
            Assert.Equal(new[] { "PLOT", "PLANT" }, ass.SampleTypes);
            Assert.Equal(new[] { "PLOT", "PLANT" }, Assert.Single(await data.GetAllAssessments()).SampleTypes);
        }

        [Fact]
        public async Task SavePartRatePen_KeepsOneResultPerPartRatedAndMarksTheAssessmentForUpload()
        {
            await data.InsertAssessments(new List<Assesment> { new Assesment { Id = Ass, TrialId = TrialId, SampleTypes = new string[0] }, new Assesment { Id = 341, TrialId = TrialId, SampleTypes = new string[0] } });

            // One result per assessment and part rated: storing (340, 7) again with 5 replaces the
            // 1. Each call also marks its assessment pending, which is why both end with SaveSer
            // true.
            await data.SavePartRatePen(Ass, 7, 1);
            await data.SavePartRatePen(Ass, 8, 1);
            await data.SavePartRatePen(Ass, 7, 5);
            await data.SavePartRatePen(341, 7, 2);

            Assert.Equal(new[] { (7L, 5), (8L, 1) }, (await data.GetPartRatePen(Ass)).Select(p => (p.IdPartRated, p.Resul)));
            Assert.Equal(new[] { (340L, 7L), (340L, 8L), (341L, 7L) }, (await data.GetAllPartRatePen()).Select(p => (p.IdAssessment, p.IdPartRated)).OrderBy(p => p));
            Assert.All(await data.GetAssessmentsBD(TrialId), a => Assert.True(a.SaveSer));
        }

        [Fact]
        public async Task DeleteAssessmentNotUpload_RemovesEverythingOfThatAssessmentOnly()
        {
            await data.InsertAssessments(new List<Assesment> { new Assesment { Id = Ass, TrialId = TrialId, SampleTypes = new string[0] }, new Assesment { Id = 341, TrialId = TrialId, SampleTypes = new string[0] } });
            await data.InserOrReplaceCombination(Comb(5, 1, "v"));
            await data.InserOrReplaceSample(Samp(5, 1));
            await data.InserOrReplaceGSChange(new GSChangesBD { AssessmentId = Ass, CropId = 55 });
            await data.InsertOrReplace(new PredefinedEvaluationBD { Id = 1, AssessmentId = Ass });

            // Everything stored for 340 goes: assessment, combinations, samples, stage changes and
            // predefined evaluations. Assessment 341 stays.
            Assert.True(await data.DeleteAssessmentNotUpload(Ass));

            Assert.Equal(341, Assert.Single(await data.GetAssessmentsBD(TrialId)).Id);
            Assert.Empty(await Combs());
            Assert.Empty(await Samples());
            Assert.Empty(await data.GetAllGSChange());
            Assert.Empty(await data.GetAllPredefinedEvaluationAss());
        }

        [Fact]
        public async Task ChangeCombinationsId_ReplacesTheOfflineEvaluationIdByTheServerCombinationId()
        {
            // Its method, name and rating type match the combination below (VISUAL, PLOT, CONTRO),
            // which pairs evaluation 9 with combination 501.
            var pred = new PredefinedEvaluationBD { Id = 9, AssessmentId = Ass, Meethod = "VISUAL", Name = "PLOT", RatingType = "CONTRO" };
            await data.InserOrReplaceSample(Samp(5, 1, value: "19,9,"));
            await data.InserOrReplaceCombination(Comb(5, 1, "19,9,"));
            var combination = new Combination { Id = 501, EvalMethodType = new EvalMethodType { Name = "VISUAL" }, PartRated = new PartRated { Name = "PLOT" }, RatingType = new RatingType { Code = "CONTRO" } };
            var assessment = new Assesment { Id = Ass, Crops = new[] { new Crop { Organisms = new[] { new Organism { Combinations = new[] { combination } } } } } };

            // The stored value "19,9," becomes "19,501,": the offline evaluation id 9 is replaced
            // by the matching server combination id in both the combination row and the sample.
            await data.ChangeCombinationsId(assessment, pred);

            Assert.Equal("19,501,", Assert.Single(await Combs()).Combination);
            Assert.Equal("19,501,", Assert.Single(await Samples()).Combinations);
        }

        [Fact]
        public async Task SaveAssessChangeIdSample_MovesTheRowsToTheNewIdAndMapsTheirCombinationIds()
        {
            // An assessment shape with one crop, one organism and one combination on part rated 7
            // and method 8. It is built once for the old id and once for the new one.
            Assesment Copy(long id, long crop, long comb) => new Assesment { Id = id, Crops = new[] { new Crop { Id = crop, Organisms = new[] { new Organism { Combinations = new[] {
                new Combination { Id = comb, PartRated = new PartRated { Id = 7 }, EvalMethodType = new EvalMethodType { Id = 8 } } } } } } } };
            await data.InsertAssessments(new List<Assesment> { new Assesment { Id = Ass, TrialId = TrialId, SampleTypes = new string[0] } });
            await data.InserOrReplaceSample(Samp(5, 1, value: "15,5,"));
            await data.InserOrReplaceCombination(Comb(5, 1, "15,5,"));
            await data.InsertOrReplace(new PredefinedEvaluationBD { Id = 1, AssessmentId = Ass, CropId = 55 });
            await data.SavePartRatePen(Ass, 1340, 1);

            // Moves every row of assessment 340 to id 900, with old and new shapes given.
            // Combination 5 in the stored values becomes 50 and crop 55 becomes 66. The pending
            // part rated entry 1340 is carried over unchanged.
            Assert.True(await data.SaveAssessChangeIdSample(Ass, 900, Copy(Ass, 55, 5), Copy(900, 66, 50)));

            Assert.Equal(900, Assert.Single(await data.GetAssessmentsBD(TrialId)).Id);
            Assert.Equal("15,50,", Assert.Single(await data.GetCombinationBD(900)).Combination);
            Assert.Equal("15,50,", Assert.Single(await data.GetSamplesBD(TrialId, 900)).Combinations);
            var pending = Assert.Single(await data.GetPartRatePen(900));
            Assert.Equal((900L, 1340L), (pending.IdAssessment, pending.IdPartRated));
            Assert.Equal(66, Assert.Single(await data.GetPredefinedEvaluationAss(900)).CropId);
        }
    }
}
