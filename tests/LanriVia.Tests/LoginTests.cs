/*
 * Exercises the app's login page on scripted TestDevice instances against a TestServer that the
 * xUnit class fixture shares across the class. Each test then checks the screens, the property
 * store and which per-user database files exist. Login builds the typed username, the password and
 * the sign-in tap, followed by the caller's waits and answers. Every test makes a fresh device, so
 * files from one test never reach another. The offline test makes its own server and disposes it
 * to cut the device off.
 */
using LanriVia.Tests.Support;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// Logging in against the server, offline, with remembered credentials, on a device that holds another
    /// user's database, and asking for a new password.
    /// </summary>
    public class LoginTests : IClassFixture<TestServer>
    {
        /// <summary>
        /// Keys the property store must hold after an online login; the spellings are matched as
        /// the stored keys are written.
        /// </summary>
        private static readonly string[] Catalogues =
        {
            "Insecticides", "InsecticidesOrganismType", "InsecticidesOrganismCode",
            "Hervicides", "HervicidesOrganismType", "HevicidesOrganismCode",
            "Fungicides", "FungicidesOrganismType", "FungicidesOrganismCode"
        };

        /// <summary>
        /// Shared by all tests of the class; only OfflineLoginOnlyWithLastCredentials uses a server
        /// of its own.
        /// </summary>
        private readonly TestServer server;

        public LoginTests(TestServer server)
        {
            this.server = server;
        }

        private static string[] Login(string user, string password, params string[] then)
        {
            // Entries 1 and 2 take the credentials and button 4 signs in.
            return new[] { "type 1 " + user, "type 2 " + password, "tap 4" }.Concat(then).ToArray();
        }

        // The properties the device keeps in the app's personal folder.
        private static Dictionary<string, string> Properties(TestDevice device)
        {
            var store = XDocument.Load(Path.Combine(device.Home, "Documents", "PropertyStore.forms"));
            return store.Root.Elements().ToDictionary(e => e.Elements().First(x => x.Name.LocalName == "Key").Value,
                e => e.Elements().First(x => x.Name.LocalName == "Value").Value);
        }

        private static string Database(TestDevice device, string user)
        {
            // Each user has a database file named after the username; the tests tell users apart
            // by which of these files exist.
            return Path.Combine(device.Home, "Documents", "SELRAVAN_" + user + ".db3");
        }

        [Fact]
        public void OnlineLoginOpensTrialsAndKeepsCatalogues()
        {
            using (var device = new TestDevice(server.Url))
            {
                // Online the title counts six trials.
                var screen = device.Run(Login("alice", "alice-pass", "wait SelraVan Field Trials (6)", "show"));
                Assert.DoesNotContain("wait timed out", screen);
                var properties = Properties(device);
                Assert.Equal("alice", properties["LastUserName"]);
                // The password itself is never among the stored property values.
                Assert.DoesNotContain("alice-pass", properties.Values);
                foreach (var key in Catalogues)
                {
                    Assert.True(properties.ContainsKey(key), key + " missing");
                }
                // The check needs organism_codes to be a non-empty JSON array.
                Assert.Contains("\"organism_codes\":[{", properties["HevicidesOrganismCode"]);
                Assert.True(File.Exists(Database(device, "alice")));
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (var device = new TestDevice(server.Url))
            {
                var screen = device.Run(Login("alice", "bob-pass", "wait Email or password incorrect", "answer Accept", "show"));
                Assert.DoesNotContain("wait timed out", screen);
                Assert.DoesNotContain("Field Trials", screen);
                // A refused login stores no last user name.
                Assert.False(Properties(device).ContainsKey("LastUserName"));
            }
        }

        [Fact]
        public void RememberMeKeepsCredentialsAcrossRestart()
        {
            using (var device = new TestDevice(server.Url))
            {
                // Prepend puts toggle 3, the remember switch, before the login steps.
                device.Run(Login("alice", "alice-pass", "wait Field Trials").Prepend("toggle 3").ToArray());
                // The next Run finds the login page filled with the saved name, a masked password
                // and the switch on.
                var screen = device.Run("show");
                Assert.Contains("[1] entry \"Username\": alice\n", screen);
                Assert.Contains("[2] entry \"Password\": **********\n", screen);
                Assert.Contains("[3] switch: on", screen);

                // Switching it off and signing in again leaves the fields empty on the following
                // show.
                screen = device.Run("toggle 3", "tap 4", "wait Field Trials");
                Assert.DoesNotContain("wait timed out", screen);
                screen = device.Run("show");
                Assert.Contains("[1] entry \"Username\": \n", screen);
                Assert.Contains("[2] entry \"Password\": \n", screen);
                Assert.Contains("[3] switch: off", screen);
            }
        }

        [Fact]
        public void OfflineLoginOnlyWithLastCredentials()
        {
            // The device keeps this server's address, so once the server is disposed after the
            // first login every later login finds nothing there.
            var own = new TestServer();
            using (var device = new TestDevice(own.Url))
            {
                using (own)
                {
                    Assert.DoesNotContain("wait timed out", device.Run(Login("alice", "alice-pass", "wait Field Trials (6)")));
                }
                // The trials stored on the device; alice turned her Team South off.
                using (var db = new SQLite.SQLiteConnection(Database(device, "alice")))
                {
                    // Disabling a team straight in the stored database hides its trials from the
                    // offline list: six trials drop to three, F-25-003 among those hidden.
                    db.Execute("UPDATE Teams SET IsEnable = 0 WHERE Name = ?", "Team South");
                }

                var screen = device.Run(Login("alice", "alice-pass", "wait There is no Internet connection", "answer Accept", "wait SelraVan Field Trials (3)", "show"));
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("== TrialsPage: SelraVan Field Trials (3) ==", screen);
                Assert.Contains("H-26-001", screen);
                Assert.DoesNotContain("F-25-003", screen);

                // Offline, a password other than the last one used is refused.
                screen = device.Run(Login("alice", "wrong-pass", "wait Email or password incorrect", "answer Accept", "show"));
                Assert.DoesNotContain("wait timed out", screen);
                Assert.DoesNotContain("Field Trials", screen);
            }
        }

        [Fact]
        public void NewUserNameAdoptsAnotherUsersDatabase()
        {
            using (var device = new TestDevice(server.Url))
            {
                device.Run(Login("alice", "alice-pass", "wait Field Trials (6)"));
                var screen = device.Run(Login("bob", "bob-pass", "wait New username detected", "answer Cancel", "show"));
                // A different username on a device holding another user's database offers to adopt
                // it, to start empty, or to cancel; Cancel does not reach the trials page.
                Assert.Contains("buttons: alice | None, I am a new user | Cancel", screen);
                Assert.DoesNotContain("Field Trials", screen);

                // After adopting, the old user's database file no longer exists and the new user's
                // does, and the trials page counts three.
                screen = device.Run(Login("bob", "bob-pass", "wait New username detected", "answer alice", "wait Are you sure?", "answer Yes", "wait Field Trials (3)"));
                Assert.DoesNotContain("wait timed out", screen);
                Assert.False(File.Exists(Database(device, "alice")));
                Assert.True(File.Exists(Database(device, "bob")));
            }
        }

        [Fact]
        public void NewUserNameCanStartAnEmptyDatabase()
        {
            using (var device = new TestDevice(server.Url))
            {
                device.Run(Login("alice", "alice-pass", "wait Field Trials"));
                // Choosing to be a new user keeps the first database and creates a second, empty
                // one.
                var screen = device.Run(Login("carol", "carol-pass", "wait New username detected", "answer None, I am a new user",
                    "wait A new empty database will be created for you", "answer Yes", "wait Field Trials"));
                Assert.DoesNotContain("wait timed out", screen);
                Assert.True(File.Exists(Database(device, "alice")));
                Assert.True(File.Exists(Database(device, "carol")));
            }
        }

        [Fact]
        public void RecoverPasswordShowsTheServersAnswer()
        {
            using (var device = new TestDevice(server.Url))
            {
                // An empty email is refused first. An unknown address and a known one then get the
                // server's two answers, and accepting the last brings back Sign In.
                var screen = device.Run("tap 5", "wait RESET PASSWORD", "tap 2", "wait You must enter an email",
                    "type 1 nobody@lanrivia.test", "tap 2", "wait There is no user registered with this e-mail address",
                    "type 1 alice@lanrivia.test", "tap 2", "wait We have e-mailed the instructions to reset the password to alice@lanrivia.test",
                    "answer Accept", "wait Sign In", "show");
                Assert.DoesNotContain("wait timed out", screen);
                // The page dumped right after the final show is the login page.
                Assert.Contains("> show\n== LoginPage: Sign In ==", screen);
            }
        }
    }
}
