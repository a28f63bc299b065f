// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity): only the members the app and the core call.
// IsConnected tells whether this machine has a network interface up; the host may switch the device off line.
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }

    public class Connectivity
    {
        bool? forced;

        public bool IsConnected
        {
            get { return forced ?? NetworkInterface.GetIsNetworkAvailable(); }
            set { forced = value; }
        }
    }
}
