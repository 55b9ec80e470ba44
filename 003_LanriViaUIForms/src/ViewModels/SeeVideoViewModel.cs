using System.ComponentModel;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the video page: the video file shown, and whether it is still to be uploaded.
    /// </summary>
    public class SeeVideoViewModel : INotifyPropertyChanged
    {
        private bool forUpload;

        public event PropertyChangedEventHandler PropertyChanged;

        public string VideoSource { get; private set; }

        public SeeVideoViewModel(string imageSor, bool forUpload)
        {
            this.VideoSource = imageSor;
            this.forUpload = forUpload;
        }
    }
}
