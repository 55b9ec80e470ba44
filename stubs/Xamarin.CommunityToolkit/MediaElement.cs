// Stand-in for Xamarin.CommunityToolkit: MediaElement (the tutorial video) with the properties the XAML sets,
// and the namespaces the code imports but calls nothing from. The text device shows the source and plays nothing.
using System;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Core
{
    [TypeConverter(typeof(MediaSourceConverter))]
    public class MediaSource
    {
        public Uri Uri { get; set; }

        public static MediaSource FromUri(Uri uri) => new MediaSource { Uri = uri };

        public override string ToString() => Uri?.ToString();
    }

    public class MediaSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : MediaSource.FromUri(new Uri(value, UriKind.RelativeOrAbsolute));
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    /// <summary>
    /// Unlike the toolkit's MediaElement, which has Play, Pause and Stop methods and properties
    /// such as AutoPlay and Volume, this one holds only the source and the controls flag.
    /// </summary>
    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(Core.MediaSource), typeof(MediaElement));

        public static readonly BindableProperty ShowsPlaybackControlsProperty =
            BindableProperty.Create(nameof(ShowsPlaybackControls), typeof(bool), typeof(MediaElement), false);

        public Core.MediaSource Source
        {
            get { return (Core.MediaSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool ShowsPlaybackControls
        {
            get { return (bool)GetValue(ShowsPlaybackControlsProperty); }
            set { SetValue(ShowsPlaybackControlsProperty, value); }
        }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
    }
}

namespace Xamarin.CommunityToolkit.ExtensionMethods
{
    public static class ColorExtension
    {
    }
}
