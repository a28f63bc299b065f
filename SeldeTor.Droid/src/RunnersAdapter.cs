using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Binds runners or teams to cards; clicks report the Runner object at that position.
    /// </summary>
    public class RunnersAdapter : RecyclerView.Adapter
    {
        public event EventHandler<Runner> ItemClick;

        Runner[] mRunners;
        Context context;

        RunnersViewHolder vh;

        public RunnersAdapter(Runner[] pRunners, Context pContext)
        {
            mRunners = pRunners;
            context = pContext;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.runner_cardview_item_layout, parent, false);
            vh = new RunnersViewHolder(view, OnClick);
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as RunnersViewHolder;

            vh.CatTextView.Text = mRunners[position].Cat;

            vh.RaceTextView.Text = mRunners[position].Race;

            // A club value of a single space counts as no club.
            if (string.IsNullOrEmpty(mRunners[position].Club) || mRunners[position].Club.Equals(" "))
            {
                vh.ClubLinearLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                vh.ClubTextView.Text = mRunners[position].Club;
                vh.ClubLinearLayout.Visibility = ViewStates.Visible;
            }

            // Unlike Club, Country is not null-checked, so a null country throws here.
            if(mRunners[position].Country.Equals(""))
            {
                vh.CountryTextView.Visibility = ViewStates.Gone;
            }
            else
            {
                vh.CountryTextView.Text = mRunners[position].Country;
                vh.CountryTextView.Visibility = ViewStates.Visible;
            }

            // For a team, FirstName and LastName hold comma-separated member lists that are
            // matched by index, each name followed by a comma ("A,B,"), so the split has one empty
            // part after the last member.
            if (mRunners[position].TeamName != null)
            {
                var separators = new char[] { ',' };
                var firstnames = mRunners[position].FirstName.Split(separators);
                var lastnames = mRunners[position].LastName.Split(separators);
                vh.RunnerNameTextView.Text = mRunners[position].TeamName;
                vh.TeamLinearLayout.Visibility = ViewStates.Visible;
                vh.Runner1TextView.Text = firstnames[0] + " " + lastnames[0];
                vh.Runner1TextView.Visibility = ViewStates.Visible;
                vh.Runner2TextView.Visibility = ViewStates.Gone;
                vh.Runner3TextView.Visibility = ViewStates.Gone;
                vh.Runner4TextView.Visibility = ViewStates.Gone;

                // The extra member rows need one more part than their index (the empty part after
                // the last comma), so a team of two shows both members and at most four appear.
                if(firstnames.Length > 2)
                {
                    vh.Runner2TextView.Text = firstnames[1] + " " + lastnames[1];
                    vh.Runner2TextView.Visibility = ViewStates.Visible;
                }

                if(firstnames.Length > 3)
                {
                    vh.Runner3TextView.Text = firstnames[2] + " " + lastnames[2];
                    vh.Runner3TextView.Visibility = ViewStates.Visible;
                }

                if (firstnames.Length > 4)
                {
                    vh.Runner4TextView.Text = firstnames[3] + " " + lastnames[3];
                    vh.Runner4TextView.Visibility = ViewStates.Visible;
                }

            }
            else
            {
                vh.RunnerNameTextView.Text = string.Format("{0} {1} - {2}", mRunners[position].FirstName, mRunners[position].LastName, mRunners[position].Doss);
                // A single runner has no member rows; the team branch shows them again when the
                // card is recycled for a team.
                vh.TeamLinearLayout.Visibility = ViewStates.Gone;
            }

        }

        public override int ItemCount => mRunners.Length;

        void OnClick(int position)
        {
            ItemClick?.Invoke(this, mRunners[position]);
        }


    }
}
