/*
 * Builds the trials screen in code: an overflow menu of commands, a header row of letter filters
 * with a year label and search icon, then a search bar above a pull-to-refresh list of trials. The
 * page binds to the Locator's Main, and the toolbar items, header and list each resolve their
 * paths against its Trials, so taps and menu entries only name commands and the view model
 * supplies the behaviour. The header grid has twelve star columns: M and the year get three
 * shares, the rest one each, so the letters T to V fill columns 0 to 9.
 */
using LanriVia.UIForms.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace LanriVia.UIForms.Views
{
    public partial class TrialsPage : ContentPage
    {
        /// <summary>
        /// Shared by the header background and the text of the letter filters, so the letters read
        /// as cut-outs of the header colour.
        /// </summary>
        private static readonly Color HeaderColor = Color.FromRgb(101, 172, 30);

        private SearchBar SearchBar;

        /// <summary>
        /// Builds the page in code; the page binds to "Main" on the Locator resource, and every
        /// bar, header and list below binds against its "Trials".
        /// </summary>
        private void InitializeComponent()
        {
            SetBinding(BindingContextProperty, new Binding("Main", source: Application.Current.Resources["Locator"]));
            NavigationPage.SetHasBackButton(this, false);
            BackgroundColor = Color.White;
            SetBinding(TitleProperty, new Binding("Trials.Training.Count", stringFormat: "SelraVan Field Trials ({0})"));

            var refreshItem = new ToolbarItem();
            refreshItem.SetBinding(BindingContextProperty, "Trials");
            refreshItem.SetBinding(MenuItem.CommandProperty, "commRefresh");
            refreshItem.IconImageSource = "ic_autorenew.png";
            ToolbarItems.Add(refreshItem);

            ToolbarItems.Add(CreateMenuItem("User/Teams", "commUserTeams"));
            ToolbarItems.Add(CreateMenuItem("Settings", "commSetting"));
            ToolbarItems.Add(CreateMenuItem("Predefined Evaluations", "comPredefinedEvaluations"));
            ToolbarItems.Add(CreateMenuItem("Download database", "commDonwloadBD"));
            ToolbarItems.Add(CreateMenuItem("Upload All Samples", "commUpload"));
            ToolbarItems.Add(CreateMenuItem("Upload All General Views", "commUploadGeneralViews"));
            ToolbarItems.Add(CreateMenuItem("Delete All Samples", "commDelete"));
            ToolbarItems.Add(CreateMenuItem("Delete All General Views", "commDeleteGenearlView"));
            ToolbarItems.Add(CreateMenuItem("Version", "commVersion"));
            ToolbarItems.Add(CreateMenuItem("Logout", "commLogout"));

            var root = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            root.SetBinding(BindingContextProperty, "Trials");

            var headerContainer = new StackLayout
            {
                Padding = new Thickness(5),
                BackgroundColor = Color.White
            };

            var header = new Grid
            {
                BackgroundColor = HeaderColor,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(8)
            };
            header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            foreach (var width in new[] { 1, 1, 3, 1, 1, 1, 1, 1, 1, 1, 3, 1 })
            {
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            }

            header.Children.Add(CreateFilterLabel("T", "IsTraining", "GoFilterType", false), 0, 0);
            header.Children.Add(CreateFilterLabel("A", "IsAssessment", "GoFilterType", false), 1, 0);
            header.Children.Add(CreateFilterLabel("M", "IsMixed", "GoFilterType", false), 2, 0);
            header.Children.Add(CreateFilterLabel("D", "VisibleD", "GoFilter", true), 3, 0);
            header.Children.Add(CreateFilterLabel("F", "VisibleF", "GoFilter", true), 4, 0);
            header.Children.Add(CreateFilterLabel("H", "VisibleH", "GoFilter", true), 5, 0);
            header.Children.Add(CreateFilterLabel("I", "VisibleI", "GoFilter", true), 6, 0);
            header.Children.Add(CreateFilterLabel("P", "VisibleP", "GoFilter", true), 7, 0);
            header.Children.Add(CreateFilterLabel("S", "VisibleS", "GoFilter", true), 8, 0);
            header.Children.Add(CreateFilterLabel("V", "VisibleV", "GoFilter", true), 9, 0);

            var yearLabel = new Label
            {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White
            };
            yearLabel.SetBinding(Label.TextProperty, "YearSel");
            AddTapCommand(yearLabel, "GoChangeYear");
            header.Children.Add(yearLabel, 10, 0);

            var searchIcon = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 20
            };
            searchIcon.SetBinding(Image.SourceProperty, "IconFind");
            AddTapCommand(searchIcon, "seeSearch");
            header.Children.Add(searchIcon, 11, 0);

            headerContainer.Children.Add(header);
            root.Children.Add(headerContainer);

            var listContainer = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Padding = new Thickness(4)
            };

            SearchBar = new SearchBar
            {
                StyleId = "SearchBar",
                BackgroundColor = Color.White,
                Placeholder = "Search items..."
            };
            SearchBar.TextChanged += Handle_TextChanged;
            SearchBar.SetBinding(SearchBar.TextProperty, "Search");
            SearchBar.SetBinding(SearchBar.SearchCommandProperty, "SearchCommand");
            SearchBar.SetBinding(SearchBar.SearchCommandParameterProperty, new Binding("Text", source: SearchBar));
            SearchBar.SetBinding(IsVisibleProperty, "IsVisibleSearch");
            listContainer.Children.Add(SearchBar);

            var trialsList = new ListView
            {
                HasUnevenRows = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            trialsList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing", BindingMode.TwoWay);
            trialsList.SetBinding(ListView.ItemsSourceProperty, "Training");
            trialsList.SetBinding(ListView.SelectedItemProperty, "SelectedItemTrial", BindingMode.TwoWay);
            trialsList.ItemTemplate = new DataTemplate(CreateTrialCell);
            listContainer.Children.Add(trialsList);

            root.Children.Add(listContainer);

            Content = root;
        }

        /// <summary>
        /// Makes an overflow menu entry whose text is fixed here; only the command comes from the
        /// view model.
        /// </summary>
        private static ToolbarItem CreateMenuItem(string text, string commandPath)
        {
            var item = new ToolbarItem
            {
                Order = ToolbarItemOrder.Secondary,
                Text = text
            };
            // Menu items take "Trials" as their own context, since the command paths name members
            // of it.
            item.SetBinding(BindingContextProperty, "Trials");
            item.SetBinding(MenuItem.CommandProperty, commandPath);
            return item;
        }

        /// <summary>
        /// highlighted picks the style: false for the type letters T, A and M, true for the
        /// category letters D to V; each letter is hidden while its visiblePath flag is false.
        /// </summary>
        private static Label CreateFilterLabel(string text, string visiblePath, string commandPath, bool highlighted)
        {
            var label = new Label
            {
                WidthRequest = 20,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = highlighted ? LayoutOptions.Center : LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = highlighted ? HeaderColor : Color.White,
                Text = text
            };
            // Category letters get a white box so the header colour stays readable; type letters
            // stay white on the header.
            if (highlighted)
            {
                label.BackgroundColor = Color.White;
            }
            label.SetBinding(IsVisibleProperty, visiblePath);
            AddTapCommand(label, commandPath);
            return label;
        }

        private static void AddTapCommand(View view, string commandPath)
        {
            var tap = new TapGestureRecognizer();
            // The gesture inherits the label's context, so the path resolves against "Trials".
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            view.GestureRecognizers.Add(tap);
        }
    }
}
