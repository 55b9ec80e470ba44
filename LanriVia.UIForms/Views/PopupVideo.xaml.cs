using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;

namespace LanriVia.UIForms.Views
{
    public partial class PopupVideo : PopupPage
    {
        public PopupVideo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Zamknij PopUp w chwili nacisniecia tla
        /// </summary>
        /// <returns>The background clicked.</returns>
        protected override bool OnBackgroundClicked()
        {
            // Closes the popup here and returns false, so the library does not close it a second
            // time.
            ViewModels.MainViewModel.GetInstance().Camera.isPopupVideo = false;
            Navigation.PopPopupAsync();
            return false;
        }
        /// <summary>
        /// Closes the popup when the hardware back button is pressed
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            // The video is closed as its close icon does, so the camera page's next back leaves it.
            ViewModels.MainViewModel.GetInstance().Camera.isPopupVideo = false;
            // Not awaited, because this handler must return at once. Returns true (handled), so the
            // library does not remove the popup a second time.
            Navigation.PopPopupAsync();
            return true;
        }
    }
}
