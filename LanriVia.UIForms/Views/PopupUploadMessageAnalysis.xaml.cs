/*
 * Popup page whose whole layout comes from its companion XAML markup.
 */
using Rg.Plugins.Popup.Pages;

namespace LanriVia.UIForms.Views
{
    public partial class PopupUploadMessageAnalysis : PopupPage
    {
        public PopupUploadMessageAnalysis()
        {
            // Builds the XAML-declared content for this popup.
            InitializeComponent();
        }
    }
}
