// Stand-in for Xamarin.Essentials.Connectivity: the device is on Wi-Fi with Internet access.
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public enum ConnectionProfile
    {
        Unknown,
        Bluetooth,
        Cellular,
        Ethernet,
        WiFi
    }

    public static class Connectivity
    {
        static ConnectionProfile[] profiles = { ConnectionProfile.WiFi };

        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => profiles;

        // Only tests call this (in-process, or through the device option --network), to put the device on another network.
        public static void SetNetwork(NetworkAccess access, params ConnectionProfile[] connectionProfiles)
        {
            NetworkAccess = access;
            profiles = connectionProfiles;
        }
    }
}
