using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace LanriVia.UIForms.Services
{
    /// <summary>
    /// Records a video with the device camera through the media plugin; null when cancelled.
    /// </summary>
    public class CameraService
    {
        public async Task<MediaFile> TakeVideo()
        {
            return await CrossMedia.Current.TakeVideoAsync(new StoreVideoOptions
            {
                Directory = "Videos",
                Name = "video.mp4"
            });
        }
    }
}
