/*
 * Popup page code-behind whose constructor builds its compiled XAML layout and then calls
 * MainViewModel.GetInstance().
 */
using LanriVia.UIForms.ViewModels;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupOrderPlotTream : PopupPage
    {
        public PopupOrderPlotTream()
        {
            // Creates the controls declared in the XAML, so it must run before any named element
            // is used.
            InitializeComponent();
            MainViewModel main = MainViewModel.GetInstance();
        }
    }
}
