/*
 * Feeds a list of notifications to a RecyclerView. OnCreateViewHolder inflates notifs_view_item
 * rows into NotifViewHolder instances wired to OnNotifClick, and OnBindViewHolder formats the
 * notification at each position. Taps come back out as the NotifClick event, carrying the adapter
 * position. The list passed to the constructor is indexed directly, so each position refers to
 * that list.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Provider;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Java.Util;

namespace SeldeTor.Droid
{
    public class NotifsAdapter : RecyclerView.Adapter
    {
        private readonly string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        private readonly Context context;

        private NotifViewHolder vh;

        private List<Notif> notifs;

        public NotifsAdapter(Context pContext, List<Notif> pNotifs)
        {
            context = pContext;

            notifs = pNotifs;
        }

        /// <summary>
        /// The position given to subscribers is an index into this adapter's list. That list may be
        /// a filtered subset of the caller's notifications, so the caller must map the position
        /// against the same list.
        /// </summary>
        public event EventHandler<int> NotifClick;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.notifs_view_item, parent, false);
            vh = new NotifViewHolder(context, itemView, OnNotifClick);

            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as NotifViewHolder;

            // The names are indexed by (DayOfWeek + 6) % 7, so Monday (1) maps to 0 and Sunday (0)
            // maps to 6.
            string[] dayNames = { context.GetString(Resource.String.notifs_monday),
                                  context.GetString(Resource.String.notifs_tuesday),
                                  context.GetString(Resource.String.notifs_wednesday),
                                  context.GetString(Resource.String.notifs_thursday),
                                  context.GetString(Resource.String.notifs_friday),
                                  context.GetString(Resource.String.notifs_saturday),
                                  context.GetString(Resource.String.notifs_sunday) };

            vh.friendNotifLinearLayout.Visibility = ViewStates.Visible;

            // Produces the point name, " - ", the day name and a time such as "14:07". Minutes are
            // padded to two digits; hours are not.
            vh.friendPointTextView.Text = notifs[position].PointName + " - " + dayNames[((int)notifs[position].CheckedTime.DayOfWeek + 6) % 7] + " " + notifs[position].CheckedTime.Hour.ToString() + ":" + notifs[position].CheckedTime.Minute.ToString("00");
            vh.friendRankTextView.Text = notifs[position].Rank.ToString() + "°";
            vh.friendTimeTextView.Text = notifs[position].RunningTime;

            // Type 2 rows get the user_male image and the notifs_passed suffix. Any other type
            // gets the user image and the bare name. Both branches set both views, so a recycled
            // holder keeps nothing from its previous item.
            if (notifs[position].Type == 2)
            {
                vh.friendImageView.SetImageResource(Resource.Drawable.user_male);
                vh.friendNameTextView.Text = notifs[position].FriendName + " " + context.GetString(Resource.String.notifs_passed);
            }
            else
            {
                vh.friendImageView.SetImageResource(Resource.Drawable.user);
                vh.friendNameTextView.Text = notifs[position].FriendName;
            }
        }

        /// <summary>
        /// Counts the list given to the constructor at the moment of each call.
        /// </summary>
        public override int ItemCount => notifs.Count;

        // Raise an event when the item-click takes place:
        void OnNotifClick(int position)
        {
            NotifClick?.Invoke(this, position);
        }
    }
}
