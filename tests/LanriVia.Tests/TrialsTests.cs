/*
 * Runs the trials screen on a TestDevice against one TestServer that xunit shares across the
 * class's tests, so a test that needs a stopped server starts its own. Each test builds a command
 * script from Login, Refreshed and With, passes it to TestDevice.Run, and checks the returned
 * text. NoTimeout checks that every wait in the script was met. Last narrows assertions to the
 * final screen. Some tests also read the device's files under Home/Documents: the
 * PropertyStore.forms settings store and the per-user SQLite database.
 */
using LanriVia.Tests.Support;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// The trials screen, run on the device against the server. alice belongs to Team North (trials 1001 H MIXED 2026,
    /// 1002 I ASSESSMENT 2026, 1006 S TRAINING 2026) and Team South (1003 F TRAINING 2025, 1004 D ASSESSMENT 2027,
    /// 1007 V ASSESSMENT 2027). Trials screen: [1] refresh, [2] User/Teams, [3] Settings, [4] Predefined Evaluations,
    /// [5] Download database, [10] Version, [11] Logout, [12..14] T A M, [15..21] D F H I P S V, [22] year, [23] search.
    /// </summary>
    public class TrialsTests : IClassFixture<TestServer>
    {
        static readonly string[] Login = { "type 1 alice", "type 2 alice-pass", "tap 4", "wait Field Trials" };
        /// <summary>
        /// Login plus a wait for the refreshed title; the count of 6 is the number of trials across
        /// alice's two teams.
        /// </summary>
        static readonly string[] Refreshed = Login.Concat(new[] { "wait SelraVan Field Trials (6)" }).ToArray();
        readonly TestServer server;

        public TrialsTests(TestServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Appends commands to a shared script without changing the static arrays, so tests never
        /// affect each other's Login or Refreshed.
        /// </summary>
        static string[] With(string[] start, params string[] commands) => start.Concat(commands).ToArray();

        // The screen printed last.
        static string Last(string output) => output.Substring(output.LastIndexOf("\n== ") + 1);

        static void NoTimeout(string output) => Assert.DoesNotContain("wait timed out", output);

        [Fact]
        public void FirstOpenAfterLoginLoadsTheTrialsFromTheServer()
        {
            using var device = new TestDevice(server.Url);
            var screen = device.Run(Refreshed);
            NoTimeout(screen);
            foreach (var code in new[] { "H-26-001", "I-26-002", "F-25-003", "D-27-004", "S-26-006", "V-27-007" })
            {
                Assert.Contains("item: " + code, Last(screen));
            }
            // Checked on the whole output, not just the last screen: a trial outside alice's teams
            // must never appear.
            Assert.DoesNotContain("P-26-005", screen);
        }

        [Fact]
        public void SearchKeepsOnlyMatchingTrials()
        {
            using var device = new TestDevice(server.Url);
            var screen = device.Run(With(Refreshed, "tap 23", "type 24 wheat", "wait SelraVan Field Trials (2)"));
            NoTimeout(screen);
            Assert.Contains("item: F-25-003", Last(screen));
            Assert.Contains("item: I-26-002", Last(screen));
        }

        [Fact]
        public void IndicationAndTypeFiltersCombine()
        {
            // Indication I off (popup switch 4, ACCEPT 9); then only ASSESSMENT (TRAINING 1 and MIXED 3 off, ACCEPT 5).
            using var device = new TestDevice(server.Url);
            // Trials go from 6 to 5 once I-26-002 is hidden; keeping only ASSESSMENT then leaves
            // D-27-004 and V-27-007, so 2.
            var screen = device.Run(With(Refreshed, "tap 15", "toggle 4", "tap 9", "wait Field Trials (5)",
                "tap 12", "toggle 1", "toggle 3", "tap 5", "wait Field Trials (2)"));
            NoTimeout(screen);
            var last = Last(screen);
            Assert.Contains("item: D-27-004", last);
            Assert.Contains("item: V-27-007", last);
            Assert.Contains("tap: A", last);
            Assert.DoesNotContain("tap: T", last);
            Assert.DoesNotContain("tap: I", last);
        }

        [Fact]
        public void YearKeepsOnlyItsTrials()
        {
            using var device = new TestDevice(server.Url);
            var screen = device.Run(With(Refreshed, "tap 22", "wait Select the year", "answer 2026", "wait Field Trials (3)"));
            NoTimeout(screen);
            // Checked on the whole output because the year popup is not the last screen; the years
            // are listed newest first.
            Assert.Contains("buttons: All | 2027 | 2026 | 2025 | Cancel", screen);
            Assert.Contains("tap: 2026", Last(screen));
            Assert.DoesNotContain("F-25-003", Last(screen));
        }

        [Fact]
        public void SettingsAreKeptAfterRestart()
        {
            // Always (2) on, which turns WIFI only (1) off; Delete automatically (3) and Shutter sound (4) off.
            using var device = new TestDevice(server.Url);
            // The first Run changes and saves the settings; the second Run on the same device logs
            // in again and reads them back.
            NoTimeout(device.Run(With(Refreshed, "tap 3", "wait Shutter sound", "toggle 2", "toggle 3", "toggle 4", "tap 5", "wait Field Trials")));
            var screen = device.Run(With(Refreshed, "tap 3", "wait Shutter sound"));
            NoTimeout(screen);
            // Switch 1 is off although only switch 2 was toggled: turning Always on switches WIFI
            // only off.
            Assert.Contains("[1] switch: off\nAlways\n[2] switch: on", Last(screen));
            Assert.Contains("[3] switch: off", Last(screen));
            Assert.Contains("[4] switch: off", Last(screen));
            // The uploads read "WifiConnection" == "True", the deletion after upload "CheckedDelete" as TRUE.
            var store = File.ReadAllText(Path.Combine(device.Home, "Documents", "PropertyStore.forms"));
            // The stored values are read directly, since the upload code reads these keys rather
            // than the switches.
            Assert.Matches("WifiConnection</Key><Value[^>]*>False<", store);
            Assert.Matches("CheckedDelete</Key><Value[^>]*>False<", store);
        }

        [Fact]
        public void TeamSwitchedOffHidesItsTrials()
        {
            // User/Teams: [2] Team North, [4] Team South, [5] ACCEPT.
            using var device = new TestDevice(server.Url);
            // With Team South off, only Team North's three trials remain.
            var screen = device.Run(With(Refreshed, "tap 2", "wait Team South", "toggle 4", "tap 5", "wait Field Trials (3)"));
            NoTimeout(screen);
            var last = Last(screen);
            Assert.Contains("item: H-26-001", last);
            Assert.DoesNotContain("F-25-003", last);
            Assert.DoesNotContain("V-27-007", last);
        }

        [Fact]
        public void PredefinedEvaluationsAreFetchedAgain()
        {
            using var device = new TestDevice(server.Url);
            NoTimeout(device.Run(Login));
            // One catalogue lost from the device; the login's own check (Insecticides, HervicidesOrganismType) does not see it.
            var storePath = Path.Combine(device.Home, "Documents", "PropertyStore.forms");
            // Singleline lets .*? cross line breaks; the lazy match removes only this one key's
            // entry.
            var store = Regex.Replace(File.ReadAllText(storePath), "<KeyValueOfstringanyType><Key>FungicidesOrganismCode</Key>.*?</KeyValueOfstringanyType>", "", RegexOptions.Singleline);
            File.WriteAllText(storePath, store);
            // Confirms the entry was really removed, so the later assertion shows that a fetch put
            // it back.
            Assert.DoesNotContain("FungicidesOrganismCode", store);

            NoTimeout(device.Run(With(Refreshed, "tap 4", "wait == TrialsPage")));
            Assert.Contains("<Key>FungicidesOrganismCode</Key>", File.ReadAllText(storePath));
        }

        [Fact]
        public void DownloadDatabaseStoresTheAssessments()
        {
            using var device = new TestDevice(server.Url);
            NoTimeout(device.Run(With(Refreshed, "tap 5", "wait The assessments of your trials are stored")));
            // The database file name carries the user name, so each user has a separate store.
            using (var db = new SQLite.SQLiteConnection(Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3")))
            {
                var ids = db.Query<AssessmentRow>("select Id from AssesmentBD order by Id").Select(a => a.Id);
                // The assessments of alice's trials in the seed (2007 is trial 1005, Team Lab).
                Assert.Equal(new long[] { 2001, 2002, 2003, 2004, 2005, 2006 }, ids);
            }
        }

        /// <summary>
        /// Row type for SQLite's Query, which fills Id from the selected column of the same name.
        /// </summary>
        class AssessmentRow
        {
            public long Id { get; set; }
        }

        [Fact]
        public void VersionIsShown()
        {
            using var device = new TestDevice(server.Url);
            var screen = device.Run(With(Refreshed, "tap 10", "wait -- alert: Version --"));
            NoTimeout(screen);
            Assert.Contains("SelraVan Field 1.0 (1)", Last(screen));
        }

        [Fact]
        public void LogoutReturnsToANewLoginPage()
        {
            using var device = new TestDevice(server.Url);
            var screen = device.Run(With(Refreshed, "tap 11", "wait Do you want to log out", "answer Yes", "wait Sign In", "back"));
            NoTimeout(screen);
            var last = Last(screen);
            Assert.Contains("[1] entry \"Username\": \n", last);
            // The login page is the root: back offers to close the app, the trials are gone.
            Assert.Contains("Do you want to exit the application?", last);
        }

        [Fact]
        public void RefreshWithTheServerDownKeepsTheList()
        {
            // A server of its own, not the fixture's, because this test stops it partway through.
            var own = new TestServer();
            using var device = new TestDevice(own.Url);
            NoTimeout(device.Run(Refreshed));
            own.Dispose();
            // Only the first three login steps are kept: with the server down, the offline prompt
            // comes before the trials screen.
            var screen = device.Run(With(Login.Take(3).ToArray(), "wait offline mode", "answer Accept", "wait Field Trials (6)",
                "tap 1", "wait There is no Internet connection"));
            NoTimeout(screen);
            // The list loaded before the outage still shows all six trials after the failed
            // refresh.
            Assert.Contains("SelraVan Field Trials (6)", Last(screen));
        }
    }
}
