/*
 * Keeps a popup page of seven switches from ever having all of them off. Each handler takes a
 * Toggled event for its own switch. When the event reports that switch going off and every switch
 * is now off, the handler turns that same switch back on. Turning it back on raises a new Toggled
 * event with a true value, which the handlers skip, so the correction does not repeat.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupFilterTrial : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupFilterTrial()
        {
            // Creates the named switch fields from the compiled XAML, and every handler reads
            // them, so this must run before any event fires.
            InitializeComponent();
        }

        private void toggledD(object sender, ToggledEventArgs e)
        {
            // Turning a switch on can never leave all switches off, so only the off change is
            // checked.
            if(e.Value == false)
            {
                // The sending switch is already off here, so all seven read false exactly when it
                // was the last one on. For example, if only SwitchD is on and the user turns it
                // off, this test passes.
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    // Puts back the switch the user just turned off rather than picking another
                    // one.
                    SwitchD.IsToggled = true;
                }
            }
        }

        private void toggledF(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    SwitchF.IsToggled = true;
                }
            }
        }

        private void toggledH(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    SwitchH.IsToggled = true;
                }
            }

        }

        private void toggledI(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    SwitchI.IsToggled = true;
                }
            }
        }

        private void toggledP(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    SwitchP.IsToggled = true;
                }
            }
        }

        private void toggledS(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    SwitchS.IsToggled = true;
                }
            }
        }

        private void toggledV(object sender, ToggledEventArgs e)
        {
            if (e.Value == false)
            {
                if (!SwitchD.IsToggled && !SwitchF.IsToggled && !SwitchH.IsToggled && !SwitchI.IsToggled && !SwitchP.IsToggled && !SwitchS.IsToggled && !SwitchV.IsToggled)
                {
                    // Same rule as the handler for SwitchD, applied to SwitchV.
                    SwitchV.IsToggled = true;
                }
            }
        }
    }
}
