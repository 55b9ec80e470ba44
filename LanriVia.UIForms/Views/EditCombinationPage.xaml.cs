/*
 * Code-behind for a XAML content page whose constructor only builds the view declared in its
 * markup.
 */
using LanriVia.Common.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditCombinationPage : ContentPage
    {
        public EditCombinationPage()
        {
            // Creates the controls from the paired XAML, which the attribute compiles ahead of
            // time; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
