/*
 * A clickable compound view holding a refresh icon, a label and a progress bar, inflated from
 * update_data_view. A click swaps the icon and label for the progress bar; no method here switches
 * back.
 */
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;

namespace SeldeTor.Droid
{
    public class UpdateDataView : RelativeLayout
    {
        Context mCtx;

        ImageView refreshIV;
        TextView refreshTV;
        ProgressBar pgBar;

        public UpdateDataView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            mCtx = context;
            Init();
        }

        void Init()
        {
			// Inflating with this as the root attaches the children to this layout, which is why
			// the FindViewById calls below find them.
			Inflate(mCtx, Resource.Layout.update_data_view, this);

            refreshIV = FindViewById<ImageView>(Resource.Id.refreshDataImageView);
            refreshTV = FindViewById<TextView>(Resource.Id.refreshDataTextView);
            pgBar = FindViewById<ProgressBar>(Resource.Id.pgBar);

            // Click handlers added by users of the view run alongside this one.
            Click += UpdateDataView_Click;
        }

        void UpdateDataView_Click(object sender, EventArgs e)
        {
            refreshIV.Visibility = ViewStates.Gone;
            refreshTV.Visibility = ViewStates.Gone;
            pgBar.Visibility = ViewStates.Visible;
        }
    }
}
