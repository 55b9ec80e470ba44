// Stand-in for Plugin.MediaManager.Forms: VideoView with the properties the XAML sets. The text device shows its source.
using Xamarin.Forms;

namespace MediaManager.Video
{
    public enum VideoAspectMode
    {
        None,
        AspectFit,
        AspectFill
    }
}

namespace MediaManager.Forms
{
    /// <summary>
    /// This VideoView only holds the values bound to it. Nothing here loads or plays Source, unlike
    /// the plugin's VideoView.
    /// </summary>
    public class VideoView : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(object), typeof(VideoView));

        public static readonly BindableProperty VideoAspectProperty =
            BindableProperty.Create(nameof(VideoAspect), typeof(Video.VideoAspectMode), typeof(VideoView), Video.VideoAspectMode.AspectFit);

        public static readonly BindableProperty ShowControlsProperty =
            BindableProperty.Create(nameof(ShowControls), typeof(bool), typeof(VideoView), true);

        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Video.VideoAspectMode VideoAspect
        {
            get { return (Video.VideoAspectMode)GetValue(VideoAspectProperty); }
            set { SetValue(VideoAspectProperty, value); }
        }

        public bool ShowControls
        {
            get { return (bool)GetValue(ShowControlsProperty); }
            set { SetValue(ShowControlsProperty, value); }
        }
    }
}
