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
        public FragmentActivity Activity { get; internal set; }

        public Context Context { get { return Activity; } }

        public Bundle Arguments { get; set; }

        public string Tag { get; internal set; }

        public View View { get; internal set; }

        public Resources Resources { get { return Activity.Resources; } }

        public LayoutInflater LayoutInflater { get { return LayoutInflater.From(Activity); } }

        internal FragmentManager Manager { get; set; }

        internal int ContainerId { get; set; }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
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

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        public const int StyleNormal = 0;

        public Dialog Dialog { get; private set; }

        internal int Style { get; set; } = StyleNormal;

        // Builds the dialog as showing the fragment does: OnCreateDialog, then SetupDialog.
        internal Dialog CreateDialog()
        {
            Dialog = OnCreateDialog(null);
            Dialog.SetOnDismissListener(this);
            SetupDialog(Dialog, Style);
            return Dialog;
        }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog(Activity);
        }

        public virtual void SetupDialog(Dialog dialog, int style)
        {
        }

        public void Show(FragmentManager manager, string tag)
        {
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public void Dismiss()
        {
            if (Dialog != null && Dialog.IsShowing)
                Dialog.Dismiss();
            else
                OnDismiss(Dialog);
        }

        public virtual void OnCancel(IDialogInterface dialog)
        {
        }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
            if (Manager != null && Manager.Contains(this))
                Manager.BeginTransaction().Remove(this).Commit();
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager supportFragmentManager;

        public FragmentManager SupportFragmentManager
        {
            get { return supportFragmentManager ?? (supportFragmentManager = new FragmentManager(this)); }
        }

        public override void OnBackPressed()
        {
            if (supportFragmentManager == null || !supportFragmentManager.PopBackStackImmediate())
                base.OnBackPressed();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> added = new List<Fragment>();
        readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();
        readonly Queue<FragmentTransaction> pending = new Queue<FragmentTransaction>();

        internal FragmentManager(FragmentActivity host)
        {
            Host = host;
        }

        internal FragmentActivity Host { get; }

        public IList<Fragment> Fragments
        {
            get { lock (added) return added.ToArray(); }
        }

        internal int BackStackCount
        {
            get { lock (backStack) return backStack.Count; }
        }

        // Raised as each fragment joins or leaves; the lifecycle is driven from here.
        internal event Action<Fragment> FragmentAdded;

        internal event Action<Fragment> FragmentRemoved;

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal bool Contains(Fragment fragment)
        {
            lock (added)
                return added.Contains(fragment);
        }

        internal int Enqueue(FragmentTransaction transaction)
        {
            lock (pending)
                pending.Enqueue(transaction);
            return transaction.AddToBackStackRequested ? BackStackCount : -1;
        }

        internal bool HasPending
        {
            get { lock (pending) return pending.Count > 0; }
        }

        // Applies the committed transactions in order.
        internal void ExecutePendingTransactions()
        {
            while (true)
            {
                FragmentTransaction transaction;
                lock (pending)
                {
                    if (pending.Count == 0)
                        return;
                    transaction = pending.Dequeue();
                }
                foreach (FragmentTransaction.Op op in transaction.Ops)
                    Apply(op);
                if (transaction.AddToBackStackRequested)
                    lock (backStack)
                        backStack.Add(transaction);
            }
        }

        internal bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            FragmentTransaction last;
            lock (backStack)
            {
                if (backStack.Count == 0)
                    return false;
                last = backStack[backStack.Count - 1];
                backStack.RemoveAt(backStack.Count - 1);
            }
            for (int i = last.Ops.Count - 1; i >= 0; i--)
            {
                FragmentTransaction.Op op = last.Ops[i];
                if (op.Command == FragmentTransaction.Command.Remove)
                {
                    AddFragment(op.Fragment, op.ContainerId, op.Fragment.Tag);
                    continue;
                }
                RemoveFragment(op.Fragment);
                foreach (Fragment f in op.Removed)
                    AddFragment(f, op.ContainerId, f.Tag);
            }
            return true;
        }

        void Apply(FragmentTransaction.Op op)
        {
            switch (op.Command)
            {
                case FragmentTransaction.Command.Add:
                    AddFragment(op.Fragment, op.ContainerId, op.Tag);
                    break;
                case FragmentTransaction.Command.Replace:
                    op.Removed.Clear();
                    foreach (Fragment f in Fragments)
                        if (f.ContainerId == op.ContainerId && f != op.Fragment)
                        {
                            op.Removed.Add(f);
                            RemoveFragment(f);
                        }
                    AddFragment(op.Fragment, op.ContainerId, op.Tag);
                    break;
                case FragmentTransaction.Command.Remove:
                    RemoveFragment(op.Fragment);
                    break;
            }
        }

        void AddFragment(Fragment fragment, int containerId, string tag)
        {
            lock (added)
            {
                if (added.Contains(fragment))
                    return;
                added.Add(fragment);
            }
            fragment.Manager = this;
            fragment.Activity = Host;
            fragment.ContainerId = containerId;
            if (tag != null)
                fragment.Tag = tag;
            FragmentAdded?.Invoke(fragment);
        }

        void RemoveFragment(Fragment fragment)
        {
            lock (added)
                if (!added.Remove(fragment))
                    return;
            FragmentRemoved?.Invoke(fragment);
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
            Fragment fragment = GetItem(position);
            if (!manager.Contains(fragment))
                manager.BeginTransaction().Add(container.Id, fragment, "page:" + container.Id + ":" + position).Commit();
            return fragment;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object objectValue)
        {
            Fragment fragment = (Fragment)objectValue;
            if (manager.Contains(fragment))
                manager.BeginTransaction().Remove(fragment).Commit();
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
                Notification built = new Notification
                {
                    ChannelId = notification.ChannelId,
                    Title = notification.Title,
                    Text = notification.Text,
                    ContentIntent = notification.ContentIntent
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
