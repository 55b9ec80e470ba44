/*
 * Popup page code-behind whose layout comes from its paired XAML markup.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    public partial class PopupSelectAss : PopupPage
    {
        public PopupSelectAss()
        {
            // Builds the XAML-declared content; named controls stay null before this call.
            InitializeComponent();
        }
    }
}
