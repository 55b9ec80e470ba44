/*
 * Shows a camera screen for one assessment and hands the same trial, sample, plot and combination
 * data it receives to the CameraPreview element. The title bar shows the assessment's trial code
 * on a coloured label. The hardware back button and the home command both go through goInit.
 * goInit either closes an open video popup or, unless a combination popup is open, leaves the page
 * and reloads the edit-assessment view model with this page's assessment and trial.
 */
using System;
using System.Collections.Generic;
using LanriVia.Common.Models;
using LanriVia.UIForms.CustomViews;
using LanriVia.UIForms.ViewModels;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
        public Assesment _assessment { get; set; }
        public List<Sample> _samples { get; private set; }
        public Trial _trial { get; private set; }
        public int _numPlot { get; private set; }
        public List<string> _listNumPlots { get; private set; }
        public string _PR { get; private set; }
        public bool _isSampleImages { get; private set; }
        public List<EditCombination> _DataCombination { get; set; }
        public CameraPage(Assesment assessment, List<Sample> samples, Trial trial, List<string> listNumPlots, int numPlot, string pr, bool isSampleImages, List<EditCombination> dataCombination)
        {
            InitializeComponent();
            _assessment = assessment;
            _samples = samples;
            _trial = trial;
            _listNumPlots = listNumPlots;
            _numPlot = numPlot;
            this._PR = pr;
            _isSampleImages = isSampleImages;
            _DataCombination = dataCombination;
            // CameraPreview gets each constructor value too, so the preview works on the same
            // assessment, samples and plots as the page.
            CameraPreview._assessment = assessment;
            CameraPreview._samples = samples;
            CameraPreview._listNumPlots = listNumPlots;
            CameraPreview._trial = trial;
            CameraPreview._numPlot = numPlot;
            CameraPreview._PR = pr;
            CameraPreview._isSampleImages = isSampleImages;
            CameraPreview._DataCombination = dataCombination;

            StackLayout stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, VerticalOptions = LayoutOptions.FillAndExpand };
            stackLayout.Children.Add(new Label
            {
                Text = assessment.CodeTrial,
                BackgroundColor = Color.FromHex("#65AC1E"),
                FontSize = 15,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            });
            // Replaces the navigation bar title with the horizontal layout, so the trial code
            // appears in place of a plain title.
            NavigationPage.SetTitleView(this, stackLayout);
        }

        private void HomeCamCommand(object sender, EventArgs e)
        {
            goInit();
        }

        /// <summary>
        /// Returning true stops the default back navigation, so leaving the page always goes
        /// through goInit.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            goInit();
            return true;
        }
        /// <summary>
        /// async void lets the event handlers call it without awaiting, so the caller returns
        /// before any popup or page is removed.
        /// </summary>
        public async void goInit()
        {
            var mainViewModel = MainViewModel.GetInstance();

            if (mainViewModel.Camera.isPopupVideo)
            {
                mainViewModel.Camera.isPopupVideo = false;
                var popupPages = PopupNavigation.Instance.PopupStack;
                // Only pops when a popup is on the stack, so PopAsync never runs on an empty
                // stack.
                if (popupPages.Count >= 1)
                {
                    await PopupNavigation.Instance.PopAsync();
                }
            }
            else
            {
                // While the combination popup is open, back and home do nothing.
                if (mainViewModel.Camera.isPopupCombination)
                    return;
                // Pops this page without animation, then turns off the gyroscope and reloads the
                // edit-assessment view and its carousel data.
                await Application.Current.MainPage.Navigation.PopAsync(false);
                mainViewModel.Camera.ToggleGyroscopeOFF();
                mainViewModel.EditAssessment.EditAssessmentViewModelCam(_assessment, _trial);
                mainViewModel.EditAssessment.addDataCarosuel();
            }
        }

        private void OnPictureFinished()
        {
            // The alert task is not awaited, so the method returns before the alert is dismissed.
            DisplayAlert("Confirm", "Picture Taken", "", "Ok");
        }
    }
}
