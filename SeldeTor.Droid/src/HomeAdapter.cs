/*
 * Builds the home screen list from one shared row layout: row 0 is the search bar, the last row is
 * a partner logo, and each row in between shows tiles[position - 1]. OnCreateViewHolder inflates a
 * layout that holds every section and hands the holder the private On* methods. Those methods turn
 * a clicked position back into its tile and raise the public events with a bib or a
 * JSON-serialised tile. OnBindViewHolder hides every section and then shows the one the row needs;
 * the Init*Tile helpers fill it through the vh field, so vh must be set to the bound holder first.
 * The two listener classes take Universal Image Loader callbacks: one puts the partner logo in
 * place and retries once as JPG, the other switches between a profile image, a progress bar and an
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Core.Assist;
using Com.Nostra13.Universalimageloader.Core.Listener;
using Newtonsoft.Json;

namespace SeldeTor.Droid
{
    public class HomeAdapter : RecyclerView.Adapter
    {

        /// <summary>
        /// Raised with the search field's text when the field reports an editor action; the adapter
        /// is the sender.
        /// </summary>
        public EventHandler<string> Search { get; set; }
        /// <summary>
        /// Raised with null event args when the favorites overview's more button is clicked.
        /// </summary>
        public EventHandler MoreFavs { get; set; }
        /// <summary>
        /// Raised with the Bib of the FavTile at the given row.
        /// </summary>
        public EventHandler<string> MoreRunner { get; set; }
        /// <summary>
        /// Raised with the JSON of a RankingTile or a RaceTile, depending on the type of the tile
        /// at the clicked row.
        /// </summary>
        public EventHandler<string> MoreRanking { get; set; }
        /// <summary>
        /// Raised with the JSON of the RaceTile at the given row.
        /// </summary>
        public EventHandler<string> GoToRoutes { get; set; }
        /// <summary>
        /// Raised with null event args from the AboutPremium card's button.
        /// </summary>
        public EventHandler MoreAdAction { get; set; }

        /// <summary>
        /// Gives the context for inflating views built in code, string resources, the input method
        /// service, the event URL for the partner logo and the event id for favorite points.
        /// </summary>
        private Main activity;

        /// <summary>
        /// Tile i is shown at adapter position i + 1, because row 0 is the search bar.
        /// </summary>
        private readonly List<HomeTile> tiles;
        /// <summary>
        /// Looked up by id to fill race tiles and ranking titles.
        /// </summary>
        private readonly List<Race> races;
        /// <summary>
        /// The "all" fav tile lists these runners; any other fav tile picks one of them by bib.
        /// </summary>
        private readonly List<Runner> favs;
        /// <summary>
        /// Each entry holds a serialised leader list, matched to a ranking tile by race, category
        /// and country.
        /// </summary>
        private readonly List<ResultJson> results;

        //UIL
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        /// <summary>
        /// itemView and vh are overwritten on each create or bind, and the Init*Tile helpers read
        /// vh, so they act on the holder bound last.
        /// </summary>
        private View itemView;
        private HomeViewHolder vh;
        /// <summary>
        /// Set in OnCreateViewHolder, so binding the partner row relies on a holder having been
        /// created first, which RecyclerView does before any bind.
        /// </summary>
        private ImageLoader imageLoader;
        private DisplayImageOptions optionsUIL;

        public HomeAdapter(Main pActivity, List<HomeTile> pTiles, List<Race> pRaces, List<Runner> pFavs, List<ResultJson> pResults)
        {
            activity = pActivity;

            tiles = pTiles;
            races = pRaces;
            favs = pFavs;
            results = pResults;
        }

        /// <summary>
        /// Takes the same lists as the first constructor but does not set activity.
        /// </summary>
        public HomeAdapter(List<HomeTile> pTiles, List<Race> pRaces, List<Runner> pFavs, List<ResultJson> pResults)
        {
            tiles = pTiles;
            races = pRaces;
            favs = pFavs;
            results = pResults;
        }

        /// <summary>
        /// viewType is ignored: every row gets the same layout, which carries all sections, and
        /// binding picks the one to show.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, Int32 viewType)
        {
            itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.fragment_home_main, parent, false);

            vh = new HomeViewHolder(itemView, OnSearch, OnMoreRunner,
                OnMoreFavs, OnMoreRanking, OnGoToRoutes, OnMoreAdAction);

            // When the search field loses focus, the soft keyboard is hidden using the window
            // token of the itemView field, which holds the most recently inflated row.
            vh.SearchEditText.FocusChange += (sender, e) =>
            {
                if (!e.HasFocus)
                {
                    var imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                    imm.HideSoftInputFromWindow(itemView.WindowToken, HideSoftInputFlags.None);
                }
            };

            //UIL
            ImageLoader.Instance.Init(ImageLoaderConfiguration.CreateDefault(activity));
            // The shared loader, initialised just before with default settings, is kept along with
            // options that cache images on disk; the partner row uses both.
            imageLoader = ImageLoader.Instance;
            optionsUIL = new DisplayImageOptions.Builder()
                .CacheOnDisk(true)
                .Build();
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, Int32 position)
        {
            // Stored in the vh field first, because every Init*Tile helper reads vh instead of
            // taking the holder as an argument.
            vh = holder as HomeViewHolder;

            //Search bar
            if (position == 0)
            {
                // Each branch sets all seven sections, because a recycled holder may still show
                // the section of the row it held before.
                vh.SearchBarLinearLayout.Visibility = ViewStates.Visible;
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;
                vh.PartenLinearLayout.Visibility = ViewStates.Gone;

            }
            //Parten
            else if (position == ItemCount - 1)
            {
                // Last row (ItemCount - 1) shows the partner logo. With no tiles, ItemCount is 2
                // and position 1 lands here, since position 0 is tested first.
                vh.PartenLinearLayout.Visibility = ViewStates.Visible;
                vh.SearchBarLinearLayout.Visibility = ViewStates.Gone;
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;

                // Requests the PNG logo from the event's host under /images/parten_horiz.png; if
                // that load fails, the listener retries the same path with a .jpg extension.
                imageLoader.LoadImage("https://" + activity.Evt.Url + "/images/parten_horiz.png", optionsUIL, new PartenImageLoadingListener("png", imageLoader, activity.Evt, vh.PartenImageView));

            }
            else
            {
                // Middle rows start with every section hidden, and the matching Init*Tile method
                // shows one again; a Type that matches no case leaves the row empty.
                vh.RaceTileView.Visibility = ViewStates.Gone;
                vh.RunnerTileView.Visibility = ViewStates.Gone;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;
                vh.RankingCardView.Visibility = ViewStates.Gone;
                vh.AboutPremiumCardView.Visibility = ViewStates.Gone;
                vh.SearchBarLinearLayout.Visibility = ViewStates.Gone;
                vh.PartenLinearLayout.Visibility = ViewStates.Gone;

                // Position 1 maps to tiles[0]: with 3 tiles, positions 1 to 3 show tiles[0] to
                // tiles[2], and position 4 is the partner row.
                HomeTile tile = tiles[position - 1];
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
                    default:
                        break;
                }
            }
        }

        void InitRaceTile(RaceTile raceTile)
        {
            // Shown here, then hidden again below if no race matches the tile's id.
            vh.RaceTileView.Visibility = ViewStates.Visible;
            // If no race has this id, the row stays empty, as for a tile of an unknown type.
            var race = races.FirstOrDefault(r => r.Id == raceTile.RaceId);

            if (race == null)
                vh.RaceTileView.Visibility = ViewStates.Gone;
            else
                vh.RaceTileView.Init(race);
        }

        void InitAdTile(AdTile adTile)
        {
            // Only the AboutPremium ad type has a card; any other ad type leaves the row empty.
            if (adTile.AdType == "AboutPremium")
            {
                vh.AboutPremiumCardView.Visibility = ViewStates.Visible;
            }
        }

        void InitFavTile(FavTile favTile)
        {
            // The overview card and the single-runner tile share the row, so each branch hides the
            // one it does not use.
            vh.RunnerTileView.Visibility = ViewStates.Gone;
            vh.FavsOverviewCardView.Visibility = ViewStates.Visible;
            vh.FavsOverviewLinearLayout.Visibility = ViewStates.Visible;
            // Favorite rows are built in code, so rows from an earlier bind of this holder are
            // cleared before new ones are added.
            vh.FavsInfosOverviewLinearLayout.RemoveAllViews();

            // Full width and content height; the same object is given to every text view and
            // favorite row built below.
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

            // A Bib of "all" means the overview of all favorites; any other value names one
            // runner's bib.
            if (favTile.Bib == "all")
            {
                if (favs.Count == 0)
                {
                    // With no favorites, the header gets the no-favorites text, the body gets one
                    // centred loading message, and nothing else is built.
                    vh.FavsOverviewInfosTextView.Text = activity.GetString(Resource.String.home_favs_infos_no_favs);

                    TextView favInfoTextView = new TextView(activity)
                    {
                        LayoutParameters = layoutParams,
                        Text = activity.GetString(Resource.String.home_favs_retrieval_loading),
                        Gravity = GravityFlags.Center,
                    };

                    vh.FavsInfosOverviewLinearLayout.AddView(favInfoTextView);
                    return;
                }
                else
                {
                    vh.FavsOverviewInfosTextView.Text = activity.GetString(Resource.String.home_favs_infos_ten_favs);
                    // cpt counts the rows already added and is checked before each new row, so the
                    // loop stops once cpt exceeds 10 and at most 11 favorites appear (cpt 0
                    // through 10).
                    int cpt = 0;
                    foreach (Runner runner in favs)
                    {
                        if (cpt > 10)
                        {
                            return;
                        }

                        // Reads this runner's stored points for the current event. The current
                        // point is the last one not flagged isPrev that has a non-null Tps, or
                        // null when no point qualifies.
                        List<Point> pointsList = DroidServiceProvider.Instance.Database.GetPoints(activity.Evt.EvtId, runner.Doss).ToList();
                        Point currentPoint = pointsList.LastOrDefault(el => el.isPrev != true && el.Tps != null);

                        // Each favorite is a horizontal row whose width is split 0.85 / 0.15 by
                        // weight between the name and position column and the ranking column; the
                        // zero widths let the weights divide the row.
                        LinearLayout favLayout = new LinearLayout(activity) {
                            LayoutParameters = layoutParams,
                            Orientation = Orientation.Horizontal
                        };

                        LinearLayout.LayoutParams nameAndInfoLayoutParams = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent)
                        {
                            Weight = 0.85f
                        };

                        LinearLayout nameAndInfoLayout = new LinearLayout(activity)
                        {
                            LayoutParameters = nameAndInfoLayoutParams,
                            Orientation = Orientation.Vertical
                        };

                        LinearLayout.LayoutParams classementLayoutParams = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent)
                        {
                            Weight = 0.15f
                        };

                        LinearLayout classementLayout = new LinearLayout(activity)
                        {
                            LayoutParameters = classementLayoutParams,
                            Orientation = Orientation.Vertical
                        };

                        favLayout.AddView(nameAndInfoLayout);
                        favLayout.AddView(classementLayout);

                        //Name & dossard
                        TextView nameTextView = new TextView(activity) {
                            LayoutParameters = layoutParams,
                            TextSize = 13,
                            Text = string.Format("{0} {1} - {2}", runner.FirstName, runner.LastName, runner.Doss),
                        };

                        nameTextView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);

                        nameAndInfoLayout.AddView(nameTextView);

                        //Information
                        string[] jours = { activity.GetString(Resource.String.monday),
                                           activity.GetString(Resource.String.tuesday),
                                           activity.GetString(Resource.String.wednesday),
                                           activity.GetString(Resource.String.thursday),
                                           activity.GetString(Resource.String.friday),
                                           activity.GetString(Resource.String.saturday),
                                           activity.GetString(Resource.String.sunday) };
                        // jours holds localised day names indexed by Day - 1, so Day 1 gives the
                        // Monday string and Day 7 the Sunday string. The info line (point name,
                        // day, Pass) is added only when a current point exists.
                        if (pointsList.Count != 0 && currentPoint != null)
                        {
                            TextView infoTextView = new TextView(activity)
                            {
                                LayoutParameters = layoutParams,
                                Text = currentPoint.Name + " - " + jours[currentPoint.Day - 1] + " " + currentPoint.Pass,
                            };

                            nameAndInfoLayout.AddView(infoTextView);
                        }

                        //Classement
                        TextView classementTextView = new TextView(activity)
                        {
                            LayoutParameters = layoutParams,
                        };

                        // A runner Clt of 0 falls back to the current point's Clt text: "12" shows
                        // as 12°, "-" stays "-", and a missing point or Clt shows "-". A non-zero
                        // runner Clt such as 5 shows as 5°.
                        if (runner.Clt == 0)
                        {
                            if (currentPoint != null && currentPoint.Clt != null)
                            {
                                classementTextView.Text = currentPoint.Clt == "-" ? "-" : currentPoint.Clt + "°";
                            }
                            else
                            {
                                classementTextView.Text = "-";
                            }
                        }
                        else
                        {
                            classementTextView.Text = runner.Clt.ToString() + "°";
                        }

                        classementLayout.AddView(classementTextView);

                        vh.FavsInfosOverviewLinearLayout.AddView(favLayout);
                        cpt++;
                    }
                }
            }
            else
            {
                // Single favorite: the runner is found by comparing doss, as text, with the tile's
                // Bib. With no match the method returns without calling Init on the runner tile.
                vh.RunnerTileView.Visibility = ViewStates.Visible;
                vh.FavsOverviewCardView.Visibility = ViewStates.Gone;

                Runner favorite = favs.FirstOrDefault(f => f.doss.ToString() == favTile.Bib);
                if (favorite == null)
                {
                    return;
                }
                vh.RunnerTileView.Init(favorite);
            }
        }

        void InitRankingTile(RankingTile rankingTile)
        {
            vh.RankingCardView.Visibility = ViewStates.Visible;
            // Leader rows are built in code, so rows from an earlier bind of this holder are
            // cleared first.
            vh.RankingContentLinearLayout.RemoveAllViews();

            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            LinearLayout.LayoutParams layoutParamsWrap = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);

            // race is null when no race has the tile's id; the title then shows only the suffix.
            var race = races.FirstOrDefault(r => r.id == rankingTile.Race);
            // A race with finishers gets its plain title and the final-results label on the more
            // button. Otherwise the temporary-results suffix is appended to the title and the
            // button text is left as it was.
            if (race != null && race.hasFinisher)
            {
                vh.RankingTitleTextView.Text = race.Title;
                vh.MoreRankingButton.Text = activity.GetString(Resource.String.home_more_result);
            }
            else
            {
                vh.RankingTitleTextView.Text = race?.Title + " " + activity.GetString(Resource.String.home_more_tmp_result);
            }

            // Reads SCRATCH for the "scratch" category and the category_pref string for any other
            // category.
            vh.RankingCategoryTextView.Text = rankingTile.Category == "scratch" ? "SCRATCH" : activity.GetString(Resource.String.category_pref);

            // Shows the no-result message and exits when there are no results at all, or when
            // there is at most one result set or no race and the first set's leader list is empty.
            // A single non-empty result set goes on to the filtered lookup below.
            if (results.Count == 1 || results.Count == 0 || race == null)
            {
                if (results.Count == 0 || !JsonConvert.DeserializeObject<List<Leader>>(results.First().Results).Any())
                {
                    TextView noResultTextView = new TextView(activity) {
                        LayoutParameters = layoutParams,
                        Text = activity.GetString(Resource.String.no_results_available),
                        Gravity = GravityFlags.Center,
                    };

                    ((LinearLayout.LayoutParams)noResultTextView.LayoutParameters).SetMargins(0, 15, 0, 3);

                    TextView comeBackTextView = new TextView(activity)
                    {
                        LayoutParameters = layoutParams,
                        Text = activity.GetString(Resource.String.home_check_result_back_later),
                        Gravity = GravityFlags.Center,
                    };

                    vh.RankingContentLinearLayout.AddView(noResultTextView);
                    vh.RankingContentLinearLayout.AddView(comeBackTextView);
                    return;
                }
            }
            // The result set is filtered on race, category and a country of "all". If nothing
            // matches, the list is empty and the no-result message is shown.
            List<Leader> leaders = JsonConvert.DeserializeObject<List<Leader>>(results.FirstOrDefault(r => r.Race == rankingTile.Race && r.Category == rankingTile.Category && r.Country == "all")?.Results ?? "[]");

            // With no matching leaders the message is added; the loop below then adds nothing,
            // because the list is empty.
            if (leaders.Count == 0)
            {

                TextView noResultTextView = new TextView(activity) {
                    LayoutParameters = layoutParams,
                    Text = activity.GetString(Resource.String.no_results_available),
                    Gravity = GravityFlags.Center,
                };

                ((LinearLayout.LayoutParams)noResultTextView.LayoutParameters).SetMargins(0, 15, 0, 3);

                TextView comeBackTextView = new TextView(activity) {
                    LayoutParameters = layoutParams,
                    Text = activity.GetString(Resource.String.home_check_result_back_later),
                    Gravity = GravityFlags.Center,
                };

                vh.RankingContentLinearLayout.AddView(noResultTextView);
                vh.RankingContentLinearLayout.AddView(comeBackTextView);
            }

            // cpt is checked before each row, so the loop stops once cpt exceeds 4 and at most
            // five leaders are listed (cpt 0 through 4).
            int cpt = 0;
            foreach (Leader leader in leaders)
            {
                if (cpt > 4)
                {
                    return;
                }

                // Each leader row holds a ranking such as 3° and a name; rows have a bottom margin
                // of 15, and the ranking has a right margin of 20.
                LinearLayout leaderLayout = new LinearLayout(activity) {
                    LayoutParameters = layoutParams,
                    Orientation = Orientation.Horizontal
                };

                ((LinearLayout.LayoutParams)leaderLayout.LayoutParameters).SetMargins(0, 0, 0, 15);

                TextView classementTextView = new TextView(activity) {
                    LayoutParameters = layoutParamsWrap,
                    Text = String.Format("{0}°", leader.Clt)
                };

                classementTextView.SetTextColor(Color.Black);
                ((LinearLayout.LayoutParams)classementTextView.LayoutParameters).SetMargins(0, 0, 20, 0);

                TextView nameTextView = new TextView(activity) {
                    LayoutParameters = layoutParamsWrap,
                };

                // Team entries show the team name and bib, such as "Team - 42"; other entries show
                // first name, last name and bib.
                nameTextView.Text = !string.IsNullOrEmpty(leader.TeamName) ? string.Format("{0} - {1}", leader.TeamName, leader.Doss)
                                                                                            : string.Format("{0} {1} - {2}", leader.FirstName, leader.LastName, leader.Doss);

                // The first leader in the list is drawn bold at size 21, the rest normal at size
                // 16.
                if (cpt == 0)
                {
                    classementTextView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                    classementTextView.TextSize = 21;
                    nameTextView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                    nameTextView.TextSize = 21;
                }
                else
                {
                    classementTextView.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
                    classementTextView.TextSize = 16;
                    nameTextView.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
                    nameTextView.TextSize = 16;
                }

                leaderLayout.AddView(classementTextView);
                leaderLayout.AddView(nameTextView);

                vh.RankingContentLinearLayout.AddView(leaderLayout);
                cpt++;
            }
        }

        public override Int32 ItemCount
        {
            // Tiles plus two fixed rows, the search bar first and the partner logo last: 3 tiles
            // give 5 rows, and no tiles give 2.
            get { return tiles.Count + 2; }
        }

        void OnSearch(string query)
        {
            Search?.Invoke(this, query);
        }

        void OnMoreFavs()
        {
            MoreFavs?.Invoke(this, null);
        }

        /// <summary>
        /// Position - 1 undoes the search-bar offset, and the tile found there is cast to FavTile
        /// for its Bib.
        /// </summary>
        void OnMoreRunner(int position)
        {
            MoreRunner?.Invoke(this, (tiles[position - 1] as FavTile).Bib);
        }

        /// <summary>
        /// Only ranking and race tiles raise MoreRanking, each serialised as its own type so the
        /// JSON carries that tile's fields; any other type is ignored.
        /// </summary>
        void OnMoreRanking(int position)
        {
            switch (tiles[position - 1].Type)
            {
                case "ranking":
                    RankingTile rankingTile = tiles[position - 1] as RankingTile;
                    MoreRanking?.Invoke(this, JsonConvert.SerializeObject(rankingTile));
                    break;
                case "race":
                    RaceTile raceTile = tiles[position - 1] as RaceTile;
                    MoreRanking?.Invoke(this, JsonConvert.SerializeObject(raceTile));
                    break;
                default:
                    break;
            }
        }

        void OnGoToRoutes(int position)
        {
            // Position - 1 undoes the search-bar offset before the RaceTile is serialised.
            RaceTile raceTile = tiles[position - 1] as RaceTile;

            GoToRoutes?.Invoke(this, JsonConvert.SerializeObject(raceTile));
        }

        void OnMoreAdAction()
        {
            MoreAdAction?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Drives the partner logo fallback. A listener created with ext "png" retries once with the
    /// .jpg path through a new listener whose ext is "jpg", and that listener's failure ends the
    /// chain. It extends Java.Lang.Object so the loader can call it as a Java listener.
    /// </summary>
    public class PartenImageLoadingListener : Java.Lang.Object, IImageLoadingListener
    {
        private readonly string ext;
        private readonly Evt evt;
        private ImageLoader imageLoader;
        private ImageView imageView;
        private readonly DisplayImageOptions optionsUIL = new
               DisplayImageOptions.Builder()
                   .CacheOnDisk(true)
                   .Build();

        public PartenImageLoadingListener(string pExt, ImageLoader pImageLoader, Evt pEvt, ImageView pImageView)
        {
            ext = pExt;
            imageLoader = pImageLoader;
            evt = pEvt;
            imageView = pImageView;
        }

        public void OnLoadingCancelled(string p0, Android.Views.View p1)
        {
        }

        public void OnLoadingComplete(string imageUri, Android.Views.View view, Android.Graphics.Bitmap loadedImage)
        {
            // Puts the bitmap into the ImageView given at construction rather than into the view
            // the loader passes.
            imageView.SetImageBitmap(loadedImage);
        }

        public void OnLoadingFailed(string p0, Android.Views.View p1, FailReason p2)
        {
            // ext makes the retry happen only once: a PNG failure starts a JPG attempt, and a JPG
            // failure does nothing.
            if (ext == "png")
            {
                imageLoader.LoadImage("https://" + evt.Url + "/images/parten_horiz.jpg", new ImageSize(0, 0), optionsUIL, new PartenImageLoadingListener("jpg", imageLoader, evt, imageView));
            }

        }

        public void OnLoadingStarted(string imageUri, Android.Views.View view)
        {
        }
    }

    /// <summary>
    /// Switches between a profile image, its progress bar and an error text. Success shows the
    /// image alone, failure shows the error text alone, and start or cancel change nothing.
    /// </summary>
    public class HomeProfileImageLoadingListener : Java.Lang.Object, IImageLoadingListener
    {
        private ImageView imageView;
        private ProgressBar profileProgressBar;
        private TextView errorLoadProfileTextView;

        private readonly DisplayImageOptions optionsUIL = new
              DisplayImageOptions.Builder()
                  .CacheOnDisk(true)
                  .Build();

        public HomeProfileImageLoadingListener(ImageView pImageView, ProgressBar pProfileProgressBar, TextView pErrorLoadProfileTextView)
        {
            imageView = pImageView;
            profileProgressBar = pProfileProgressBar;
            errorLoadProfileTextView = pErrorLoadProfileTextView;
        }

        public void OnLoadingCancelled(string p0, Android.Views.View p1)
        {
        }

        public void OnLoadingComplete(string imageUri, Android.Views.View view, Android.Graphics.Bitmap loadedImage)
        {
            profileProgressBar.Visibility = ViewStates.Gone;
            imageView.Visibility = ViewStates.Visible;
            errorLoadProfileTextView.Visibility = ViewStates.Gone;
            imageView.SetImageBitmap(loadedImage);
        }

        public void OnLoadingFailed(string p0, Android.Views.View p1, FailReason p2)
        {
            profileProgressBar.Visibility = ViewStates.Gone;
            imageView.Visibility = ViewStates.Gone;
            errorLoadProfileTextView.Visibility = ViewStates.Visible;
        }

        public void OnLoadingStarted(string imageUri, Android.Views.View view)
        {
        }
    }
}
