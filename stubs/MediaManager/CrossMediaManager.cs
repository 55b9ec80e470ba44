// Stand-in for Plugin.MediaManager: the player behind the video views. The text device plays nothing,
// so playing, pausing and stopping have nothing to do.
using System.Threading.Tasks;

namespace MediaManager
{
    public interface IMediaManager
    {
        Task Stop();

        Task Play();

        Task Pause();
    }

    public static class CrossMediaManager
    {
        public static IMediaManager Current { get; } = new MediaManagerImplementation();

        class MediaManagerImplementation : IMediaManager
        {
            public Task Stop() => Task.CompletedTask;

            public Task Play() => Task.CompletedTask;

            public Task Pause() => Task.CompletedTask;
        }
    }
}
