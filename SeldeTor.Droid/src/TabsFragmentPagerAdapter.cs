/*
 * Feeds a view pager from fixed arrays of fragments and titles. The page count is the fragment
 * count, and each position indexes both arrays, so they must have the same order and a title for
 * every fragment.
 */
using Android.Support.V4.App;
using Fragment = Android.Support.V4.App.Fragment;
using Java.Lang;
using Android.Database;
using Android.Views;
using Android.Content;

namespace SeldeTor.Droid
{
    public class TabsFragmentPagerAdapter : FragmentPagerAdapter
    {
        private readonly Fragment[] fragments;

        private readonly ICharSequence[] titles;

        public TabsFragmentPagerAdapter(FragmentManager fm, Fragment[] fragments, ICharSequence[] titles) : base(
            fm)
        {
            this.fragments = fragments;
            this.titles = titles;
        }

        public override int Count
        {
            get { return this.fragments.Length; }
        }

        /// <summary>
        /// Returns the pre-built instance. FragmentPagerAdapter calls this only when the fragment
        /// manager holds no fragment for that position yet.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            return this.fragments[position];
        }

        public override ICharSequence GetPageTitleFormatted(int position)
        {
            return this.titles[position];
        }
    }
}
