// Stand-in for Plugin.MediaManager: the player behind the video views. The text device plays nothing,
// so there is never anything to stop.
using System.Threading.Tasks;

namespace MediaManager
{
    public interface IMediaManager
    {
        Task Stop();
    }

    public static class CrossMediaManager
    {
        public static IMediaManager Current { get; } = new MediaManagerImplementation();

        class MediaManagerImplementation : IMediaManager
        {
            public Task Stop() => Task.CompletedTask;
        }
    }
}
