/*
 * Builds, in code, the two item templates used by the assessment edit page: one for organism list
 * rows and one for carousel images. Each factory returns a DataTemplate whose lambda runs once per
 * item and creates fresh views. Those views bind by string path to the item's own properties, so a
 * renamed item property leaves its view blank without any error.
 */
using LanriVia.UIForms.ViewModels;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    public partial class EditAssessmentPage : ContentPage
    {
        /// <summary>
        /// Each row holds three labels side by side, and each label spans both 15-unit rows, so the
        /// rows only fix the cell's height at 30.
        /// </summary>
        private static DataTemplate CreateOrganismCellTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(5, 0, 5, 0)
                };
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
                // Star widths of 8, 2 and 2 split the width two thirds, one sixth and one sixth.
                // For example, 300 units less 10 of padding leaves 290, giving about 193, 48 and
                // 48.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

                var displayLabel = new Label
                {
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.White
                };
                Grid.SetRow(displayLabel, 0);
                Grid.SetRowSpan(displayLabel, 2);
                Grid.SetColumn(displayLabel, 0);
                // The format adds a leading space, so a value "A" shows as " A".
                displayLabel.SetBinding(Label.TextProperty, "DisplayData", stringFormat: " {0}");
                grid.Children.Add(displayLabel);

                var gsLabel = new Label
                {
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.White
                };
                Grid.SetRow(gsLabel, 0);
                Grid.SetRowSpan(gsLabel, 2);
                Grid.SetColumn(gsLabel, 1);
                gsLabel.SetBinding(Label.TextProperty, "Gs", stringFormat: " {0}");
                var gsTap = new TapGestureRecognizer();
                // This path is resolved on the row item, so each item must expose the command
                // itself. Only a tap on this label invokes it.
                gsTap.SetBinding(TapGestureRecognizer.CommandProperty, "ChangeGsOrganism");
                gsLabel.GestureRecognizers.Add(gsTap);
                grid.Children.Add(gsLabel);

                var valueLabel = new Label
                {
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.White,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetRow(valueLabel, 0);
                Grid.SetRowSpan(valueLabel, 2);
                Grid.SetColumn(valueLabel, 2);
                // Tail truncation keeps a long value on one line within its narrow column and ends
                // it with an ellipsis.
                valueLabel.SetBinding(Label.TextProperty, "ValueComb", stringFormat: " {0}");
                grid.Children.Add(valueLabel);

                return new ViewCell { View = grid };
            });
        }

        /// <summary>
        /// Each carousel item shows its image in a star-sized row below an empty fixed 20-unit row.
        /// </summary>
        private static DataTemplate CreateCarouselImageTemplate()
        {
            return new DataTemplate(() =>
            {
                var stack = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical
                };

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // AspectFit scales the picture to fit inside the 750-unit request without cropping
                // it.
                var image = new Image
                {
                    HeightRequest = 750,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetRow(image, 1);
                // Rotation is taken from the item in degrees, so each image can be turned on its
                // own.
                image.SetBinding(VisualElement.RotationProperty, "Rotation");
                image.SetBinding(Image.SourceProperty, "ImageCarr");
                var imageTap = new TapGestureRecognizer();
                // The tap command comes from the item, not the page.
                imageTap.SetBinding(TapGestureRecognizer.CommandProperty, "TapCommand");
                image.GestureRecognizers.Add(imageTap);
                grid.Children.Add(image);

                stack.Children.Add(grid);
                // A plain view is returned rather than a ViewCell, unlike the row template.
                return stack;
            });
        }
    }
}
