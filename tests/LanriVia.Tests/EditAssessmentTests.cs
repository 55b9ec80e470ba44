/*
 * Drives the app on a scripted TestDevice through editing one assessment. Each test checks the
 * result in three places: the transcript the device returns, the device's SQLite database and
 * property store files, and the server's API. A test builds a command list from Open or Reopen
 * plus its own steps and runs it through Run, which fails on a timed-out wait or a stopped app. It
 * then reads back rows with Database, Values or Assessment. Offline behaviour is tested by copying
 * a device's Documents folder with Move to a second device whose server address answers nothing,
 * editing there, and moving the files back to see pending changes sent.
 */
using LanriVia.Common.Models;
using LanriVia.Tests.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// One assessment (alice's A01 of trial H-26-001, id 2001), reached from the start: log in, refresh the trials,
    /// open the trial, refresh its assessments, open the assessment. Each test has its own server.
    /// </summary>
    public class EditAssessmentTests
    {
        /// <summary>
        /// A device built with this address finds no server, so login and edits take the
        /// no-connection path that the offline scripts expect by waiting for "There is no Internet
        /// connection".
        /// </summary>
        private const string Offline = "http://127.0.0.1:9";

        /// <summary>
        /// Username goes into entry 1 and password into entry 2, button 4 signs in, and the wait
        /// holds the script until the trials page title shows. Reopen keeps only the first three
        /// steps when offline, because the offline login raises an alert before that title appears.
        /// </summary>
        private static readonly string[] Login = { "type 1 alice", "type 2 alice-pass", "tap 4", "wait SelraVan Field Trials" };

        // Online: refresh the trials and the assessments on the way in.
        private static string[] Open(params string[] then)
        {
            // Reopen differs from this list only by the "tap 1" and "wait A01" steps, so those
            // make the assessment refresh. Each wait keeps the next tap from firing before the
            // page it targets is shown, and the caller's steps run once Samples appears.
            return Login.Concat(new[] { "wait H-26-001", "tap 27", "wait Assessments (", "tap 1", "wait A01", "tap 9", "wait Samples" }).Concat(then).ToArray();
        }

        // From the device's database only (offline, or online without refreshing the assessments).
        private static string[] Reopen(bool offline, params string[] then)
        {
            // Offline, the three input steps are followed by accepting the no-connection alert.
            // Online it is the full Login, and without the "tap 1" step the stored assessments are
            // left as they are.
            var login = offline ? Login.Take(3).Concat(new[] { "wait There is no Internet connection", "answer Accept", "wait SelraVan Field Trials" }) : Login;
            return login.Concat(new[] { "wait H-26-001", "tap 27", "wait Assessments (", "tap 9", "wait Samples" }).Concat(then).ToArray();
        }

        private static string Run(TestDevice device, params string[] commands)
        {
            var screen = device.Run(commands);
            // Every call returns the whole transcript, so a missed wait or a crash fails here
            // rather than surfacing later as a confusing missing-text assertion.
            Assert.DoesNotContain("wait timed out", screen);
            Assert.DoesNotContain("app stopped", screen);
            return screen;
        }

        // The same phone with another network: its files move to a device pointed elsewhere.
        private static void Move(TestDevice from, TestDevice to)
        {
            // Only the top-level files of Documents are copied, not subfolders.
            var source = Path.Combine(from.Home, "Documents");
            var target = Path.Combine(to.Home, "Documents");
            // File.Copy below does not overwrite, so without wiping the target a second Move onto
            // the same device would throw, and files left by the receiving device's own runs would
            // mix with the moved ones.
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
        }

        private static SQLite.SQLiteConnection Database(TestDevice device)
        {
            // The database file name carries the logged-in user name, so these helpers only see
            // that user's data.
            return new SQLite.SQLiteConnection(Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3"));
        }

        private static Dictionary<string, string> Properties(TestDevice device)
        {
            // The root holds one element per setting, each with Key and Value children. Matching
            // on LocalName ignores the XML namespace, and ToDictionary throws on a repeated key.
            var store = XDocument.Load(Path.Combine(device.Home, "Documents", "PropertyStore.forms"));
            return store.Root.Elements().ToDictionary(e => e.Elements().First(x => x.Name.LocalName == "Key").Value,
                e => e.Elements().First(x => x.Name.LocalName == "Value").Value);
        }

        private static HttpClient Client(TestServer server)
        {
            // The cookie container keeps the session set by the login post, so later requests
            // through this client are authenticated. EnsureSuccessStatusCode makes a refused login
            // throw instead of returning a client without a session.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() });
            var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
            client.PostAsync(server.Url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
            return client;
        }

        // The server's assessment 2001.
        private static JObject Assessment(TestServer server)
        {
            using (var client = Client(server))
            {
                // The server lists assessments per trial; the one with id 2001 is picked from
                // trial 1001's list, and First throws if it is absent.
                var answer = JObject.Parse(client.GetStringAsync(server.Url + "/api/info/assessments/?trial_id=1001").Result);
                return (JObject)answer["trial_assessments"].First(a => (long)a["id"] == 2001);
            }
        }

        private static List<CombinationsBD> Values(TestDevice device)
        {
            using (var db = Database(device))
            {
                // One row per plot and sample of the assessment; the tests key them by (NumPlot,
                // NumSample).
                return db.Table<CombinationsBD>().Where(c => c.AssessmentId == 2001).ToList();
            }
        }

        [Fact]
        public void EvalNumberDateAndCommentsAreStoredAndSent()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // B0 has two characters and is refused with a message. The accepted b02 comes back
                // on screen as B02, so the number is upper-cased. Date picker 12 sets the date,
                // and the comment is typed into entry 15 between taps 13 and 14.
                var screen = Run(device, Open("tap 11", "answer B0", "wait Eval. number must be 3 characters", "answer ACCEPT",
                    "tap 11", "answer b02", "wait B02", "date 12 2027-02-20", "tap 13", "type 15 Weeds emerging", "tap 14", "back", "wait Samples details"));
                // Online, each edit reaches the server at once, which reading it back through the
                // API shows.
                var stored = Assessment(server);
                Assert.Equal("B02", (string)stored["ev_number"]);
                Assert.Equal("2027-02-20", (string)stored["ev_date"]);
                Assert.Equal("Weeds emerging", (string)stored["comment"]);
                using (var db = Database(device))
                {
                    var row = db.Find<AssesmentBD>(2001L);
                    // SaveSer false means nothing is left pending; the offline test below sees it
                    // true after a change made without a server.
                    Assert.Equal(("B02", new DateTime(2027, 2, 20), "Weeds emerging", false), (row.EvNumber, row.EvDate, row.Comment, row.SaveSer));
                }
            }
        }

        [Fact]
        public void EvalNumberChangedOfflineIsKeptPending()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            using (var offline = new TestDevice(Offline))
            {
                // The online run fills the device database before its files move to the offline
                // device.
                Run(device, Open());
                Move(device, offline);
                // The offline edit raises the no-connection alert but still takes the new number.
                // The final show captures the page so that the warning icon can be looked for.
                var screen = Run(offline, Reopen(true, "tap 11", "answer C03", "wait There is no Internet connection", "answer Accept", "wait C03", "show"));
                // LastIndexOf limits the check to the output after the last show, so an icon on an
                // earlier screen cannot satisfy it.
                Assert.Contains("ic_warning.png", screen.Substring(screen.LastIndexOf("> show")));
                using (var db = Database(offline))
                {
                    var row = db.Find<AssesmentBD>(2001L);
                    // Kept locally with SaveSer true, which marks the change as pending.
                    Assert.Equal(("C03", true), (row.EvNumber, row.SaveSer));
                }
                // The server still has the original number because the offline device never
                // reached it.
                Assert.Equal("A01", (string)Assessment(server)["ev_number"]);
            }
        }

        [Fact]
        public void SamplesPerPlotOnlineAndPendingOffline()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            using (var offline = new TestDevice(Offline))
            {
                // 300 lies outside 1 to 250 and is refused; 4 is then accepted and shown on the
                // page.
                Run(device, Open("tap 14", "answer 300", "wait The value should be from 1 to 250", "answer ACCEPT",
                    "tap 14", "answer 4", "wait Samples/plot: 4"));
                // Every combination of the first crop's first organism on the server takes the new
                // count.
                Assert.All(Assessment(server)["crops"][0]["organisms"][0]["combinations"], c => Assert.Equal(4, (int)c["subsamples_number"]));

                // The count changed online is also stored: reopened from the database it shows 4.
                Move(device, offline);
                // Waiting for 4 before any tap proves the online change reached the device
                // database. The offline change to 6 is then accepted despite the alert.
                Run(offline, Reopen(true, "wait Samples/plot: 4", "tap 14", "answer 6", "wait There is no Internet connection", "answer Accept", "wait Samples/plot: 6"));
                using (var db = Database(offline))
                {
                    // The pending count is held as JSON in PartRatesPen under "Resul"; this
                    // substring check depends on there being no space after the colon.
                    Assert.Contains("\"Resul\":6", db.Find<AssesmentBD>(2001L).PartRatesPen);
                }
                Assert.Equal(4, (int)Assessment(server)["crops"][0]["organisms"][0]["combinations"][0]["subsamples_number"]);

                // A refresh of the assessments keeps the pending count, and opening sends it.
                Move(offline, device);
                // Open refreshes the assessments from a server that still says 4, yet the page
                // shows 6, and the assertion below finds 6 on the server after this run.
                Run(device, Open("wait Samples/plot: 6", "back", "wait Samples details"));
                Assert.Equal(6, (int)Assessment(server)["crops"][0]["organisms"][0]["combinations"][0]["subsamples_number"]);
                using (var db = Database(device))
                {
                    // Sent, the pending count is gone and the stored assessment has the new one.
                    var row = db.Find<AssesmentBD>(2001L);
                    Assert.True(string.IsNullOrEmpty(row.PartRatesPen));
                    // The stored Crops JSON now carries the new count, so nothing depends any
                    // longer on the cleared pending field.
                    Assert.Contains("\"subsamples_number\":6", row.Crops);
                }
            }
        }

        [Fact]
        public void ValuesPerPlotAndSample()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // A "%" combination of the crop's part rated (PLOT CROP), from the server's catalogue.
                using (var client = Client(server))
                {
                    var form = new MultipartFormDataContent();
                    // Posting these catalogue ids adds a combination on the server before the
                    // device opens the assessment, which is why the value page has a fourth row,
                    // entry 7.
                    foreach (var field in new Dictionary<string, string> { ["crop"] = "3001", ["organism_type"] = "205", ["eval_method"] = "404", ["rating_type"] = "305",
                        ["photo_type"] = "601", ["part_rated_code"] = "702", ["sample_class"] = "1", ["sample_size"] = "1", ["confirmation"] = "true" })
                    {
                        form.Add(new StringContent(field.Value), field.Key);
                    }
                    // The check is on the raw response text, looking for the success flag set to
                    // true.
                    Assert.Contains("\"success\":true", client.PostAsync(server.Url + "/api/add/combination/", form).Result.Content.ReadAsStringAsync().Result);
                }
                // Entries 4..7 (the "%" row last); buttons 8 Prev. Plot, 9 Next Sample, 10 Next Plot. One sample per plot:
                // the next sample (automatic control) is the next plot's first.
                var screen = Run(device, Open("tap 2", "wait Next Sample", "answer Accept", "type 4 12", "type 5 30", "tap 9",
                    "wait All samples of the plot: 101 are completed", "answer OK", "wait Plot: 102", "type 4 .7", "tap 10", "wait Plot: 103", "type 5 9",
                    "tap 8", "wait Plot: 102", "tap 2", "answer 203 (Treat. number: 3)", "wait Plot: 203",
                    "type 7 150", "wait Wrong value", "answer Accept", "back", "wait Samples"));
                // Spaces are removed so the comparison does not depend on how the app spaces its
                // JSON. Empty entries do not appear, so each sample lists only the ids typed, for
                // example plot 102 holds only 5001 with 0.7.
                var values = Values(device).ToDictionary(c => (c.NumPlot, c.NumSample), c => c.Combination.Replace(" ", ""));
                Assert.Equal("[{\"id\":5001,\"value\":12},{\"id\":5002,\"value\":30}]", values[(101, 1)]);
                Assert.Equal("[{\"id\":5001,\"value\":0.7}]", values[(102, 1)]);
                Assert.Equal("[{\"id\":5002,\"value\":9}]", values[(103, 1)]);
                Assert.EndsWith("\"value\":15}]", values[(203, 1)]);

                // An uploaded sample and a past assessment (T01) can't be edited.
                using (var db = Database(device))
                {
                    // Marking the plot 101 sample uploaded straight in SQL is what makes its entry
                    // disabled when the assessment is reopened.
                    db.Execute("update CombinationsBD set IsUpload = 1 where NumPlot = 101 and NumSample = 1");
                }
                // Reopen(false) uses the database as edited rather than refreshing the assessments
                // from the server, which would not carry the IsUpload flag set above.
                screen = Run(device, Reopen(false, "tap 2", "wait Next Sample", "answer Accept", "show"));
                Assert.Contains("CONTRO/VISUAL/1/CROP\": 12 (disabled)", screen.Substring(screen.LastIndexOf("> show")));
                // This path opens T01 with tap 7 without the assessment refresh, and its entry
                // shows empty and disabled.
                screen = Run(device, Login.Concat(new[] { "wait H-26-001", "tap 27", "wait T01", "tap 7", "wait Samples", "tap 2", "wait Next Sample", "show" }).ToArray());
                Assert.Contains("CONTRO/IMAGE/1/CROP\":  (disabled)", screen.Substring(screen.LastIndexOf("> show")));
            }
        }

        [Fact]
        public void PreviousValuesStayOnAPlotWithValues()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // A01's plot 101 values, then its copy B05 (later date) shows them as previous values, also for the
                // crop row without growth stages (NNNNN), once plot 101 of B05 has values of its own.
                Run(device, Open("tap 2", "wait Next Sample", "answer Accept", "type 4 12", "type 5 30", "type 6 5", "tap 9", "wait Plot: 102"));
                // Button 10 on A01 creates the copy with its own number and a later date. Its
                // settings are changed with toggle 11 and saved with tap 12. Plot 101 then gets 40
                // in entry 4, and the test steps to 102 and back so plot 101 is shown anew with
                // its own value.
                var screen = Run(device, Login.Concat(new[] { "wait H-26-001", "tap 27", "wait A01", "tap 10", "wait Create new", "type 1 B05", "date 2 2027-02-01",
                    "tap 4", "wait B05", "tap 11", "wait Samples", "tap 6", "wait ACCEPT", "toggle 11", "tap 12", "wait Samples", "tap 2", "wait Next Sample",
                    "answer Accept", "type 4 40", "tap 9", "wait Plot: 102", "tap 7", "wait Plot: 101", "show" }).ToArray());
                // The previous value 5 is still shown for that row, although plot 101 now has its
                // own value 40 in another row.
                Assert.Contains("PHYGEN/VISUAL/1/CROP |  5 |", screen.Substring(screen.LastIndexOf("> show")));
            }
        }

        [Fact]
        public void MovedPlotValuesAndPhotosBelongToTheTarget()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // One value on plot 101 creates the single CombinationsBD row that the move below
                // relocates.
                Run(device, Open("tap 2", "wait Next Sample", "answer Accept", "type 4 12", "back", "wait Samples"));
                var image = Path.Combine(device.Home, "photo.jpg");
                var other = Path.Combine(device.Home, "other.jpg");
                // The photo files hold only the JPEG start and end markers; the rows below refer
                // to them by path.
                File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                File.WriteAllBytes(other, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                using (var db = Database(device))
                {
                    // Photo rows go straight into the database. Plot 101's carries the same value
                    // 12 as the typed one, and plot 103's has no values; both have forUpload set.
                    db.Insert(new Sample { TrialId = 1001, AssessmentId = 2001, PlotId = 10011, PlotNumber = 101, SampleNumber = 1, TreatNumber = 1, PartRated = "PLOT CROP",
                        PartRatedId = 801, ImageLocal = image, ImageLocalLow = image, ImageUpload = "", Combinations = "[{\"id\":5001, \"value\":12}]", forUpload = true });
                    db.Insert(new Sample { TrialId = 1001, AssessmentId = 2001, PlotId = 10013, PlotNumber = 103, SampleNumber = 1, TreatNumber = 3, PartRated = "PLOT CROP",
                        PartRatedId = 801, ImageLocal = other, ImageLocalLow = other, ImageUpload = "", Combinations = "[]", forUpload = true });
                }
                // The organism rows show the values of the sample in the carousel (the photo of plot 101).
                // Cancel on the plot list shows the current plot's values again.
                var screen = Run(device, Reopen(false, "show", "tap 2", "wait Next Sample", "answer Accept", "tap 3", "wait Select Plot where", "answer Cancel",
                    "wait CONTRO/VISUAL/1/CROP\": 12", "tap 3", "answer 204 (Treat. number: 4)", "wait Plot: 204"));
                // IndexOf, not LastIndexOf, picks the first show, the one taken on opening.
                Assert.Contains("GS: 12 / 16:  12", screen.Substring(screen.IndexOf("> show")));
                var moved = Values(device).Single();
                // The moved value row takes the target's plot number, plot id and treatment
                // together.
                Assert.Equal((204L, 10018L, 4L), (moved.NumPlot, moved.PlotId, moved.NumTreatment));
                using (var db = Database(device))
                {
                    // The photo row, found by its file path, moves with the values to the same
                    // plot and id.
                    var photo = db.Table<Sample>().Where(s => s.ImageLocal == image).Single();
                    Assert.Equal((204L, 10018L), (photo.PlotNumber, photo.PlotId));
                }

                // Values without a photo moved onto plot 103 delete its photo, and only that: the plots keep their placeholders.
                Run(device, Reopen(false, "tap 2", "wait Next Sample", "answer Accept", "tap 2", "answer 102 (Treat. number: 2)", "wait Plot: 102", "type 4 7",
                    "tap 3", "wait Select Plot where", "answer 103 (Treat. number: 3)", "wait Do you want to continue", "answer Yes", "wait Plot: 103"));
                // Plot 102 gets 7 and is moved onto 103, which has a photo; answering Yes to the
                // warning lets the move go ahead.
                using (var db = Database(device))
                {
                    Assert.Empty(db.Table<Sample>().Where(s => s.ImageLocal == other).ToList());
                    // Rows with sample number 99999 are the plots' placeholders, and all eight
                    // remain.
                    Assert.Equal(8, db.Table<Sample>().Count(s => s.SampleNumber == 99999));
                }
            }
        }

        [Fact]
        public void GrowthStagesOnlineAndQueuedOffline()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            using (var offline = new TestDevice(Offline))
            {
                // Button 15 opens the crop's growth stages, entries 1 and 2 take from and to, and
                // button 4 saves.
                Run(device, Open("tap 15", "type 1 15", "type 2 18", "tap 4", "wait Gs from: 15"));
                var crop = Assessment(server)["crops"][0];
                // The crop on the server carries both new bounds as strings.
                Assert.Equal(("15", "18"), ((string)crop["gs_from"], (string)crop["gs_to"]));

                Move(device, offline);
                // Offline, button 19 edits an organism's from-stage only, and the eval number is
                // changed afterwards on the same device.
                Run(offline, Reopen(true, "tap 19", "type 1 13", "tap 4", "wait There is no Internet connection", "answer Accept", "wait GS: 13",
                    "tap 11", "answer OF1", "wait There is no Internet connection", "answer Accept", "wait OF1"));
                using (var db = Database(offline))
                {
                    var queued = db.Table<GSChangesBD>().Single();
                    // The queued row keeps the type, the organism id and both bounds; the to-stage
                    // 16 was not typed, so the unedited bound is stored with the new from-stage
                    // 13.
                    Assert.Equal(("Organism", 4001L, "13", "16"), (queued.Type, queued.OrganismId, queued.Gs_from, queued.Gs_to));
                }
                // The server keeps the old from-stage 12 while the change waits in the queue.
                Assert.Equal("12", (string)Assessment(server)["crops"][0]["organisms"][0]["gs_from"]);

                // The next refresh online sends the queued change.
                Move(offline, device);
                // Reaching the trials page online is enough to send the queue; no assessment is
                // opened.
                Run(device, Login.Concat(new[] { "wait H-26-001" }).ToArray());
                Assert.Equal("13", (string)Assessment(server)["crops"][0]["organisms"][0]["gs_from"]);
                using (var db = Database(device))
                {
                    // The queue is emptied once its change has been sent.
                    Assert.Empty(db.Table<GSChangesBD>().ToList());
                    // The eval number changed offline is still pending.
                    var row = db.Find<AssesmentBD>(2001L);
                    // The login does not send the pending eval number with the queue.
                    Assert.Equal(("OF1", true), (row.EvNumber, row.SaveSer));
                }
            }
        }

        [Fact]
        public void SettingsAreSavedAndValueEntryFollowsTheOrder()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            using (var offline = new TestDevice(Offline))
            {
                // Serpentine across blocks, notifications off; then 103 -> Next Plot goes to 203 (plot order would give 104),
                // and leaving shows no information.
                var screen = Run(device, Open("tap 6", "wait ACCEPT", "toggle 6", "toggle 9", "tap 12", "wait Samples",
                    "tap 2", "wait Next Sample", "answer Accept", "tap 2", "answer 103 (Treat. number: 3)", "wait Plot: 103", "tap 9", "wait Plot: 203",
                    "back", "wait Samples", "back", "wait Assessments ("));
                var properties = Properties(device);
                // Property store values are strings: the order by name, and the two booleans as
                // "True" and "False".
                Assert.Equal(("Serpentine_Across", "False", "True"), (properties["OrderPlots"], properties["NotificationsAssessment"], properties["ControlSubsamples"]));
                // The whole transcript is searched, so no screen of the run showed the leaving
                // warning.
                Assert.DoesNotContain("There are uncompleted Samples", screen);

                // A grid cell without a plot (203 left out of the stored trial) is skipped, both ways.
                Move(device, offline);
                using (var db = Database(offline))
                {
                    var trial = db.Find<TrialBD>(1001L);
                    // The trial's plots are stored as a JSON list. It is read, plot 203 is
                    // dropped, and the list is written back through a parameterized update.
                    db.Execute("update TrialBD set Plots = ? where Id = 1001", JsonConvert.SerializeObject(JsonConvert.DeserializeObject<List<Plot>>(trial.Plots).Where(p => p.Number != 203)));
                }
                // From 103, Next Sample passes the missing 203 and lands on 204, and tap 7 from
                // 204 passes it again back to 103.
                Run(offline, Reopen(true, "tap 2", "wait Next Sample", "answer Accept", "tap 2", "answer 103 (Treat. number: 3)", "wait Plot: 103",
                    "tap 9", "wait Plot: 204", "tap 7", "wait Plot: 103"));
            }
        }

        [Fact]
        public void LeavingWithIncompleteSamplesShowsTheDetails()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // Only plot 101 gets a value, so leaving warns about uncompleted samples. Tap 2 on
                // the alert opens the details, which are shown, then tap 1 filters them and they
                // are shown again.
                var screen = Run(device, Open("tap 2", "wait Next Sample", "answer Accept", "type 4 12", "back", "wait Samples",
                    "back", "wait There are uncompleted Samples", "tap 2", "wait Uploaded", "show", "tap 1", "show"));
                // details starts at the first show; all is the part up to the last show, and
                // filtered is the part after it.
                var details = screen.Substring(screen.IndexOf("> show"));
                var all = details.Substring(0, details.LastIndexOf("> show"));
                var filtered = details.Substring(details.LastIndexOf("> show"));
                Assert.Contains("group: PLOT CROP", all);
                // Each item line gives plot, sample, image path and a Yes or No; plot 101, with
                // its value, is Yes, and 102, without values, is No.
                Assert.Contains("item: 101 | 1 | image:  | Yes", all);
                Assert.Contains("item: 102 | 1 | image:  | No", all);
                // Filtering drops plot 101 but keeps 204, which has no values.
                Assert.DoesNotContain("item: 101 |", filtered);
                Assert.Contains("item: 204 | 1 | image:  | No", filtered);

                // Answering the warning with button 1 leaves for the assessments list.
                Run(device, Reopen(false, "back", "wait There are uncompleted Samples", "tap 1", "wait Assessments ("));
            }
        }
    }
}
