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
            // Trial 1001 (8 plots) with A01 (2027-01-15) and T01 (2026-07-01), as the server gives them.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler))
            {
                var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
                client.PostAsync(server.Url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
                trial = (JObject)JObject.Parse(client.GetStringAsync(server.Url + "/api/info/trials/?trial=1001").Result)["trials"][0];
                assessments = (JArray)JObject.Parse(client.GetStringAsync(server.Url + "/api/info/assessments/?trial_id=1001").Result)["trial_assessments"];
            }
        }

        private static string Database(TestDevice device) => Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3");

        private JObject Assessment(string evNumber) => (JObject)assessments.First(a => (string)a["ev_number"] == evNumber);

        private static long FirstCombination(JObject assessment) => (long)assessment["crops"][0]["organisms"][0]["combinations"][0]["id"];

        private static long PartRated(JObject assessment) => (long)assessment["crops"][0]["organisms"][0]["combinations"][0]["part_rated"]["id"];

        /// <summary>
        /// Logs alice in and stores trial 1001 with its assessments and, for the first combination of each, a
        /// value per plot (A01: 1 to 8 for plots 101-104 and 201-204, T01: ten times that), uploaded unless pending.
        /// </summary>
        private TestDevice Seeded(bool pending = false)
        {
            var device = new TestDevice(server.Url);
            Assert.DoesNotContain("wait timed out", device.Run("type 1 alice", "type 2 alice-pass", "tap 4", "wait Field Trials"));
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                db.CreateTable<Teams>();
                db.CreateTable<TrialBD>();
                db.CreateTable<AssesmentBD>();
                db.CreateTable<CombinationsBD>();
                db.InsertOrReplace(new Teams { IdPrimay = "aliceTeam North", Id = 1, UserValue = "alice", Name = "Team North", IsEnable = true });
                db.Insert(new TrialBD
                {
                    Id = 1001, Code = (string)trial["code"], Title = (string)trial["title"], Year = 2026, Use = "MIXED", Owner_group_id = 1,
                    Crops = "MAIZE", Organisms = "AMARE", StringCrops = "MAIZE", StringOrganisms = "AMARE", NumPlots = 8,
                    Latest_assessment_date = new DateTime(2027, 1, 15), Plots = trial["plots"].ToString(), Organism_codes = "[]"
                });
                foreach (JObject a in assessments)
                {
                    db.Insert(new AssesmentBD
                    {
                        Id = (long)a["id"], EvNumber = (string)a["ev_number"], EvDate = DateTime.Parse((string)a["ev_date"]), Use = (string)a["use"],
                        User = "alice", State = "OPEN", Comment = "", TrialId = 1001, PartsRated = a["parts_rated"].ToString(), SampleTypes = "PLOT CROP",
                        Crops = a["crops"].ToString(), CodeTrial = "H-26-001", NumPlots = 8
                    });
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

        // Log in, open the trial, switch to the calendar, choose the days of A01 and T01 and open the analysis.
        private static readonly string[] OpenAnalysis =
        {
            "type 1 alice", "type 2 alice-pass", "tap 4", "wait H-26-001", "tap 25", "wait Assessments (2)", "tap 2", "wait calendar", "date 7 2026-07-01", "date 7 2027-01-15", "tap 1"
        };

        private static int Number(string screen, string text)
        {
            var match = Regex.Matches(screen, @"\[(\d+)\] [^\n]*" + Regex.Escape(text)).Cast<Match>().Last();
            return int.Parse(match.Groups[1].Value);
        }

        [Fact]
        public void ChosenCombinationsShowTheirValuesPerPlot()
        {
            using (var device = Seeded())
            {
                var screen = device.Run(OpenAnalysis.Concat(new[] { "wait Assessment Analysis:", "show" }).ToArray());
                File.WriteAllText("/tmp/h11_screen.txt", screen + "\n---\n" + device.Errors);
            }
        }
    }
}
