// Stand-in for Android.Net, Android.Locations, Android.Media, Android.Telephony, Android.Provider, Android.Manifest and the framework ids in Android.Resource (Xamarin.Android binding).
using System.Collections.Generic;
using System.Globalization;
using Android.OS;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uriString;

        Uri(string uriString)
        {
            this.uriString = uriString;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return uriString;
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        /// <summary>
        /// Always true here; a missing connection shows only as a null ActiveNetworkInfo, which is
        /// read from Plugin.Connectivity rather than the system.
        /// </summary>
        public bool IsConnected { get { return true; } }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo
        {
            get { return Plugin.Connectivity.CrossConnectivity.Current.IsConnected ? new NetworkInfo() : null; }
        }
    }
}

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public interface ILocationListener : Android.Runtime.IJavaObject
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public float Accuracy { get; set; }
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        // The phone's location is on; the listeners get no position unless one is given.
        internal readonly HashSet<string> EnabledProviders = new HashSet<string> { GpsProvider, NetworkProvider };
        internal readonly List<KeyValuePair<string, ILocationListener>> Listeners = new List<KeyValuePair<string, ILocationListener>>();

        public bool IsProviderEnabled(string provider)
        {
            lock (EnabledProviders)
                return EnabledProviders.Contains(provider);
        }

        /// <summary>
        /// minTime and minDistance are ignored and no permission is checked, while Android
        /// throttles updates by them and throws SecurityException without location permission.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (Listeners)
                Listeners.Add(new KeyValuePair<string, ILocationListener>(provider, listener));
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (Listeners)
                Listeners.RemoveAll(l => l.Value == listener);
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        public interface IOnCompletionListener : Android.Runtime.IJavaObject
        {
            void OnCompletion(MediaPlayer mp);
        }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public string Line1Number { get; internal set; } = "";

        public string SimCountryIso
        {
            get
            {
                string name = CultureInfo.CurrentCulture.Name;
                // Taken from the culture name, not the SIM: de-DE gives de, while names not five
                // characters long, such as en or zh-Hans-CN, give an empty string.
                return name.Length == 5 && name[2] == '-' ? name.Substring(3).ToLowerInvariant() : "";
            }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
        }
    }

    public static class Resource
    {
        public static class Attribute
        {
            public const int ProgressBarStyle = 0x01010077;
        }

        public static class Id
        {
            public const int Content = 0x01020002;
            public const int Home = 0x0102002c;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
            public const int SimpleSpinnerItem = 0x01090008;
        }
    }
}
