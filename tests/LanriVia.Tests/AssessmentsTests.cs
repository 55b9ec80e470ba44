using LanriVia.Common.Models;
using LanriVia.Tests.Support;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// A trial's assessments (TrialAssessmentsPage): open a trial and one of its assessments, refresh from the
    /// server, the calendar, copies online and offline, local copies and the pending warnings.
    /// </summary>
    public class AssessmentsTests : IClassFixture<TestServer>
    {
        private readonly TestServer server;

        public AssessmentsTests(TestServer server)
        {
            this.server = server;
        }

        // Log in (online, or offline after the server stopped) and open trial H-26-001.
        private static string[] OpenTrial(bool online, params string[] then)
        {
            var login = new[] { "type 1 alice", "type 2 alice-pass", "tap 4" };
            var offline = online ? new string[0] : new[] { "wait offline mode", "answer Accept" };
            return login.Concat(offline).Concat(new[] { "wait Field Trials (1)", "tap 25", "wait == TrialAssessmentsPage" }).Concat(then).ToArray();
        }

        private static readonly string[] Refresh = { "tap 1", "wait Assessments (2)" };

        private static string Database(TestDevice device)
        {
            return Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3");
        }

        // The trials screen's refresh stores the user's teams and trials; here trial 1001 is stored as the server has it.
        private static TestDevice DeviceWithTrial(TestServer server)
        {
            var device = new TestDevice(server.Url);
            var plots = JObject.Parse(File.ReadAllText(Path.Combine(server.Folder, "seed.json")))["trials"].First(t => (long)t["id"] == 1001)["plots"];
            Directory.CreateDirectory(Path.Combine(device.Home, "Documents"));
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                db.CreateTable<Teams>();
                db.CreateTable<TrialBD>();
                db.Insert(new Teams { IdPrimay = "aliceTeam North", Id = 1, UserValue = "alice", Name = "Team North", IsEnable = true });
                db.Insert(new TrialBD
                {
                    Id = 1001, Code = "H-26-001", Title = "Weed control in maize", Year = 2026, Owner_group_id = 1, Use = "MIXED", Crops = "MAIZE",
                    Organisms = "AMARE", StringCrops = "MAIZE", StringOrganisms = "AMARE", NumPlots = 8, Plots = plots.ToString(), Organism_codes = "[]"
                });
            }
            return device;
        }

        // A copy of assessment 2001 made on the device and not yet uploaded (same date as its source).
        private static void AddLocalCopy(TestDevice device, long id, string evNumber, long copyId, bool cancelled)
        {
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                db.Execute("insert into AssesmentBD (Id, EvNumber, EvDate, Use, User, State, Comment, TrialId, PartsRated, SampleTypes, Crops, CodeTrial, NumPlots, CopyId, CancelAssessment, SaveSer) " +
                    "select ?, ?, EvDate, Use, User, State, Comment, TrialId, PartsRated, SampleTypes, Crops, CodeTrial, NumPlots, ?, ?, 0 from AssesmentBD where Id = 2001", id, evNumber, copyId, cancelled);
            }
        }

        private static T Scalar<T>(TestDevice device, string sql, params object[] args)
        {
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                return db.ExecuteScalar<T>(sql, args);
            }
        }

        // The screen printed last.
        private static string Last(string screen)
        {
            Assert.DoesNotContain("wait timed out", screen);
            return screen.Substring(screen.LastIndexOf("\n== ", StringComparison.Ordinal));
        }

        [Fact]
        public void TappedAssessmentShowsItsTrialCropsOrganismsAndSamples()
        {
            using (var device = DeviceWithTrial(server))
            {
                var screen = Last(device.Run(OpenTrial(true, Refresh.Concat(new[] { "tap 9", "wait Samples/plot", "show" }).ToArray())));
                Assert.Contains("== EditAssessmentPage ==", screen);
                Assert.Contains(" H-26-001", screen);
                Assert.Contains("tap:  A01", screen);
                Assert.Contains("date: 2027-01-15", screen);
                Assert.Contains("group:  MAIZE/DKC4590", screen);
                Assert.Contains("tap: Gs from: 14", screen);
                Assert.Contains("item:  AMARE  12-16/CONTRO/VISUAL/PLOT/CROP", screen);
                Assert.Contains("item: PLOT CROP - Samples/plot: 1", screen);
            }
        }
    }
}
