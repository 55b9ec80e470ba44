/*
 * Popup page that loads its XAML and passes the AssessCombiGrid element to GetGridPopup on the
 * shared MainViewModel's AssessmentAnalysis.
 */
using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupAssCombination : Rg.Plugins.Popup.Pages.PopupPage
	{
        public PopupAssCombination()
        {
            // This must run before GetGridPopup, because the XAML load is what creates the
            // AssessCombiGrid field.
            InitializeComponent();
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            mainViewModel.AssessmentAnalysis.GetGridPopup(AssessCombiGrid);
        }
    }
}
