/*
 * Popup page that loads its XAML layout, then calls MainViewModel.GetInstance and discards the
 * result.
 */
using Rg.Plugins.Popup.Pages;

namespace LanriVia.UIForms.Views
{
    public partial class PopupOrderCombinations : PopupPage
    {
        public PopupOrderCombinations()
        {
            InitializeComponent();
            ViewModels.MainViewModel.GetInstance();
        }
    }
}
