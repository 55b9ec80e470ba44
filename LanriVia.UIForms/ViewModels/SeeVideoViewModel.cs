/*
 * Drives playback of a single video through CrossMediaManager and lets the user delete it only
 * when the page was opened for a video still to be uploaded. The play/pause flag and icon start in
 * the playing state. Leaving by back or by delete stops playback first. A delete also removes the
 * file through DataService and then calls addDataCarosuel on the edit assessment view model.
 */
using System.ComponentModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Services;
using MediaManager;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the video page: the video file shown, play/pause, and deleting it while it is still to be uploaded.
    /// </summary>
    public class SeeVideoViewModel : INotifyPropertyChanged
    {
        private DataService dataService;
        private bool forUpload;
        /// <summary>
        /// Starts true with the pause icon; PlayStop flips the flag only after the player call
        /// returns, keeping the flag and the icon in step.
        /// </summary>
        private bool isPlaying = true;
        private string srcIconPlayPause = "ic_pause.png";

        public event PropertyChangedEventHandler PropertyChanged;

        public string VideoSource { get; private set; }

        public string SrcIconPlayPause
        {
            get { return srcIconPlayPause; }
            set { srcIconPlayPause = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SrcIconPlayPause))); }
        }

        /// <summary>
        /// The delete icon only for a video not uploaded yet.
        /// </summary>
        public string SrcIconDelete { get; private set; }

        public ICommand PlayStopCommand => new RelayCommand(PlayStop);
        public ICommand DeleteVideoCommand => new RelayCommand(DeleteVideo);
        public ICommand commBack => new RelayCommand(GoBack);

        public SeeVideoViewModel(string videoPath, bool forUpload)
        {
            this.dataService = new DataService();
            this.VideoSource = videoPath;
            this.forUpload = forUpload;
            this.SrcIconDelete = forUpload ? "ic_delete_green.png" : "";
        }

        private async void PlayStop()
        {
            if (isPlaying)
            {
                await CrossMediaManager.Current.Pause();
                SrcIconPlayPause = "ic_play_arrow.png";
            }
            else
            {
                await CrossMediaManager.Current.Play();
                SrcIconPlayPause = "ic_pause.png";
            }
            isPlaying = !isPlaying;
        }

        private async void DeleteVideo()
        {
            // The command also exists for a video not meant for upload, whose delete icon is
            // empty; this check makes it do nothing in that case.
            if (!forUpload)
            {
                return;
            }
            if (!await Application.Current.MainPage.DisplayAlert("Delete Video", "Do you want to delete this Video?", "Yes", "No"))
            {
                return;
            }
            // Stopped before deleting; the page is then closed and the assessment's carousel
            // rebuilt through addDataCarosuel.
            await CrossMediaManager.Current.Stop();
            await dataService.DeleteVideo(VideoSource);
            await Application.Current.MainPage.Navigation.PopAsync(false);
            await MainViewModel.GetInstance().EditAssessment.addDataCarosuel();
        }

        private async void GoBack()
        {
            await CrossMediaManager.Current.Stop();
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }
    }
}
