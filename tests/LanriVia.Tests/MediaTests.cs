/*
 * Exercises taking and browsing media on the app's assessment page. The device opens a fixed
 * assessment, the camera and value popups produce photos, videos and values, and the tests read
 * back the Sample, GeneralImage, GeneralVideo and CombinationsBD tables and the files on disk.
 * Device writes a property store before the app starts, so settings such as the tutorial flag
 * apply from the first screen. Run puts OpenAssessment before every script and fails on a
 * timed-out wait. Last cuts the transcript to the final page dump, so carousel checks see only the
 * end state.
 */
using LanriVia.Common.Models;
using LanriVia.Tests.Support;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// Photos, videos and the carousel of an assessment, on the device against the server: alice opens trial I-26-002
    /// (plots 101, 102, ...) and its assessment A01 (2027-02-01, part rated LEAF LEAF, 2 samples/plot).
    /// Assessment page: [2] values/video tool, [3] camera, [4] Change to General Views.
    /// </summary>
    public class MediaTests : IClassFixture<TestServer>
    {
        /// <summary>
        /// Log in, open the trial with tap 25 and the assessment with tap 7; waiting for the camera
        /// icon keeps the following steps from running before the page is loaded.
        /// </summary>
        static readonly string[] OpenAssessment =
        {
            "type 1 alice", "type 2 alice-pass", "tap 4", "wait SelraVan Field Trials (6)",
            "tap 25", "wait Assessments", "tap 1", "wait A01", "tap 7", "wait ic_camera.png"
        };
        readonly TestServer server;

        public MediaTests(TestServer server)
        {
            this.server = server;
        }

        // The phone's stored settings before the app starts (as the settings pages write them).
        static TestDevice Device(string url, params string[] settings)
        {
            var device = new TestDevice(url);
            // The tutorial flag is off unless a caller overrides it. Settings must come as key,
            // value pairs, since an odd count makes settings[i + 1] throw.
            var values = new Dictionary<string, object> { ["PicuturesTutorial"] = "False" };
            for (var i = 0; i < settings.Length; i += 2)
            {
                values[settings[i]] = settings[i + 1];
            }
            Directory.CreateDirectory(Path.Combine(device.Home, "Documents"));
            using (var file = File.Create(Path.Combine(device.Home, "Documents", "PropertyStore.forms")))
            {
                // The store is written as a Dictionary<string, object>, so every value goes in as
                // a string.
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(file, values);
            }
            return device;
        }

        static string Run(TestDevice device, params string[] commands)
        {
            var screen = device.Run(OpenAssessment.Concat(commands).ToArray());
            Assert.DoesNotContain("wait timed out", screen);
            return screen;
        }

        static List<T> Rows<T>(TestDevice device) where T : new()
        {
            // The file name carries the user that OpenAssessment logs in.
            using (var db = new SQLite.SQLiteConnection(Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3")))
            {
                return db.Table<T>().ToList();
            }
        }

        /// <summary>
        /// Page dumps begin on a line starting with "== "; the substring starts at that line of the
        /// last one.
        /// </summary>
        static string Last(string output) => output.Substring(output.LastIndexOf("\n== ") + 1);

        [Fact]
        public void TwoSamplePhotosOnPlotOneAreStoredAndShownInTheCarousel()
        {
            using (var device = Device(server.Url, "PicuturesTutorial", "True"))
            {
                // The tutorial video is closed with the back key; the camera's next back leaves the camera.
                var screen = Run(device, "tap 3", "wait PopupWatchVideo", "toggle 1", "tap 2", "wait howtov2.mp4", "back",
                    "wait camera: Plot 101 | Sample 1 | SSU/PR: LEAF LEAF", "tap 1", "wait Sample 2", "tap 1", "wait camera: Plot 102 | Sample 1",
                    "back", "wait item 2/2", "tap 27", "wait [23] tap: Sample: 2", "tap 24", "wait ic_fullscreen_exit.png");
                // Rows numbered 99999 are plot placeholders and are left out.
                var photos = Rows<Sample>(device).Where(s => s.SampleNumber != 99999).OrderBy(s => s.SampleNumber).ToList();
                Assert.Equal(new long[] { 1, 2 }, photos.Select(s => s.SampleNumber));
                Assert.All(photos, s => Assert.True(s.PlotNumber == 101 && s.TreatNumber == 1 && s.PartRated == "LEAF LEAF" && s.forUpload));
                // Each photo file exists, and its low-resolution copy is smaller than the full
                // one.
                Assert.All(photos, s => Assert.True(File.Exists(s.ImageLocal) && new FileInfo(s.ImageLocalLow).Length < new FileInfo(s.ImageLocal).Length));
                Assert.Contains("Plot: 101\nTreat.: 1\n[23] tap: Sample: 1\nSSU/PR: LEAF LEAF", screen);
                // The carousel's second item, the one shown at the end, displays the
                // low-resolution path of sample 2.
                Assert.Contains("[27] item 2/2 (shown)\n  [28] tap: image: " + photos[1].ImageLocalLow, Last(screen));
            }
        }

        [Fact]
        public void ValuesTypedInTheCameraPopupAreStoredWithThePhoto()
        {
            using (var device = new TestDevice(server.Url))
            {
                // Settings page: values after taking the picture, no tutorial.
                Run(device, "tap 6", "wait SettingAssessmentView", "toggle 4", "toggle 10", "tap 12", "wait ic_camera.png", "tap 3", "wait SHUTTER", "tap 1", "wait PopupCombinationPage", "type 1 7", "type 2 3,5", "tap 4", "wait Sample 2");
                var photo = Rows<Sample>(device).Single(s => s.SampleNumber == 1);
                Assert.Equal("[{\"id\":5005, \"value\":7},{\"id\":5006, \"value\":3.5}]", photo.Combinations);
                var values = Rows<CombinationsBD>(device).Single();
                // The value row is flagged as coming from an image and holds the same JSON as the
                // photo row.
                Assert.True(values.IsImage && values.NumPlot == 101 && values.NumSample == 1 && values.Combination == photo.Combinations);
            }
        }

        [Fact]
        public void GeneralPhotoAndVideoAreStoredShownFullScreenAndThePendingVideoDeleted()
        {
            using (var device = Device(server.Url))
            {
                // Two general photos are taken, then the carousel holds a third item. Tap 24 opens
                // a photo full screen, and tap 28 opens the video, which is deleted and confirmed
                // with Yes.
                var screen = Run(device, "tap 4", "wait General Views", "tap 3", "wait camera: general view", "tap 1", "back", "wait General Image: 1",
                    "tap 2", "wait item 2/2", "tap 3", "wait camera: general view", "tap 1", "back", "wait item 3/3",
                    "tap 24", "wait SeeImageView", "back", "wait General Image: 1", "tap 27", "wait General Video: 1", "tap 28", "wait SeeVideoView",
                    "tap 2", "answer Yes", "wait item 2/2");
                var image = Rows<GeneralImage>(device).First();
                Assert.True(image.ImageNumber == 1 && image.forUpload && File.Exists(image.ImageLocal) && File.Exists(image.ImageLocalLow));
                Assert.Contains("== SeeImageView: SelraVan Field Image ==\nimage: " + image.ImageLocalLow, screen);
                var movies = Path.Combine(device.Home, "Documents", "Movies");
                // The carousel shows the video by a .jpg file kept in Movies beside it.
                Assert.Contains("[27] item 3/3 (shown)\n  [28] tap: image: " + Path.Combine(movies, "AF_V_1002_2003_1.jpg"), screen);
                Assert.Contains("[2] button: ic_delete_green.png\nvideo: " + Path.Combine(movies, "AF_V_1002_2003_1.mp4"), screen);
                Assert.Contains("-- alert: Delete Video --", screen);
                Assert.Empty(Rows<GeneralVideo>(device));
                // Deleting removes the video's row and its .mp4 but keeps the .jpg.
                Assert.False(File.Exists(Path.Combine(movies, "AF_V_1002_2003_1.mp4")));
                Assert.True(File.Exists(Path.Combine(movies, "AF_V_1002_2003_1.jpg")));
            }
        }

        [Fact]
        public void PendingValueOnlySampleIsDeletedFromTheCarousel()
        {
            using (var device = Device(server.Url))
            {
                // Values for samples 1 and 2; deleting sample 2 leaves sample 1 in the carousel (item 1/1), then it goes too.
                var screen = Run(device, "tap 2", "wait PopupEditCombination", "type 4 4", "tap 7", "wait Sample: 2", "type 4 5", "tap 8", "wait Plot: 102",
                    "back", "wait item 2/2", "tap 28", "answer Yes", "wait item 1/1", "tap 26", "answer Yes", "show");
                Assert.Contains("-- alert: Delete Sample --", screen);
                Assert.Empty(Rows<CombinationsBD>(device));
                // With both samples deleted no value rows remain, and the last page shows no
                // NoImages.png.
                Assert.DoesNotContain("NoImages.png", Last(screen));
            }
        }

        [Fact]
        public void HeaderFollowsAValueOnlySamplePastThePlotsPlaceholders()
        {
            using (var device = Device(server.Url))
            {
                // Values for nine samples, two a plot: the carousel has more entries than the eight plots' placeholders.
                var values = new List<string> { "tap 2", "wait PopupEditCombination" };
                // Each pass gives two samples to the current plot and steps on to the named plot.
                // Eight values from four passes plus one more make nine carousel items.
                foreach (var plot in new[] { "102", "103", "104", "201" })
                {
                    values.AddRange(new[] { "type 4 4", "tap 7", "wait Sample: 2", "type 4 5", "tap 8", "wait Plot: " + plot });
                }
                var screen = Run(device, values.Concat(new[] { "type 4 6", "tap 7", "wait Sample: 2", "back", "wait item 9/9", "tap 41", "wait item 9/9 (shown)", "show" }).ToArray());
                // After tap 41 the header shows plot 201 sample 1, the ninth item, beyond the
                // eight placeholders.
                Assert.Contains("[22] tap: Plot: 201\nTreat.: 1\n[23] tap: Sample: 1", Last(screen));
            }
        }
    }
}
