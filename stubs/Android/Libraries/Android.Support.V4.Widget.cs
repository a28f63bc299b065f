// Stand-in for Android.Support.V4.Widget (Xamarin.Android.Support.Core.UI bindings): drawer, pull-to-refresh, nested scroll, loading bar.
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.Widget
{
    using View = Android.Views.View;

    public class DrawerLayout : ViewGroup
    {
        public DrawerLayout(Context context) : base(context)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        internal bool Open { get; private set; }

        /// <summary>
        /// Every gravity reads the one flag, so with two drawers both report the same state,
        /// whereas DrawerLayout looks up the drawer at that gravity and throws when there is none.
        /// </summary>
        public bool IsDrawerOpen(int drawerGravity)
        {
            return Open;
        }

        internal void OpenDrawer(int gravity)
        {
            Open = true;
        }

        public void CloseDrawer(int gravity)
        {
            Open = false;
        }

        public void CloseDrawers()
        {
            Open = false;
        }

        public interface IDrawerListener : Android.Runtime.IJavaObject
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerStateChanged(int newState);
        }
    }

    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool Refreshing { get; set; }

        public event EventHandler Refresh;

        // What pulling the list down does.
        internal void Pull()
        {
            if (!Enabled || Refreshing)
                return;
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NestedScrollView : FrameLayout
    {
        public NestedScrollView(Context context) : base(context)
        {
        }

        public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ContentLoadingProgressBar : ProgressBar
    {
        public ContentLoadingProgressBar(Context context) : base(context)
        {
        }

        public ContentLoadingProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
