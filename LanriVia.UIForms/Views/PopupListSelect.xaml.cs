/*
 * Popup page whose search bar passes each non-empty text change to the command bound as the bar's
 * SearchCommand.
 */
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupListSelect : PopupPage
    {
        public PopupListSelect()
        {
            InitializeComponent();
            SearchBar.Text = "";
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Cleared or empty text is skipped, so the command never runs with an empty query.
            if (!String.IsNullOrEmpty(e.NewTextValue))
            {
                var searchBar = (SearchBar)sender;
                searchBar.SearchCommand?.Execute(e.NewTextValue);
            }
        }
    }
}
