/*
 * Code-behind for a popup page from the Rg.Plugins.Popup library, with its layout in compiled
 * XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{   
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupUploadMessage : PopupPage
    {
        public PopupUploadMessage()
        {
            // Builds the controls declared in the paired XAML; they do not exist before this call.
            InitializeComponent();
        }
    }
}
