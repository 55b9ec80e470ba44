/*
 * Android entry activity that starts the popup plugin and Xamarin.Forms, then loads the shared
 * App; back presses reach popups first.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace LanriVia.UIForms.Droid
{
    /// <summary>
    /// The listed configuration changes (rotation, screen size, UI mode) are handled by the
    /// activity itself, so Android does not recreate it for them.
    /// </summary>
    [Activity(Label = "LanriVia", Theme = "@style/MainTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Rg.Plugins.Popup.Popup.Init(this);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        // The back key goes to the open popup first.
        public override void OnBackPressed()
        {
            // base.OnBackPressed is the fallback run when no popup takes the key.
            Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
        }
    }
}
