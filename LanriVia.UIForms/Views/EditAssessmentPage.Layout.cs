/*
 * Builds the assessment-editing screen in code: toolbar commands, a header, notes, sample and
 * assessment lists and an image carousel, bound mostly against EditAssessment and its
 * DateAssessment.
 */
using System.Collections.Generic;
using CarouselView.FormsPlugin.Abstractions;
using Xamarin.Forms;

namespace LanriVia.UIForms.Views
{
    public partial class EditAssessmentPage : ContentPage
    {
        private DatePicker startDatePicker;
        private Editor EditorNotes;

        /// <summary>
        /// Builds the page in code; bindings resolve against Locator's Main, then EditAssessment.
        /// </summary>
        private void InitializeComponent()
        {
            void AddTapCommand(View view, string commandPath)
            {
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
                view.GestureRecognizers.Add(tap);
            }

            Color IosGreen()
            {
                return new OnPlatform<Color>
                {
                    Platforms =
                    {
                        new On { Platform = new List<string> { Device.iOS }, Value = Color.FromHex("#65AC1E") }
                    }
                };
            }

            ToolbarItem AddToolbarItem(string commandPath)
            {
                var item = new ToolbarItem();
                item.SetBinding(BindingContextProperty, "EditAssessment");
                item.SetBinding(MenuItem.CommandProperty, commandPath);
                return item;
            }

            SetBinding(BindingContextProperty, new Binding("Main", source: Application.Current.Resources["Locator"]));
            this.SetValue(NavigationPage.HasBackButtonProperty, false);

            var titleLabel = new Label
            {
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            titleLabel.SetBinding(BindingContextProperty, "EditAssessment");
            titleLabel.SetBinding(Label.TextProperty, "TxtTitle");
            NavigationPage.SetTitleView(this, titleLabel);

            var uploadItem = AddToolbarItem("comUpload");
            uploadItem.SetBinding(MenuItem.IconProperty, "IconUpload");
            ToolbarItems.Add(uploadItem);

            var combinationItem = AddToolbarItem("comCombination");
            combinationItem.SetBinding(MenuItem.IconProperty, "IconCombination");
            ToolbarItems.Add(combinationItem);

            var cameraItem = AddToolbarItem("goCamera");
            cameraItem.SetBinding(MenuItem.IconProperty, "IconCamara");
            ToolbarItems.Add(cameraItem);

            var changeSampleItem = AddToolbarItem("CommChangeSampleGeneral");
            changeSampleItem.Order = ToolbarItemOrder.Secondary;
            changeSampleItem.SetBinding(MenuItem.TextProperty, "TxtChangeSamGen");
            ToolbarItems.Add(changeSampleItem);

            var samplesDetailsItem = AddToolbarItem("CommSamplesDetails");
            samplesDetailsItem.Order = ToolbarItemOrder.Secondary;
            samplesDetailsItem.Text = "Samples details";
            ToolbarItems.Add(samplesDetailsItem);

            var settingsItem = AddToolbarItem("CommSetting");
            settingsItem.Order = ToolbarItemOrder.Secondary;
            settingsItem.Text = "Settings";
            ToolbarItems.Add(settingsItem);

            var uploadSamplesItem = AddToolbarItem("commUpdateImages");
            uploadSamplesItem.Order = ToolbarItemOrder.Secondary;
            uploadSamplesItem.Text = "Upload All Samples";
            ToolbarItems.Add(uploadSamplesItem);

            var uploadGeneralViewsItem = AddToolbarItem("commUpdateGeneralViewsAssessment");
            uploadGeneralViewsItem.Order = ToolbarItemOrder.Secondary;
            uploadGeneralViewsItem.Text = "Upload All General Views";
            ToolbarItems.Add(uploadGeneralViewsItem);

            var deleteSamplesItem = AddToolbarItem("commDeleteImages");
            deleteSamplesItem.Order = ToolbarItemOrder.Secondary;
            deleteSamplesItem.Text = "Delete All Samples";
            ToolbarItems.Add(deleteSamplesItem);

            var deleteGeneralViewsItem = AddToolbarItem("commDeleteGenearlView");
            deleteGeneralViewsItem.Order = ToolbarItemOrder.Secondary;
            deleteGeneralViewsItem.Text = "Delete All General Views";
            ToolbarItems.Add(deleteGeneralViewsItem);

            // Header with trial code, assessment code, date and notes button
            var codeTrialLabel = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.White
            };
            Grid.SetRow(codeTrialLabel, 0);
            Grid.SetColumnSpan(codeTrialLabel, 6);
            codeTrialLabel.SetBinding(Label.TextProperty, new Binding("CodeTrial", stringFormat: " {0}"));

            var codeLabel = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(codeLabel, 1);
            Grid.SetColumn(codeLabel, 0);
            codeLabel.SetBinding(Label.TextDecorationsProperty, "Uline");
            codeLabel.SetBinding(Label.TextProperty, new Binding("Code", stringFormat: " {0}"));
            AddTapCommand(codeLabel, "SelectCode");

            var warningImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 30,
                Source = "ic_warning.png"
            };
            Grid.SetRow(warningImage, 1);
            Grid.SetColumn(warningImage, 1);
            warningImage.SetBinding(VisualElement.IsVisibleProperty, "SaveSer");
            AddTapCommand(warningImage, "ShowMessage");

            var dateLabel = new Label
            {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(dateLabel, 1);
            Grid.SetColumn(dateLabel, 2);
            Grid.SetColumnSpan(dateLabel, 2);
            dateLabel.SetBinding(VisualElement.IsVisibleProperty, "EnabledDateNote");
            dateLabel.SetBinding(Label.TextProperty, new Binding("EvDate", stringFormat: " {0:yyyy-MM-dd}"));

            startDatePicker = new DatePicker
            {
                StyleId = "startDatePicker",
                WidthRequest = 80,
                FontSize = 14,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = IosGreen()
            };
            startDatePicker.Unfocused += DateUnfocused;
            Grid.SetRow(startDatePicker, 1);
            Grid.SetColumn(startDatePicker, 2);
            Grid.SetColumnSpan(startDatePicker, 2);
            startDatePicker.SetBinding(VisualElement.IsVisibleProperty, "EnabledDate");
            startDatePicker.SetBinding(DatePicker.DateProperty, new Binding("EvDate", stringFormat: " {0:yyyy-MM-dd}"));

            var notesImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 40,
                Source = "ic_comment"
            };
            Grid.SetRow(notesImage, 1);
            Grid.SetColumn(notesImage, 5);
            AddTapCommand(notesImage, "NotesCommand");

            var headerGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(30) },
                    new RowDefinition { Height = new GridLength(40) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { codeTrialLabel, codeLabel, warningImage, dateLabel, startDatePicker, notesImage }
            };

            // Notes
            var saveNotesButton = new Button
            {
                Text = "SAVE",
                WidthRequest = 70,
                TextColor = Color.White,
                BorderRadius = 15,
                BackgroundColor = Color.FromHex("#65AC1E")
            };
            saveNotesButton.SetBinding(VisualElement.IsVisibleProperty, "EnabledDate");
            saveNotesButton.SetBinding(Button.CommandProperty, "SaveNotesCommand");

            EditorNotes = new Editor
            {
                StyleId = "EditorNotes",
                TextColor = Color.Black,
                MaxLength = 250,
                BackgroundColor = Color.White,
                AutoSize = EditorAutoSizeOption.TextChanges,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Chat
            };
            EditorNotes.SetBinding(Editor.TextProperty, "Comment");
            EditorNotes.SetBinding(InputView.IsReadOnlyProperty, "NoteReadOnly");

            var notesLayout = new StackLayout
            {
                Children =
                {
                    new Frame
                    {
                        CornerRadius = 15,
                        BackgroundColor = Color.White,
                        HasShadow = true,
                        Margin = new Thickness(5),
                        Content = new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Margin = new Thickness(5),
                            Children =
                            {
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    Children =
                                    {
                                        new Label
                                        {
                                            Text = "Comments:",
                                            TextColor = Color.Black,
                                            BackgroundColor = Color.White,
                                            FontAttributes = FontAttributes.Bold,
                                            FontSize = 15,
                                            HorizontalOptions = LayoutOptions.StartAndExpand,
                                            VerticalOptions = LayoutOptions.Center
                                        },
                                        saveNotesButton
                                    }
                                },
                                EditorNotes
                            }
                        }
                    }
                }
            };
            notesLayout.SetBinding(VisualElement.IsVisibleProperty, "VisibleNotas");

            // Samples per plot
            var samplesPlotList = new ListView
            {
                HasUnevenRows = true,
                BackgroundColor = IosGreen(),
                ItemTemplate = InfoGTemplate
            };
            samplesPlotList.SetBinding(VisualElement.HeightRequestProperty, "HeightList");
            samplesPlotList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "GroupsSamplesPLot");
            samplesPlotList.SetBinding(ListView.SelectedItemProperty, "SelectedItemSamplePlot", BindingMode.TwoWay);

            // Grouped assessments
            var assessmentsList = new ListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsGroupingEnabled = true,
                BackgroundColor = IosGreen(),
                GroupHeaderTemplate = CreateCropItemTemplate(),
                ItemTemplate = CreateOrganismCellTemplate()
            };
            assessmentsList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "gropsAssessments");

            var dateAssessmentLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { headerGrid, notesLayout, samplesPlotList, assessmentsList }
            };
            dateAssessmentLayout.SetBinding(BindingContextProperty, "DateAssessment");

            var waitingIndicator = new ActivityIndicator
            {
                Color = Color.White
            };
            waitingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsWaiting", BindingMode.TwoWay);
            waitingIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsWaiting", BindingMode.TwoWay);

            var editLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex("#65AC1E"),
                Padding = new Thickness(8),
                Children = { waitingIndicator, dateAssessmentLayout }
            };
            editLayout.SetBinding(BindingContextProperty, "EditAssessment");

            var editScroll = new ScrollView
            {
                BackgroundColor = Color.FromHex("#65AC1E"),
                Content = editLayout
            };
            Grid.SetRow(editScroll, 0);

            // Carousel of sample images
            var plotLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextDecorations = TextDecorations.Underline,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetRow(plotLabel, 0);
            Grid.SetColumn(plotLabel, 0);
            plotLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleCarrusel", BindingMode.TwoWay);
            plotLabel.SetBinding(Label.TextProperty, new Binding("PlotCarrusel", stringFormat: "Plot: {0}"));
            AddTapCommand(plotLabel, "SelectPlotCarrusel");

            var treatLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetRow(treatLabel, 0);
            Grid.SetColumn(treatLabel, 1);
            treatLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleCarrusel", BindingMode.TwoWay);
            treatLabel.SetBinding(Label.TextProperty, new Binding("TreatCarrusel", stringFormat: "Treat.: {0}"));

            var sampleLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Start,
                TextDecorations = TextDecorations.Underline
            };
            Grid.SetRow(sampleLabel, 0);
            Grid.SetColumn(sampleLabel, 2);
            sampleLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleCarrusel", BindingMode.TwoWay);
            sampleLabel.SetBinding(Label.TextProperty, new Binding("SampleCarrusel", stringFormat: "Sample: {0}"));
            AddTapCommand(sampleLabel, "SelectSampleCarrusel");

            var prLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(prLabel, 0);
            Grid.SetColumn(prLabel, 3);
            prLabel.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleCarrusel", BindingMode.TwoWay);
            prLabel.SetBinding(Label.TextProperty, new Binding("PRCarrusel", stringFormat: "SSU/PR: {0}"));

            var generalImageLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(generalImageLabel, 0);
            Grid.SetColumnSpan(generalImageLabel, 4);
            Grid.SetColumn(generalImageLabel, 0);
            generalImageLabel.SetBinding(VisualElement.IsVisibleProperty, "IsGeneralImage", BindingMode.TwoWay);
            generalImageLabel.SetBinding(Label.TextProperty, new Binding("NumImageGen", stringFormat: "{0}"));

            var uploadImage = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 24,
                HeightRequest = 24
            };
            Grid.SetRow(uploadImage, 2);
            Grid.SetColumn(uploadImage, 0);
            Grid.SetColumnSpan(uploadImage, 4);
            uploadImage.SetBinding(Image.SourceProperty, "ImageUpload");

            var fullScreenImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 24,
                HeightRequest = 24
            };
            Grid.SetRow(fullScreenImage, 2);
            Grid.SetColumn(fullScreenImage, 3);
            fullScreenImage.SetBinding(Image.SourceProperty, "ImageFullScreen");
            AddTapCommand(fullScreenImage, "ChangeSizeCarCommand");

            var carousel = new CarouselViewControl
            {
                HeightRequest = 750,
                AnimateTransition = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = CreateCarouselImageTemplate()
            };
            Grid.SetColumnSpan(carousel, 4);
            Grid.SetColumn(carousel, 0);
            Grid.SetRow(carousel, 1);
            carousel.SetBinding(CarouselViewControl.ItemsSourceProperty, "MyDataSource");
            carousel.SetBinding(CarouselViewControl.PositionProperty, "MyPosition");

            var carouselGrid = new Grid
            {
                Padding = new Thickness(8),
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(20) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(24) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) }
                },
                Children = { plotLabel, treatLabel, sampleLabel, prLabel, generalImageLabel, uploadImage, fullScreenImage, carousel }
            };

            var carouselLayout = new StackLayout
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { carouselGrid }
            };
            carouselLayout.SetBinding(Grid.RowProperty, "RowCarrusel");
            carouselLayout.SetBinding(BindingContextProperty, "EditAssessment");
            carouselLayout.SetBinding(Grid.RowSpanProperty, "RowSpanCarrusel");
            carouselLayout.SetBinding(VisualElement.BackgroundColorProperty, "ColorCarrusel");

            this.Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(5),
                Children =
                {
                    new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                        },
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                        Children = { editScroll, carouselLayout }
                    }
                }
            };
        }
    }
}
