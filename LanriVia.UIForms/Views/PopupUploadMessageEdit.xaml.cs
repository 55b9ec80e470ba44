/*
 * A popup page that builds its content from the paired XAML, compiled ahead of time, and adds no
 * code-behind logic.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using LanriVia.UIForms.ViewModels;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using LanriVia.Common.Models;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupUploadMessageEdit : PopupPage
    {
        public PopupUploadMessageEdit()
        {
            // Builds the controls declared in XAML, so any later code touching them must run after
            // this call.
            InitializeComponent();
        }

    }
}
