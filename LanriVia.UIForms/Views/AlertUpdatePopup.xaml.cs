/*
 * Popup page built on Rg.Plugins.Popup's PopupPage, with all of its layout coming from compiled
 * XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertUpdatePopup : PopupPage
    {
        public AlertUpdatePopup()
        {
            // Builds the XAML-declared layout; elements named in the XAML stay null until this
            // runs.
            InitializeComponent();          
        }
    }
}
