/*
 * Login page that replaces the hardware back button's default navigation with an exit prompt,
 * closing the app through a dependency-resolved API service when the user picks EXIT.
 */
using LanriVia.Common.Interfaces;
using LanriVia.Common.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }


        protected override bool OnBackButtonPressed()
        {
            ExitApp();
            // Returning true marks the back press as handled, so no navigation occurs; the async
            // prompt is not awaited.
            return true;
        }
        private async void ExitApp()
        {
            string action = await Application.Current.MainPage.DisplayActionSheet(
                  "Do you want to exit the application?",
                    "",
                    "",
                  new string[] { "CANCEL", "EXIT" });

            // Cancelling or dismissing the sheet leaves the app running.
            if (action == "EXIT")
            {
                var apiService = DependencyService.Get<IApiService>();
                apiService.CloseApp();
            }
        }
    }
}
