/*
 * Holds the views of one runner row in a RecyclerView list. They are looked up once by id when the
 * holder is created, so the adapter can fill them without searching again, and the properties are
 * set only in the constructor. A click on the row calls the given listener with the holder's
 * adapter position, which lets the owner map the tap back to a list item.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Java.Lang;
using Android.Content.Res;

namespace SeldeTor.Droid
{
    public class RunnersViewHolder : RecyclerView.ViewHolder
    {
		public TextView CatTextView { get; private set; }
		public TextView RunnerNameTextView { get; private set; }
		public TextView CountryTextView { get; private set; }
		public TextView RaceTextView { get; private set; }
		public TextView ClubTextView { get; private set; }
		public TextView Runner1TextView { get; private set; }
		public TextView Runner2TextView { get; private set; }
		public TextView Runner3TextView { get; private set; }
		public TextView Runner4TextView { get; private set; }
		public LinearLayout ClubLinearLayout { get; private set; }
		public LinearLayout TeamLinearLayout { get; private set; }

		public RunnersViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
			RaceTextView = itemView.FindViewById<TextView>(Resource.Id.raceTextView);
			CatTextView = itemView.FindViewById<TextView>(Resource.Id.catTextView);
			RunnerNameTextView = itemView.FindViewById<TextView>(Resource.Id.runnerNameTextView);
			CountryTextView = itemView.FindViewById<TextView>(Resource.Id.countryTextView);
			ClubTextView = itemView.FindViewById<TextView>(Resource.Id.clubTextView);
			Runner1TextView = itemView.FindViewById<TextView>(Resource.Id.runner1TextView);
			Runner2TextView = itemView.FindViewById<TextView>(Resource.Id.runner2TextView);
			Runner3TextView = itemView.FindViewById<TextView>(Resource.Id.runner3TextView);
			Runner4TextView = itemView.FindViewById<TextView>(Resource.Id.runner4TextView);
			ClubLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.clubLinearLayout);
			TeamLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.teamLinearLayout);

			// AdapterPosition is read when the click happens rather than stored, so it reflects
			// moves since binding; RecyclerView reports -1 while the position is not known or the
			// item is being removed.
			itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }
}
