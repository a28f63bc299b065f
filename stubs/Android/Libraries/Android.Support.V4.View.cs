// Stand-in for Android.Support.V4.View (Xamarin.Android.Support.Core.UI/Compat bindings): view pager, pager adapter, menu item compat.
using System;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        public abstract bool IsViewFromObject(Android.Views.View view, Java.Lang.Object objectValue);

        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            return null;
        }

        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object objectValue)
        {
        }

        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return null;
        }
    }

    // Shows one page at a time: the current page is its child; the page it leaves goes back to the adapter.
    public class ViewPager : ViewGroup
    {
        PagerAdapter adapter;
        Java.Lang.Object page;
        int pagePosition;

        public ViewPager(Context context) : base(context)
        {
        }

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        internal event Action<int> CurrentItemChanged;

        public int CurrentItem { get; private set; }

        public PagerAdapter Adapter
        {
            get { return adapter; }
            set
            {
                if (adapter != null && page != null)
                    adapter.DestroyItem(this, pagePosition, page);
                page = null;
                adapter = value;
                CurrentItem = 0;
                Populate();
            }
        }

        /// <summary>
        /// smoothScroll is ignored and the page changes at once, unlike the library's ViewPager,
        /// which can animate the scroll.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (adapter == null || adapter.Count == 0)
                return;
            item = Math.Max(0, Math.Min(item, adapter.Count - 1));
            if (item == CurrentItem)
                return;
            CurrentItem = item;
            Populate();
            CurrentItemChanged?.Invoke(item);
        }

        /// <summary>
        /// Only the current page is instantiated; the library's ViewPager also keeps neighbouring
        /// pages alive, one on each side by default.
        /// </summary>
        void Populate()
        {
            if (page != null && pagePosition != CurrentItem)
            {
                adapter.DestroyItem(this, pagePosition, page);
                page = null;
            }
            if (page == null && adapter != null && adapter.Count > 0)
            {
                pagePosition = CurrentItem;
                page = adapter.InstantiateItem(this, CurrentItem);
            }
        }
    }

    public class MenuItemCompat : Java.Lang.Object
    {
        static readonly ConditionalWeakTable<IMenuItem, ActionProvider> providers = new ConditionalWeakTable<IMenuItem, ActionProvider>();

        public static IMenuItem SetActionProvider(IMenuItem item, ActionProvider provider)
        {
            providers.AddOrUpdate(item, provider);
            return item;
        }

        public static ActionProvider GetActionProvider(IMenuItem item)
        {
            ActionProvider provider;
            return providers.TryGetValue(item, out provider) ? provider : null;
        }
    }
}
