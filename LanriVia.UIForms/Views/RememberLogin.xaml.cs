/*
 * Compiled XAML page that handles the hardware back button by popping itself off the navigation
 * stack.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RememberLogin : ContentPage
    {
        public RememberLogin()
        {
            InitializeComponent();
        }
        protected override bool OnBackButtonPressed()
        {
            Navigation.PopAsync();
            // Returning true marks the press handled, skipping default back behavior.
            return true;
        }
    }
}
