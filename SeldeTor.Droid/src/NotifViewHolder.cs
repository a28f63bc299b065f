/*
 * Holds the views of one notification row, each looked up once from the inflated item layout so
 * that binding can set them directly. A tap anywhere on the row becomes a call to the listener
 * with the row's current position.
 */
using System;
using Android.Content;
using Android.Database;
using Android.Provider;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class NotifViewHolder : RecyclerView.ViewHolder
    {
        public LinearLayout friendNotifLinearLayout { get; private set; }
        public TextView kmsRanTextView { get; private set; }
        public TextView rankTextView { get; private set; }
        public TextView catRankTextView { get; private set; }
        public TextView friendNameTextView { get; private set; }
        public TextView friendPointTextView { get; private set; }
        public TextView friendRankTextView { get; private set; }
        public TextView friendTimeTextView { get; private set; }
        public ImageView friendImageView { get; private set; }

        public NotifViewHolder(Context context, View itemView, Action<int> listener) : base(itemView)
        {
            friendNotifLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.friendNotifLinearLayout);
            kmsRanTextView = itemView.FindViewById<TextView>(Resource.Id.kmsRanTextView);
            rankTextView = itemView.FindViewById<TextView>(Resource.Id.rankTextView);
            catRankTextView = itemView.FindViewById<TextView>(Resource.Id.catRankTextView);
            friendNameTextView = itemView.FindViewById<TextView>(Resource.Id.friendNameTextView);
            friendPointTextView = itemView.FindViewById<TextView>(Resource.Id.friendPointTextView);
            friendRankTextView = itemView.FindViewById<TextView>(Resource.Id.friendRankTextView);
            friendTimeTextView = itemView.FindViewById<TextView>(Resource.Id.friendTimeTextView);
            friendImageView = itemView.FindViewById<ImageView>(Resource.Id.friendImageView);

            // LayoutPosition is read when the tap happens, not when the holder is built. A
            // recycled holder therefore reports the position of the item it currently shows.
            itemView.Click += (sender, e) => listener(base.LayoutPosition);               
        }
    }
}
