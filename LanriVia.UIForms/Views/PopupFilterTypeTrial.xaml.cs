/*
 * Popup page with three switches whose Toggled handlers together stop all three from being off at
 * once: switching off the last one still on turns it straight back on.
 */
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupFilterTypeTrial : PopupPage
	{
		public PopupFilterTypeTrial()
        {
			// Creates the SMixed, SAssessment and STraining switches that the handlers below read.
			InitializeComponent ();
        }

        private void toggledTraining(object sender, ToggledEventArgs e)
        {
            // Only switching off needs a check, since switching on can never leave all three off.
            if (e.Value == false)
            {
                if (SMixed.IsToggled == false && SAssessment.IsToggled == false)
                {
                    // Switching back on raises Toggled again with Value true, which the check
                    // above ignores, so it does not loop.
                    STraining.IsToggled = true;
                }
            }
        }

        private void toggledAssessment(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {

                // Same rule as toggledTraining, applied to the assessment switch.
                if (SMixed.IsToggled == false && STraining.IsToggled == false)
                {
                    SAssessment.IsToggled = true;
                }
            }

        }
        private void toggledMixed(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {

                // Same rule, applied to the mixed switch.
                if (SAssessment.IsToggled == false && STraining.IsToggled == false)
                {
                    SMixed.IsToggled = true;
                }
            }
        }
    }
}
