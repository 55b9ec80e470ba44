/*
 * Gives the page a list-row template that shows each item as a 25-unit row holding one white
 * label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    public partial class EditAssessmentPage : ContentPage
    {
        #region Attributes
        private readonly DataTemplate InfoGTemplate = new DataTemplate(() =>
        {
            Label label = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 14,
                TextColor = Color.White
            };

            // The path is resolved against each cell's BindingContext, so bound items need an
            // InfoGSamplePlot property to show text.
            label.SetBinding(Label.TextProperty, "InfoGSamplePlot");

            return new ViewCell
            {
                Height = 25,
                View = label
            };
        });
        #endregion
    }
}
