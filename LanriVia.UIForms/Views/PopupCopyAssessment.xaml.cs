/*
 * Popup page that loads its XAML layout and stops its start date picker from offering past dates.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupCopyAssessment : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupCopyAssessment()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which assigns startDatePicker from the XAML.
            startDatePicker.MinimumDate = DateTime.Now;
        }
    }
}
