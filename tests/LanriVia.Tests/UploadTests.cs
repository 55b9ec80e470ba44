using LanriVia.Common.Models;
using LanriVia.Tests.Support;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace LanriVia.Tests
{
    /// <summary>
    /// Uploads and deletes of pending samples and general views: one assessment (EditAssessmentPage), one trial
    /// (TrialAssessmentsPage menu), all trials (TrialsPage menu). The first two make their pending photos, videos and values
    /// with the camera and value entry; the others put them into the device's database and folder as those store them.
    /// Trial H-26-001 (1001) is item 27 on the trials screen; on its page T01 (2002) is item 7, A01 (2001) item 8.
    /// Trial I-26-002 (1002) has A01 (2003). Combinations: 5001, 5002 (2001, part rated 801), 5005 (2003, 802).
    /// </summary>
    public class UploadTests
    {
        static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xD9 };

        static string[] Login(params string[] more) =>
            new[] { "type 1 alice", "type 2 alice-pass", "tap 4", "wait == TrialsPage: SelraVan Field Trials (6)" }.Concat(more).ToArray();

        static string[] Trial(params string[] more) => Login(new[] { "tap 27", "wait Assessments (" }.Concat(more).ToArray());

        static string[] A01(params string[] more) => Trial(new[] { "tap 9", "wait tool: Samples details" }.Concat(more).ToArray());

        static void NoTimeout(string output) => Assert.DoesNotContain("wait timed out", output);

        // A device with alice's trials and their assessments stored (refresh, Download database).
        static TestDevice Ready(TestServer server, params string[] options)
        {
            var device = new TestDevice(server.Url, options);
            NoTimeout(device.Run("type 1 alice", "type 2 alice-pass", "tap 4", "wait Field Trials (6)",
                "tap 5", "wait are stored", "answer Accept"));
            return device;
        }

        static SQLite.SQLiteConnection Db(TestDevice device) =>
            new SQLite.SQLiteConnection(Path.Combine(device.Home, "Documents", "SELRAVAN_alice.db3"));

        static string File(TestDevice device, string name)
        {
            var path = Path.Combine(device.Home, "Documents", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, Jpeg);
            return path;
        }

        // A photo of plot 10n (id trial*10+n), sample 1 unless given, as the camera stores it; its values as value entry stores them.
        static string Photo(TestDevice device, long trial, long assessment, int n, int partRated, string values = "[]", bool pending = true, int sample = 1)
        {
            var path = File(device, "IMG_" + assessment + "_" + n + "_" + sample + ".jpg");
            using var db = Db(device);
            db.Insert(new Sample
            {
                TrialId = trial, AssessmentId = assessment, PlotId = trial * 10 + n, PlotNumber = 100 + n, SampleNumber = sample, TreatNumber = n,
                Block = 1, ColumnNumber = n, PartRatedId = partRated, PartRated = "PLOT CROP", NumSamplePr = 1, Combinations = values,
                ImageLocal = path, ImageLocalLow = path, ImageUpload = "", DegreesImage = "90º", forUpload = pending
            });
            if (values != "[]")
            {
                Values(device, trial, assessment, n, partRated, values, true);
            }
            return path;
        }

        static void Values(TestDevice device, long trial, long assessment, int n, int partRated, string values, bool image, bool uploaded = false)
        {
            using var db = Db(device);
            db.Insert(new CombinationsBD
            {
                AssessmentId = assessment, PartRateId = partRated, PartRated = "PLOT CROP", PlotId = trial * 10 + n, NumPlot = 100 + n,
                NumSample = 1, NumTreatment = n, IsImage = image, IsUpload = uploaded, Combination = values
            });
        }

        // A general photo and a general video (with its thumbnail) as the camera stores them.
        static void GeneralViews(TestDevice device, long trial, long assessment, bool pending = true)
        {
            var image = File(device, "GEN_" + assessment + "_" + pending + ".jpg");
            var video = File(device, "Movies/AF_V_" + trial + "_" + assessment + "_1.mp4");
            using var db = Db(device);
            db.Insert(new GeneralImage { TrialId = trial, AssessmentId = assessment, ImageNumber = pending ? 1 : 2, ImageLocal = image, ImageLocalLow = image, ImageUpload = "", forUpload = pending });
            if (pending)
            {
                db.Insert(new GeneralVideo { TrialId = trial, AssessmentId = assessment, VideoNumber = 1, ImageLocal = video, ImageLocalLow = File(device, "Movies/AF_V_" + trial + "_" + assessment + "_1.jpg"), ImageUpload = "", forUpload = true });
            }
        }

        // What the server holds of an assessment: images / plots with images / plots with assessments / general images / videos.
        static string Server(TestServer server, long trial, string evNumber)
        {
            using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            var login = new MultipartFormDataContent { { new StringContent("alice"), "username" }, { new StringContent("alice-pass"), "password" } };
            client.PostAsync(server.Url + "/api/auth/login/", login).Result.EnsureSuccessStatusCode();
            var a = JObject.Parse(client.GetStringAsync(server.Url + "/api/info/assessments/?trial_id=" + trial).Result)["trial_assessments"]
                .Single(x => (string)x["ev_number"] == evNumber);
            return string.Join("/", new[] { "num_images", "num_plots_with_images", "num_plots_with_assessments", "num_general_images", "num_general_videos" }.Select(k => (int)a[k]));
        }

        static int Pending(TestDevice device, long assessment)
        {
            using var db = Db(device);
            return db.ExecuteScalar<int>("select count(*) from Sample where AssessmentId = ? and forUpload = 1 and ImageLocal != 'NoImages.png'", assessment)
                + db.ExecuteScalar<int>("select count(*) from CombinationsBD where AssessmentId = ? and IsUpload = 0", assessment)
                + db.ExecuteScalar<int>("select count(*) from GeneralImage where AssessmentId = ? and forUpload = 1", assessment)
                + db.ExecuteScalar<int>("select count(*) from GeneralVideo where AssessmentId = ? and forUpload = 1", assessment);
        }

        [Fact]
        public void OneAssessmentsSamplesAreUploadedAfterTheQuestion()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            // Settings: values after the picture, no tutorial; values typed for plots 101 and 102, then a photo of plot 101 with
            // a value (plot 101's values go with the photo, not on their own).
            NoTimeout(device.Run(A01("tap 1", "wait There are no Samples to upload", "answer Accept", "tap 6", "toggle 4", "toggle 10", "tap 12",
                "wait ic_camera.png", "tap 2", "answer Accept", "type 4 7", "tap 9", "wait Plot: 102", "type 4 40", "tap 9", "wait Plot: 103", "back",
                "wait ic_camera.png", "tap 3", "wait SHUTTER", "tap 1", "wait PopupCombinationPage", "type 1 3", "tap 5", "wait Plot 102", "back",
                "wait Plot: 101")));
            string photo;
            using (var db = Db(device))
            {
                photo = db.ExecuteScalar<string>("select ImageLocal from Sample where AssessmentId = 2001 and forUpload = 1 and ImageLocal != 'NoImages.png'");
            }
            Assert.True(System.IO.File.Exists(photo));

            // Plots without samples are left: the app asks first.
            var screen = device.Run(A01("tap 1", "wait Do you want to continue?", "tap 1", "wait Upload ok", "answer ACCEPT"));
            NoTimeout(screen);
            Assert.Contains("Samples with values and no images.", screen);
            Assert.Contains("image: ic_upload_Car.png", screen.Substring(screen.LastIndexOf("== EditAssessmentPage")));
            Assert.Equal("1/1/2/0/0", Server(server, 1001, "A01"));
            Assert.Equal(0, Pending(device, 2001));
            // The photo's row is not taken by a value-only placeholder of its plot.
            using (var db = Db(device))
            {
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from Sample where ImageLocal = ?", photo));
            }
            // Delete after upload: on unless the setting says otherwise.
            Assert.False(System.IO.File.Exists(photo));

            // Leaving with plots still to do: the popup informs, OK leaves.
            screen = device.Run(A01("back", "wait button: OK", "tap 1", "wait item:  T01"));
            NoTimeout(screen);
            Assert.Contains("There are uncompleted Samples:", screen);
        }

        [Fact]
        public void OneAssessmentsUploadStoppedOnARefusedPhotoIsNotReportedAsDone()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            Photo(device, 1001, 2001, 1, 801);
            // Plot 102's value names a combination of I-26-002's assessment: the server refuses its photo.
            Photo(device, 1001, 2001, 2, 801, "[{\"id\":5005,\"value\":2}]");

            // NO to the rest after the refusal: the upload ends there, with no "Upload ok"; then the page can be left.
            var screen = device.Run(A01("tap 1", "wait Do you want to continue?", "tap 1", "wait rest of images", "answer No",
                "back", "wait popup PopupUploadMessageEdit"));
            NoTimeout(screen);
            Assert.DoesNotContain("Upload ok", screen);
            Assert.Equal("1/1/1/0/0", Server(server, 1001, "A01"));
            Assert.Equal(2, Pending(device, 2001));
        }

        [Fact]
        public void OneAssessmentsGeneralViewsAreUploaded()
        {
            using var server = new TestServer();
            using var device = Ready(server);

            // No tutorial (settings); a general photo and a general video, then the upload.
            var screen = device.Run(A01("tap 6", "toggle 10", "tap 12", "tap 4", "wait General Views", "tap 3", "wait camera: general view", "tap 1",
                "back", "wait General Image: 1", "tap 2", "wait item 2/2", "tap 1", "wait popup PopupUploadMessageGeneralAssesment", "tap 1",
                "wait The photos/videos has been uploaded", "answer ACCEPT"));
            NoTimeout(screen);
            Assert.Equal("0/0/0/1/1", Server(server, 1001, "A01"));
            Assert.Equal(0, Pending(device, 2001));
        }

        [Fact]
        public void TrialUploadAsksEachAssessment()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            Photo(device, 1001, 2002, 1, 801);
            Photo(device, 1001, 2001, 1, 801);
            GeneralViews(device, 1001, 2002);
            GeneralViews(device, 1001, 2001);

            // Samples: NO for T01, YES for A01; general views: YES for both.
            var screen = device.Run(Trial("tap 3", "wait popup PopupUploadMessageEdit", "tap 2", "wait popup PopupUploadMessageEdit", "tap 1",
                "wait Upload ok", "answer ACCEPT", "tap 4", "wait popup PopupUploadMessageGeneral", "tap 1", "wait has been uploaded", "answer ACCEPT",
                "wait popup PopupUploadMessageGeneral", "tap 1", "wait has been uploaded", "answer ACCEPT"));
            NoTimeout(screen);
            Assert.Contains("PopupUploadMessageEdit over TrialAssessmentsPage: Assessments (2) ==\nH-26-001\nA01", screen);
            Assert.Contains("PopupUploadMessageGeneral over TrialAssessmentsPage: Assessments (2) ==\nH-26-001\nA01", screen);
            Assert.Equal("0/0/0/1/1", Server(server, 1001, "T01"));
            Assert.Equal("1/1/1/1/1", Server(server, 1001, "A01"));
            Assert.Equal(1, Pending(device, 2002));
        }

        [Fact]
        public void AllTrialsUploadWithOneAnswerForAll()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            Photo(device, 1001, 2001, 1, 801);
            GeneralViews(device, 1001, 2001);
            Photo(device, 1001, 2002, 1, 801);
            Photo(device, 1002, 2003, 1, 802, "[{\"id\":5005,\"value\":2}]");

            // "Apply selected option (YES/NO) to all Assessments": after H-26-001 (the samples of A01 and T01, then its general
            // views), I-26-002's samples go without a question; when the run is over, nothing is left.
            NoTimeout(device.Run(Login("tap 6", "wait popup PopupUploadMessageEdit", "toggle 3", "tap 1",
                "wait popup PopupUploadMessageGeneral", "tap 1", "wait has been uploaded", "answer ACCEPT", "wait item: F-25-003",
                "tap 6", "wait There are no Samples to upload")));
            Assert.Equal("1/1/1/1/1", Server(server, 1001, "A01"));
            Assert.Equal("1/1/1/0/0", Server(server, 1002, "A01"));

            GeneralViews(device, 1001, 2002);
            GeneralViews(device, 1002, 2003);
            var screen = device.Run(Login("tap 7", "wait popup PopupUploadMessageGeneral", "tap 1", "wait has been uploaded", "answer ACCEPT",
                "wait popup PopupUploadMessageGeneral", "tap 1", "wait has been uploaded", "answer ACCEPT"));
            NoTimeout(screen);
            Assert.Contains("PopupUploadMessageGeneral over TrialsPage: SelraVan Field Trials (6) ==\nI-26-002", screen);
            Assert.Equal("1/1/1/1/1", Server(server, 1001, "T01"));
            Assert.Equal("1/1/1/1/1", Server(server, 1002, "A01"));
            Assert.Equal(0, Pending(device, 2001) + Pending(device, 2002) + Pending(device, 2003));
        }

        [Fact]
        public void OfflineCopyIsCreatedOnTheServerAndGetsItsSamples()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            using (var db = Db(device))
            {
                var copy = db.Find<AssesmentBD>(2001L);
                copy.Id = 999001;
                copy.EvNumber = "A02";
                copy.EvDate = copy.EvDate.AddDays(7);
                copy.CopyId = 2001;
                db.Insert(copy);
            }
            Photo(device, 1001, 999001, 3, 801, "[{\"id\":5001,\"value\":1}]");

            var screen = device.Run(Trial("wait A02", "tap 11", "wait tool: Samples details", "tap 1", "wait Do you want to continue?",
                "tap 1", "wait Upload ok", "answer ACCEPT"));
            NoTimeout(screen);
            Assert.Equal("1/1/1/0/0", Server(server, 1001, "A02"));
            using (var db = Db(device))
            {
                var created = db.Query<AssesmentBD>("select * from AssesmentBD where EvNumber = 'A02'").Single();
                Assert.Equal(0, created.CopyId);
                Assert.NotEqual(999001, created.Id);
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from Sample where AssessmentId = ? and forUpload = 0", created.Id));
            }
        }

        [Fact]
        public void UploadOnlyWithWifiIsRefusedOnCellular()
        {
            using var server = new TestServer();
            using var device = Ready(server, "--network", "Cellular");
            Photo(device, 1001, 2001, 1, 801);

            // The setting is on unless switched off (no stored WifiConnection = Wi-Fi only).
            var screen = device.Run(Trial("tap 3", "wait Do you want to continue?", "tap 1", "wait Upload only with wifi", "answer Accept",
                "tap 9", "wait tool: Samples details"));
            NoTimeout(screen);
            Assert.Contains("You have configured the upload only with wifi connection", screen);
            Assert.Contains("tool: ic_upload_off.png", screen);
            Assert.Equal("0/0/0/0/0", Server(server, 1001, "A01"));
            Assert.Equal(1, Pending(device, 2001));
        }

        [Fact]
        public void DeletesRemoveOnlyPendingSamplesAndGeneralViews()
        {
            using var server = new TestServer();
            using var device = Ready(server);
            var pending = new[]
            {
                Photo(device, 1001, 2001, 1, 801, "[{\"id\":5001,\"value\":3}]"),
                Photo(device, 1001, 2002, 1, 801),
                Photo(device, 1002, 2003, 1, 802),
                Photo(device, 1001, 2001, 2, 801),
            };
            // Plot 102 of A01: the pending photo is sample 1, the uploaded one sample 2 (sample 1 once the other is deleted).
            var uploaded = Photo(device, 1001, 2001, 2, 801, pending: false, sample: 2);
            Values(device, 1001, 2001, 3, 801, "[{\"id\":5001,\"value\":1}]", false);
            Values(device, 1001, 2001, 4, 801, "[{\"id\":5001,\"value\":2}]", false, uploaded: true);
            GeneralViews(device, 1001, 2001);
            GeneralViews(device, 1001, 2001, pending: false);
            GeneralViews(device, 1001, 2002);
            GeneralViews(device, 1002, 2003);

            // One assessment (A01), one trial (H-26-001, so T01), all trials (I-26-002).
            NoTimeout(device.Run(A01("tap 9", "wait delete all Sample images in this Assessment", "answer Yes",
                "wait delete all Sample evaluations", "answer Yes", "tap 10", "wait General Images and Videos in this Assessment", "answer Yes")));
            Assert.Equal(0, Pending(device, 2001));
            NoTimeout(device.Run(Trial("tap 5", "wait of this Trial", "answer Yes", "tap 6", "wait of this Trial", "answer Yes")));
            Assert.Equal(0, Pending(device, 2002));
            NoTimeout(device.Run(Login("tap 8", "wait of all Trials", "answer Yes", "tap 9", "wait of all Trials", "answer Yes")));
            Assert.Equal(0, Pending(device, 2003));

            Assert.All(pending, p => Assert.False(System.IO.File.Exists(p)));
            Assert.True(System.IO.File.Exists(uploaded));
            using var db = Db(device);
            Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from Sample where ImageLocal = ?", uploaded));
            Assert.Equal(1, db.ExecuteScalar<int>("select SampleNumber from Sample where ImageLocal = ?", uploaded));
            Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from CombinationsBD where IsUpload = 1"));
            Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from GeneralImage"));
        }
    }
}
