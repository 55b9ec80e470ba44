/*
 * Defines a popup page shown over the current screen, with its layout compiled from the matching
 * XAML.
 */
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupUploadMessageGeneral : PopupPage
    {
        public PopupUploadMessageGeneral()
        {
            // Builds the XAML-defined content; named elements are null before this call.
            InitializeComponent();
        }
    }
}
