/*
 * Supplies a ViewPager with one page per drawable in resources, each inflated from ads_layout with
 * its ImageView set to that drawable. InstantiateItem adds the view to the container and returns
 * it as the page key, which IsViewFromObject compares by reference.
 */
using Android.Content;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace SeldeTor.Droid
{
    public class CustomPagerAdapter : PagerAdapter
    {
        Context context;
        LayoutInflater layoutInflater;

        /// <summary>
        /// Both the page count and the page order come from this array.
        /// </summary>
        int[] resources = { Resource.Drawable.imgpub1, Resource.Drawable.imgpub2 };

        public CustomPagerAdapter(Context pContext)
        {
            context = pContext;
            layoutInflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
        }

        public override int Count
        {
            get
            {
                return resources.Length;
            }
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object objectValue)
        {
            return view == ((LinearLayout)objectValue);
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            View view = layoutInflater.Inflate(Resource.Layout.ads_layout, container, false);

            ImageView imageView = (ImageView)view.FindViewById(Resource.Id.imageview_pub1);

            imageView.SetImageResource(resources[position]);

            container.AddView(view);

            return view;
        }

    }
}
