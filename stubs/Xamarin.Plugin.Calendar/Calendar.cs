// Stand-in for Xamarin.Plugin.Calendar: the Calendar view with the properties the XAML sets, EventCollection,
// and the enums the XAML names. It shows its header template (BindingContext = the calendar) with the month
// commands; the text device shows the selected date and the days with events, and sets SelectedDate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Plugin.Calendar.Enums;
using Xamarin.Plugin.Calendar.Models;

namespace Xamarin.Plugin.Calendar.Models
{
    public class EventCollection : Dictionary<DateTime, ICollection>
    {
    }
}

namespace Xamarin.Plugin.Calendar.Enums
{
    public enum DaysTitleMaxLength
    {
        None,
        OneChar,
        TwoChars,
        ThreeChars
    }

    public enum EventIndicatorType
    {
        BottomDot,
        TopDot,
        Background,
        BackgroundFull
    }
}

namespace Xamarin.Plugin.Calendar.Controls
{
    public class Calendar : ContentView
    {
        public static readonly BindableProperty SelectedDateProperty =
            BindableProperty.Create(nameof(SelectedDate), typeof(DateTime?), typeof(Calendar), null, BindingMode.TwoWay);

        public static readonly BindableProperty EventsProperty =
            BindableProperty.Create(nameof(Events), typeof(EventCollection), typeof(Calendar), null);

        public static readonly BindableProperty MonthYearProperty =
            BindableProperty.Create(nameof(MonthYear), typeof(DateTime), typeof(Calendar), DateTime.Today, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((Calendar)b).OnMonthYearChanged());

        public static readonly BindableProperty HeaderSectionTemplateProperty =
            BindableProperty.Create(nameof(HeaderSectionTemplate), typeof(DataTemplate), typeof(Calendar), null,
                propertyChanged: (b, o, n) => ((Calendar)b).ShowHeader());

        public static readonly BindableProperty HeaderSectionVisibleProperty =
            BindableProperty.Create(nameof(HeaderSectionVisible), typeof(bool), typeof(Calendar), true,
                propertyChanged: (b, o, n) => ((Calendar)b).ShowHeader());

        public Calendar()
        {
            PrevMonthCommand = new Command(() => MonthYear = MonthYear.AddMonths(-1));
            NextMonthCommand = new Command(() => MonthYear = MonthYear.AddMonths(1));
        }

        public DateTime? SelectedDate
        {
            get { return (DateTime?)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public EventCollection Events
        {
            get { return (EventCollection)GetValue(EventsProperty); }
            set { SetValue(EventsProperty, value); }
        }

        public DateTime MonthYear
        {
            get { return (DateTime)GetValue(MonthYearProperty); }
            set { SetValue(MonthYearProperty, value); }
        }

        public DataTemplate HeaderSectionTemplate
        {
            get { return (DataTemplate)GetValue(HeaderSectionTemplateProperty); }
            set { SetValue(HeaderSectionTemplateProperty, value); }
        }

        public bool HeaderSectionVisible
        {
            get { return (bool)GetValue(HeaderSectionVisibleProperty); }
            set { SetValue(HeaderSectionVisibleProperty, value); }
        }

        // Bound by the header template.
        public ICommand PrevMonthCommand { get; }
        public ICommand NextMonthCommand { get; }
        public string MonthText => CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(MonthYear.Month);
        public int Year => MonthYear.Year;

        // Look of the calendar grid; the text device draws no grid.
        public bool FooterSectionVisible { get; set; } = true;
        public bool AnimateCalendar { get; set; } = true;
        public bool ShowYearPicker { get; set; } = true;
        /// <summary>
        /// In the plugin these look settings are bindable properties. Here they are plain
        /// properties, so only literal values can be set on them.
        /// </summary>
        public float DayViewCornerRadius { get; set; }
        public double DayViewSize { get; set; }
        public Color DaysTitleColor { get; set; }
        public double DaysTitleHeight { get; set; }
        public DaysTitleMaxLength DaysTitleMaximumLength { get; set; }
        public Color DeselectedDayTextColor { get; set; }
        public bool DisableSwipeDetection { get; set; }
        public Color EventIndicatorColor { get; set; }
        public Color EventIndicatorSelectedColor { get; set; }
        public Color EventIndicatorSelectedTextColor { get; set; }
        public Color EventIndicatorTextColor { get; set; }
        public EventIndicatorType EventIndicatorType { get; set; }
        public Color MonthLabelColor { get; set; }
        public Color SelectedDateColor { get; set; }
        public string SelectedDateTextFormat { get; set; } = "d MMM yyyy";
        public Color SelectedDayBackgroundColor { get; set; }
        public Color SelectedDayTextColor { get; set; }
        public Color SelectedTodayTextColor { get; set; }
        public bool SwipeToChangeMonthEnabled { get; set; }
        public bool SwipeUpToHideEnabled { get; set; }
        public Color TodayFillColor { get; set; }
        public Color TodayOutlineColor { get; set; }
        public Color TodayTextColor { get; set; }
        public Color YearLabelColor { get; set; }

        void OnMonthYearChanged()
        {
            OnPropertyChanged(nameof(MonthText));
            OnPropertyChanged(nameof(Year));
        }

        void ShowHeader()
        {
            // Content is only the header template's view, bound to the calendar, or nothing when
            // the header is hidden or has no template. Unlike the plugin, no month grid, day
            // titles or event indicators are ever built.
            var header = HeaderSectionVisible ? HeaderSectionTemplate?.CreateContent() as View : null;
            if (header != null)
            {
                header.BindingContext = this;
            }
            Content = header;
        }
    }
}
