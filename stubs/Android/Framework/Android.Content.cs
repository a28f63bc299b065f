// Stand-in for Android.Content (Xamarin.Android binding): Context, Intent, shared preferences, receivers, dialog callbacks.
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string TelephonyService = "phone";

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();
        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        protected Context()
        {
        }

        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        // Drops the system services and registered receivers, as after the app restarts.
        internal static void Forget()
        {
            lock (services)
                services.Clear();
            lock (receivers)
                receivers.Clear();
        }

        public virtual AssetManager Assets { get { return AssetManager.Instance; } }

        public virtual Resources Resources { get { return Resources.Instance; } }

        public virtual PackageManager PackageManager { get { return PackageManager.Instance; } }

        public virtual string PackageName { get { return PackageManager.AppPackageName; } }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            if (name == LayoutInflaterService)
                return new Android.Views.LayoutInflater(this);
            lock (services)
            {
                Java.Lang.Object service;
                if (!services.TryGetValue(name, out service))
                {
                    switch (name)
                    {
                        case ConnectivityService: service = new Android.Net.ConnectivityManager(); break;
                        case InputMethodService: service = new Android.Views.InputMethods.InputMethodManager(); break;
                        case LocationService: service = new Android.Locations.LocationManager(); break;
                        case NotificationService: service = new Android.App.NotificationManager(); break;
                        case TelephonyService: service = new Android.Telephony.TelephonyManager(); break;
                    }
                    services[name] = service;
                }
                return service;
            }
        }

        /// <summary>
        /// defStyleAttr, defStyleRes and the theme are ignored here, so only attributes written in
        /// set are seen. Android also reads style and theme defaults.
        /// </summary>
        public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes)
        {
            return new TypedArray(set, attrs);
        }

        public virtual void StartActivity(Intent intent)
        {
            StartActivity(intent, null);
        }

        /// <summary>
        /// options is ignored in this stub.
        /// </summary>
        public virtual void StartActivity(Intent intent, Bundle options)
        {
            Android.App.Activity.Start(this, intent);
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }

        /// <summary>
        /// Always returns null. On Android the result is a matching sticky broadcast, which this
        /// stub never keeps.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            return null;
        }

        /// <summary>
        /// A receiver that was never registered is silently ignored here, while Android throws
        /// IllegalArgumentException.
        /// </summary>
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                receivers.RemoveAll(r => r.Key == receiver);
        }

        /// <summary>
        /// Only receivers registered through RegisterReceiver are reached, matched on action alone.
        /// Android also delivers to receivers declared in the manifest.
        /// </summary>
        public virtual void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> matching = new List<BroadcastReceiver>();
            lock (receivers)
                foreach (var registered in receivers)
                    if (registered.Value.Actions.Contains(intent.Action))
                        matching.Add(registered.Key);
            foreach (BroadcastReceiver receiver in matching)
                Android.OS.MainThread.Post(() => receiver.OnReceive(this, intent));
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }

        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        ClearTask = 0x8000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ExtraText = "android.intent.extra.TEXT";

        Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; set; }

        public ActivityFlags Flags { get; set; }

        public System.Type Component { get; set; }

        internal int RequestCode { get; set; } = -1;

        public Bundle Extras { get { return extras; } }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        /// <summary>
        /// Data is left as it was, whereas Android's SetType clears any data set before.
        /// </summary>
        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        Intent Put(string name, object value)
        {
            if (extras == null)
                extras = new Bundle();
            extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, int value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, bool value)
        {
            return Put(name, value);
        }

        public string GetStringExtra(string name)
        {
            return extras == null ? null : extras.Get<string>(name, null);
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras == null ? defaultValue : extras.Get(name, defaultValue);
        }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            return extras == null ? defaultValue : extras.Get(name, defaultValue);
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        internal List<string> Actions { get; } = new List<string>();
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException()
        {
        }

        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        void Apply();
        bool Commit();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutString(string key, string value);
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
        void Dismiss();
    }

    public interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject
    {
        void OnCancel(IDialogInterface dialog);
    }

    public interface IDialogInterfaceOnDismissListener : Android.Runtime.IJavaObject
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public DialogMultiChoiceClickEventArgs(int which, bool isChecked)
        {
            Which = which;
            IsChecked = isChecked;
        }

        public int Which { get; }

        public bool IsChecked { get; }
    }
}
