// Stand-in for Android.Support.V7.App (Xamarin.Android.Support.v7.AppCompat binding): AppCompat activity, action bar, drawer toggle, alert dialog.
using System;
using System.Reflection;
using Android.Content;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;

namespace Android.Support.V7.App
{
    using View = Android.Views.View;

    public class AppCompatActivity : FragmentActivity
    {
        ActionBar supportActionBar;

        public ActionBar SupportActionBar
        {
            // Never null here: a bar is made on first read even when no toolbar was set, unlike
            // AppCompat, where this is null when the activity has no action bar.
            get { return supportActionBar ?? (supportActionBar = new ActionBar(null)); }
        }

        // The toolbar becomes the action bar; until the app titles it, it shows the activity's label.
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            supportActionBar = new ActionBar(toolbar);
            if (toolbar != null && toolbar.Title == null)
                toolbar.Title = Title ?? GetType().GetCustomAttribute<Android.App.ActivityAttribute>()?.Label;
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        string title;
        string subtitle;

        internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            Toolbar = toolbar;
        }

        internal Android.Support.V7.Widget.Toolbar Toolbar { get; }

        internal bool DisplayHomeAsUp { get; private set; }

        internal bool DisplayShowHome { get; private set; }

        internal bool HomeButtonEnabled { get; private set; }

        internal int HomeAsUpIndicator { get; private set; }

        public string Title
        {
            get { return Toolbar != null ? Toolbar.Title : title; }
            set
            {
                title = value;
                if (Toolbar != null)
                    Toolbar.Title = value;
            }
        }

        public string Subtitle
        {
            get { return Toolbar != null ? Toolbar.Subtitle : subtitle; }
            set
            {
                subtitle = value;
                if (Toolbar != null)
                    Toolbar.Subtitle = value;
            }
        }

        /// <summary>
        /// These four setters only store the value for tests to read and change nothing on the
        /// toolbar, unlike AppCompat, where home-as-up shows the up arrow.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            DisplayHomeAsUp = showHomeAsUp;
        }

        public void SetDisplayShowHomeEnabled(bool showHome)
        {
            DisplayShowHome = showHome;
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
            HomeButtonEnabled = enabled;
        }

        public void SetHomeAsUpIndicator(int resId)
        {
            HomeAsUpIndicator = resId;
        }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        readonly DrawerLayout drawerLayout;

        /// <summary>
        /// The toolbar and both description resources are ignored, so the toolbar's navigation
        /// button does not toggle the drawer as it does in AppCompat.
        /// </summary>
        public ActionBarDrawerToggle(Android.App.Activity activity, DrawerLayout drawerLayout, Android.Support.V7.Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
            this.drawerLayout = drawerLayout;
        }

        internal bool ShowsOpen { get; private set; }

        public void SyncState()
        {
            ShowsOpen = drawerLayout != null && drawerLayout.IsDrawerOpen((int)GravityFlags.Start);
        }

        public virtual void OnDrawerClosed(View drawerView)
        {
            ShowsOpen = false;
        }

        public virtual void OnDrawerOpened(View drawerView)
        {
            ShowsOpen = true;
        }

        public virtual void OnDrawerSlide(View drawerView, float slideOffset)
        {
        }

        public virtual void OnDrawerStateChanged(int newState)
        {
        }
    }

    public class AppCompatDialog : Android.App.Dialog
    {
        public AppCompatDialog(Context context) : base(context)
        {
        }

        public AppCompatDialog(Context context, int theme) : base(context, theme)
        {
        }
    }

    public class AppCompatDialogFragment : DialogFragment
    {
    }

    public class AlertDialog : AppCompatDialog
    {
        protected AlertDialog(Context context) : base(context)
        {
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            readonly AlertDialog dialog;

            /// <summary>
            /// One dialog is made here and every Create call returns that same instance, whereas in
            /// AppCompat each Create builds a new dialog from the builder's settings.
            /// </summary>
            public Builder(Context context)
            {
                this.context = context;
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.Alert.Title = title;
                return this;
            }

            public Builder SetTitle(int titleId)
            {
                return SetTitle(context.GetString(titleId));
            }

            public Builder SetMessage(string message)
            {
                dialog.Alert.Message = message;
                return this;
            }

            public Builder SetMessage(int messageId)
            {
                return SetMessage(context.GetString(messageId));
            }

            public Builder SetIcon(int iconId)
            {
                dialog.Alert.IconId = iconId;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.Alert.View = view;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Alert.SetButton(Android.App.AlertDialog.ButtonPositive, text, handler);
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetPositiveButton(context.GetString(textId), handler);
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Alert.SetButton(Android.App.AlertDialog.ButtonNegative, text, handler);
                return this;
            }

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetNegativeButton(context.GetString(textId), handler);
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Alert.SetButton(Android.App.AlertDialog.ButtonNeutral, text, handler);
                return this;
            }

            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetNeutralButton(context.GetString(textId), handler);
            }

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Alert.Items = items;
                dialog.Alert.CheckedItem = checkedItem;
                dialog.Alert.ItemHandler = handler;
                return this;
            }

            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
            {
                dialog.Alert.Items = items;
                dialog.Alert.CheckedItems = checkedItems;
                dialog.Alert.MultiChoiceHandler = handler;
                return this;
            }

            public AlertDialog Create()
            {
                if (dialog.Alert.View != null)
                    dialog.SetContentView(dialog.Alert.View);
                return dialog;
            }
        }
    }
}
