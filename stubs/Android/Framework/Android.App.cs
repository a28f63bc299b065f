// Stand-in for Android.App (Xamarin.Android binding): application, activities, services, dialogs, notifications, manifest attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public enum DefaultKey
    {
        Disable = 0,
        Dialer = 1,
        SearchLocal = 3,
        SearchGlobal = 4
    }

    public class Application : ContextWrapper
    {
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal static Application Current { get; set; }

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
                callbacks.Add(callback);
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
                callbacks.Remove(callback);
        }

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] list;
            lock (callbacks)
                list = callbacks.ToArray();
            foreach (IActivityLifecycleCallbacks callback in list)
                call(callback);
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : ContextThemeWrapper
    {
        // The task's activities, the root first; changed on the UI thread.
        internal static readonly List<Activity> Stack = new List<Activity>();

        readonly int session = MainThread.Session;
        View contentView;
        Window window;
        Activity caller;
        int requestCode = -1;
        bool started;
        bool resumed;

        public Activity()
        {
        }

        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Intent Intent { get; set; }

        public Application Application { get { return Application.Current; } }

        public string Title { get; set; }

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed { get; internal set; }

        public bool IsTaskRoot
        {
            get { lock (Stack) return Stack.Count > 0 && Stack[0] == this; }
        }

        internal static Activity Top
        {
            get { lock (Stack) return Stack.Count == 0 ? null : Stack[Stack.Count - 1]; }
        }

        // An intent no activity of the app answers (a store page, a map, a share): another app is in front until
        // the user comes back or an activity of this one starts.
        internal static Intent External { get; private set; }

        // Back from the other app: the top activity starts and resumes again.
        internal static void ReturnFromExternal()
        {
            External = null;
            Activity top = Top;
            if (top != null && !top.resumed)
                top.Restart();
        }

        void Restart()
        {
            if (!started)
            {
                started = true;
                OnStart();
            }
            resumed = true;
            OnResume();
        }

        internal Menu OptionsMenu { get; private set; }

        public DefaultKey DefaultKeyMode { get; private set; }

        public Result ResultCode { get; private set; }

        public Intent ResultData { get; private set; }

        public Window Window { get { return window ?? (window = new Window()); } }

        internal View ContentView { get { return contentView; } }

        public LayoutInflater LayoutInflater { get { return LayoutInflater.From(this); } }

        public virtual MenuInflater MenuInflater { get { return new MenuInflater(this); } }

        // A focused view of the content, or of an action view shown in the tool bar, or else the first field.
        public View CurrentFocus
        {
            get
            {
                return contentView == null ? null : FindFocus(contentView)
                    ?? OptionsMenu?.Items.Select(i => i.ActionView).FirstOrDefault(v => v != null && v.HasFocus) ?? FirstEditText(contentView);
            }
        }

        static View FindFocus(View view)
        {
            if (view.HasFocus)
                return view;
            ViewGroup group = view as ViewGroup;
            if (group != null)
                for (int i = 0; i < group.ChildCount; i++)
                {
                    View found = FindFocus(group.GetChildAt(i));
                    if (found != null)
                        return found;
                }
            return null;
        }

        static View FirstEditText(View view)
        {
            if (view is EditText && view.Visibility == ViewStates.Visible)
                return view;
            ViewGroup group = view as ViewGroup;
            if (group != null && group.Visibility == ViewStates.Visible)
                for (int i = 0; i < group.ChildCount; i++)
                {
                    View found = FirstEditText(group.GetChildAt(i));
                    if (found != null)
                        return found;
                }
            return null;
        }

        public virtual void SetContentView(int layoutResID)
        {
            FrameLayout content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
            LayoutInflater.Inflate(layoutResID, content, true);
            contentView = content;
        }

        public virtual void SetContentView(View view)
        {
            FrameLayout content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
            content.AddView(view);
            contentView = content;
        }

        public View FindViewById(int id)
        {
            return contentView == null ? null : contentView.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        /// <summary>
        /// The action is always posted, and dropped if MainThread.Session has changed since this
        /// activity was made. Android runs it at once when called on the UI thread.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            if (session == MainThread.Session)
                MainThread.Post(action);
        }

        public void SetDefaultKeyMode(DefaultKey mode)
        {
            DefaultKeyMode = mode;
        }

        /// <summary>
        /// Empty in this stub; Android applies the given enter and exit animations to the next
        /// transition.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim)
        {
        }

        public void SetResult(Result resultCode)
        {
            SetResult(resultCode, null);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            StartActivityForResult(intent, requestCode, null);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode, Bundle options)
        {
            intent.RequestCode = requestCode;
            StartActivity(intent, options);
        }

        // Leaves the stack once the current work is done: the one below comes back, with the result if it asked for one.
        public virtual void Finish()
        {
            if (IsFinishing)
                return;
            IsFinishing = true;
            MainThread.Later(() => Remove(this));
        }

        // What StartActivity does, in order after the current work: the intent's flags clear the task or the
        // activities above an earlier instance, the top one pauses, the new one is created, started, resumed and
        // given its options menu, then the one below stops (or finishes, with NoHistory) and the cleared ones end.
        internal static void Start(Context from, Intent intent)
        {
            Activity source = from as Activity;
            if (source != null && source.session != MainThread.Session)
                return;
            MainThread.Later(() => Launch(source, intent));
        }

        static void Launch(Activity source, Intent intent)
        {
            Type type = intent.Component;
            // An intent without a component is never resolved here and always counts as answered
            // by another app, whereas Android throws ActivityNotFoundException when nothing
            // handles it.
            if (type == null)
            {
                // Another app comes to the front; this one stops until the user comes back.
                Activity top = Top;
                if (top != null && top.resumed)
                    top.PerformPause();
                if (top != null && top.started)
                    top.PerformStop();
                External = intent;
                return;
            }
            List<Activity> cleared = new List<Activity>();
            lock (Stack)
            {
                if ((intent.Flags & ActivityFlags.NewTask) != 0 && (intent.Flags & ActivityFlags.ClearTask) != 0)
                    cleared.AddRange(Stack);
                else if ((intent.Flags & ActivityFlags.ClearTop) != 0)
                {
                    int index = Stack.FindLastIndex(a => a.GetType() == type);
                    if (index >= 0)
                        cleared.AddRange(Stack.GetRange(index, Stack.Count - index));
                }
            }
            Activity below = Top;
            if (below != null && below.resumed)
                below.PerformPause();
            Activity activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            if (intent.RequestCode >= 0)
            {
                activity.caller = source;
                activity.requestCode = intent.RequestCode;
            }
            External = null;
            lock (Stack)
            {
                Stack.RemoveAll(cleared.Contains);
                Stack.Add(activity);
            }
            // savedInstanceState is always null in this stub, since no state is kept; Android
            // passes the saved Bundle when it recreates an activity.
            activity.OnCreate(null);
            if (!activity.IsFinishing)
            {
                activity.started = true;
                activity.OnStart();
                activity.resumed = true;
                activity.OnResume();
                Menu menu = new Menu();
                if (activity.OnCreateOptionsMenu(menu))
                    activity.OptionsMenu = menu;
            }
            if (below != null && !cleared.Contains(below) && below.started)
            {
                below.PerformStop();
                ActivityAttribute attribute = below.GetType().GetCustomAttribute<ActivityAttribute>();
                if (attribute != null && attribute.NoHistory)
                    below.Finish();
            }
            foreach (Activity gone in cleared)
                gone.PerformDestroy();
        }

        static void Remove(Activity activity)
        {
            bool top = activity == Top;
            lock (Stack)
                if (!Stack.Remove(activity))
                    return;
            if (activity.resumed)
                activity.PerformPause();
            if (activity.caller != null && Stack.Contains(activity.caller))
                activity.caller.OnActivityResult(activity.requestCode, activity.ResultCode, activity.ResultData);
            Activity next = Top;
            if (top && next != null && !next.resumed && External == null)
                next.Restart();
            activity.PerformDestroy();
        }

        void PerformPause()
        {
            resumed = false;
            OnPause();
        }

        void PerformStop()
        {
            started = false;
            OnStop();
        }

        // Ends the activity and closes the dialogs it shows.
        internal void PerformDestroy()
        {
            if (resumed)
                PerformPause();
            if (started)
                PerformStop();
            IsFinishing = true;
            IsDestroyed = true;
            OnDestroy();
            Dialog[] shown;
            lock (Dialog.Showing)
                shown = Dialog.Showing.Where(d => d.Context == this).ToArray();
            foreach (Dialog dialog in shown)
                dialog.Dismiss();
        }

        /// <summary>
        /// Only finishes this activity in this stub; Android also removes the task from the recent
        /// tasks list.
        /// </summary>
        public void FinishAndRemoveTask()
        {
            Finish();
        }

        /// <summary>
        /// Every permission is Granted in this stub; Android returns Denied for a runtime
        /// permission the user has not granted.
        /// </summary>
        public Permission CheckSelfPermission(string permission)
        {
            return Permission.Granted;
        }

        /// <summary>
        /// Always false here; Android can return true after the user has denied the permission
        /// once.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission)
        {
            return false;
        }

        /// <summary>
        /// No prompt is shown. The result arrives at once, inside this call, with each entry from
        /// CheckSelfPermission; Android asks the user and calls back later.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Permission[] results = new Permission[permissions.Length];
            for (int i = 0; i < results.Length; i++)
                results[i] = CheckSelfPermission(permissions[i]);
            OnRequestPermissionsResult(requestCode, permissions, results);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        }

        protected virtual void OnStart()
        {
            Application?.Dispatch(c => c.OnActivityStarted(this));
        }

        protected virtual void OnResume()
        {
            Application?.Dispatch(c => c.OnActivityResumed(this));
        }

        protected virtual void OnPause()
        {
            Application?.Dispatch(c => c.OnActivityPaused(this));
        }

        protected virtual void OnStop()
        {
            Application?.Dispatch(c => c.OnActivityStopped(this));
        }

        protected virtual void OnDestroy()
        {
            Application?.Dispatch(c => c.OnActivityDestroyed(this));
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public class Service : ContextWrapper
    {
        public Service()
        {
        }

        protected Service(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }

    public sealed class ActivityOptions : Java.Lang.Object
    {
        int enterResId;
        int exitResId;

        public static ActivityOptions MakeCustomAnimation(Context context, int enterResId, int exitResId)
        {
            return new ActivityOptions { enterResId = enterResId, exitResId = exitResId };
        }

        public Bundle ToBundle()
        {
            Bundle bundle = new Bundle();
            bundle.Put("android:activity.animEnterRes", enterResId);
            bundle.Put("android:activity.animExitRes", exitResId);
            return bundle;
        }
    }

    internal class AlertController
    {
        internal string Title;
        internal string Message;
        internal int IconId;
        internal View View;
        internal string[] Items;
        internal int CheckedItem = -1;
        internal bool[] CheckedItems;
        internal EventHandler<DialogClickEventArgs> ItemHandler;
        internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceHandler;
        internal readonly Dictionary<int, string> ButtonTexts = new Dictionary<int, string>();
        internal readonly Dictionary<int, EventHandler<DialogClickEventArgs>> ButtonHandlers = new Dictionary<int, EventHandler<DialogClickEventArgs>>();

        internal void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            ButtonTexts[which] = text;
            ButtonHandlers[which] = handler;
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal static readonly List<Dialog> Showing = new List<Dialog>();

        View contentView;
        IDialogInterfaceOnDismissListener dismissListener;

        public Dialog(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The theme is ignored in this stub; Android styles the dialog with it.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context)
        {
        }

        public Context Context { get; }

        public Window Window { get; } = new Window();

        public bool IsShowing { get; private set; }

        internal AlertController Alert { get; } = new AlertController();

        internal View ContentView { get { return contentView; } }

        public virtual void SetTitle(string title)
        {
            Alert.Title = title;
        }

        public virtual void SetContentView(int layoutResID)
        {
            SetContentView(LayoutInflater.From(Context).Inflate(layoutResID, null));
        }

        public virtual void SetContentView(View view)
        {
            contentView = view;
        }

        public View FindViewById(int id)
        {
            return contentView == null ? null : contentView.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener)
        {
            dismissListener = listener;
        }

        public virtual void Show()
        {
            IsShowing = true;
            lock (Showing)
                if (!Showing.Contains(this))
                    Showing.Add(this);
        }

        public virtual void Hide()
        {
            IsShowing = false;
        }

        public virtual void Dismiss()
        {
            bool wasShown;
            lock (Showing)
                wasShown = Showing.Remove(this);
            IsShowing = false;
            if (wasShown)
                dismissListener?.OnDismiss(this);
        }

        internal void Click(int which)
        {
            EventHandler<DialogClickEventArgs> handler;
            Alert.ButtonHandlers.TryGetValue(which, out handler);
            OnButtonClick(which);
            handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        internal virtual void OnButtonClick(int which)
        {
        }
    }

    public class AlertDialog : Dialog
    {
        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;
        public const int ButtonNeutral = -3;

        protected AlertDialog(Context context) : base(context)
        {
        }

        protected AlertDialog(Context context, int themeResId) : base(context, themeResId)
        {
        }

        public void SetMessage(string message)
        {
            Alert.Message = message;
        }

        public void SetIcon(int resId)
        {
            Alert.IconId = resId;
        }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            Alert.SetButton(ButtonPositive, text, handler);
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            readonly AlertController p = new AlertController();

            public Builder(Context context)
            {
                this.context = context;
            }

            public Builder SetTitle(string title)
            {
                p.Title = title;
                return this;
            }

            public Builder SetTitle(int titleId)
            {
                return SetTitle(context.GetString(titleId));
            }

            public Builder SetMessage(string message)
            {
                p.Message = message;
                return this;
            }

            public Builder SetMessage(int messageId)
            {
                return SetMessage(context.GetString(messageId));
            }

            public Builder SetIcon(int iconId)
            {
                p.IconId = iconId;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                p.SetButton(ButtonPositive, text, handler);
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetPositiveButton(context.GetString(textId), handler);
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                p.SetButton(ButtonNegative, text, handler);
                return this;
            }

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetNegativeButton(context.GetString(textId), handler);
            }

            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
            {
                p.Items = items;
                p.CheckedItems = checkedItems;
                p.MultiChoiceHandler = handler;
                return this;
            }

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
            {
                p.Items = items;
                p.CheckedItem = checkedItem;
                p.ItemHandler = handler;
                return this;
            }

            public AlertDialog Create()
            {
                AlertDialog dialog = new AlertDialog(context);
                AlertController a = dialog.Alert;
                a.Title = p.Title;
                a.Message = p.Message;
                a.IconId = p.IconId;
                a.Items = p.Items;
                a.CheckedItem = p.CheckedItem;
                a.CheckedItems = p.CheckedItems;
                a.ItemHandler = p.ItemHandler;
                a.MultiChoiceHandler = p.MultiChoiceHandler;
                foreach (var pair in p.ButtonTexts)
                    a.SetButton(pair.Key, pair.Value, p.ButtonHandlers[pair.Key]);
                return dialog;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context)
        {
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        readonly EventHandler<DateSetEventArgs> dateSet;
        readonly IOnDateSetListener listener;

        public DatePickerDialog(Context context, int themeResId, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context, themeResId)
        {
            dateSet = callBack;
            Init(year, monthOfYear, dayOfMonth);
        }

        public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
        {
            this.listener = listener;
            Init(year, month, dayOfMonth);
        }

        void Init(int year, int month, int dayOfMonth)
        {
            DatePicker = new DatePicker(Context);
            DatePicker.UpdateDate(year, month, dayOfMonth);
            // The button texts are fixed English strings here; Android takes them from its own
            // resources, so they follow the device language.
            Alert.SetButton(ButtonPositive, "OK", null);
            Alert.SetButton(ButtonNegative, "Cancel", null);
        }

        public DatePicker DatePicker { get; private set; }

        internal override void OnButtonClick(int which)
        {
            if (which != ButtonPositive)
                return;
            listener?.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth);
            dateSet?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
        }

        public interface IOnDateSetListener : IJavaObject
        {
            void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
        }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth)
            {
                View = view;
                Year = year;
                MonthOfYear = monthOfYear;
                DayOfMonth = dayOfMonth;
            }

            public DatePicker View { get; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }

            public DateTime Date { get { return new DateTime(Year, MonthOfYear + 1, DayOfMonth); } }
        }
    }

    public class TimePickerDialog : AlertDialog
    {
        readonly IOnTimeSetListener listener;

        public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            this.listener = listener;
            TimePicker = new TimePicker(context) { Hour = hourOfDay, Minute = minute };
            Alert.SetButton(ButtonPositive, "OK", null);
            Alert.SetButton(ButtonNegative, "Cancel", null);
        }

        public TimePicker TimePicker { get; }

        internal override void OnButtonClick(int which)
        {
            if (which == ButtonPositive)
                listener?.OnTimeSet(TimePicker, TimePicker.Hour, TimePicker.Minute);
        }

        public interface IOnTimeSetListener : IJavaObject
        {
            void OnTimeSet(TimePicker view, int hourOfDay, int minute);
        }
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x8000000
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public PendingIntent ContentIntent { get; set; }

        public Bundle Extras { get; set; } = new Bundle();

        // Taken away when tapped.
        internal bool AutoCancel { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
        internal readonly List<KeyValuePair<int, Notification>> Posted = new List<KeyValuePair<int, Notification>>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels)
                Channels[channel.Id] = channel;
        }

        public void Notify(int id, Notification notification)
        {
            lock (Posted)
            {
                Posted.RemoveAll(p => p.Key == id);
                Posted.Add(new KeyValuePair<int, Notification>(id, notification));
            }
        }

        public void Cancel(int id)
        {
            lock (Posted)
                Posted.RemoveAll(p => p.Key == id);
        }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            Context = context;
            Intent = intent;
            Flags = flags;
        }

        internal Context Context { get; }

        internal Intent Intent { get; }

        internal PendingIntentFlags Flags { get; }

        /// <summary>
        /// requestCode is dropped in this stub; Android uses it, together with the intent, to tell
        /// pending intents apart.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(context, requestCode, intent, flags);
        }

        public void Send()
        {
            Context.StartActivity(Intent);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Icon { get; set; }
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public string Name { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public string Theme { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }
}
