/*
 * Builds one list cell for a trial as a Xamarin.Forms view tree, with every shown value coming
 * from bindings to the cell's BindingContext. A grid of five fixed rows and three proportional
 * columns holds eight labels, and a rounded white frame wraps the grid. The code label and the
 * chat badge share one accent color read from HeaderColor. Each call returns a new cell with its
 * own controls.
 */
using LanriVia.Common.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views {
    public partial class TrialsPage : ContentPage {

        /// <summary>
        /// Nothing here reads data; the labels stay empty until a BindingContext exposing Code,
        /// Title, StringCrops, UseChat, StringOrganisms, NumPlots, NumImages and NumAssessments is
        /// set on the cell.
        /// </summary>
        private static ViewCell CreateTrialCell() {
            // Read once so the code text and the chat badge background get the same color.
            var accentColor = HeaderColor;

            var grid = new Grid();
            // Five rows of 18 units each fix the grid height at 90 units plus row spacing; the
            // 14-point labels must fit 18 units, and longer text is cut only where TailTruncation
            // is set.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            // Star weights 3:4:3 split the width 30%, 40% and 30%; a 300-unit width before spacing
            // gives 90, 120 and 90, and the row-4 counters follow these columns.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

            var codeLabel = new Label {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = accentColor
            };
            Grid.SetRow(codeLabel, 0);
            // Spanning all three columns gives the code the whole row.
            Grid.SetColumnSpan(codeLabel, 3);
            Grid.SetColumn(codeLabel, 0);
            // The "{0}" format turns the bound value into its plain string form.
            codeLabel.SetBinding(Label.TextProperty, new Binding("Code", stringFormat: "{0}"));
            grid.Children.Add(codeLabel);

            var titleLabel = new Label {
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#717171")
            };
            Grid.SetRow(titleLabel, 1);
            Grid.SetColumnSpan(titleLabel, 3);
            Grid.SetColumn(titleLabel, 0);
            // The title spans the full width and ends in an ellipsis when too long.
            titleLabel.SetBinding(Label.TextProperty, new Binding("Title", stringFormat: "{0}"));
            grid.Children.Add(titleLabel);

            var cropsLabel = new Label {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            Grid.SetRow(cropsLabel, 2);
            // Crops spans only columns 0 and 1, about 70% of the width, so column 2 of the same
            // row stays free for the chat badge.
            Grid.SetColumnSpan(cropsLabel, 2);
            Grid.SetColumn(cropsLabel, 0);
            cropsLabel.SetBinding(Label.TextProperty, new Binding("StringCrops", stringFormat: "Crop: {0}"));
            grid.Children.Add(cropsLabel);

            // Sized 20 by 20 with a filled background and centered white text, this forms a small
            // square badge, and End alignment pins it to the right edge of its column.
            var chatLabel = new Label {
                WidthRequest = 20,
                HeightRequest = 20,
                BackgroundColor = accentColor,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White
            };
            Grid.SetRow(chatLabel, 2);
            Grid.SetColumn(chatLabel, 2);
            // No format or converter is given, so the badge shows the UseChat value's default
            // string form.
            chatLabel.SetBinding(Label.TextProperty, new Binding("UseChat"));
            grid.Children.Add(chatLabel);

            var organismsLabel = new Label {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            Grid.SetRow(organismsLabel, 3);
            // Organisms takes the full width because it has no badge beside it.
            Grid.SetColumnSpan(organismsLabel, 3);
            Grid.SetColumn(organismsLabel, 0);
            organismsLabel.SetBinding(Label.TextProperty, new Binding("StringOrganisms", stringFormat: "Organism: {0}"));
            grid.Children.Add(organismsLabel);

            var plotsLabel = new Label {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            // Plots, images and assessments each take one column of the last row; their label text
            // comes only from the format prefix and the bound count.
            Grid.SetRow(plotsLabel, 4);
            Grid.SetColumn(plotsLabel, 0);
            plotsLabel.SetBinding(Label.TextProperty, new Binding("NumPlots", stringFormat: "N. plots: {0}"));
            grid.Children.Add(plotsLabel);

            var imagesLabel = new Label {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            Grid.SetRow(imagesLabel, 4);
            Grid.SetColumn(imagesLabel, 1);
            imagesLabel.SetBinding(Label.TextProperty, new Binding("NumImages", stringFormat: "N. images: {0}"));
            grid.Children.Add(imagesLabel);

            var assessmentsLabel = new Label {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            Grid.SetRow(assessmentsLabel, 4);
            Grid.SetColumn(assessmentsLabel, 2);
            assessmentsLabel.SetBinding(Label.TextProperty, new Binding("NumAssessments", stringFormat: "N. eval.: {0}"));
            grid.Children.Add(assessmentsLabel);

            // The frame adds the rounded corners, shadow and white background, and its 1-unit
            // margin keeps its edge inside the cell bounds.
            var frame = new Frame {
                CornerRadius = 20,
                HasShadow = true,
                BackgroundColor = Color.White,
                Margin = new Thickness(1),
                Content = grid
            };

            // The frame is the cell's root view.
            return new ViewCell { View = frame };
        }
    }
}
