/*
 * Stops media playback, then pops this page without animation, from either the bound back handler
 * or the hardware back button.
 */
using System;
using MediaManager;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SeeVideoView : ContentPage
    {
        public SeeVideoView()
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
            // Returning true marks the back press as handled, so the default pop doesn't also run.
            return true;
        }
        public async void goInit()
        {
            await CrossMediaManager.Current.Stop();
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }
    }
}
