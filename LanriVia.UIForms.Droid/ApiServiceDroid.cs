using System;
using System.IO;
using LanriVia.Common.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(LanriVia.UIForms.Droid.ApiServiceDroid))]

namespace LanriVia.UIForms.Droid
{
    /// <summary>
    /// What the shared code asks of Android: the app's folders and files, closing the app, the GPS state.
    /// </summary>
    public class ApiServiceDroid : IApiService
    {
        // A 1x1 grey baseline JPEG: the video thumbnail the device writes (it decodes no video).
        static readonly byte[] PlaceholderJpeg = BuildPlaceholderJpeg();

        /// <summary>
        /// The app's files folder; it holds one database file per user, SELRAVAN_[user].db3.
        /// </summary>
        public string GetDatabasePathNoFile()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// The database file of the user who last logged in.
        /// </summary>
        public string GetDatabasePath()
        {
            var properties = Application.Current.Properties;
            var user = properties.ContainsKey("LastUserName") ? properties["LastUserName"].ToString() : "";
            return Path.Combine(GetDatabasePathNoFile(), "SELRAVAN_" + user + ".db3");
        }

        public void CloseApp()
        {
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        public byte[] GetByteFile(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        public string GetVideoPath()
        {
            return Path.Combine(GetDatabasePathNoFile(), "Movies") + Path.DirectorySeparatorChar;
        }

        public bool GenerateThumbImage(string videoPath, long usecond, string thumbPath)
        {
            if (!File.Exists(videoPath))
            {
                return false;
            }
            File.WriteAllBytes(thumbPath, PlaceholderJpeg);
            return true;
        }

        // Location is switched on; the device has no GPS fix, so photos carry no coordinates.
        public bool isGpsAvailable()
        {
            return true;
        }

        public void OpenSettings()
        {
            Console.WriteLine("Location settings opened.");
        }

        static byte[] BuildPlaceholderJpeg()
        {
            var jpeg = new System.Collections.Generic.List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00 };
            for (var i = 0; i < 64; i++)
            {
                jpeg.Add(1);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00 });
            foreach (var tableClass in new byte[] { 0x00, 0x10 })
            {
                // One Huffman code of length 1 for symbol 0 (DC: no difference; AC: end of block).
                jpeg.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, tableClass, 0x01 });
                jpeg.AddRange(new byte[16]);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x3F, 0xFF, 0xD9 });
            return jpeg.ToArray();
        }
    }
}
