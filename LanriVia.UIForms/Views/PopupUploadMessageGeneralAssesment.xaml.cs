/*
 * A popup page whose content is defined in compiled XAML; the code-behind only builds that content
 * when constructed.
 */
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupUploadMessageGeneralAssesment : PopupPage
	{
		public PopupUploadMessageGeneralAssesment ()
		{
			// Loads the XAML-declared elements. Without this call the popup shows no content.
			InitializeComponent ();
		}
	}
}
