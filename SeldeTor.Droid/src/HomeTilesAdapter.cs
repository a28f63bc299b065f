/*
 * Fills a RecyclerView home screen. Row 0 holds a search bar, the last row holds a partner banner
 * loaded over https from the event's Url, and each row between shows one HomeTile: a race card, a
 * favourite runner or favourites overview, a ranking of up to five leaders, or an ad card. All
 * rows share one layout whose sections are hidden and shown on each bind. The Init methods draw
 * into the holder kept in the vh field, so they only work after OnBindViewHolder has set it. Taps
 * in a holder come back through the private On* callbacks, which turn a row position into its tile
 * and raise the matching public event with a bib or the tile serialised to JSON. OnSwipeListener
 * is a separate gesture listener that opens the navigation menu on a tap or an upward fling.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeldeTor.Droid
{
    public class HomeTilesAdapter : RecyclerView.Adapter
    {
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// Public events raised by the On* callbacks below; each one is optional and skipped when
        /// null.
        /// </summary>
        public EventHandler<string> Search { get; set; }
        public EventHandler MoreFavs { get; set; }
        public EventHandler<string> MoreRunner { get; set; }
        public EventHandler<string> MoreRanking { get; set; }
        public EventHandler<string> GoToRoutes { get; set; }
        public EventHandler MoreAdAction { get; set; }

        private HomeActivity activity;
        private readonly List<HomeTile> tiles;
        private readonly List<Race> races;
        private readonly List<Runner> favs;
        private readonly List<ResultJson> results;

        private View itemView;
        /// <summary>
        /// Holds the holder being created or bound; InitRaceTile, InitFavTile, InitRankingTile and
        /// InitAdTile read it instead of taking a parameter.
        /// </summary>
        private HomeViewHolder vh;
        /// <summary>
        /// Set up in OnCreateViewHolder and used in OnBindViewHolder for the banner row;
        /// RecyclerView creates a holder before binding any, so it is set by then.
        /// </summary>
        private Com.Nostra13.Universalimageloader.Core.ImageLoader imageLoader;
        Com.Nostra13.Universalimageloader.Core.DisplayImageOptions optionsUIL;

        /// <summary>
        /// Keeps the caller's list references without copying them, so the rows reflect later
        /// changes to those lists once the adapter is notified.
        /// </summary>
        public HomeTilesAdapter(HomeActivity pActivity, List<HomeTile> pTiles, List<Race> pRaces, List<Runner> pFavs, List<ResultJson> pResults)
        {
            this.activity = pActivity;
            this.tiles = pTiles;
            this.races = pRaces;
            this.favs = pFavs;
            this.results = pResults;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // attachToRoot is false because RecyclerView attaches the row itself.
            itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.hometile_layout, parent, false);
            vh = new HomeViewHolder(itemView, OnSearch, OnMoreRunner, OnMoreFavs, OnMoreRanking, OnGoToRoutes, OnMoreAdAction);

            // Hides the soft keyboard once the search field loses focus; the window token is read
            // from the itemView field at that moment.
            vh.SearchEditText.FocusChange += (sender, e) =>
            {
                if (!e.HasFocus)
                {
                    InputMethodManager imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                    imm.HideSoftInputFromWindow(itemView.WindowToken, HideSoftInputFlags.None);
                }
            };

            // Runs on every holder creation against the shared singleton; the display options
            // cache the banner image on disk.
            Com.Nostra13.Universalimageloader.Core.ImageLoader.Instance.Init(Com.Nostra13.Universalimageloader.Core.ImageLoaderConfiguration.CreateDefault(activity));
            imageLoader = Com.Nostra13.Universalimageloader.Core.ImageLoader.Instance;
            optionsUIL = new Com.Nostra13.Universalimageloader.Core.DisplayImageOptions.Builder()
                .CacheOnDisk(true)
                .Build();

            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as HomeViewHolder;

            // Rows map to data by offset: with 3 tiles ItemCount is 5, row 0 is the search bar,
            // rows 1 to 3 show tiles[0] to tiles[2], and row 4 is the banner. Each branch sets
            // every section's visibility because holders are recycled, and a holder last used for
            // another kind of row would otherwise keep its old sections showing.
            if (position == 0)
            {
                vh.SearchBarLinearLayout.Visibility = ViewStates.Visible;
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;
                vh.PartenLinearLayout.Visibility = ViewStates.Gone;
            }
            else if (position == ItemCount - 1)
            {
                vh.PartenLinearLayout.Visibility = ViewStates.Visible;
                vh.SearchBarLinearLayout.Visibility = ViewStates.Gone;
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;

                imageLoader.LoadImage("https://" + activity.Evt.Url + "/images/parten_horiz.png", optionsUIL, new PartenImageLoadingListener("png", imageLoader, activity.Evt, vh.PartenImageView));
            }
            else
            {
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;
                vh.SearchBarLinearLayout.Visibility = ViewStates.Gone;
                vh.PartenLinearLayout.Visibility = ViewStates.Gone;

                // position - 1 skips the search row.
                HomeTile tile = tiles[position - 1];
                // Type picks the subclass for the cast; a Type not listed here leaves the row with
                // every section hidden.
                switch (tile.Type)
                {
                    case "race":
                        InitRaceTile(tile as RaceTile);
                        break;
                    case "fav":
                        InitFavTile(tile as FavTile);
                        break;
                    case "ranking":
                        InitRankingTile(tile as RankingTile);
                        break;
                    case "ad":
                        InitAdTile(tile as AdTile);
                        break;
                }
            }
        }

        private void InitRaceTile(RaceTile raceTile)
        {
            vh.RaceTileView.Visibility = ViewStates.Visible;
            // When no race matches the id, the row stays empty, as for a tile of another type.
            Race race = races.FirstOrDefault(r => r.Id == raceTile.RaceId);
            if (race == null)
                vh.RaceTileView.Visibility = ViewStates.Gone;
            else
                vh.RaceTileView.Init(race);
        }

        /// <summary>
        /// Only the AboutPremium ad type has a card; any other AdType leaves the row blank.
        /// </summary>
        private void InitAdTile(AdTile adTile)
        {
            if (adTile.AdType == "AboutPremium")
                vh.AboutPremiumCardView.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// A Bib of "all" draws the favourites overview card with one row per favourite; any other
        /// Bib is the bib of a single favourite shown in the runner card.
        /// </summary>
        private void InitFavTile(FavTile favTile)
        {
            vh.RunnerTileView.Visibility = ViewStates.Gone;
            vh.FavsOverviewCardView.Visibility = ViewStates.Visible;
            vh.FavsOverviewLinearLayout.Visibility = ViewStates.Visible;
            // Rows are built in code on each bind, so the views added by the holder's previous
            // bind are removed first.
            vh.FavsInfosOverviewLinearLayout.RemoveAllViews();

            LinearLayout.LayoutParams CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

            if (favTile.Bib == "all")
            {
                if (favs.Count == 0)
                {
                    // With no favourites, the header shows a hint and a centred message fills the
                    // list.
                    vh.FavsOverviewInfosTextView.Text = activity.GetString(Resource.String.managefavs_favfirstsnackbar);

                    TextView tvNoFavs = new TextView(activity)
                    {
                        LayoutParameters = CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS,
                        Text = activity.GetString(Resource.String.managefavs_nofavs),
                        Gravity = GravityFlags.Center,
                    };
                    vh.FavsInfosOverviewLinearLayout.AddView(tvNoFavs);
                }
                else
                {
                    vh.FavsOverviewInfosTextView.Text = activity.GetString(Resource.String.done_tmpsPass);

                    // Counts added rows. The check runs before each row, so rows are added for
                    // counts 0 to 10, at most 11 favourites, and return then ends the whole
                    // method.
                    int nbFavsInView = 0;
                    foreach (Runner mRunner in favs)
                    {
                        if (nbFavsInView > 10)
                            return;

                        // Reads this runner's points for the current event from the local
                        // database; lastPoint is the last one whose isPrev is false and whose Tps
                        // is set, or null if there is none.
                        List<SeldeTor.Point> mPoints = DroidServiceProvider.Instance.Database.GetPoints(activity.Evt.EvtId, mRunner.Doss).ToList();

                        SeldeTor.Point lastPoint = mPoints.LastOrDefault(el => el.isPrev == false && el.Tps != null);

                        // Each favourite row is a horizontal layout split 85/15 by weight, with
                        // name and last passage on the left and rank on the right; the widths are
                        // 0 so that the weights share the whole width.
                        LinearLayout controllerInfosLLM = new LinearLayout(activity)
                        {
                            LayoutParameters = CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS,
                            Orientation = Orientation.Horizontal,
                        };

                        LinearLayout.LayoutParams generalInfosLP = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent)
                        {
                            Weight = 0.85f,
                        };
                        LinearLayout generalInfosLLM = new LinearLayout(activity)
                        {
                            LayoutParameters = generalInfosLP,
                            Orientation = Orientation.Vertical,
                        };

                        LinearLayout.LayoutParams specificInfosLP = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent)
                        {
                            Weight = 0.15f,
                        };
                        LinearLayout specificInfosLLM = new LinearLayout(activity)
                        {
                            LayoutParameters = specificInfosLP,
                            Orientation = Orientation.Vertical,
                        };

                        controllerInfosLLM.AddView(generalInfosLLM);
                        controllerInfosLLM.AddView(specificInfosLLM);

                        TextView tvRunnersInfos = new TextView(activity)
                        {
                            LayoutParameters = CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS,
                            TextSize = 13,
                            Text = string.Format("{0} {1} - {2}", mRunner.FirstName, mRunner.LastName, mRunner.Doss),
                        };
                        tvRunnersInfos.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold);
                        generalInfosLLM.AddView(tvRunnersInfos);

                        // Day names start at Tuesday: a point Day of 1 maps to index 0, Tuesday,
                        // and a Day of 7 maps to Monday.
                        string[] days = new string[] {
                        activity.GetString(Resource.String.day_tuesday),
                        activity.GetString(Resource.String.day_wednesday),
                        activity.GetString(Resource.String.day_thursday),
                        activity.GetString(Resource.String.day_friday),
                        activity.GetString(Resource.String.day_saturday),
                        activity.GetString(Resource.String.day_sunday),
                        activity.GetString(Resource.String.day_monday)};

                        // The last-passage line is added only when such a point exists; it shows
                        // the point's Name, a dash, the day name and the Pass value.
                        if (mPoints.Count != 0 && lastPoint != null)
                        {
                            TextView favLastControllerTextView = new TextView(activity)
                            {
                                LayoutParameters = CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS,
                                Text = lastPoint.Name + " - " + days[lastPoint.Day - 1] + " " + "" + lastPoint.Pass
                            };
                            generalInfosLLM.AddView(favLastControllerTextView);
                        }

                        TextView favRankTextView = new TextView(activity)
                        {
                            LayoutParameters = CONTROLLER_INFOS_LINEAR_LAYOUT_PARAMS
                        };

                        // Rank text: a nonzero Clt on the runner takes priority, so 12 gives
                        // "12°". Otherwise the last point's Clt is used, where "-" stays "-" and
                        // "5" becomes "5°". With no point or no Clt the text is "-".
                        if (mRunner.Clt == 0)
                        {
                            if (lastPoint != null && lastPoint.Clt != null)
                            {
                                favRankTextView.Text = lastPoint.Clt == "-" ? "-" : lastPoint.Clt + "°";
                            }
                            else
                            {
                                favRankTextView.Text = "-";
                            }
                        }
                        else
                        {
                            favRankTextView.Text = mRunner.Clt.ToString() + "°";
                        }

                        specificInfosLLM.AddView(favRankTextView);

                        vh.FavsInfosOverviewLinearLayout.AddView(controllerInfosLLM);
                        nbFavsInView++;
                    }
                }
            }
            else
            {
                // Single favourite: the runner card replaces the overview, matched by comparing
                // doss as a string with Bib; with no match the card is not initialised.
                vh.RunnerTileView.Visibility = ViewStates.Visible;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;

                Runner runner = favs.FirstOrDefault(f => f.doss.ToString() == favTile.Bib);
                if (runner == null) return;
                vh.RunnerTileView.Init(runner);
            }
        }

        /// <summary>
        /// Fills the ranking card with a title, a category label and the leaders of the tile's race
        /// and category taken from results.
        /// </summary>
        private void InitRankingTile(RankingTile rankingTile)
        {
            vh.RankingCardView.Visibility = ViewStates.Visible;
            vh.RankingContentLinearLayout.RemoveAllViews();
            LinearLayout.LayoutParams MATCH_PARENT_LINEAR_LAYOUT_PARAMS = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            LinearLayout.LayoutParams WRAP_CONTENT_LINEAR_LAYOUT_PARAMS = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);

            // race is null when the tile's race is absent from races; the title then shows only the
            // suffix.
            Race race = races.FirstOrDefault(r => r.id == rankingTile.Race);
            // A race with finishers shows its plain title and the show-more label; otherwise the
            // title carries the finish_expect text.
            if (race != null && race.hasFinisher)
            {
                vh.RankingTitleTextView.Text = race.Title;
                vh.MoreRankingButton.Text = activity.GetString(Resource.String.show_more);
            }
            else
            {
                vh.RankingTitleTextView.Text = race?.Title + " " + activity.GetString(Resource.String.finish_expect);
            }

            // A Category of "scratch" is shown in capitals; any other value gets the generic
            // category label.
            vh.RankingCategoryTextView.Text = (rankingTile.Category == "scratch" ? "SCRATCH" : activity.GetString(Resource.String.category));

            // Shows the not-started messages when results is empty, or when there is exactly one
            // result or no matching race and the first result's leader list is empty; in that case
            // results.First() is parsed whatever its race or category.
            if (results.Count == 0 || ((results.Count == 1 || race == null) && !JsonConvert.DeserializeObject<List<Leader>>(results.First().Results).Any()))
            {
                TextView raceStart = new TextView(activity)
                {
                    LayoutParameters = MATCH_PARENT_LINEAR_LAYOUT_PARAMS,
                    Text = activity.GetString(Resource.String.race_start),
                    Gravity = GravityFlags.Center
                };
                (raceStart.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 15, 0, 3);

                TextView raceDontStart = new TextView(activity)
                {
                    LayoutParameters = MATCH_PARENT_LINEAR_LAYOUT_PARAMS,
                    Text = activity.GetString(Resource.String.race_not_start),
                    Gravity = GravityFlags.Center
                };

                vh.RankingContentLinearLayout.AddView(raceStart);
                vh.RankingContentLinearLayout.AddView(raceDontStart);
            }
            else
            {
                // Uses the unfiltered ("all" country) result for this race and category. If none
                // matches, the list is empty and the "not started" message is shown.
                List<Leader> leaders = JsonConvert.DeserializeObject<List<Leader>>(results.FirstOrDefault(r => r.Race == rankingTile.Race && r.Category == rankingTile.Category && r.Country == "all")?.Results ?? "[]");
                // The loop below adds nothing for an empty list, so only these two messages
                // remain.
                if (leaders.Count == 0)
                {
                    TextView raceStart = new TextView(activity)
                    {
                        LayoutParameters = MATCH_PARENT_LINEAR_LAYOUT_PARAMS,
                        Text = activity.GetString(Resource.String.race_start),
                        Gravity = GravityFlags.Center
                    };
                    (raceStart.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 15, 0, 3);

                    TextView raceDontStart = new TextView(activity)
                    {
                        LayoutParameters = MATCH_PARENT_LINEAR_LAYOUT_PARAMS,
                        Text = activity.GetString(Resource.String.race_not_start),
                        Gravity = GravityFlags.Center
                    };

                    vh.RankingContentLinearLayout.AddView(raceStart);
                    vh.RankingContentLinearLayout.AddView(raceDontStart);
                }

                // Leaders are added while position is 0 to 4, so five at most; the first is bold
                // at size 21 and the rest are normal at size 16.
                int position = 0;
                foreach (Leader leader in leaders)
                {
                    if (position > 4) return;

                    LinearLayout leaderLayout = new LinearLayout(activity) { LayoutParameters = MATCH_PARENT_LINEAR_LAYOUT_PARAMS, Orientation = Orientation.Horizontal };
                    (leaderLayout.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 0, 0, 15);

                    TextView leaderPosition = new TextView(activity)
                    {
                        LayoutParameters = WRAP_CONTENT_LINEAR_LAYOUT_PARAMS,
                        Text = string.Format("{0}°", leader.Clt)
                    };
                    leaderPosition.SetTextColor(Color.Black);
                    (leaderPosition.LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 0, 20, 0);

                    TextView leaderName = new TextView(activity) { LayoutParameters = WRAP_CONTENT_LINEAR_LAYOUT_PARAMS };
                    // Team entries show the team name and bib; individual entries show first name,
                    // last name and bib.
                    leaderName.Text = !string.IsNullOrEmpty(leader.TeamName) ? string.Format("{0} - {1}", leader.TeamName, leader.Doss) : string.Format("{0} {1} - {2}", leader.FirstName, leader.LastName, leader.Doss);

                    if (position == 0)
                    {
                        leaderPosition.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold);
                        leaderPosition.TextSize = 21;
                        leaderName.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold);
                        leaderName.TextSize = 21;
                    }
                    else
                    {
                        leaderPosition.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Normal);
                        leaderPosition.TextSize = 16;
                        leaderName.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Normal);
                        leaderName.TextSize = 16;
                    }

                    leaderLayout.AddView(leaderPosition);
                    leaderLayout.AddView(leaderName);

                    vh.RankingContentLinearLayout.AddView(leaderLayout);
                    position++;
                }
            }
        }

        /// <summary>
        /// Two rows more than the tiles: the search bar at position 0 and the banner at the end.
        /// </summary>
        public override int ItemCount { get { return tiles.Count + 2; } }

        private void OnSearch(string query)
        {
            Search?.Invoke(this, query);
        }

        private void OnMoreFavs()
        {
            MoreFavs?.Invoke(this, null);
        }

        /// <summary>
        /// Subtracting 1 undoes the search-row offset used in OnBindViewHolder; the tile there is
        /// cast to FavTile and its Bib goes to MoreRunner.
        /// </summary>
        private void OnMoreRunner(int position)
        {
            MoreRunner?.Invoke(this, (tiles[position - 1] as FavTile).Bib);
        }
        /// <summary>
        /// Race and ranking tiles both lead to MoreRanking with the whole tile as JSON; other tile
        /// types raise nothing.
        /// </summary>
        private void OnMoreRanking(int position)
        {
            switch (tiles[position - 1].Type)
            {
                case "ranking":
                    RankingTile rankingTile = tiles[position - 1] as RankingTile;
                    MoreRanking?.Invoke(this, Newtonsoft.Json.JsonConvert.SerializeObject(rankingTile));
                    break;
                case "race":
                    RaceTile raceTile = tiles[position - 1] as RaceTile;
                    MoreRanking?.Invoke(this, Newtonsoft.Json.JsonConvert.SerializeObject(raceTile));
                    break;
            }
        }
        /// <summary>
        /// Sends the race tile at this row through GoToRoutes as JSON.
        /// </summary>
        private void OnGoToRoutes(int position)
        {
            RaceTile routeTile = tiles[position - 1] as RaceTile;
            GoToRoutes?.Invoke(this, Newtonsoft.Json.JsonConvert.SerializeObject(routeTile));
        }
        private void OnMoreAdAction()
        {
            MoreAdAction?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Calls OpenMenu on the context through INavigationInterface; if the context doesn't implement
    /// it, the cast gives null and the resulting exception is caught and written to the console.
    /// </summary>
    class OnSwipeListener : Android.Views.GestureDetector.SimpleOnGestureListener
    {
        private Context ctx;
        /// <summary>
        /// Compared with the distance between the two events and with the fling velocity, which
        /// GestureDetector reports in pixels and pixels per second.
        /// </summary>
        private readonly int SWIPE_THRESHOLD = 100;
        private readonly int SWIPE_VELOCITY_THRESHOLD = 100;

        public OnSwipeListener(Context pCtx)
        {
            ctx = pCtx;
        }

        /// <summary>
        /// Returns true for every down event; the detector passes this on as its result, so a touch
        /// handler returning it keeps receiving the later events of the gesture.
        /// </summary>
        public override bool OnDown(MotionEvent e)
        {
            return true;
        }

        public override bool OnSingleTapUp(MotionEvent e)
        {
            try
            {
                (ctx as INavigationInterface).OpenMenu();
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc);
            }
            return true;
        }

        /// <summary>
        /// Only a vertical upward fling counts: the Y distance and Y speed must each exceed 100,
        /// and diffY must be negative because Y grows downward. For example, a start at Y 600 and
        /// an end at 450 give diffY -150, and with velocityY -800 the menu opens and the method
        /// returns true. A downward or horizontal fling returns false.
        /// </summary>
        public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            bool result = false;
            try
            {
                float diffX = e2.GetX() - e1.GetX();
                float diffY = e2.GetY() - e1.GetY();
                if (Math.Abs(diffY) > SWIPE_THRESHOLD && Math.Abs(velocityY) > SWIPE_VELOCITY_THRESHOLD)
                {
                    if (diffY < 0)
                    {
                        try
                        {
                            (ctx as INavigationInterface).OpenMenu();
                        }
                        catch(Exception exc)
                        {
                            Console.WriteLine(exc);
                        }
                        result = true;
                    }
                }
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc);
            }
            return result;
        }
    }
}
