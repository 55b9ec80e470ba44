// Stand-in for Plugin.Media (Xam.Plugin.Media): video capture only. The host sets CrossMedia.Current to its own
// camera; the default one has no camera and answers as a cancelled capture (null).
using System;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class StoreVideoOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public interface IMedia
    {
        Task<MediaFile> TakeVideoAsync(StoreVideoOptions options);
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; set; } = new NoCamera();

        private class NoCamera : IMedia
        {
            public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options)
            {
                return Task.FromResult<MediaFile>(null);
            }
        }
    }
}
