// Stand-in for Xamarin.Forms.Platform.Android: FormsAppCompatActivity, the activity that hosts a Forms Application.
// It sends the Application its life cycle (start, sleep, resume) and the back key.
using Android.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        Application application;
        bool started;
        bool paused;

        protected void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            this.application = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
            {
                paused = false;
                application?.SendResume();
            }
        }

        protected override void OnPause()
        {
            paused = true;
            application?.SendSleep();
            base.OnPause();
        }

        // The back key goes to the top modal page, else the main page; unhandled, it closes the activity.
        public override void OnBackPressed()
        {
            var main = application?.MainPage;
            var modals = main?.Navigation.ModalStack;
            var root = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : main;
            if (root == null || !root.SendBackButtonPressed())
            {
                base.OnBackPressed();
            }
        }
    }
}
