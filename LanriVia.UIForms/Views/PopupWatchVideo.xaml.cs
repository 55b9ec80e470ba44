/*
 * A popup page with no code-behind logic, whose content comes entirely from its compiled XAML
 * markup.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupWatchVideo : PopupPage
    {
        public PopupWatchVideo()
        {
            // Loads the controls declared in the paired XAML file into this page.
            InitializeComponent();
        }
    }
}
