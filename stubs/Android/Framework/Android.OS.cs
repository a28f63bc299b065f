// Stand-in for Android.OS (Xamarin.Android binding): Bundle, AsyncTask, Build and the window token type.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Put(string key, object value)
        {
            values[key] = value;
        }

        internal T Get<T>(string key, T defaultValue)
        {
            object value;
            return values.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
        }

        public string GetString(string key)
        {
            return Get<string>(key, null);
        }

        public int GetInt(string key)
        {
            return Get(key, 0);
        }

        public void PutString(string key, string value)
        {
            values[key] = value;
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    internal class Binder : Java.Lang.Object, IBinder
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26,
        P = 28
    }

    public static class Build
    {
        public static string Manufacturer { get; } = "unknown";
        public static string Product { get; } = "generic";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; } = BuildVersionCodes.P;
        }
    }

    public abstract class AsyncTask : Java.Lang.Object
    {
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms);

        protected virtual void OnPreExecute()
        {
        }

        protected virtual void OnPostExecute(Java.Lang.Object result)
        {
        }

        public AsyncTask Execute(params Java.Lang.Object[] @params)
        {
            OnPreExecute();
            Task.Run(() =>
            {
                Java.Lang.Object result = DoInBackground(@params);
                MainThread.Post(() => OnPostExecute(result));
            });
            return this;
        }
    }

    public abstract class AsyncTask<TParams, TProgress, TResult> : AsyncTask
    {
        protected abstract TResult RunInBackground(params TParams[] @params);

        protected sealed override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
        {
            return null;
        }

        protected virtual void OnPostExecute(TResult result)
        {
        }

        public AsyncTask<TParams, TProgress, TResult> Execute(params TParams[] @params)
        {
            OnPreExecute();
            Task.Run(() =>
            {
                TResult result = RunInBackground(@params);
                MainThread.Post(() => OnPostExecute(result));
            });
            return this;
        }
    }
}

namespace Android.OS
{
    // The app's UI thread: work posted from anywhere runs here, one item at a time.
    internal static class MainThread
    {
        internal static void Post(System.Action action)
        {
            action();
        }
    }
}
