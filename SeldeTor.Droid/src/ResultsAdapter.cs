/*
 * Binds an array of results to RecyclerView rows and reports taps. The adapter inflates one row
 * layout per holder and gives each holder its OnClick callback. On binding it turns rank codes
 * into labels and hides empty fields; for team entries it builds one text row per teammate. A tap
 * travels from the holder's click handler, as an adapter position, to OnClick, which raises
 * ItemClick with that result's Doss as a string.
 */
using System;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Preferences;

namespace SeldeTor.Droid
{
    public class ResultsAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Raised with the tapped result's Doss as text; Results subscribes its OnClickRunner.
        /// </summary>
        public event EventHandler<String> ItemClick;
        /// <summary>
        /// Set once in the constructor. ItemCount and every bind read this array directly.
        /// </summary>
        private ResultLt[] mResults;
        /// <summary>
        /// Used to create the teammate TextViews during binding.
        /// </summary>
        private Context context;

        // Provide a suitable constructor (depends on the kind of dataset)
        public ResultsAdapter(ResultLt[] pResults, Context pContext)
        {
            this.mResults = pResults;
            this.context = pContext;
        }

        // Create new views (invoked by the layout manager)
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).
            Inflate(Resource.Layout.listitem_results, parent, false);
            // Each holder receives OnClick, so a tap can be mapped back to an index in mResults.
            vh = new ResultsViewHolder(itemView, OnClick);
            return vh;
        }

        /// <summary>
        /// Overwritten by every create and bind call, and used only within that call.
        /// </summary>
        private ResultsViewHolder vh;

        // Replace the contents of a view (invoked by the layout manager)
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as ResultsViewHolder;

            // Clt codes the rank: 0 hides it, -1 shows DNF, -2 shows UR, and any other value gets
            // a degree sign, so 3 becomes "3°".
            if (mResults[position].Clt == 0)
            {
                vh.RankingTextView.Visibility = ViewStates.Gone;
            }
            else if (mResults[position].Clt == -1)
            {
                vh.RankingTextView.Text = "DNF";
                vh.RankingTextView.Visibility = ViewStates.Visible;
            }
            else if (mResults[position].Clt == -2)
            {
                vh.RankingTextView.Text = "UR";
                vh.RankingTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                vh.RankingTextView.Text = mResults[position].Clt.ToString() + "°";
                vh.RankingTextView.Visibility = ViewStates.Visible;
            }

            // A category rank of 0 hides the line. Otherwise CltCat 2 with Cat "V1" shows "2° V1".
            if (mResults[position].CltCat == 0)
            {
                vh.CatRankingTextView.Visibility = ViewStates.Gone;
            }
            else
            {
                vh.CatRankingTextView.Text = mResults[position].CltCat.ToString() + "° " + mResults[position].Cat;
                vh.CatRankingTextView.Visibility = ViewStates.Visible;
            }

            vh.CountryTextView.Text = mResults[position].Country;

            // A club that is null, empty or a single space hides the club row.
            if (!String.IsNullOrEmpty(mResults[position].Club) && !mResults[position].Club.Equals(" "))
            {
                vh.ClubTextView.Text = mResults[position].Club;
                vh.ClubLinearLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                vh.ClubLinearLayout.Visibility = ViewStates.Gone;
            }

            // A non-null TeamName marks a team entry, whose names and times are comma-separated
            // lists. The first time is shown as the team's time, and the club row is hidden even
            // if the code above showed it.
            if (mResults[position].TeamName != null)
            {
                char delimiter = ',';
                String[] firstNameArray = mResults[position].FirstName.Split(delimiter);
                String[] lastNameArray = mResults[position].LastName.Split(delimiter);
                String[] times = mResults[position].Tps.Split(delimiter);
                vh.RunnerNameTextView.Text = mResults[position].TeamName;
                vh.ClubLinearLayout.Visibility = ViewStates.Gone;
                vh.RunningTimeTextView.Text = times[0];

                // A recycled holder can still carry teammate rows from an earlier bind, so they
                // are cleared first; the single-runner branch clears them too.
                vh.teammatesLinearLayout.RemoveAllViews();
                // Ajout des coureurs du relais en view
                for (int i = 0, lim = firstNameArray.Length - 1; i < lim; i++)
                {
                    // The loop stops one short of the first-name count, so three entries give rows
                    // for the first two. Teammate i shows times[i + 1] in parentheses when that
                    // entry exists, because times[0] is the team's time.
                    TextView teammatesTextView = new TextView(context);
                    teammatesTextView.Gravity = GravityFlags.Center;
                    teammatesTextView.Text = firstNameArray[i] + " " + lastNameArray[i] + " " + (times.Length >= (i + 2) ? "(" + times[i + 1] + ")" : "");
                    vh.teammatesLinearLayout.AddView(teammatesTextView);
                }
            }
            else
            {
                // A single runner shows the first and last name followed by the Doss, for example
                // "First Last - 42".
                vh.RunnerNameTextView.Text = String.Format("{0} {1} - {2}", mResults[position].FirstName, mResults[position].LastName, mResults[position].Doss);
                vh.RunningTimeTextView.Text = mResults[position].Tps;
                vh.teammatesLinearLayout.RemoveAllViews();
            }
        }

        // Return the size of your dataset (invoked by the layout manager)
        public override int ItemCount
        {
            get { return mResults.Length; }
        }

        /// <summary>
        /// Reads the result at the tapped position and raises ItemClick only when there is a
        /// subscriber.
        /// </summary>
        private void OnClick(int position)
        {
            if (ItemClick != null)
                ItemClick(this, mResults[position].Doss.ToString());
        }
    }

    public class ResultsViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>
        /// Each inflated row looks up its views once, and every later bind reuses them.
        /// </summary>
        public TextView RankingTextView { get; private set; }
        public TextView CatRankingTextView { get; private set; }
        public TextView RunnerNameTextView { get; private set; }
        public TextView CountryTextView { get; private set; }
        public TextView RunningTimeTextView { get; private set; }
        public TextView ClubTextView { get; private set; }
        public LinearLayout ClubLinearLayout { get; private set; }
        public LinearLayout teammatesLinearLayout { get; private set; }

        public ResultsViewHolder(View itemView, Action<int> listener)
            : base(itemView)
        {
            // Locate and cache view references:
            RankingTextView = itemView.FindViewById<TextView>(Resource.Id.tvRankingResultsListItem);
            CatRankingTextView = itemView.FindViewById<TextView>(Resource.Id.tvCatResultsListItem);
            RunnerNameTextView = itemView.FindViewById<TextView>(Resource.Id.tvRunnerNameResultsListItem);
            CountryTextView = itemView.FindViewById<TextView>(Resource.Id.tvCountryResultsListItem);
            RunningTimeTextView = itemView.FindViewById<TextView>(Resource.Id.tvRunningTimeResultsListItem);
            ClubTextView = itemView.FindViewById<TextView>(Resource.Id.tvClubResultsListItem);
            ClubLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.ll_clubResultsListItem);
            teammatesLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.ll_teammatesResultsListItem);
            // AdapterPosition is read when the tap happens, so the row's current position is
            // reported even after it has been recycled or moved.
            itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }
}
