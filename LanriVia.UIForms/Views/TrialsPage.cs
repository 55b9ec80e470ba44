/*
 * Code-behind for a page that asks the user to confirm before the app is closed, from either a
 * back control or the hardware back button. On confirmation, a platform service resolved from
 * DependencyService closes the app. Search bar text edits are passed on to the bar's bound
 * command.
 */
using LanriVia.Common.Interfaces;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialsPage : ContentPage
    {
        public TrialsPage()
        {
            InitializeComponent();
        }

        void GoBAckCommand(object sender, EventArgs e)
        {
            ExitApp();


        }
        /// <summary>
        /// Returning true always consumes the press, so this page is never popped. Exit is offered
        /// only when no popup is open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            var popupStack = PopupNavigation.Instance.PopupStack;

            if (popupStack.Count < 1)
            {
                ExitApp();
            }

            return true;
        }
        /// <summary>
        /// Runs the search on every text change. The ?. skips the call when no command is bound.
        /// </summary>
        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((SearchBar)sender).SearchCommand?.Execute(e.NewTextValue);
        }

        private async void ExitApp()
        {
            var action = await Application.Current.MainPage.DisplayActionSheet("Do you want to exit the application?", "", "", new string[] { "CANCEL", "EXIT" });
            // Only the EXIT button text closes the app. CANCEL or a dismissed sheet does nothing.
            if (action == "EXIT")
            {
                var apiService = DependencyService.Get<IApiService>();
                apiService.CloseApp();
            }
        }

        private void SearchBar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
           
        }
    }
}
