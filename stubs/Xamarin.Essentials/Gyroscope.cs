// Stand-in for Xamarin.Essentials.Gyroscope: the device's gyroscope. The phone lies still, so once started
// it reports no turning (no readings).
using System;
using System.Numerics;

namespace Xamarin.Essentials
{
    public enum SensorSpeed
    {
        Default,
        UI,
        Game,
        Fastest
    }

    public class GyroscopeData
    {
        public GyroscopeData(Vector3 angularVelocity)
        {
            AngularVelocity = angularVelocity;
        }

        public Vector3 AngularVelocity { get; }
    }

    public class GyroscopeChangedEventArgs : EventArgs
    {
        public GyroscopeChangedEventArgs(GyroscopeData reading)
        {
            Reading = reading;
        }

        public GyroscopeData Reading { get; }
    }

#pragma warning disable CS0067 // the still phone raises no readings
    public static class Gyroscope
    {
        public static bool IsMonitoring { get; private set; }

        public static event EventHandler<GyroscopeChangedEventArgs> ReadingChanged;

        /// <summary>
        /// A second Start just leaves monitoring on, while Xamarin.Essentials throws
        /// InvalidOperationException; the speed is ignored.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed)
        {
            IsMonitoring = true;
        }

        public static void Stop()
        {
            IsMonitoring = false;
        }
    }
}
