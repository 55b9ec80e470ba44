/*
 * Popup page whose constructor only builds its declared layout.
 */
using Rg.Plugins.Popup.Pages;

namespace LanriVia.UIForms.Views
{
    public partial class PopupUploadMessageAnalysisView : PopupPage
    {
        public PopupUploadMessageAnalysisView()
        {
            // Must run before any named elements exist.
            InitializeComponent();
        }
    }
}
