/*
 * Builds the row template for the crop list: each crop item becomes a `ViewCell` holding a one-row
 * grid, wrapped in a padded grey horizontal `StackLayout`. The grid shows the crop name and its Gs
 * from and Gs to values. Tapping either Gs label runs the item's `ChangeGsCrop` command. A warning
 * icon shows only while `ChangeComb` is true and runs `ShowMessage` when tapped, and an add icon,
 * whose image comes from the item, runs `GoAddOrg`.
 */
using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    public partial class EditAssessmentPage : ContentPage
    {
        private static DataTemplate CreateCropItemTemplate()
        {
            // The lambda runs once for each cell the list creates, so every cell gets its own
            // controls and tap recognizers. The bindings set no `Source`, so they resolve against
            // that cell's item as its `BindingContext`.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // One fixed row of height 35, and every child below is placed in row 0.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                // Star widths split what the add icon's column (its 40) leaves in a 5:4:3:1 ratio:
                // of 13 parts on a 430-wide grid, the name gets 150, Gs from 120, Gs to 90, and the
                // warning icon column 30.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // This fifth column is sized by its content, so it takes the add icon's requested
                // width before the star columns share what remains.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameLabel = new Label
                {
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Black
                };
                // The leading space in the format sets the name off from the cell edge, so an item
                // named Maize shows as " Maize".
                nameLabel.SetBinding(Label.TextProperty, new Binding("name", stringFormat: " {0}"));
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 0);
                grid.Children.Add(nameLabel);

                var gsFromLabel = new Label
                {
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                // A `GsFrom` of 3 is shown as "Gs from: 3".
                gsFromLabel.SetBinding(Label.TextProperty, new Binding("GsFrom", stringFormat: "Gs from: {0}"));
                var gsFromTap = new TapGestureRecognizer();
                // No `CommandParameter` is set, so the command runs with a null parameter.
                gsFromTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeGsCrop"));
                gsFromLabel.GestureRecognizers.Add(gsFromTap);
                Grid.SetRow(gsFromLabel, 0);
                Grid.SetColumn(gsFromLabel, 1);
                grid.Children.Add(gsFromLabel);

                var gsToLabel = new Label
                {
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                gsToLabel.SetBinding(Label.TextProperty, new Binding("GsTo", stringFormat: " Gs to: {0}"));
                var gsToTap = new TapGestureRecognizer();
                // This binds to the same command as the Gs from label, so a tap on either label
                // has the same effect.
                gsToTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeGsCrop"));
                gsToLabel.GestureRecognizers.Add(gsToTap);
                Grid.SetRow(gsToLabel, 0);
                Grid.SetColumn(gsToLabel, 2);
                grid.Children.Add(gsToLabel);

                var warningImage = new Image
                {
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 30,
                    Source = "ic_warning.png"
                };
                // The bound value decides visibility. While the icon is hidden it takes no taps,
                // so `ShowMessage` can only run while `ChangeComb` is true.
                warningImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("ChangeComb"));
                var warningTap = new TapGestureRecognizer();
                warningTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ShowMessage"));
                warningImage.GestureRecognizers.Add(warningTap);
                Grid.SetRow(warningImage, 0);
                Grid.SetColumn(warningImage, 3);
                grid.Children.Add(warningImage);

                var addOrgImage = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 40
                };
                // Unlike the warning icon's fixed file, this image source comes from the item, so
                // each row can show a different icon.
                addOrgImage.SetBinding(Image.SourceProperty, new Binding("IconAddOrgPre"));
                var addOrgTap = new TapGestureRecognizer();
                addOrgTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoAddOrg"));
                addOrgImage.GestureRecognizers.Add(addOrgTap);
                Grid.SetRow(addOrgImage, 0);
                Grid.SetColumn(addOrgImage, 4);
                grid.Children.Add(addOrgImage);

                // Padding of 5 on every side and a light grey background frame the grid in each
                // row.
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(5),
                    BackgroundColor = Color.FromRgb(230, 230, 230)
                };
                stack.Children.Add(grid);

                return new ViewCell { View = stack };
            });
        }
	}
}
