/*
 * Shows a compiled XAML page whose back key pops it from the main page's navigation stack without
 * animation.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SeeImageView : ContentPage
    {
        public SeeImageView()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            goInit();
            // Returning true stops the default back handling, so only the pop in goInit runs.
            return true;
        }

        public async void goInit()
        {
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }
    }
}
