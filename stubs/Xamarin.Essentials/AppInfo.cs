// Stand-in for Xamarin.Essentials.AppInfo: the installed package's version, which Android takes from the app's manifest
// (android:versionName, android:versionCode); here the Droid head's AndroidManifest.xml, copied beside the app.
using System;
using System.IO;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

        public static string VersionString => Manifest("versionName");

        public static string BuildString => Manifest("versionCode");

        static string Manifest(string attribute)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
            return (string)XDocument.Load(path).Root.Attribute(Android + attribute);
        }
    }
}
