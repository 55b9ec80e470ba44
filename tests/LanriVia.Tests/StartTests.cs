/*
 * Checks the app's first screens by driving a TestDevice with text commands and matching the
 * transcript string that Run returns. Each test opens its own device against the one shared
 * TestServer, so no screen state carries over between tests.
 */
using LanriVia.Tests.Support;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// The start of the app on the device: the login page and what it does before any call to the server.
    /// </summary>
    public class StartTests : IClassFixture<TestServer>
    {
        /// <summary>
        /// Shared by every test in the class through the xUnit class fixture.
        /// </summary>
        private readonly TestServer server;

        public StartTests(TestServer server)
        {
            this.server = server;
        }

        [Fact]
        public void AppStartsOnLoginPage()
        {
            using (var device = new TestDevice(server.Url))
            {
                var screen = device.Run("show");
                Assert.StartsWith("== LoginPage: Sign In ==", screen);
                // The bracketed numbers are the indexes that commands such as "type 1" and "tap 4"
                // use.
                Assert.Contains("[1] entry \"Username\": \n", screen);
                Assert.Contains("[2] entry \"Password\": \n", screen);
                Assert.Contains("[3] switch: off", screen);
                Assert.Contains("[4] button: LOGIN", screen);
                Assert.Contains("[5] tap: Forgot your password?", screen);
            }
        }

        [Fact]
        public void LoginNeedsUserAndPassword()
        {
            using (var device = new TestDevice(server.Url))
            {
                // Login is tapped twice, first with both fields empty and then with only a
                // username, so each alert must appear in turn and be dismissed.
                var screen = device.Run("tap 4", "wait You must enter an user", "answer Accept", "type 1 alice", "tap 4", "wait You must enter an password", "answer Accept");
                // A missed wait is expected to show up as "wait timed out" in the transcript.
                Assert.DoesNotContain("wait timed out", screen);
                Assert.DoesNotContain("Field Trials", screen);
            }
        }

        [Fact]
        public void BackAsksBeforeExit()
        {
            using (var device = new TestDevice(server.Url))
            {
                var screen = device.Run("back", "wait Do you want to exit the application?", "answer CANCEL", "show", "back", "answer EXIT", "show");
                Assert.DoesNotContain("wait timed out", screen);
                // Slicing from the echoed answer limits the check to what came after it.
                var afterCancel = screen.Substring(screen.IndexOf("> answer CANCEL"));
                Assert.Contains("> show\n== LoginPage: Sign In ==", afterCancel);
                var afterExit = screen.Substring(screen.IndexOf("> answer EXIT"));
                Assert.Contains("(app closed)", afterExit);
                // The final show must not be echoed, so the closed app takes no more commands.
                Assert.DoesNotContain("> show", afterExit);
            }
        }

        [Fact]
        public void ForgotPasswordOpensRememberLoginAndBackReturns()
        {
            using (var device = new TestDevice(server.Url))
            {
                // Waiting for "Sign In" makes the show run only once the login page is back.
                var screen = device.Run("tap 5", "wait RESET PASSWORD", "back", "wait Sign In", "show");
                Assert.DoesNotContain("wait timed out", screen);
                Assert.Contains("== RememberLogin: Forgot your password? ==\nPlease enter your email address:\n[1] entry \"Email\": ", screen);
                Assert.Contains("> show\n== LoginPage: Sign In ==", screen);
            }
        }
    }
}
