/*
 * Caches the ten views of one palmares card, looked up by id once per holder, so that
 * PalmAdapter's binding sets them directly. The setters are private, so only the constructor
 * assigns them.
 */
using Android.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class PalmViewHolder : RecyclerView.ViewHolder
    {
        public TextView clt { get; private set; }
        public TextView cltSex { get; private set; }
        /// <summary>
        /// PalmAdapter shows or hides this view together with cltSex, depending on whether the
        /// record has a sex ranking.
        /// </summary>
        public TextView lady { get; private set; }
        public TextView evt { get; private set; }
        public TextView race { get; private set; }
        public TextView year { get; private set; }
        public TextView tps { get; private set; }
        public TextView firstName { get; private set; }
        public TextView lastName { get; private set; }
        /// <summary>
        /// The group that PalmAdapter shows only when the record's LastName is non-null.
        /// </summary>
        public LinearLayout palmLabel { get; private set; }

        public PalmViewHolder(View itemView) : base(itemView)
        {
            clt = itemView.FindViewById<TextView>(Resource.Id.clt);
            cltSex = itemView.FindViewById<TextView>(Resource.Id.cltSex);
            lady = itemView.FindViewById<TextView>(Resource.Id.lady);
            evt = itemView.FindViewById<TextView>(Resource.Id.evt);
            race = itemView.FindViewById<TextView>(Resource.Id.race);
            year = itemView.FindViewById<TextView>(Resource.Id.year);
            tps = itemView.FindViewById<TextView>(Resource.Id.tps);
            firstName = itemView.FindViewById<TextView>(Resource.Id.firstName);
            lastName = itemView.FindViewById<TextView>(Resource.Id.lastName);
            palmLabel = itemView.FindViewById<LinearLayout>(Resource.Id.palmLabel);
        }
    }
}
