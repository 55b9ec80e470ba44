/*
 * Both the back handler and the hardware back button pop this page without animation, then have
 * the shared MainViewModel's EditAssessment reload its carousel data.
 */
using System;
using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SamplesDetailsView : ContentPage
    {
        public SamplesDetailsView()
        {
            InitializeComponent();
        }

        void GoBAckCommand(object sender, EventArgs e)
        {
            goInit();
        }

        protected override bool OnBackButtonPressed()
        {
            goInit();
            // Returning true marks the press as handled, so the system does not pop the page a
            // second time.
            return true;
        }

        public async void goInit()
        {

            await Application.Current.MainPage.Navigation.PopAsync(false);
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            await mainViewModel.EditAssessment.addDataCarosuel();
        }

    }
}
