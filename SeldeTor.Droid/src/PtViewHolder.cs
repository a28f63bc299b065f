/*
 * Holds the seven text views and two image views of one card, looked up by id once when the holder
 * is created. An adapter can then fill them on every bind without searching the view tree again.
 */
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class PtViewHolder : RecyclerView.ViewHolder
    {
        public TextView ptPass { get; private set; }
        public TextView alt { get; private set; }
        public TextView speed { get; private set; }
        public TextView clt { get; private set; }
        public TextView pass { get; private set; }
        public TextView tps { get; private set; }
        public TextView kmh { get; private set; }
        public ImageView ivPtPass { get; private set; }
        public ImageView ivTps { get; private set; }

        /// <summary>
        /// Each lookup searches only inside itemView, so ids such as clt and tps can also appear in
        /// other card layouts without conflict.
        /// </summary>
        public PtViewHolder(View itemView) : base(itemView)
        {
            ptPass = itemView.FindViewById<TextView>(Resource.Id.ptPass);
            alt = itemView.FindViewById<TextView>(Resource.Id.alt);
            speed = itemView.FindViewById<TextView>(Resource.Id.speed);
            clt = itemView.FindViewById<TextView>(Resource.Id.clt);
            pass = itemView.FindViewById<TextView>(Resource.Id.pass);
            tps = itemView.FindViewById<TextView>(Resource.Id.tps);
            kmh = itemView.FindViewById<TextView>(Resource.Id.KmH);
            ivPtPass = itemView.FindViewById<ImageView>(Resource.Id.ivPtPass);
            ivTps = itemView.FindViewById<ImageView>(Resource.Id.ivTps);
        }
    }
}
