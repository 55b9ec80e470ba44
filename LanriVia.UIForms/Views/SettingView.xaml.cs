/*
 * Overrides the back button: instead of the default back navigation, it pops the top page without
 * animation, then asks the shared MainViewModel instance to run GoTrialViewModel.
 */
using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    public partial class SettingView : ContentPage
    {
        public SettingView()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            goInit();
            // Returning true marks the press as handled so the default back navigation does not
            // also pop a page; goInit is not awaited here.
            return true;
        }

        public async void goInit()
        {
            await Application.Current.MainPage.Navigation.PopAsync(false);
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            mainViewModel.GoTrialViewModel();
        }

    }
}
