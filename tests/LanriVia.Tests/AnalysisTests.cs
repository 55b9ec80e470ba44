using LanriVia.Common.Models;
using LanriVia.Tests.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// The analysis of a trial's assessments: opened from the calendar of TrialAssessmentsPage, the combinations
    /// chosen in PopupAssCombination, the plot table, its sums, orders and edits, one assessment's detail, and
    /// uploading pending values first.
    /// </summary>
    public class AnalysisTests : IClassFixture<TestServer>
    {
        private readonly TestServer server;
        private readonly JObject trial;
        private readonly JArray assessments;

        public AnalysisTests(TestServer server)
        {
            this.server = server;
            // Trial 1001 (8 plots) with T01 (2026-07-01) and A01 (2027-01-15), as the server gives them.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler))
            {
                var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
                client.PostAsync(server.Url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
                // A02 (2027-01-16), a copy of A01 (it exists after the first test), so the combinations have two orders.
                var copy = new MultipartFormDataContent { { new StringContent("2001"), "assessment_id" }, { new StringContent("A02"), "eval_number" }, { new StringContent("2027-01-16"), "ev_date" } };
                client.PostAsync(server.Url + "/api/add/assessment_copy/", copy).Result.EnsureSuccessStatusCode();
                trial = (JObject)JObject.Parse(client.GetStringAsync(server.Url + "/api/info/trials/?trial=1001").Result)["trials"][0];
                assessments = (JArray)JObject.Parse(client.GetStringAsync(server.Url + "/api/info/assessments/?trial_id=1001").Result)["trial_assessments"];
            }
        }

        private static string Database(TestDevice device) => Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3");

        private JObject Assessment(string evNumber) => (JObject)assessments.First(a => (string)a["ev_number"] == evNumber);

        private static long FirstCombination(JObject assessment) => (long)assessment["crops"][0]["organisms"][0]["combinations"][0]["id"];

        private static long PartRated(JObject assessment) => (long)assessment["crops"][0]["organisms"][0]["combinations"][0]["part_rated"]["id"];

        /// <summary>
        /// Logs alice in, stores her trials (trials screen's refresh) and trial 1001's assessments (its page's refresh) and,
        /// for the first combination of each, a value per plot (A01: 1 to 8 for plots 101-104 and 201-204, T01: ten times
        /// that), uploaded unless pending.
        /// </summary>
        private TestDevice Seeded(bool pending = false)
        {
            var device = new TestDevice(server.Url);
            Assert.DoesNotContain("wait timed out", device.Run("type 1 alice", "type 2 alice-pass", "tap 4", "wait Field Trials (6)", "tap 27", "wait Assessments (", "tap 1", "wait Assessments (3)"));
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                db.CreateTable<CombinationsBD>();
                foreach (JObject a in assessments)
                {
                    var factor = (string)a["ev_number"] == "A01" ? 1 : 10;
                    foreach (JObject plot in trial["plots"])
                    {
                        long number = (long)plot["number"];
                        db.Insert(new CombinationsBD
                        {
                            AssessmentId = (long)a["id"], PartRateId = PartRated(a), PartRated = "PLOT CROP", PlotId = (long)plot["id"], NumPlot = number,
                            NumSample = 1, NumTreatment = (long)plot["treat_number"], IsUpload = !pending,
                            Combination = "[{\"id\":" + FirstCombination(a) + ",\"value\":" + (number % 100 + 4 * (number / 100 - 1)) * factor + "}]"
                        });
                    }
                }
            }
            return device;
        }

        // Log in, open the trial, switch to the calendar, choose the days of T01, A01 and A02 and open the analysis.
        private static readonly string[] OpenAnalysis =
        {
            "type 1 alice", "type 2 alice-pass", "tap 4", "wait H-26-001", "tap 27", "wait Assessments (3)", "tap 2", "wait calendar", "date 7 2026-07-01", "date 7 2027-01-15", "date 7 2027-01-16", "tap 1"
        };

        private static int Number(string screen, string text)
        {
            var match = Regex.Matches(screen, @"\[(\d+)\] [^\n]*" + Regex.Escape(text)).Cast<Match>().Last();
            return int.Parse(match.Groups[1].Value);
        }

        // Choose T01's and A01's first combinations (CONTRO) in PopupAssCombination: the table of their values.
        private static readonly string[] OpenTable = OpenAnalysis.Concat(new[] { "wait Assessment Analysis:", "tap 2", "tap 3", "tap 10", "wait P-T" }).ToArray();

        private static string Run(TestDevice device, params string[] then)
        {
            var screen = device.Run(OpenTable.Concat(then).ToArray());
            Assert.DoesNotContain("wait timed out", screen);
            return screen;
        }

        // The screen printed by the last "show".
        private static string Last(string screen) => screen.Substring(screen.LastIndexOf("> show\n", StringComparison.Ordinal));

        private static string Lines(params object[] lines) => string.Join("\n", lines) + "\n";

        [Fact]
        public void ChosenCombinationsShowTheirValuesPerPlot()
        {
            using (var device = Seeded())
            {
                // A01 COVER tapped and treatment order switched on, each then CANCELled: a refresh shows the same table.
                var screen = Last(Run(device, "tap 4", "wait Assessment Analysis:", "tap 4", "tap 9", "wait P-T", "tap 3", "wait Sort the list by:", "toggle 2", "tap 3",
                    "wait P-T", "tap 3", "wait Sort the list by:", "tap 4", "wait P-T", "show"));
                Assert.Contains(Lines("[5] tap: T01 DKC4590/AMARE/CONTRO/IMAGE/PLOT/CROP", "[6] tap: A01 DKC4590/AMARE/CONTRO/VISUAL/PLOT/CROP",
                    "101-1", "102-2", "103-3", "104-4", "201-1", "202-2", "203-3", "204-4", 10, 1, 20, 2, 30, 3, 40, 4, 50, 5, 60, 6, 70, 7, 80, 8), screen);
                Assert.DoesNotContain("COVER", screen);
            }
        }

        [Fact]
        public void SumAverageRowsAndOrders()
        {
            using (var device = Seeded())
            {
                // Sum/average on, then rows by treatment.
                var screen = Run(device, "tap 2", "tap 3", "wait Sort the list by:", "tap 2", "tap 4", "wait P-T", "show",
                    "tap 4", "wait Assessment Analysis:", "tap 1", "wait Order Combination", "tap 2", "tap 4", "wait Assessment Analysis:", "show");
                var table = Last(screen.Substring(0, screen.LastIndexOf("> show\n", StringComparison.Ordinal)));
                Assert.Contains(Lines("101-1", "201-1", "102-2", "202-2", "103-3", "203-3", "104-4", "204-4", "T1 Sum", "T1 Ave", "T2 Sum"), table);
                Assert.Contains(Lines(10, 1, 50, 5, 20, 2, 60, 6, 30, 3, 70, 7, 40, 4, 80, 8, 60, 6, 30, 3, 80, 8, 40, 4), table);
                // The combinations ordered by combination: A01's and A02's CONTRO side by side.
                Assert.Contains(Lines("[3] tap: A01 DKC4590/AMARE/CONTRO/VISUAL/PLOT/CROP", "[4] tap: A02 DKC4590/AMARE/CONTRO/VISUAL/PLOT/CROP",
                    "[5] tap: A01 DKC4590/AMARE/COVER/VISUAL/PLOT/CROP"), Last(screen));
            }
        }

        [Fact]
        public void EditedValueIsStoredPendingAndLeavingAsks()
        {
            using (var device = Seeded())
            {
                // A01 of plot 101 becomes 9 and is saved; then 102 is changed to 7 and the page is left without saving.
                var screen = Run(device, "tap 1", "wait entry", "type 8 9", "tap 1", "wait ic_fullscreen", "show",
                    "tap 1", "type 10 7", "back", "wait Do you want to save the changed values?", "answer No", "show");
                Assert.Contains(Lines(10, 9, 20, 2, 30), Last(screen.Substring(0, screen.LastIndexOf("> show\n", StringComparison.Ordinal))));
                Assert.Contains(Lines("[1] tool: ic_fullscreen.png"), Last(screen));
                Assert.Contains(Lines(10, 9, 20, 2, 30), Last(screen));
                using (var db = new SQLite.SQLiteConnection(Database(device)))
                {
                    var rows = db.Table<CombinationsBD>().Where(c => c.AssessmentId == 2001).ToList();
                    var edited = rows.Single(c => c.NumPlot == 101);
                    Assert.Equal("[{\"id\":" + FirstCombination(Assessment("A01")) + ",\"value\":9.0}]", edited.Combination);
                    Assert.False(edited.IsUpload);
                    Assert.True(rows.Single(c => c.NumPlot == 102).IsUpload);
                    Assert.Contains(":2}", rows.Single(c => c.NumPlot == 102).Combination);
                }
            }
        }

        [Fact]
        public void OneAssessmentInDetail()
        {
            using (var device = Seeded())
            {
                // A tap on A01's column, then on its CONTRO combination, with sum/average.
                var screen = Last(Run(device, "tap 6", "wait EditAssessmentAnalysisPage", "tap 7", "tap 1", "wait T4 Ave", "show"));
                Assert.Contains("H-26-001 A01\n", screen);
                Assert.Contains("[3] item: PLOT CROP - Samples/plot: 1\n", screen);
                Assert.Contains("[7] tap:  DKC4590/AMARE/CONTRO/VISUAL/PLOT/CROP:  GS: 12 / 16 |  Ave: 4.5\n", screen);
                Assert.Contains("[9] tap:  DKC4590/AMARE/COVER/VISUAL/PLOT/CROP:  GS: 12 / 16\n", screen);
                Assert.Contains(Lines("101-1: 1", "102-2: 2", "103-3: 3", "104-4: 4", "201-1: 5", "202-2: 6", "203-3: 7", "204-4: 8",
                    "T1 Sum: 6", "T1 Ave: 3", "T2 Sum: 8"), screen);
            }
        }

        [Fact]
        public void PendingValuesAreUploadedBeforeTheAnalysis()
        {
            using (var device = Seeded(pending: true))
            {
                // T01 and A01 chosen (not A02); after the upload T01's detail: its samples/plot row, then its comment.
                var screen = device.Run(OpenAnalysis.Where(step => step != "date 7 2027-01-16").Concat(new[] { "wait Do you want to continue?", "show", "tap 1",
                    "wait Apply selected option", "toggle 3", "tap 1", "wait Assessment Analysis:", "show",
                    "tap 2", "tap 7", "wait P-T", "tap 5", "wait Samples/plot: 3", "tap 3", "tap 2", "wait First training run" }).ToArray());
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("== popup PopupUploadMessageAnalysisView over TrialAssessmentsPage", screen);
                var after = Last(screen);
                Assert.Contains("== popup PopupAssCombination over TrialAssessmentsPage", after);
                Assert.DoesNotContain("A02 DKC4590", after);
                Assert.DoesNotContain("-- prompt", after);
                using (var db = new SQLite.SQLiteConnection(Database(device)))
                {
                    Assert.All(db.Table<CombinationsBD>().ToList().Where(c => c.AssessmentId != (long)Assessment("A02")["id"]), c => Assert.True(c.IsUpload));
                }
                var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
                using (var client = new HttpClient(handler))
                {
                    var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
                    client.PostAsync(server.Url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
                    var stored = (JArray)JObject.Parse(client.GetStringAsync(server.Url + "/api/info/assessments/?trial_id=1001").Result)["trial_assessments"];
                    Assert.All(stored.Where(a => (string)a["ev_number"] != "A02"), a => Assert.Equal(8, (int)a["num_plots_with_assessments"]));
                }
            }
        }
    }
}
