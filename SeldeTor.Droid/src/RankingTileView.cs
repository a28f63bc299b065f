/*
 * Builds a ranking tile for one race and category. Init stores the activity, race and category,
 * inflates the tile layout through InitView, and sets the title and category label. It then fills
 * the content area with up to five leader rows read from JSON, or with a two-line notice when
 * there is nothing to list. The click handler reuses the stored race and category to open the full
 * ranking screen, and GetView only has a view to return after Init has run.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Java.Lang;
using SeldeTor.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The tile content is not added to this LinearLayout itself; it lives in the separately
    /// inflated view that GetView returns.
    /// </summary>
    public class RankingTileView : LinearLayout
    {
        MainEvtActivity activity;
        Context ctx;
        Race race;
        string category;

        View v;
        TextView rankingTitleTextView;
        LinearLayout rankingContentLinearLayout;
        Button moreRankingButton;
        TextView rankingCategoryTextView;

        LinearLayout.LayoutParams fullWidthLinearLayoutParameters;
        LinearLayout.LayoutParams wrapWidthLinearLayoutParameters;

        /// <summary>
        /// Only keeps the context; no child views exist until Init calls InitView.
        /// </summary>
        public RankingTileView(Context pContext) : base(pContext)
        {
            ctx = pContext;
        }

        void InitView()
        {
            // Inflated with the activity's inflater and no parent, so the caller must add the view
            // from GetView to a container.
            v = activity.LayoutInflater.Inflate(Resource.Layout.RankingTile, null, false);

            rankingTitleTextView = v.FindViewById<TextView>(Resource.Id.rankingTitleTextView);
            rankingContentLinearLayout = v.FindViewById<LinearLayout>(Resource.Id.rankingContentLinearLayout);
            moreRankingButton = v.FindViewById<Button>(Resource.Id.moreRankingButton);
            rankingCategoryTextView = v.FindViewById<TextView>(Resource.Id.rankingCategoryTextView);

            // Clears any rows the inflated layout may hold, so rows are only ever added by Init.
            rankingContentLinearLayout.RemoveAllViews();

            // Used for the notice lines and the row containers: match the parent width and wrap
            // the height.
            fullWidthLinearLayoutParameters = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.MatchParent,
            ViewGroup.LayoutParams.WrapContent);

            wrapWidthLinearLayoutParameters = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.WrapContent,
            ViewGroup.LayoutParams.WrapContent);

            // Removing before adding keeps MoreRanking subscribed at most once on this button if
            // InitView runs again.
            moreRankingButton.Click -= MoreRanking;
            moreRankingButton.Click += MoreRanking;
        }
        /// <summary>
        /// Returns null until Init has run InitView.
        /// </summary>
        public View GetView()
        {
            return v;
        }

        /// <summary>
        /// Each entry's Results field is a JSON array of leaders. pRace may be null, and pCategory
        /// is compared with "scratch" to choose the label.
        /// </summary>
        public void Init(MainEvtActivity pActivity, List<ResultJson2> results, Race pRace, string pCategory)
        {
            activity = pActivity;
            race = pRace;
            category = pCategory;

            InitView();

            //Set title; race is null when the tile's race is not in the race list
            if (race != null && race.hasFinisher)
            {
                rankingTitleTextView.Text = race.Title;

                // The button label is set only for finished races; otherwise the button keeps the
                // text from the layout.
                moreRankingButton.Text = activity.GetString(Resource.String.ranking_button);
            }
            else
            {
                // With a null race the null-conditional gives null, so the title becomes a space
                // followed by the arrivals label.
                rankingTitleTextView.Text = race?.Title + " " + activity.GetString(Resource.String.arrivals_label);
            }

            // Any category other than "scratch" is labelled with the womens string.
            rankingCategoryTextView.Text = category == "scratch" ? "SCRATCH" : activity.GetString(Resource.String.womens);


           // With zero or one entry, or no race, only the first entry is checked. If it holds no
           // leaders the notice is shown and Init stops; otherwise the filtered lookup below
           // decides what is listed, e.g. one entry with three leaders continues.
           if(results.Count == 1 || results.Count == 0 || race == null)
            {
                // An empty results list gives an empty leader list instead of calling First on
                // nothing.
                List<Leader> firstEntryLeaders = results.Any()
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<Leader>>(results.First().Results)
                    : new List<Leader>();

                if(!firstEntryLeaders.Any())
                {
                    // The notice is two centered lines, race_started above race_live, with the
                    // first given a 15 top and 3 bottom margin.
                    TextView tvEventStarted = new TextView(activity)
                    {
                        LayoutParameters = fullWidthLinearLayoutParameters,
                        Text = activity.GetString(Resource.String.race_started),
                        Gravity = GravityFlags.Center
                    };

                    (tvEventStarted.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 15, 0, 3);

                    TextView tvRaceLive = new TextView(activity)
                    {
                        LayoutParameters = fullWidthLinearLayoutParameters,
                        Text = activity.GetString(Resource.String.race_live),
                        Gravity = GravityFlags.Center
                    };

                    rankingContentLinearLayout.AddView(tvEventStarted);
                    rankingContentLinearLayout.AddView(tvRaceLive);

                    // Returns before the filtered lookup, so no leader rows are added.
                    return;
                }
            }

            // With no entry for this race, category and "all", the list is empty and the notice is
            // shown.
            List<Leader> leaders = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Leader>>(results.FirstOrDefault(r => r.Race == race?.Id && r.Category == category && r.Country == "all")?.Results ?? "[]");

            // The same notice as above. No return is needed here, because the loop below does
            // nothing on an empty list.
            if (leaders.Count == 0)
            {
                TextView tvEventStarted = new TextView(activity)
                {
                    LayoutParameters = fullWidthLinearLayoutParameters,
                    Text = activity.GetString(Resource.String.race_started),
                    Gravity = GravityFlags.Center
                };

                (tvEventStarted.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 15, 0, 3);

                TextView tvRaceLive = new TextView(activity)
                {
                    LayoutParameters = fullWidthLinearLayoutParameters,
                    Text = activity.GetString(Resource.String.race_live),
                    Gravity = GravityFlags.Center
                };

                rankingContentLinearLayout.AddView(tvEventStarted);
                rankingContentLinearLayout.AddView(tvRaceLive);
            }
          
            // i counts the rows drawn so far, and the check at the top of the loop caps it.
            int i = 0;
            foreach (var leader in leaders)
            { 
                // On the sixth leader (i == 5) Init returns, so at most five rows, indices 0 to 4,
                // are shown whatever the list length.
                if (i > 4)
                {
                    return;
                }

                LinearLayout rankingLL = new LinearLayout(activity)
                {
                    LayoutParameters = fullWidthLinearLayoutParameters,
                    Orientation = Orientation.Horizontal
                };

                (rankingLL.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 0, 0, 15);

                // The position comes from Clt followed by a degree sign, e.g. Clt 3 gives "3°".
                TextView tvPosition = new TextView(activity)
                {
                    LayoutParameters = wrapWidthLinearLayoutParameters,
                    Text = string.Format("{0}°", leader.Clt)
                };

                tvPosition.SetTextColor(Color.Black);

                (tvPosition.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 0, 20, 0);


                TextView tvName = new TextView(activity)
                {
                    LayoutParameters = wrapWidthLinearLayoutParameters
                };

                // Team entries show the team name and bib; others show first name, last name and
                // bib, e.g. "First Last - 42".
                tvName.Text = !string.IsNullOrEmpty(leader.TeamName)
                    ? string.Format("{0} - {1}", leader.TeamName, leader.Doss)
                    : string.Format("{0} {1} - {2}", leader.FirstName, leader.LastName, leader.Doss);

                // The first row drawn, which is the first leader in list order, is bold at size
                // 21; the others are normal at size 16.
                if (i == 0)
                {
                    tvPosition.SetTypeface(null, TypefaceStyle.Bold);
                    tvPosition.TextSize = 21;
                    tvName.SetTypeface(null, TypefaceStyle.Bold);
                    tvName.TextSize = 21;

                }
                else
                {
                    tvPosition.SetTypeface(null, TypefaceStyle.Normal);
                    tvPosition.TextSize = 16;
                    tvName.SetTypeface(null, TypefaceStyle.Normal);
                    tvName.TextSize = 16;
                }

                rankingLL.AddView(tvPosition);
                rankingLL.AddView(tvName);

                rankingContentLinearLayout.AddView(rankingLL);

                i++;
            }
        }

        private void MoreRanking(object sender, EventArgs e)
        {
            Intent intent = null;
            // Finished races open Results and races still running open Leaders, both for the whole
            // field under country "all"; with no known race, Leaders opens on its filters.
            if (race != null && race.hasFinisher)
            {
                intent = new Intent(activity, typeof(Results));
            }
            else
            {
                intent = new Intent(activity, typeof(Leaders));
            }

            // race?.Id puts a null extra when the tile has no race; country is always sent as
            // "all".
            intent.PutExtra("race", race?.Id);
            intent.PutExtra("country", "all");
            intent.PutExtra("category", category);

            // Started from the host activity, because the tile is not an activity itself.
            activity.StartActivity(intent);
        }
    }
}
