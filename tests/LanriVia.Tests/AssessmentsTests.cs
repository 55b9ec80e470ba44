/*
 * Drives a scripted TestDevice through login and a trial's assessments screen against a
 * TestServer, then checks the screen text it prints and the rows in the device's SQLite file. Each
 * script is a list of commands (type, tap, wait, answer, date, toggle, show). device.Run plays the
 * list and returns the printed output, in which "wait timed out" marks a wait that failed.
 * OpenTrial builds the shared prefix that logs in and opens the trial. Between runs, rows are
 * inserted or edited straight in the database so the next run finds work that was never uploaded.
 * Tests that need the server gone make their own TestServer and dispose it partway through, so a
 * later OpenTrial(false) runs offline.
 */
using LanriVia.Tests.Support;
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
        /// <summary>
        /// The class fixture is shared by every test in the class, so tests here never stop it;
        /// tests that go offline make a private TestServer instead.
        /// </summary>
        private readonly TestServer server;

        public AssessmentsTests(TestServer server)
        {
            this.server = server;
        }

        // Log in (online, or offline after the server stopped) and open trial H-26-001 (item 27).
        private static string[] OpenTrial(bool online, params string[] then)
        {
            // Types the user name into field 1 and the password into field 2, then taps item 4.
            var login = new[] { "type 1 alice", "type 2 alice-pass", "tap 4" };
            // Offline, the app first announces offline mode and the alert is accepted. Online, the
            // empty array makes Concat add nothing.
            var offline = online ? new string[0] : new[] { "wait offline mode", "answer Accept" };
            return login.Concat(offline).Concat(new[] { "wait == TrialsPage: SelraVan Field Trials (6)", "tap 27", "wait == TrialAssessmentsPage" }).Concat(then).ToArray();
        }

        /// <summary>
        /// Taps item 1 and waits until the list shows the two assessments the server holds for this
        /// trial.
        /// </summary>
        private static readonly string[] Refresh = { "tap 1", "wait Assessments (2)" };

        /// <summary>
        /// The per-user database file under the device's home; Scalar and AddLocalCopy open it
        /// directly between runs.
        /// </summary>
        private static string Database(TestDevice device)
        {
            return Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3");
        }

        // The trials screen's refresh ([1]) stores the user's teams and trials from the server.
        private static TestDevice DeviceWithTrial(TestServer server)
        {
            var device = new TestDevice(server.Url);
            // The first login must be online so that teams and trials are stored for the later
            // runs, including offline ones.
            Assert.DoesNotContain("wait timed out", device.Run("type 1 alice", "type 2 alice-pass", "tap 4", "wait Field Trials (6)"));
            return device;
        }

        // A copy of assessment 2001 made on the device and not yet uploaded (same date as its source).
        private static void AddLocalCopy(TestDevice device, long id, string evNumber, long copyId, bool cancelled)
        {
            // Copies every column of row 2001 except the ones passed in, and sets SaveSer to 0.
            // For example, (device, -5, "C03", 2001, false) gives row -5 named C03 with CopyId
            // 2001 and the same EvDate, Crops and TrialId as 2001. Negative ids mark rows made on
            // the device, as CopyOfflineIsKeptOnTheDevice checks with Id < 0.
            using (var db = new SQLite.SQLiteConnection(Database(device)))
            {
                db.Execute("insert into AssesmentBD (Id, EvNumber, EvDate, Use, User, State, Comment, TrialId, PartsRated, SampleTypes, Crops, CodeTrial, NumPlots, CopyId, CancelAssessment, SaveSer) " +
                    "select ?, ?, EvDate, Use, User, State, Comment, TrialId, PartsRated, SampleTypes, Crops, CodeTrial, NumPlots, ?, ?, 0 from AssesmentBD where Id = 2001", id, evNumber, copyId, cancelled);
            }
        }

        /// <summary>
        /// Each call opens and disposes its own connection, so nothing holds the file while the app
        /// runs. The tests also use it with int to run update statements whose result they ignore.
        /// </summary>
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
            // Returns the text from the last "\n== " screen header onward. If no header was
            // printed, LastIndexOf gives -1 and Substring throws.
            return screen.Substring(screen.LastIndexOf("\n== ", StringComparison.Ordinal));
        }

        [Fact]
        public void TappedAssessmentShowsItsTrialCropsOrganismsAndSamples()
        {
            using (var device = DeviceWithTrial(server))
            {
                // After the refresh, tap 9 opens an assessment; the test waits for its
                // "Samples/plot" line before printing the screen.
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

        [Fact]
        public void RefreshStoresTheServerListKeepsLocalCopiesAndAlertsOffline()
        {
            // Owned by this test and disposed at the end of the inner using, so the run at the end
            // finds no server.
            var own = new TestServer();
            using (var device = DeviceWithTrial(own))
            {
                using (own)
                {
                    Last(device.Run(OpenTrial(true, Refresh)));
                    // After the refresh, the server's two assessments for H-26-001 (A01, T01) are
                    // stored, sorted by number.
                    Assert.Equal("A01,T01", Scalar<string>(device, "select group_concat(EvNumber) from (select EvNumber from AssesmentBD where CodeTrial = 'H-26-001' and Crops like '%DKC4590%' order by EvNumber)"));
                    // Not uploaded yet: a copy, a copy of an assessment the server no longer has, an edit of T01.
                    AddLocalCopy(device, -5, "C03", 2001, false);
                    // D04 claims to copy 2999, an id the server does not list.
                    AddLocalCopy(device, -6, "D04", 2999, false);
                    // The edit renames T01 to T09 and marks it pending with SaveSer = 1.
                    Scalar<int>(device, "update AssesmentBD set EvNumber = 'T09', SaveSer = 1 where Id = 2002");
                    var screen = Last(device.Run(OpenTrial(true, "wait Assessments (4)", "tap 1", "wait ic_cancel.png", "show")));
                    Assert.Contains("item:  T09 |", screen);
                    Assert.Contains("ic_warning.png", screen);
                    // Each entry reads "number cancelled pending". The refresh kept both local
                    // copies and kept the pending edit under its local name T09. Only D04, whose
                    // source is unknown to the server, became cancelled (1).
                    Assert.Equal("A01 0 0,C03 0 0,D04 1 0,T09 0 1", Scalar<string>(device, "select group_concat(r) from (select EvNumber || ' ' || CancelAssessment || ' ' || SaveSer as r from AssesmentBD order by EvNumber)"));
                }
                // The server is disposed by now, so login takes the offline path and the refresh
                // only alerts.
                var offline = device.Run(OpenTrial(false, "wait Assessments (4)", "tap 1", "wait There is no Internet connection"));
                Assert.DoesNotContain("wait timed out", offline);
            }
        }

        [Fact]
        public void CalendarDaysChooseTheAssessmentsToAnalyse()
        {
            using (var device = DeviceWithTrial(server))
            {
                // Opens the plots layout, starts the analysis, accepts the hint to pick a day,
                // then sets date field 7 to 2026-07-01 before analysing.
                var screen = device.Run(OpenTrial(true, Refresh.Concat(new[] { "tap 2", "wait Trial Plots layout", "tap 1", "wait Choose in the calendar", "answer Accept",
                    "date 7 2026-07-01", "tap 1", "wait Assessment Analysis:", "show" }).ToArray()));
                Assert.Contains("101-1", screen);
                Assert.Contains("204-4", screen);
                Assert.Contains("tap: T01 DKC4590/AMARE/CONTRO", Last(screen));
                AddLocalCopy(device, -5, "C03", 2001, false);
                // AddLocalCopy keeps the EvDate of 2001, so on 2027-01-15 both A01 and C03 fall on
                // the chosen day and the app asks which to use. Toggle 4 switches A01 off, leaving
                // C03 alone in the analysis.
                screen = device.Run(OpenTrial(true, "wait Assessments (3)", "tap 2", "date 7 2027-01-15", "wait several assessments", "toggle 4", "tap 6", "tap 1", "wait Assessment Analysis:", "show"));
                Assert.Contains("switch: off: A01", screen);
                Assert.Contains("tap: C03 DKC4590", Last(screen));
                Assert.DoesNotContain("tap: A01", Last(screen));
            }
        }

        [Fact]
        public void CopyOnlineIsCreatedOnTheServer()
        {
            using (var own = new TestServer())
            using (var device = DeviceWithTrial(own))
            {
                // Tomorrow, in the yyyy-MM-dd form the list prints.
                var date = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
                // "B2" is rejected for having fewer than 3 characters. "b02" is then accepted and
                // listed as B02.
                var screen = device.Run(OpenTrial(true, Refresh.Concat(new[] { "tap 10", "wait Create new", "type 1 B2", "tap 4", "wait Eval. number must be 3 characters", "answer ACCEPT",
                    "type 1 b02", "date 2 " + date, "tap 4", "wait Assessments (3)", "show" }).ToArray()));
                Assert.Contains("item:  B02 |  " + date, Last(screen));
                // Listed as the server gives it back: a new server id, the crops of A01.
                Assert.Equal(1, Scalar<int>(device, "select count(*) from AssesmentBD where EvNumber = 'B02' and CopyId = 0 and Id > 2007 and Crops like '%DKC4590%'"));
            }
        }

        [Fact]
        public void CopyOfflineIsKeptOnTheDevice()
        {
            // Disposed right after the first refresh, so the copy below is made while offline.
            var own = new TestServer();
            using (var device = DeviceWithTrial(own))
            {
                using (own)
                {
                    Last(device.Run(OpenTrial(true, Refresh)));
                }
                // Tap 10 on the list opens "Create new"; the copy is typed as "c03" with no date
                // entered.
                var screen = Last(device.Run(OpenTrial(false, "wait Assessments (2)", "tap 10", "wait Create new", "type 1 c03", "tap 4", "wait Assessments (3)", "show")));
                // An offline copy takes today's date and shows a delete icon, unlike the server's
                // rows.
                Assert.Contains("item:  C03 |  " + DateTime.Today.ToString("yyyy-MM-dd"), screen);
                Assert.Contains("ic_delete_green.png", screen);
                // The copy stays on the device only: a negative id, CopyId pointing at its source,
                // and the source's crops.
                Assert.Equal(1, Scalar<int>(device, "select count(*) from AssesmentBD where EvNumber = 'C03' and CopyId = 2001 and Id < 0 and Crops = (select Crops from AssesmentBD where Id = 2001)"));
            }
        }

        [Fact]
        public void LocalCopyIsDeletedAndWarningsExplained()
        {
            using (var device = DeviceWithTrial(server))
            {
                Last(device.Run(OpenTrial(true, Refresh)));
                AddLocalCopy(device, -5, "C03", 2001, false);
                AddLocalCopy(device, -6, "D04", 2001, true);
                // Marking T01 as pending makes it show the warning tested below.
                Scalar<int>(device, "update AssesmentBD set SaveSer = 1 where Id = 2002");
                // T01: warning; C03: delete; D04: delete and cancelled.
                var screen = device.Run(OpenTrial(true, "wait Assessments (4)", "tap 8", "wait -- alert", "answer Accept", "tap 16", "wait -- alert", "answer Accept",
                    "tap 13", "wait Do you want to delete it?", "answer Yes", "wait Assessments (3)", "show"));
                // Tapping T01's warning explains that the update is still pending; tapping D04's
                // shows that it is cancelled.
                Assert.Contains("Updating is pending in the server", screen);
                Assert.Contains("-- alert: Cancelled assessment --", screen);
                Assert.DoesNotContain("C03", Last(screen));
                // The delete removes the row from the database, not only from the list.
                Assert.Equal(0, Scalar<int>(device, "select count(*) from AssesmentBD where Id = -5"));
            }
        }
    }
}
