/*
 * Shows the home screen for the current event as a list of tiles built from a JSON layout.
 * Logged-in premium users get a layout saved per user in shared preferences; everyone else gets a
 * default layout read from an asset. OnCreate loads the event and user from the local database and
 * calls CreateTiles. CreateTiles expands the layout into tile objects on a background thread,
 * gathers races, favorites and leaders, and hands them to HomeTilesAdapter on the UI thread.
 * RefreshTilesData fetches fresh data over the network, writes it to the database and feeds it
 * back into CreateTiles, while adapter events open the runner, ranking, routes or premium screens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    [Activity(Label = "HomeActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class HomeActivity : Activity, INavigationInterface
    {
        /// <summary>
        /// Raw JSON text of the two fallback layouts, read from assets once in OnCreate;
        /// GetHomeScreenJson parses whichever one applies on each call.
        /// </summary>
        string DEFAULT_HOME_SCREEN_PREMIUM;
        string DEFAULT_HOME_SCREEN_NON_PREMIUM;

        ISharedPreferences prefs;

        /// <summary>
        /// Races as last set by CreateTiles's background work; MoreRanking looks up hasFinisher
        /// here, so it reflects the most recent tile build.
        /// </summary>
        private List<Race> races;
        private RecyclerView homeRecyclerView;
        private ProgressBar progressBar;
        private ProgressBar updateProgressBar;
        private Evt evt;
        private User user;
        private RelativeLayout navbar;

        /// <summary>
        /// Read-only access to the event and user loaded in OnCreate; the favorites lookup is given
        /// the event through this property.
        /// </summary>
        public Evt Evt
        {
            get
            {
                return evt;
            }
        }

        public User User
        {
            get
            {
                return user;
            }
        }

        /// <summary>
        /// Swipes on the navbar are passed through the detector to this listener, which is built
        /// with this activity.
        /// </summary>
        OnSwipeListener _listener;
        GestureDetector _detector;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.Home);

            _listener = new OnSwipeListener(this);
            _detector = new GestureDetector(this, _listener);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);

            homeRecyclerView = FindViewById<RecyclerView>(Resource.Id.homeRecyclerView);
            progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            updateProgressBar = FindViewById<ProgressBar>(Resource.Id.update_progressBar);
            navbar = FindViewById<RelativeLayout>(Resource.Id.eventMenu);

            // Both defaults are read here, before CreateTiles runs, because GetHomeScreenJson
            // falls back to them.
            DEFAULT_HOME_SCREEN_PREMIUM = new StreamReader(Assets.Open("default_home_screen_premium.json")).ReadToEnd();
            DEFAULT_HOME_SCREEN_NON_PREMIUM = new StreamReader(Assets.Open("default_home_screen_non_premium.json")).ReadToEnd();

            // The current event is identified by the "evt" and "evtDate" preference strings, which
            // default to empty strings when not set.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            user = DroidServiceProvider.Instance.Database.GetUser();

            navbar.Touch += HandleTouch;

            CreateTiles();
        }

        /// <summary>
        /// Only touches on the navbar reach the gesture detector, so swipes elsewhere on the screen
        /// are not detected.
        /// </summary>
        private void HandleTouch(object sender, View.TouchEventArgs e)
        {
            _detector.OnTouchEvent(e.Event);
        }

        private Newtonsoft.Json.Linq.JArray GetHomeScreenJson()
        {
            string homeScreenLayoutString;
            // The year is the text before the first '-' in the event date; it is part of the key,
            // so each year of an event keeps its own saved layout.
            string yearOfEvent = evt.Date.Split('-')[0];

            // A saved layout is used only when the user is logged in and premium; everyone else
            // gets the non-premium default.
            if (prefs.GetBoolean("isLogged", false) && user.IsPremium())
            {
                //Premium

                //Load home screen with shared prefs
                homeScreenLayoutString = prefs.GetString(
                    String.Concat(user.IdUser, "_", evt.EvtId, "_", yearOfEvent, "_homeScreenLayout"), "");
                Console.WriteLine("### RÉCUPERATION ###");
                Console.WriteLine("KEY : " + user.IdUser + "_" + evt.EvtId + "_" + yearOfEvent + "_homeScreenLayout");
                Console.WriteLine("VALUE : " + homeScreenLayoutString);
                // The stored layout is keyed as IdUser_EvtId_year_homeScreenLayout; an empty or
                // missing value means nothing was saved for that combination, so the premium
                // default is used.
                if (String.IsNullOrEmpty(homeScreenLayoutString))
                {
                    homeScreenLayoutString = DEFAULT_HOME_SCREEN_PREMIUM;
                }
            }
            else
            {
                //Non premium

                homeScreenLayoutString = DEFAULT_HOME_SCREEN_NON_PREMIUM;
            }

            // The layout must be a JSON array of tile objects, each with a "Type" field; text that
            // parses to anything other than an array makes the as cast return null.
            return JsonConvert.DeserializeObject(homeScreenLayoutString) as Newtonsoft.Json.Linq.JArray;
        }
            
        /// <summary>
        /// RefreshTilesData uses the optional lists to pass freshly fetched data; any list left
        /// null is loaded from the local database or the favorites helper instead.
        /// </summary>
        private void CreateTiles(List<Race> refreshedRaces = null, List<Runner> refreshedFavs = null, List<ResultJson> refreshedResults = null)
        {
            //Loader
            progressBar.Visibility = ViewStates.Visible;
            // The spinner stays up and the list stays hidden until the background work attaches
            // the new adapter.
            homeRecyclerView.Visibility = ViewStates.Gone;            

            Newtonsoft.Json.Linq.JArray homeScreenLayout = GetHomeScreenJson();

            // Building tiles can involve database reads and an awaited favorites lookup, so it
            // runs off the UI thread.
            new System.Threading.Thread(new System.Threading.ThreadStart(async () =>
            {
                races = new List<Race>();

                races = refreshedRaces ?? DroidServiceProvider.Instance.Database.GetRaces(evt.EvtId);

                List<Runner> favs = new List<Runner>();

                // Favorites are fetched only when the layout holds at least one fav tile;
                // otherwise favs stays an empty list.
                if (homeScreenLayout.Any(tile => tile["Type"].Value<string>() == "fav"))
                {
                    
                    // On mes en mémoire les favoris
                    if (refreshedFavs != null)
                    {
                        favs = refreshedFavs;
                    }
                    else
                    {
                        favs = await FavoritesHelper.GetMyFavorites(Evt, user, this);
                    }
                }

                List<HomeTile> tiles = new List<HomeTile>();

                HomeTile _expandedRaceTile;

                int _raceTiles = 0;
                // Ad tiles are added for non-premium users, and also when no user is stored.
                bool _isPremiumForAds = (user != null && user.IsPremium()) ? true : false;

                foreach (var tile in homeScreenLayout)
                {
                    switch (tile["Type"].Value<string>())
                    {
                        case "race":
                            var raceTile = JsonConvert.DeserializeObject<RaceTile>(tile.ToString());
                            // A RaceId of "all" expands into one race tile per race of the event,
                            // each keeping the layout tile's Position.
                            if (raceTile.RaceId == "all")
                            {
                                foreach (var race in races)
                                {
                                    _expandedRaceTile = new RaceTile(race.Id, raceTile.Position);

                                    tiles.Add(_expandedRaceTile);
                                    _raceTiles++;
                                    // For non-premium users an AdTile follows every third expanded
                                    // race tile, so seven races give race, race, race, ad, race,
                                    // race, race, ad, race. The counter lives outside the layout
                                    // loop, so its count carries over between separate "all"
                                    // tiles.
                                    if (_raceTiles == 3 && !_isPremiumForAds)
                                    {
                                        tiles.Add(new AdTile("AboutPremium", raceTile.Position));
                                        _raceTiles = 0;
                                    }
                                }
                            }
                            else
                            {
                                tiles.Add(raceTile);
                            }
                            break;
                        case "fav":
                            // A fav tile is kept when its Bib is "all" or matches a favorite's
                            // Doss compared as text; otherwise the saved layout for this user is
                            // rewritten and no tile is added.
                            var favTile = JsonConvert.DeserializeObject<FavTile>(tile.ToString());
                            //Add tile
                            if (favTile.Bib == "all" || favs.FirstOrDefault(f => f.Doss.ToString() == favTile.Bib) != null)
                            {
                                tiles.Add(favTile);
                            }
                            else
                            {
                                //Supprimer la tile fav

                                string yearOfEvent = evt.Date.Split('-')[0];

                                // The layout is reparsed from its text and Remove is called with
                                // the current tile, and the result is stored under the same key
                                // that GetHomeScreenJson reads.
                                var trimmedLayout = JsonConvert.DeserializeObject(homeScreenLayout.ToString()) as Newtonsoft.Json.Linq.JArray;
                                trimmedLayout.Remove(tile);

                                Console.WriteLine("SUPPRESSION de tile fav " + favTile.Bib + " ceci est la nouvelle string homeScreen " + trimmedLayout);

                                ISharedPreferencesEditor prefsEditor = prefs.Edit();
                                prefsEditor.PutString(string.Concat(user.IdUser, "_", evt.EvtId, "_", yearOfEvent, "_homeScreenLayout"), trimmedLayout.ToString());
                                // Commit writes the preferences synchronously, which is done on
                                // this background thread.
                                prefsEditor.Commit();

                            }
                            break;
                        case "ranking":
                            var rankingTile = JsonConvert.DeserializeObject<RankingTile>(tile.ToString());
                            //Add tile
                            tiles.Add(rankingTile);
                            break;
                    }
                }

                // Tiles are ordered by Position; OrderBy is stable, so tiles that share a
                // Position, such as expanded races and their ads, keep their insertion order.
                tiles = tiles.OrderBy(t => t.Position).ToList();

                // On recup les classements
                List<ResultJson> results = new List<ResultJson>();

                // Without refreshed results, each ranking tile's leaders come from the database
                // for its category and race across all countries, serialized to JSON for the
                // adapter.
                if (homeScreenLayout.Any(tile => tile["Type"].Value<string>() == "ranking"))
                {
                    if (refreshedResults != null)
                    {
                        results = refreshedResults;
                    }
                    else
                    {
                        foreach (var tile in tiles.Where(t => t.Type == "ranking").ToList())
                        {
                            var rankingTile = tile as RankingTile;
                            List<Leader> storedLeaders = DroidServiceProvider.Instance.Database.GetLeaders(rankingTile.Category, rankingTile.Race, "all", evt.EvtId).ToList();
                            ResultJson result = new ResultJson()
                            {
                                Race = rankingTile.Race,
                                Category = rankingTile.Category,
                                Country = "all",
                                Results = JsonConvert.SerializeObject(storedLeaders)
                            };

                            results.Add(result);
                        }
                    }
                }

                // The adapter gets the ordered tiles and the data they draw on; its events send
                // taps back to the navigation handlers below.
                HomeTilesAdapter homeAdapter = new HomeTilesAdapter(this, tiles, races, favs, results);

                homeAdapter.MoreRunner += MoreRunner;
                homeAdapter.MoreRanking += MoreRanking;
                homeAdapter.GoToRoutes += GoToRoutes;
                homeAdapter.MoreAdAction += MoreAdAction;


                // Views may only be changed on the UI thread, so the adapter and layout manager
                // are attached there.
                RunOnUiThread(() =>
                {
                    //Set layout
                    homeRecyclerView.SetAdapter(homeAdapter);
                    homeRecyclerView.SetLayoutManager(new LinearLayoutManager(this));

                    homeRecyclerView.Visibility = ViewStates.Visible;
                    progressBar.Visibility = ViewStates.Gone;
                });

            })).Start();
        }

        /// <summary>
        /// Shows the small update spinner while races, favorites and leaders are fetched using the
        /// current connectivity state, then rebuilds the tiles with whatever data was obtained.
        /// </summary>
        void RefreshTilesData()
        {
            updateProgressBar.Visibility = ViewStates.Visible;
            Newtonsoft.Json.Linq.JArray homeScreenLayout = GetHomeScreenJson();

            new System.Threading.Thread(new System.Threading.ThreadStart(async () =>
            {
                ConnectivityManager cm = (ConnectivityManager)GetSystemService(ConnectivityService);
                NetworkInfo networkInfo = cm.ActiveNetworkInfo;
                // The connectivity flag is passed to each Rest call, and it also decides whether
                // fetched data is written back to the database.
                bool isOnline = (networkInfo != null && networkInfo.IsConnected);

                List<Race> races = null;
                // A failed fetch is logged and leaves races null, so the rebuild falls back to the
                // races stored in the database.
                try
                {
                    races = await Rest.RetrieveRaces(isOnline, evt);

                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                // On recup les favoris si besoin
                List<Runner> favs = null;

                if (homeScreenLayout.Any(tile => tile["Type"].Value<string>() == "fav"))
                {
                    try
                    {                        
                        // A failure here is logged and leaves favs null, so CreateTiles falls back
                        // to its own favorites lookup.
                        favs = await FavoritesHelper.GetMyFavorites(Evt, user, this, false);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }

                // On recup les classements

                List<ResultJson> results = new List<ResultJson>();

                if (homeScreenLayout.Any(tile => tile["Type"].Value<string>() == "ranking"))
                {
                    // Ranking tiles are read straight from the layout JSON here, because no tile
                    // objects exist yet during a refresh.
                    var rankingTilesJson = homeScreenLayout.Where(tile => tile["Type"].Value<string>() == "ranking").ToList();

                    foreach (var tileJson in rankingTilesJson)
                    {
                        var rankingTile = JsonConvert.DeserializeObject<RankingTile>(tileJson.ToString());

                        List<Leader> result = null;
                        try
                        {
                            // A failed leader fetch is logged and adds nothing to results for that
                            // tile.
                            result = (await Rest.RetrieveLeaders(isOnline, rankingTile.Category, rankingTile.Race, "all", evt)).ToList();
                            ResultJson rankingResult = new ResultJson()
                            {                                
                                Race = rankingTile.Race,
                                Category = rankingTile.Category,
                                Country = "all",
                                Results = JsonConvert.SerializeObject(result)
                            };

                            results.Add(rankingResult);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }

                        // Leaders are stored only when this tile's fetch succeeded, the device is
                        // online and results holds at least one entry.
                        if (result != null)
                        {
                            //we update DB
                            if (isOnline && results.Count > 0)
                            {
                                DroidServiceProvider.Instance.Database.UpdateLeaders(rankingTile.Category, result.ToArray());
                            }
                        }

                        result = null;
                    }

                }                               

                // Races are written to the database only when online and the fetch returned at
                // least one race, so UpdateRaces is skipped for an empty reply.
                if (races != null)
                {
                    //We update DB
                    if (isOnline && races.Count > 0)
                    {
                        DroidServiceProvider.Instance.Database.UpdateRaces(races, evt);
                    }
                }

                RunOnUiThread(() =>
                {
                    // The rebuild gets the fetched lists; any that stayed null, and leaders of which
                    // none could be fetched, make CreateTiles fall back to local data for that part.
                    CreateTiles(races, favs, results.Count > 0 ? results : null);
                    updateProgressBar.Visibility = ViewStates.Gone;
                });

            })).Start();
        }

        private void Search(object sender, string query)
        {
            var intent = new Intent(this, typeof(SearchableActivity));
            intent.PutExtra("query", query);

            StartActivity(intent);
        }

        /// <summary>
        /// The bib arrives as text and is passed on as an int under "doss"; Int32.Parse throws a
        /// FormatException if it is not a number.
        /// </summary>
        private void MoreRunner(object sender, string bib)
        {
            Intent infosActivityIntent = new Intent(this, typeof(RunnerInfos));
            infosActivityIntent.PutExtra("doss", Int32.Parse(bib));
            this.StartActivity(infosActivityIntent);
        }

        /// <summary>
        /// Va sur le classement final si il a des finishers, livetrack sinon
        /// </summary>
        /// <param name="sender"></param>
        private void MoreRanking(object sender, string tileJson)
        {
            var tile = JsonConvert.DeserializeObject<HomeTile>(tileJson);

            Intent intent = null;

            // The serialized tile is first read as a plain HomeTile to learn its Type, then read
            // again as the matching subclass to get its fields.
            switch (tile.Type)
            {
                case "ranking":
                    var rankingTile = JsonConvert.DeserializeObject<RankingTile>(tileJson);

                    // Races with finishers open the final results; otherwise, or when the race is
                    // not in the list, the live leaders screen is opened for the same race.
                    if (races.FirstOrDefault(r => r.id == rankingTile.Race)?.hasFinisher == true)
                    {
                        intent = new Intent(this, typeof(Results));
                    }
                    else
                    {
                        intent = new Intent(this, typeof(Leaders));
                    }

                    intent.PutExtra("race", rankingTile.Race);
                    intent.PutExtra("country", "all");
                    intent.PutExtra("category", rankingTile.Category);

                    break;
                case "race":
                    var raceTile = JsonConvert.DeserializeObject<RaceTile>(tileJson);

                    // Race tiles follow the same finisher rule as ranking tiles but always open
                    // the scratch category.
                    if (races.FirstOrDefault(r => r.id == raceTile.RaceId)?.hasFinisher == true)
                    {
                        intent = new Intent(this, typeof(Results));
                    }
                    else
                    {
                        intent = new Intent(this, typeof(Leaders));
                    }

                    intent.PutExtra("race", raceTile.RaceId);
                    intent.PutExtra("country", "all");
                    intent.PutExtra("category", "scratch");

                    break;
            }

            StartActivity(intent);
        }

        private void GoToRoutes(object sender, string raceTileJson)
        {
            // Only the race id of the serialized race tile is needed to open its routes screen.
            var raceTile = JsonConvert.DeserializeObject<RaceTile>(raceTileJson);

            var intent = new Intent(this, typeof(Routes));
            intent.PutExtra("race", raceTile.RaceId);
            this.StartActivity(intent);
        }

        void MoreAdAction(object sender, Object e)
        {
            Intent intent;
            // The premium ad sends logged-in users to the subscription screen and everyone else to
            // login first.
            if (prefs.GetBoolean("isLogged", false))
            {
                intent = new Intent(this, typeof(PremiumSubscriptionActivity));
                this.StartActivity(intent);
            }
            else
            {
                intent = new Intent(this, typeof(LoginActivity));
                this.StartActivity(intent);
            }
        }

        /// <summary>
        /// Implements INavigationInterface by opening the event menu screen with fade-in and
        /// fade-out animations.
        /// </summary>
        public void OpenMenu()
        {
            var intent = new Intent(this, typeof(EvtMenuActivity));
            Bundle bundle = ActivityOptions.MakeCustomAnimation(this, Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out).ToBundle();
            this.StartActivity(intent, bundle);
        }
    }
}
