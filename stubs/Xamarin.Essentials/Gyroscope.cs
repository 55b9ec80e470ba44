// Stand-in for Xamarin.Essentials.Gyroscope: the device's gyroscope, stopped unless started.
namespace Xamarin.Essentials
{
    public static class Gyroscope
    {
        public static bool IsMonitoring { get; private set; }

        public static void Stop()
        {
            IsMonitoring = false;
        }
    }
}
