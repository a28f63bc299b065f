// Stand-in for Android.Support.Design.Widget, .Internal and .BottomSheet (Xamarin.Android.Support.Design binding): snackbars, tabs, navigation drawer, bottom sheets, text input layouts.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.Design.Widget
{
    public class BaseTransientBottomBar : Java.Lang.Object
    {
        public int Duration { get; set; }

        internal bool IsShown { get; private set; }

        public virtual void Show()
        {
            IsShown = true;
        }

        public virtual void Dismiss()
        {
            IsShown = false;
        }
    }

    public sealed class Snackbar : BaseTransientBottomBar
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;

        // The one snackbar on screen; a new one takes its place.
        internal static Snackbar Current { get; private set; }

        Action<View> action;

        Snackbar(View view, string text, int duration)
        {
            View = view;
            Text = text;
            Duration = duration;
        }

        internal View View { get; }

        internal string Text { get; }

        internal string ActionText { get; private set; }

        /// <summary>
        /// No suitable parent is looked for, so any view, even a detached one, is accepted, whereas
        /// the real Make throws when it finds none.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration)
        {
            return new Snackbar(view, text, duration);
        }

        public static Snackbar Make(View view, int resId, int duration)
        {
            return new Snackbar(view, view.Context.GetString(resId), duration);
        }

        public Snackbar SetAction(int resId, Action<View> clickHandler)
        {
            ActionText = View.Context.GetString(resId);
            action = clickHandler;
            return this;
        }

        /// <summary>
        /// Showing only marks this snackbar as current. The previous one is not dismissed and keeps
        /// IsShown true, unlike the real snackbar, whose manager dismisses it.
        /// </summary>
        public override void Show()
        {
            base.Show();
            Current = this;
        }

        public override void Dismiss()
        {
            base.Dismiss();
            if (Current == this)
                Current = null;
        }

        // The user acts again: a snackbar shown for a set length has had its time by then.
        internal static void Expire()
        {
            Snackbar current = Current;
            if (current != null && current.Duration != LengthIndefinite)
                current.Dismiss();
        }

        /// <summary>
        /// The handler gets the view the snackbar was made from and runs after the dismiss. The
        /// real action click instead passes the action button and runs before dismissing.
        /// </summary>
        internal void PerformAction()
        {
            Action<View> handler = action;
            Dismiss();
            handler?.Invoke(View);
        }
    }

    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public class Behavior : Java.Lang.Object
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public Behavior Behavior { get; set; }
        }
    }

    public class BottomSheetBehavior : CoordinatorLayout.Behavior
    {
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;
        public const int StateHidden = 5;

        BottomSheetCallback callback;
        int state = StateCollapsed;

        internal View BottomSheet { get; set; }

        public int State
        {
            get { return state; }
            // Changes apply at once and fire OnStateChanged synchronously, and OnSlide is never
            // called. The real behavior animates the sheet and passes through dragging and
            // settling states first.
            set
            {
                if (state == value)
                    return;
                state = value;
                callback?.OnStateChanged(BottomSheet, value);
            }
        }

        public void SetBottomSheetCallback(BottomSheetCallback callback)
        {
            this.callback = callback;
        }

        public abstract class BottomSheetCallback : Java.Lang.Object
        {
            public abstract void OnSlide(View bottomSheet, float slideOffset);

            public abstract void OnStateChanged(View bottomSheet, int newState);
        }
    }

    public class BottomSheetDialogFragment : AppCompatDialogFragment
    {
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The dialog is built without the fragment's theme, unlike the real fragment, which
            // passes its Theme.
            return new Android.Support.Design.BottomSheet.BottomSheetDialog(Context);
        }
    }

    public class CollapsingToolbarLayout : FrameLayout
    {
        public CollapsingToolbarLayout(Context context) : base(context)
        {
        }

        public CollapsingToolbarLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Title { get; set; }
    }

    public class NavigationView : Android.Support.Design.Internal.ScrimInsetsFrameLayout
    {
        const string AppNamespace = "http://schemas.android.com/apk/res-auto";

        readonly List<View> headers = new List<View>();

        public NavigationView(Context context) : base(context)
        {
        }

        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            int header = ResourceId(attrs, "headerLayout", "layout");
            if (header != 0)
            {
                View view = LayoutInflater.From(context).Inflate(header, this, false);
                headers.Add(view);
                AddView(view);
            }
            int menu = ResourceId(attrs, "menu", "menu");
            if (menu != 0)
                new MenuInflater(context).Inflate(menu, Menu);
        }

        static int ResourceId(IAttributeSet attrs, string name, string kind)
        {
            string value = attrs == null ? null : attrs.GetAttributeValue(AppNamespace, name);
            if (value == null || !value.StartsWith("@" + kind + "/"))
                return 0;
            return Android.Content.Res.Package.Id(kind, value.Substring(kind.Length + 2));
        }

        public IMenu Menu { get; } = new Android.Views.Menu();

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public View GetHeaderView(int index)
        {
            return index >= 0 && index < headers.Count ? headers[index] : null;
        }

        // What tapping an item of the drawer menu does.
        internal bool SelectItem(IMenuItem item)
        {
            NavigationItemSelectedEventArgs e = new NavigationItemSelectedEventArgs(true, item);
            NavigationItemSelected?.Invoke(this, e);
            return e.Handled;
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem)
            {
                Handled = handled;
                MenuItem = menuItem;
            }

            public bool Handled { get; set; }

            public IMenuItem MenuItem { get; }
        }
    }

    public class TabLayout : HorizontalScrollView
    {
        readonly List<Tab> tabs = new List<Tab>();
        ViewPager viewPager;

        public TabLayout(Context context) : base(context)
        {
        }

        public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int SelectedTabPosition { get; private set; } = -1;

        public event EventHandler<TabSelectedEventArgs> TabSelected;

        public Tab GetTabAt(int index)
        {
            return index >= 0 && index < tabs.Count ? tabs[index] : null;
        }

        // One tab per page, titled by the adapter; each tab is a child view a tap selects.
        public void SetupWithViewPager(ViewPager viewPager)
        {
            // Tabs are built once from the adapter's current pages. Later adapter changes are not
            // tracked, unlike the real TabLayout, which rebuilds its tabs when the adapter's data
            // changes.
            if (this.viewPager != null)
                this.viewPager.CurrentItemChanged -= OnPageChanged;
            this.viewPager = viewPager;
            tabs.Clear();
            RemoveAllViews();
            SelectedTabPosition = -1;
            if (viewPager == null)
                return;
            viewPager.CurrentItemChanged += OnPageChanged;
            PagerAdapter adapter = viewPager.Adapter;
            int count = adapter == null ? 0 : adapter.Count;
            for (int i = 0; i < count; i++)
            {
                Java.Lang.ICharSequence title = adapter.GetPageTitleFormatted(i);
                Tab tab = new Tab(this, i);
                TextView view = new TextView(Context) { Text = title == null ? null : title.ToString() };
                view.Click += (sender, e) => tab.Select();
                tabs.Add(tab);
                AddView(view);
            }
            if (count > 0)
                SelectedTabPosition = viewPager.CurrentItem;
        }

        void OnPageChanged(int position)
        {
            Tab tab = GetTabAt(position);
            if (tab != null)
                tab.Select();
        }

        internal void Select(Tab tab)
        {
            // Reselecting the current tab does nothing here, unlike Android, which reports a
            // reselection.
            if (SelectedTabPosition == tab.Position)
                return;
            SelectedTabPosition = tab.Position;
            if (viewPager != null)
                viewPager.SetCurrentItem(tab.Position, true);
            TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
        }

        public sealed class Tab : Java.Lang.Object
        {
            readonly TabLayout parent;

            internal Tab(TabLayout parent, int position)
            {
                this.parent = parent;
                Position = position;
            }

            public int Position { get; }

            public Java.Lang.Object Tag { get; private set; }

            public Tab SetTag(Java.Lang.Object tag)
            {
                Tag = tag;
                return this;
            }

            public void Select()
            {
                parent.Select(this);
            }
        }

        public class TabSelectedEventArgs : EventArgs
        {
            public TabSelectedEventArgs(Tab tab)
            {
                Tab = tab;
            }

            public Tab Tab { get; }
        }
    }

    public class TextInputEditText : Android.Support.V7.Widget.AppCompatEditText
    {
        public TextInputEditText(Context context) : base(context)
        {
        }

        public TextInputEditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class TextInputLayout : LinearLayout
    {
        public TextInputLayout(Context context) : base(context)
        {
        }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        string error;
        bool errorEnabled;
        TextView errorView;

        // A text shows below the field (enabling the error); none, or the error disabled, hides it.
        public string Error
        {
            get { return error; }
            set
            {
                error = value;
                if (!string.IsNullOrEmpty(value))
                    errorEnabled = true;
                ShowError();
            }
        }

        public bool ErrorEnabled
        {
            get { return errorEnabled; }
            set
            {
                errorEnabled = value;
                if (!value)
                    error = null;
                ShowError();
            }
        }

        void ShowError()
        {
            if (errorView == null && string.IsNullOrEmpty(error))
                return;
            if (errorView == null)
            {
                errorView = new TextView(Context);
                AddView(errorView);
            }
            errorView.Text = error ?? "";
            errorView.Visibility = errorEnabled && !string.IsNullOrEmpty(error) ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}

namespace Android.Support.Design.Internal
{
    public class ScrimInsetsFrameLayout : FrameLayout
    {
        public ScrimInsetsFrameLayout(Context context) : base(context)
        {
        }

        public ScrimInsetsFrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace Android.Support.Design.BottomSheet
{
    using Android.Support.Design.Widget;

    // The dialog a bottom sheet fragment shows: its content sits in a sheet driven by a BottomSheetBehavior.
    public class BottomSheetDialog : AppCompatDialog
    {
        public BottomSheetDialog(Context context) : base(context)
        {
        }

        public override void SetContentView(View view)
        {
            BottomSheetBehavior behavior = new BottomSheetBehavior { BottomSheet = view };
            behavior.SetBottomSheetCallback(new Hider(this));
            FrameLayout sheet = new FrameLayout(Context);
            sheet.LayoutParameters = new CoordinatorLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { Behavior = behavior };
            sheet.AddView(view);
            CoordinatorLayout coordinator = new CoordinatorLayout(Context);
            coordinator.AddView(sheet);
            base.SetContentView(coordinator);
        }

        class Hider : BottomSheetBehavior.BottomSheetCallback
        {
            readonly BottomSheetDialog dialog;

            public Hider(BottomSheetDialog dialog)
            {
                this.dialog = dialog;
            }

            public override void OnSlide(View bottomSheet, float slideOffset)
            {
            }

            public override void OnStateChanged(View bottomSheet, int newState)
            {
                if (newState == BottomSheetBehavior.StateHidden)
                    dialog.Dismiss();
            }
        }
    }
}
