/*
 * Holds the views of one runner card, found by id once when the holder is built, so that binding
 * can set them directly. A click anywhere on the card passes the holder's position to the listener
 * that the adapter supplies.
 */
using System;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class ItraFavsViewHolder : RecyclerView.ViewHolder
    {
        public TextView RankingTextView { get; private set; }
        public TextView CatTextView { get; private set; }
        public TextView RunnerNameTextView { get; private set; }
        public TextView CountryTextView { get; private set; }
        public TextView ItraCotationTextView { get; private set; }
        public TextView LastPointTextView { get; private set; }
        public LinearLayout RunningTimeLinearLayout { get; private set; }
        public TextView RunningTimeTextView { get; private set; }

        /// <summary>
        /// itemView must be the inflated runner card. Each lookup searches only inside it, so ids
        /// shared with other card layouts do not clash.
        /// </summary>
        public ItraFavsViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            RankingTextView = itemView.FindViewById<TextView>(Resource.Id.rankingTextView);
            CatTextView = itemView.FindViewById<TextView>(Resource.Id.catTextView);
            RunnerNameTextView = itemView.FindViewById<TextView>(Resource.Id.runnerNameTextView);
            CountryTextView = itemView.FindViewById<TextView>(Resource.Id.countryTextView);
            ItraCotationTextView = itemView.FindViewById<TextView>(Resource.Id.itraCotationTextView);
            LastPointTextView = itemView.FindViewById<TextView>(Resource.Id.lastPointTextView);
            RunningTimeLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.runningTimeLinearLayout);
            RunningTimeTextView = itemView.FindViewById<TextView>(Resource.Id.runningTimeTextView);

            // AdapterPosition is read when the click happens, not at construction, so a recycled
            // holder reports the row it shows now. RecyclerView gives NoPosition (-1) while the
            // item is being removed.
            itemView.Click += (sender, e) => listener(AdapterPosition);
        }
    }
}
