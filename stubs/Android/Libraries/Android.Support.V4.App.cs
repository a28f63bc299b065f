// Stand-in for Android.Support.V4.App (Xamarin.Android.Support.Fragment/Compat bindings): fragments and their manager, notification and permission compat helpers.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;

    public class Fragment : Java.Lang.Object
    {
        // The steps of the lifecycle: a fragment climbs them as far as its host allows and comes down them when it goes.
        internal const int Initializing = 0;
        internal const int Created = 1;
        internal const int ActivityCreated = 2;
        internal const int Started = 3;
        internal const int Resumed = 4;

        public FragmentActivity Activity { get; internal set; }

        public Context Context { get { return Activity; } }

        public Bundle Arguments { get; set; }

        public string Tag { get; internal set; }

        public View View { get; internal set; }

        public Resources Resources { get { return Activity.Resources; } }

        public LayoutInflater LayoutInflater { get { return LayoutInflater.From(Activity); } }

        internal FragmentManager Manager { get; set; }

        internal int State { get; set; }

        internal int ContainerId { get; set; }

        internal ViewGroup Container { get; set; }

        // Taken off its page but kept, as a pager does with the pages it leaves.
        internal bool Detached { get; set; }

        // How many back stack entries name it; while any does, taking it away keeps it created.
        internal int BackStackNesting { get; set; }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        // The step to ActivityCreated: the view is made, put into the container, then the fragment hears it is ready.
        internal virtual void CreateView()
        {
            // Saved state is always passed as null, here and in OnCreate, unlike the support
            // library, which passes the saved bundle when a fragment is recreated.
            View = OnCreateView(LayoutInflater, Container, null);
            if (View != null)
            {
                if (Container != null)
                    Container.AddView(View);
                OnViewCreated(View, null);
            }
            OnActivityCreated(null);
        }

        internal virtual void DestroyView()
        {
            OnDestroyView();
            if (View != null && View.Parent is ViewGroup)
                ((ViewGroup)View.Parent).RemoveView(View);
            View = null;
        }
    }

    public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        public const int StyleNormal = 0;

        bool dismissed;
        bool viewDestroyed;

        public Dialog Dialog { get; private set; }

        // The dialog is made before the view, as showing the fragment does: OnCreateDialog, then SetupDialog.
        internal override void CreateView()
        {
            dismissed = false;
            viewDestroyed = false;
            Dialog = OnCreateDialog(null);
            SetupDialog(Dialog, StyleNormal);
            base.CreateView();
        }

        internal override void DestroyView()
        {
            viewDestroyed = true;
            base.DestroyView();
            if (Dialog != null)
                Dialog.Dismiss();
            Dialog = null;
        }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog(Activity);
        }

        public virtual void SetupDialog(Dialog dialog, int style)
        {
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            if (View != null)
                Dialog.SetContentView(View);
            // Only the dismiss listener is set, so OnCancel is never called in this stub; the
            // support library's DialogFragment also sets itself as the cancel listener and sets
            // the dialog's owner activity and cancelable flag.
            Dialog.SetOnDismissListener(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            Dialog.Show();
        }

        public override void OnStop()
        {
            base.OnStop();
            Dialog.Hide();
        }

        public void Show(FragmentManager manager, string tag)
        {
            dismissed = false;
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public void Dismiss()
        {
            if (dismissed)
                return;
            dismissed = true;
            if (Dialog != null)
                Dialog.Dismiss();
            viewDestroyed = true;
            if (Manager != null)
                Manager.BeginTransaction().Remove(this).Commit();
        }

        public virtual void OnCancel(IDialogInterface dialog)
        {
        }

        // The user closed the dialog: the fragment goes with it.
        public virtual void OnDismiss(IDialogInterface dialog)
        {
            if (!viewDestroyed)
                Dismiss();
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager supportFragmentManager;
        bool resumed;

        public FragmentManager SupportFragmentManager
        {
            get { return supportFragmentManager ?? (supportFragmentManager = new FragmentManager(this)); }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportFragmentManager.Dispatch(Fragment.Created);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SupportFragmentManager.Dispatch(Fragment.Started);
        }

        // The fragments resume once the activity's own OnResume has run.
        protected override void OnResume()
        {
            base.OnResume();
            resumed = true;
            MainThread.Later(() =>
            {
                if (resumed)
                    SupportFragmentManager.Dispatch(Fragment.Resumed);
            });
        }

        protected override void OnPause()
        {
            base.OnPause();
            resumed = false;
            SupportFragmentManager.Dispatch(Fragment.Started);
        }

        protected override void OnStop()
        {
            base.OnStop();
            SupportFragmentManager.Dispatch(Fragment.ActivityCreated);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SupportFragmentManager.Dispatch(Fragment.Initializing);
        }

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate())
                base.OnBackPressed();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> added = new List<Fragment>();
        readonly List<Fragment> active = new List<Fragment>();
        readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();
        readonly Queue<FragmentTransaction> pending = new Queue<FragmentTransaction>();
        int hostState;

        internal FragmentManager(FragmentActivity host)
        {
            Host = host;
        }

        internal FragmentActivity Host { get; }

        // The fragments shown, in the order they were added.
        public IList<Fragment> Fragments
        {
            get { lock (added) return added.ToArray(); }
        }

        internal int BackStackCount
        {
            get { return backStack.Count; }
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal bool Contains(Fragment fragment)
        {
            lock (added)
                return added.Contains(fragment);
        }

        // A committed transaction runs on the UI thread after the work already queued there.
        internal int Enqueue(FragmentTransaction transaction)
        {
            lock (pending)
                pending.Enqueue(transaction);
            MainThread.Later(ExecutePendingTransactions);
            return transaction.AddToBackStackRequested ? backStack.Count : -1;
        }

        // The host reached a step of its lifecycle: the fragments follow it there.
        internal void Dispatch(int state)
        {
            hostState = state;
            ExecutePendingTransactions();
        }

        internal void ExecutePendingTransactions()
        {
            while (true)
            {
                FragmentTransaction transaction;
                lock (pending)
                {
                    if (pending.Count == 0)
                        break;
                    transaction = pending.Dequeue();
                }
                foreach (FragmentTransaction.Op op in transaction.Ops)
                    Apply(op, transaction.AddToBackStackRequested ? 1 : 0);
                if (transaction.AddToBackStackRequested)
                    backStack.Add(transaction);
            }
            foreach (Fragment fragment in active.ToArray())
                MoveTo(fragment, Target(fragment));
        }

        internal bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            if (backStack.Count == 0)
                return false;
            FragmentTransaction last = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            for (int i = last.Ops.Count - 1; i >= 0; i--)
            {
                FragmentTransaction.Op op = last.Ops[i];
                op.Fragment.BackStackNesting--;
                if (op.Command == FragmentTransaction.Command.Remove)
                {
                    AddFragment(op.Fragment, op.ContainerId, null, null);
                    continue;
                }
                RemoveFragment(op.Fragment);
                foreach (Fragment f in op.Removed)
                {
                    f.BackStackNesting--;
                    AddFragment(f, op.ContainerId, null, null);
                }
            }
            return true;
        }

        // A pager's page: shown in the pager now, as a pager commits its pages at once.
        internal void Attach(Fragment fragment, ViewGroup container, string tag)
        {
            AddFragment(fragment, container.Id, container, tag);
        }

        internal void Detach(Fragment fragment)
        {
            lock (added)
                if (!added.Remove(fragment))
                    return;
            fragment.Detached = true;
            MoveTo(fragment, Target(fragment));
        }

        void Apply(FragmentTransaction.Op op, int nesting)
        {
            switch (op.Command)
            {
                case FragmentTransaction.Command.Add:
                    op.Fragment.BackStackNesting += nesting;
                    AddFragment(op.Fragment, op.ContainerId, null, op.Tag);
                    break;
                case FragmentTransaction.Command.Replace:
                    op.Removed.Clear();
                    foreach (Fragment f in Fragments)
                        if (f.ContainerId == op.ContainerId && f != op.Fragment)
                        {
                            op.Removed.Add(f);
                            f.BackStackNesting += nesting;
                            RemoveFragment(f);
                        }
                    op.Fragment.BackStackNesting += nesting;
                    AddFragment(op.Fragment, op.ContainerId, null, op.Tag);
                    break;
                case FragmentTransaction.Command.Remove:
                    op.Fragment.BackStackNesting += nesting;
                    RemoveFragment(op.Fragment);
                    break;
            }
        }

        void AddFragment(Fragment fragment, int containerId, ViewGroup container, string tag)
        {
            lock (added)
            {
                if (added.Contains(fragment))
                    return;
                added.Add(fragment);
            }
            if (!active.Contains(fragment))
                active.Add(fragment);
            fragment.Manager = this;
            fragment.Detached = false;
            fragment.ContainerId = containerId;
            fragment.Container = container;
            if (tag != null)
                fragment.Tag = tag;
            MoveTo(fragment, Target(fragment));
        }

        void RemoveFragment(Fragment fragment)
        {
            lock (added)
                if (!added.Remove(fragment))
                    return;
            MoveTo(fragment, Target(fragment));
        }

        int Target(Fragment fragment)
        {
            if (Contains(fragment))
                return hostState;
            if (fragment.Detached || fragment.BackStackNesting > 0)
                return Math.Min(hostState, Fragment.Created);
            return Fragment.Initializing;
        }

        void MoveTo(Fragment f, int target)
        {
            while (f.State < target)
            {
                f.State++;
                switch (f.State)
                {
                    case Fragment.Created:
                        f.Activity = Host;
                        f.OnAttach(Host);
                        f.OnCreate(null);
                        break;
                    case Fragment.ActivityCreated:
                        if (f.Container == null && f.ContainerId != 0)
                        {
                            f.Container = Host.FindViewById(f.ContainerId) as ViewGroup;
                            if (f.Container == null)
                                throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + f.ContainerId.ToString("x") + " for fragment " + f.GetType().Name);
                        }
                        f.CreateView();
                        break;
                    case Fragment.Started:
                        f.OnStart();
                        break;
                    case Fragment.Resumed:
                        f.OnResume();
                        break;
                }
            }
            while (f.State > target)
            {
                switch (f.State)
                {
                    case Fragment.Resumed:
                        f.OnPause();
                        break;
                    case Fragment.Started:
                        f.OnStop();
                        break;
                    case Fragment.ActivityCreated:
                        f.DestroyView();
                        break;
                    case Fragment.Created:
                        f.OnDestroy();
                        f.OnDetach();
                        active.Remove(f);
                        break;
                }
                f.State--;
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        internal enum Command
        {
            Add,
            Replace,
            Remove
        }

        internal class Op
        {
            internal Command Command;
            internal int ContainerId;
            internal Fragment Fragment;
            internal string Tag;
            internal readonly List<Fragment> Removed = new List<Fragment>();
        }

        readonly FragmentManager manager;
        bool committed;

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        internal List<Op> Ops { get; } = new List<Op>();

        internal bool AddToBackStackRequested { get; private set; }

        internal string Name { get; private set; }

        FragmentTransaction Record(Command command, int containerId, Fragment fragment, string tag)
        {
            Ops.Add(new Op { Command = command, ContainerId = containerId, Fragment = fragment, Tag = tag });
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            return Record(Command.Add, 0, fragment, tag);
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            return Record(Command.Add, containerViewId, fragment, tag);
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            return Record(Command.Replace, containerViewId, fragment, null);
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            return Record(Command.Replace, containerViewId, fragment, tag);
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            return Record(Command.Remove, fragment.ContainerId, fragment, null);
        }

        public FragmentTransaction AddToBackStack(string name)
        {
            AddToBackStackRequested = true;
            Name = name;
            return this;
        }

        public int Commit()
        {
            if (committed)
                throw new Java.Lang.IllegalStateException("commit already called");
            // Committing after the activity has saved its state does not throw here, unlike the
            // support library, which throws IllegalStateException in that case.
            committed = true;
            return manager.Enqueue(this);
        }
    }

    public abstract class FragmentPagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        readonly FragmentManager manager;

        protected FragmentPagerAdapter(FragmentManager fm)
        {
            manager = fm;
        }

        public abstract Fragment GetItem(int position);

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            // GetItem is called every time in this stub, while the support library's adapter first
            // looks for a fragment already added under this tag and reattaches it, calling GetItem
            // only when none is found.
            Fragment fragment = GetItem(position);
            manager.Attach(fragment, container, "android:switcher:" + container.Id + ":" + position);
            return fragment;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object objectValue)
        {
            manager.Detach((Fragment)objectValue);
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object objectValue)
        {
            return ((Fragment)objectValue).View == view;
        }
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public const string ExtraTitleBig = "android.title.big";
        public const string ExtraTextLines = "android.textLines";

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            internal bool AutoCancel { get; private set; }

            internal int SmallIcon { get; private set; }

            internal Android.Net.Uri Sound { get; private set; }

            internal long[] Vibrate { get; private set; }

            internal int LightColor { get; private set; }

            internal Style Style { get; private set; }

            public Builder SetAutoCancel(bool autoCancel)
            {
                AutoCancel = autoCancel;
                return this;
            }

            public Builder SetChannelId(string channelId)
            {
                notification.ChannelId = channelId;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            /// <summary>
            /// The on and off durations are ignored; only the colour is kept, and Build does not
            /// use it.
            /// </summary>
            public Builder SetLights(int argb, int onMs, int offMs)
            {
                LightColor = argb;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                SmallIcon = icon;
                return this;
            }

            public Builder SetSound(Android.Net.Uri sound)
            {
                Sound = sound;
                return this;
            }

            public Builder SetStyle(Style style)
            {
                Style = style;
                return this;
            }

            public Builder SetVibrate(long[] pattern)
            {
                Vibrate = pattern;
                return this;
            }

            public Notification Build()
            {
                // Only the channel, title, text, content intent and auto-cancel flag reach the
                // built notification; the icon, sound, vibration pattern and light colour kept by
                // the setters are dropped, unlike the support library, which applies them.
                Notification built = new Notification
                {
                    ChannelId = notification.ChannelId,
                    Title = notification.Title,
                    Text = notification.Text,
                    ContentIntent = notification.ContentIntent,
                    AutoCancel = AutoCancel
                };
                if (Style != null)
                    Style.Apply(built.Extras);
                return built;
            }
        }

        public abstract class Style : Java.Lang.Object
        {
            internal abstract void Apply(Bundle extras);
        }

        public class InboxStyle : Style
        {
            readonly List<string> lines = new List<string>();
            string bigContentTitle;

            public InboxStyle AddLine(Java.Lang.ICharSequence cs)
            {
                lines.Add(cs == null ? null : cs.ToString());
                return this;
            }

            public InboxStyle SetBigContentTitle(string title)
            {
                bigContentTitle = title;
                return this;
            }

            internal override void Apply(Bundle extras)
            {
                extras.Put(ExtraTitleBig, bigContentTitle);
                extras.Put(ExtraTextLines, lines.ToArray());
            }
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        readonly Context context;

        NotificationManagerCompat(Context context)
        {
            this.context = context;
        }

        public static NotificationManagerCompat From(Context context)
        {
            return new NotificationManagerCompat(context);
        }

        public bool AreNotificationsEnabled()
        {
            // Always true in this stub, unlike the support library, which reports whether the user
            // has blocked this app's notifications.
            return true;
        }

        public void Notify(int id, Notification notification)
        {
            ((NotificationManager)context.GetSystemService(Context.NotificationService)).Notify(id, notification);
        }
    }

    public class ActivityCompat : Android.Support.V4.Content.ContextCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            activity.RequestPermissions(permissions, requestCode);
        }

        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            return activity.ShouldShowRequestPermissionRationale(permission);
        }
    }
}
