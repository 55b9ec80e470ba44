/*
 * Each test scripts a TestDevice against a TestServer with text steps (type, tap, wait, answer,
 * show) and checks the transcript that Run returns. Step arrays are joined with Concat, so OpenA01
 * must come first and every later step assumes the screen the previous array left open. Results
 * are then checked in up to three places: the transcript, the server's combinations read back over
 * its HTTP API, and the device's SQLite file. The text "wait timed out" in a transcript marks a
 * wait that never matched, so each run asserts it is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using LanriVia.Tests.Support;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// Adding a specific organism or a predefined evaluation to a crop of assessment A01 (alice, trial H-26-001).
    /// </summary>
    public class AddOrganismTests
    {
        // From the start: log in, refresh the trials, open H-26-001, refresh its assessments, open A01.
        static readonly string[] OpenA01 = { "type 1 alice", "type 2 alice-pass", "tap 4", "wait H-26-001",
            "tap 27", "wait Assessments", "tap 1", "wait A01", "tap 9", "wait MAIZE" };

        // The "+" of the MAIZE group once the group header is complete.
        const string AddShown = "wait [17] tap: image: ic_add_circle_outline";

        // "+" of the MAIZE group, "Add a specific Organism", HERBICIDES, AMARE.
        static readonly string[] SpecificAmare = { AddShown, "tap 17", "answer Add a specific Organism", "wait Add a specific", "tap 3", "wait HERBICIDES", "tap 3",
            "wait Gs from", "tap 4", "wait AMARE", "tap 2", "wait Amaranthus" };

        // "+", "Add a predefined Evaluation", HERBICIDES, then the evaluation of the given list row (shown with its description).
        static string[] Predefined(string row, string description)
        {
            // Only the list row and the description change between calls; Predefined("3", "Weed
            // cover by image") ends with "tap 3", "wait Weed cover by image".
            return new[] { AddShown, "tap 17", "answer Add a predefined Evaluation", "wait Add a predefined", "tap 3", "wait HERBICIDES", "tap 3",
                "wait HERBICIDES", "tap 4", "wait Weed", "tap " + row, "wait " + description };
        }

        /// <summary>A01's combinations on the server: "organism gsFrom/rating/method".</summary>
        static List<string> ServerCombinations(string url)
        {
            // The handler's own CookieContainer keeps the session cookie from the login POST for
            // the GET that follows.
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
            {
                var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
                client.PostAsync(url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
                // Trial 1001 and assessment id 2001 are the ids this helper reads as A01; First
                // throws if the assessment is missing.
                var root = JsonDocument.Parse(client.GetStringAsync(url + "/api/info/assessments/?trial_id=1001").Result).RootElement;
                var a01 = root.GetProperty("trial_assessments").EnumerateArray().First(a => a.GetProperty("id").GetInt64() == 2001);
                // Crops, organisms and combinations are flattened into one string each. A null or
                // empty gs_from leaves only the space, which gives "AMARE /CONTRO/IMAGE".
                return (from crop in a01.GetProperty("crops").EnumerateArray()
                        from organism in crop.GetProperty("organisms").EnumerateArray()
                        from comb in organism.GetProperty("combinations").EnumerateArray()
                        select organism.GetProperty("organism_type").GetProperty("name").GetString() + " " + organism.GetProperty("gs_from").GetString() + "/"
                            + comb.GetProperty("rating_type").GetProperty("code").GetString() + "/" + comb.GetProperty("eval_method_type").GetProperty("name").GetString()).ToList();
            }
        }

        /// <summary>
        /// The same specific combination is entered twice; the second attempt must be refused as a
        /// duplicate.
        /// </summary>
        [Fact]
        public void AddSpecificOrganismThenAgainExists()
        {
            // Rating type CONTRO, calc method IMAGE, sample size unit Plot, part rated CROP, sample size 1, subsamples 1, ADD, confirm.
            var rest = new[] { "tap 7", "wait CONTRO", "tap 2", "wait Calc", "tap 8", "wait IMAGE", "tap 3", "wait Calc", "tap 10", "wait Whole plot", "tap 2",
                "wait Part", "tap 11", "wait CROP", "tap 3", "wait Subsample", "type 12 1", "type 13 1", "tap 15" };
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // After the first ADD is confirmed, "wait ic_fullscreen" waits for the assessment
                // page before SpecificAmare and rest are replayed. The run then ends on the
                // duplicate alert.
                var screen = device.Run(OpenA01.Concat(SpecificAmare).Concat(rest).Concat(new[] { "wait addedd for ASSESSMENT", "answer Yes", "wait has been added",
                    "answer Accept", "wait ic_fullscreen" }).Concat(SpecificAmare).Concat(rest).Concat(new[] { "wait already exists" }).ToArray());
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("AMARE/CONTRO/IMAGE/1/Plot/CROP. Do you want to continue?", screen);
                Assert.Contains("item:  AMARE/CONTRO/IMAGE/PLOT/CROP", screen);
                Assert.Contains("-- alert: Combintaion exists --\nSelected combination already exists", screen);
                // List.Contains compares whole strings, so the organism, gs_from and codes must
                // match exactly.
                Assert.Contains("AMARE /CONTRO/IMAGE", ServerCombinations(server.Url));
            }
        }

        [Fact]
        public void AddPredefinedEvaluationOnline()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // "Weed cover" has its own organism type (AMARE 12-16): ADD at once.
                var screen = device.Run(OpenA01.Concat(Predefined("3", "Weed cover by image")).Concat(new[] { "tap 6", "wait addedd for ASSESSMENT", "answer Yes", "wait has been added",
                    "answer Accept", "wait ic_fullscreen" }).ToArray());
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("item:  AMARE  12-16/COVER/IMAGE/PLOT/CROP", screen);
                // Here gs_from is "12", taken from the predefined evaluation, unlike the empty
                // gs_from of a specific organism.
                Assert.Contains("AMARE 12/COVER/IMAGE", ServerCombinations(server.Url));
            }
        }

        [Fact]
        public void AddPredefinedEvaluationOfflineIsSentWhenOpenedOnline()
        {
            // The first server is not in the outer using because the inner block at the
            // next-but-two statement disposes it, leaving the device without a server for the
            // offline run.
            var first = new TestServer();
            using (var device = new TestDevice(first.Url))
            {
                // This is the device's per-user database, the one PendingRows reads.
                var db = Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3");
                using (first)
                {
                    // This online run opens A01 while the first server is up; the offline run
                    // below depends on lists stored on the device here.
                    Assert.DoesNotContain("wait timed out", device.Run(OpenA01));
                }
                // Offline: "Weed control" asks for the organism, from the list kept at login.
                var screen = device.Run(new[] { "type 1 alice", "type 2 alice-pass", "tap 4", "wait offline mode", "answer Accept", "wait Field Trials",
                    "tap 27", "wait Assessments", "tap 9", "wait MAIZE" }.Concat(Predefined("2", "Visual weed control")).Concat(new[] { "tap 5", "wait AMARE", "tap 2", "wait Amaranthus",
                    "tap 9", "wait has not been saved", "answer Accept", "wait ic_fullscreen" }).ToArray());
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("New combination AMARE/CONTRO/VISUAL/Plot/CROP has not been saved in the SelraVan Server", screen);
                // The warning icon marks the entry that was kept only on the device.
                Assert.Contains("tap: image: ic_warning.png", screen);
                // The offline ADD leaves exactly one row in PredefinedEvaluationBD waiting to be
                // sent.
                Assert.Equal(1, PendingRows(db));
                // This server is built with first.Url so that the device, created with that
                // address, reaches it again.
                using (var server = new TestServer(first.Url))
                {
                    // Opening A01 online sends the pending rows ("+" and its check of the connection give it the time).
                    screen = device.Run("type 1 alice", "type 2 alice-pass", "tap 4", "wait == TrialsPage: SelraVan Field Trials (6)", "tap 27", "wait Assessments", "tap 9", "wait MAIZE",
                        AddShown, "tap 17", "wait Select option", "answer Cancel");
                    Assert.DoesNotContain("wait timed out", screen);
                    Assert.Contains("AMARE /CONTRO/VISUAL", ServerCombinations(server.Url));
                    // After the combination reaches the server, no pending row is left on the
                    // device.
                    Assert.Equal(0, PendingRows(db));
                }
            }
        }

        /// <summary>
        /// Each call opens its own connection and closes it on return, so the count reflects the
        /// file as it is at that moment.
        /// </summary>
        static int PendingRows(string db)
        {
            using (var connection = new SQLite.SQLiteConnection(db))
            {
                return connection.ExecuteScalar<int>("select count(*) from PredefinedEvaluationBD");
            }
        }

        [Fact]
        public void EmptyStepKeepsAddDisabled()
        {
            using (var server = new TestServer())
            using (var device = new TestDevice(server.Url))
            {
                // Rating type left empty: the calc method does not open and ADD does nothing.
                var screen = device.Run(OpenA01.Concat(SpecificAmare).Concat(new[] { "tap 8", "tap 15", "show" }).ToArray());
                Assert.DoesNotContain("wait timed out", screen);
                // Only the output after the last "> tap 8" is checked. If that step were missing
                // from the transcript, LastIndexOf would return -1 and Substring would throw.
                var after = screen.Substring(screen.LastIndexOf("> tap 8"));
                Assert.DoesNotContain("PopupListSelect", after);
                Assert.DoesNotContain("-- alert", after);
                // The popup is still open after ADD, which means the empty rating type kept it
                // from closing.
                Assert.Contains("> show\n== popup PopupAddOrganismPage", after);
                // The server log shows that no add-combination request was sent.
                Assert.DoesNotContain("/add/combination/", server.Log);
            }
        }
    }
}
