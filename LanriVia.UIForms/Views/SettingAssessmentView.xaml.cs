/*
 * Intercepts the back button so that closing this page pops the navigation stack without
 * animation, then refreshes the shared MainViewModel's EditAssessment and resets its MyPosition to
 * 0.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanriVia.UIForms.ViewModels;

namespace LanriVia.UIForms.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class SettingAssessmentView : ContentPage
    {
        public SettingAssessmentView()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            goInit();
            // Returning true marks the press as handled, so the default back navigation does not
            // pop a second page.
            return true;
        }
        public async void goInit()
        {

            await Application.Current.MainPage.Navigation.PopAsync(false);


            // This runs only after the pop has finished.
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            
            mainViewModel.EditAssessment.UpdateSettingAssessment(true);
            mainViewModel.EditAssessment.MyPosition = 0;

            return;

        }



    }

}
