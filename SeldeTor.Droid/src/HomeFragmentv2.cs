/*
 * Builds an event's home screen as a vertical list of tiles for races, favourite runners and
 * rankings, driven by a JSON layout array. Logged-in premium users get a layout stored in
 * preferences per user, event and season; everyone else gets one of two bundled asset layouts.
 * CreateTiles turns the layout into ordered tiles on a background thread, and BuildUI queues each
 * view onto the UI thread. RefreshTilesData runs on resume, on swipe and on error retry. It
 * fetches races, favourites and leaders remotely, saves them to the local store when online, then
 * rebuilds through CreateTiles with the fresh lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using Android.Accounts;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V4.App;
using Android.Support.Design.Internal;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public partial class HomeFragmentv2 : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Raw text of the two bundled layouts, read once in OnViewCreated and used by
        /// GetHomeScreenJson as fallbacks.
        /// </summary>
        string DEFAULT_HOME_SCREEN_PREMIUM;
        string DEFAULT_HOME_SCREEN_NON_PREMIUM;

        ISharedPreferences prefs;

        View view;
        MainEvtActivity activity;

        /// <summary>
        /// Shared race list: the tile thread, the refresh thread and the Build* lambdas all read or
        /// replace it, and race tiles and ranking tiles look races up in it by id.
        /// </summary>
        List<Race> races;

        LinearLayout mainLL;
        SwipeRefreshLayout swipeRefreshLayout;
        ErrorView errorView;

        /// <summary>
        /// Latest tile-building thread; RefreshTilesData waits for it to end before it fetches
        /// again.
        /// </summary>
        Thread createTilesThread;

        bool hasFavTile;

        bool isLogged;

        public static HomeFragmentv2 NewInstance()
        {
            return new HomeFragmentv2();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager attaches the returned view to the
            // container itself.
            view = inflater.Inflate(Resource.Layout.layout_home, container, false);

            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            System.Console.WriteLine(Activity.GetType());
            activity = (MainEvtActivity)Activity;
            prefs = PreferenceManager.GetDefaultSharedPreferences(Context);
            mainLL = view.FindViewById<LinearLayout>(Resource.Id.home_fragment_tile_container);
            swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.home_fragment_swipe_refresh);
            errorView = view.FindViewById<ErrorView>(Resource.Id.home_fragment_error_view);
            // The retry button runs the same full network refresh as a swipe.
            errorView.ButtonClick += delegate
            {
                RefreshTilesData();
            };
            
            // Both assets must be loaded before CreateTiles below, because GetHomeScreenJson falls
            // back to this text.
            using (var reader = new StreamReader(Context.Assets.Open("default_home_screen_premium.json")))
            {
                DEFAULT_HOME_SCREEN_PREMIUM = reader.ReadToEnd();
            }
            using (var reader = new StreamReader(Context.Assets.Open("default_home_screen_non_premium.json")))
            {
                DEFAULT_HOME_SCREEN_NON_PREMIUM = reader.ReadToEnd();
            }

            // The first build uses only local data; it passes no races, so it turns the spinner on
            // itself.
            CreateTiles();

            swipeRefreshLayout.Refresh += delegate
            {
                RefreshTilesData();
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            isLogged = prefs.GetBoolean("isLogged", false);
            // Resume always follows OnViewCreated, so the screen is built twice on first show:
            // once from the store, then again from the network.
            RefreshTilesData();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        void HideErrorView()
        {
            errorView.Visibility = ViewStates.Gone;
            swipeRefreshLayout.Visibility = ViewStates.Visible;
            // Hiding the error also ends any running swipe-refresh spinner.
            if (swipeRefreshLayout.Refreshing)
            {
                swipeRefreshLayout.Refreshing = false;
            }
        }

        JArray GetHomeScreenJson()
        {
            // The season is the text of the event date before its first hyphen.
            var seasonStart = activity.Evt.Date.Split('-')[0];
            string homeScreenLayoutStr;
            // Only logged-in premium users have a stored layout. Its key is user id, event id and
            // season joined by underscores plus a suffix, and CreateTiles writes back under the
            // same key. An empty or missing value falls back to the premium asset.
            if (prefs.GetBoolean("isLogged", false) && activity.User.IsPremium())
            {
                homeScreenLayoutStr = prefs.GetString(activity.User.IdUser + "_" + activity.Evt.EvtId + "_" + seasonStart + "_homeScreenLayout", "");
                if (string.IsNullOrEmpty(homeScreenLayoutStr))
                {
                    homeScreenLayoutStr = DEFAULT_HOME_SCREEN_PREMIUM;
                }
            }
            else
            {
                homeScreenLayoutStr = DEFAULT_HOME_SCREEN_NON_PREMIUM;
            }
            // The as cast gives null when the JSON root is not an array.
            return JsonConvert.DeserializeObject(homeScreenLayoutStr) as JArray;
        }

        void CreateTiles(List<Race> refreshedRaces = null, List<Runner> refreshedFavs = null, List<ResultJson2> refreshedResults = null)
        {
            // A null race list marks a local build; a refresh already turned the spinner on before
            // calling here.
            if (refreshedRaces == null)
            {
                activity.RunOnUiThread(() => swipeRefreshLayout.Refreshing = true);
            }

            JArray homeScreenJson = GetHomeScreenJson();

            // Runs off the UI thread; every view change below goes through RunOnUiThread. Given
            // lists are used as they are, and null ones are read from the local store instead.
            // The thread waits for the favourites itself, so it stays alive until the build is
            // done and RefreshTilesData can wait for it.
            createTilesThread = new Thread(() =>
            {
                races = new List<Race>();
                races = refreshedRaces ?? DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);

                var favs = new List<Runner>();
                // Favourites are loaded only when the layout has a fav tile; otherwise favs stays
                // an empty list.
                if (homeScreenJson.Any(tile => tile["Type"].Value<string>() == "fav"))
                {
                    hasFavTile = true;
                    if (refreshedFavs != null)
                    {
                        favs = refreshedFavs;
                    }
                    else
                    {
                        // Blocking on the task here stalls only this background thread, not the UI
                        // thread.
                        favs = FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, true).GetAwaiter().GetResult();
                    }
                }

                List<HomeTile> homeTiles = new List<HomeTile>();
                foreach (var tile in homeScreenJson)
                {
                    switch (tile["Type"].Value<string>())
                    {
                        case "race":
                            var raceTile = JsonConvert.DeserializeObject<RaceTile>(tile.ToString());
                            // RaceId "all" expands into one tile per race, all sharing the
                            // placeholder's Position. For example, Position 2 with three races
                            // gives three tiles at Position 2 in race-list order.
                            if (raceTile.RaceId == "all")
                            {
                                foreach (var race in races)
                                {
                                    homeTiles.Add(new RaceTile(race.Id, raceTile.Position));
                                }
                            }
                            else
                            {
                                homeTiles.Add(raceTile);
                            }
                            break;

                        case "fav":
                            var favTile = JsonConvert.DeserializeObject<FavTile>(tile.ToString());
                            // A tile naming a bib that is not among the favourites is not shown.
                            // The stored layout is rewritten from a reparsed copy of the array, so
                            // the array being enumerated is left unmodified. For example, bib "12"
                            // is dropped when the favourites are bibs 5 and 7.
                            if (favTile.Bib != "all" && favs.FirstOrDefault(f => f.Doss.ToString() == favTile.Bib) == null)
                            {
                                var seasonStart = activity.Evt.Date.Split('-')[0];
                                var jArray = JsonConvert.DeserializeObject(homeScreenJson.ToString()) as JArray;
                                jArray.Remove(tile);
                                var edit = prefs.Edit();
                                edit.PutString(activity.User.IdUser + "_" + activity.Evt.EvtId + "_" + seasonStart + "_homeScreenLayout", jArray.ToString());
                                edit.Commit();
                            }
                            else
                            {
                                homeTiles.Add(favTile);
                            }
                            break;

                        case "ranking":
                            var rankingTile = JsonConvert.DeserializeObject<RankingTile>(tile.ToString());
                            homeTiles.Add(rankingTile);
                            break;
                    }
                }

                // With no tiles, the connectivity error is shown only when offline; online, the
                // views already in mainLL are left as they are.
                if (homeTiles.Any())
                {
                    // OrderBy is a stable sort, so tiles with equal Position keep the order in
                    // which the layout produced them.
                    homeTiles = homeTiles.OrderBy(t => t.Position).ToList();
                    var results = new List<ResultJson2>();
                    if (homeScreenJson.Any(tile => tile["Type"].Value<string>() == "ranking"))
                    {
                        // Refreshed results are used as given. Otherwise each ranking tile gets
                        // one entry from the store, with its leaders serialized to a JSON string
                        // in Results.
                        if (refreshedResults != null)
                        {
                            results = refreshedResults;
                        }
                        else
                        {
                            foreach (RankingTile rankingTile in homeTiles.Where(t => t.Type == "ranking").ToList())
                            {
                                var leaders = DroidServiceProvider.Instance.Database.GetLeaders(rankingTile.Category, rankingTile.Race, "all", activity.Evt.EvtId).ToList();
                                ResultJson2 result = new ResultJson2
                                {
                                    Race = rankingTile.Race,
                                    Category = rankingTile.Category,
                                    Country = "all",
                                    Results = JsonConvert.SerializeObject(leaders)
                                };
                                results.Add(result);
                            }
                        }
                    }

                    BuildUI(homeTiles, results, favs, races);
                }
                else
                {
                    activity.RunOnUiThread(delegate
                    {
                        if (!CrossConnectivity.Current.IsConnected)
                        {
                            errorView.Error = ErrorView.ErrorType.Connectivity;
                            errorView.Update();
                            errorView.Visibility = ViewStates.Visible;
                            swipeRefreshLayout.Visibility = ViewStates.Gone;
                        }
                    });
                }
            });
            createTilesThread.Start();
        }

        void RefreshTilesData()
        {
            try
            {
                // Spins on the calling thread until the previous build ends, so a refresh does not
                // begin while a build is still queuing views.
                do
                {
                } while (createTilesThread.IsAlive);
            }
            catch(Exception e)
            {
                // This also catches the case where createTilesThread is still null.
                System.Console.WriteLine(e.Message);
            }
            // The spinner is set here because the CreateTiles call at the end passes races and
            // will not set it.
            swipeRefreshLayout.Refreshing = true;

            JArray homeScreenJson = GetHomeScreenJson();
            // With an async lambda, the Thread runs only until the first await; the rest continues
            // wherever the awaited tasks complete.
            new Thread(async () => {
                bool isOnline = CrossConnectivity.Current.IsConnected;

                try
                {
                    // If the request throws, races keeps whatever list it already held.
                    races = await Rest.RetrieveRaces(isOnline, activity.Evt);
                }
                catch(Exception e)
                {
                    System.Console.WriteLine(e);
                }

                // favs stays null when there is no fav tile or the fetch fails; CreateTiles then
                // loads favourites itself if the layout needs them.
                List<Runner> favs = null;
                if (homeScreenJson.Any(tile => tile["Type"].Value<string>() == "fav"))
                {
                    try
                    {
                        favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, false);
                                
                    }
                    catch(Exception e)
                    {
                        System.Console.WriteLine(e);
                    }
                }

                var results = new List<ResultJson2>();
                if (homeScreenJson.Where(tile => tile["Type"].Value<string>() == "ranking").Any())
                {
                    // One leader request per ranking tile; a failed request skips only that tile's
                    // entry.
                    var rankingTiles = homeScreenJson.Where(tile => tile["Type"].Value<string>() == "ranking").ToList();
                    foreach (var rankingToken in rankingTiles)
                    {
                        var rankingTile = JsonConvert.DeserializeObject<RankingTile>(rankingToken.ToString());
                        List<Leader> result = null;
                        try
                        {
                            result = (await Rest.RetrieveLeaders(isOnline, rankingTile.Category, rankingTile.Race, "all", activity.Evt)).ToList();
                            ResultJson2 data = new ResultJson2
                            {
                                Race = rankingTile.Race,
                                Category = rankingTile.Category,
                                Country = "all",
                                Results = JsonConvert.SerializeObject(result)
                            };
                            results.Add(data);
                        }
                        catch(Exception e)
                        {
                            System.Console.WriteLine(e);
                        }
                        if (result != null)
                        {
                            // The store is updated only when online and at least one result has
                            // been collected.
                            if (isOnline && results.Count > 0)
                            {
                                DroidServiceProvider.Instance.Database.UpdateLeaders(rankingTile.Category, result.ToArray());
                            }
                                
                        }
                        result = null;
                    }
                }

                if (races != null)
                {
                    // Races are saved only when online and the list is non-empty, so an empty
                    // reply leaves the stored races in place.
                    if (isOnline && races.Count > 0)
                    {
                        DroidServiceProvider.Instance.Database.UpdateRaces(races, activity.Evt);
                    }
                }

                // CreateTiles is called with non-null races here, so it does not start the spinner
                // again. When no leaders could be fetched, it reads them from the store instead.
                activity.RunOnUiThread(() =>
                {
                    // A partial result list is passed as it is, so a ranking tile whose request
                    // failed gets no leaders from the store.
                    CreateTiles(races, favs, results.Count > 0 ? results : null);
                });
            }).Start();
        }

        /// <summary>
        /// Runs on the tile thread. Each Build* method queues its view on the UI thread, so the
        /// views are added in this order: search bar, tiles, partner images.
        /// </summary>
        void BuildUI(List<HomeTile> homeTiles, List<ResultJson2> results, List<Runner> favs, List<Race> races)
        {
            // Clearing is queued before every other view, so old tiles are removed before the new
            // ones are appended.
            activity.RunOnUiThread(() => mainLL.RemoveAllViews());
            BuildSearchBar();

            // Users who are not premium get the premium banner after every third race tile.
            bool isPremium = activity.User != null && activity.User.IsPremium();
            int raceTiles = 0;
            foreach (var tile in homeTiles)
            {
                switch (tile.Type)
                {
                    case "race":
                        BuildRaceTile((RaceTile)tile);
                        // Only race tiles are counted: seven race tiles give banners after the
                        // third and the sixth.
                        if (++raceTiles % 3 == 0 && !isPremium)
                        {
                            BuildAdView();
                        }
                        break;
                    case "ranking":
                        BuildRankingTile((RankingTile)tile, results);
                        break;
                    case "fav":
                        // Bib "all" gives one overview tile of every favourite; any other bib
                        // gives a single runner tile.
                        if (((FavTile)tile).Bib == "all")
                        {
                            BuildFavsOverviewTile(favs);
                        }
                        else
                        {
                            BuildFavRunnerTile((FavTile)tile, favs);
                        }
                        break;
                }
            }

            BuildPartnerImages();
            activity.RunOnUiThread(() => HideErrorView());
        }

        void BuildSearchBar()
        {
            activity.RunOnUiThread(() =>
            {
                View searchBar = LayoutInflater.Inflate(Resource.Layout.search_runner_custom_layout, null, false);
                EditText searchEditText = searchBar.FindViewById<EditText>(Resource.Id.search_runner_editText);

                // Any editor action, not only a specific key, starts a search with the current
                // text.
                searchEditText.EditorAction += (sender, e) =>
                {
                    Search(searchEditText.Text);
                };

                searchBar.SetBackgroundColor(Android.Graphics.Color.Transparent);
                mainLL.AddView(searchBar);
            });
        }

        void BuildAdView()
        {
            activity.RunOnUiThread(() =>
            {
                LinearLayout banner = LayoutInflater.Inflate(Resource.Layout.layout_banner_get_premium, null, false) as LinearLayout;
                var btn = banner.FindViewById<Button>(Resource.Id.show_all_race_btn);
                // Unsubscribing first keeps MoreAdAction attached to this button at most once.
                btn.Click -= MoreAdAction;

                btn.Click += MoreAdAction;
                mainLL.AddView(banner);
            });
        }

        void BuildRaceTile(RaceTile racetile)
        {
            // A tile whose race id is not in the current race list is left out.
            var race = races.FirstOrDefault(rc => rc.Id == racetile.RaceId);
            if (race == null)
                return;

            activity.RunOnUiThread(() =>
            {
                var view = new RaceTileView(activity);

                view.Init(race);

                view.Click += (object sender, EventArgs e) =>
                {
                    ShowRaceSummary(race);
                };

                mainLL.AddView(view);
            });

        }

        void ShowRaceSummary(Race race)
        {
            var raceSummaryBottomSheet = new RaceSummaryBottomSheet(race, activity);
            // The race summary is shown as a bottom sheet under the tag "race_summary".
            raceSummaryBottomSheet.Show(activity.SupportFragmentManager, "race_summary");
        }

        void BuildRankingTile(RankingTile rankTile, List<ResultJson2> results)
        {
            activity.RunOnUiThread(() =>
            {
                var view = new RankingTileView(activity);

                // race is null when no race matches the tile's id, and it is passed to Init as it
                // is.
                var race = races.FirstOrDefault(r => r.id == rankTile.Race);
                view.Init(activity, results, race, rankTile.Category);
                mainLL.AddView(view.GetView());
            });
        }

        void BuildFavsOverviewTile(List<Runner> favs)
        {
            activity.RunOnUiThread(() =>
            {
                var view = new FavTileView(activity);
                view.Init();
                view.SetUp(favs);
                mainLL.AddView(view.GetView());
            });
        }

        void BuildFavRunnerTile(FavTile favTile, List<Runner> favs)
        {
            activity.RunOnUiThread(() =>
            {
                var view = new RunnerTileView(Context);
                // CreateTiles keeps only fav tiles whose bib matches a favourite in this same
                // list, so First finds a runner.
                var fav = favs.First(f => f.Doss == int.Parse(favTile.Bib));
                view.Init(fav);
                mainLL.AddView(view);
            });
        }

        void BuildPartnerImages()
        {
            activity.RunOnUiThread(() =>
            {
                View partnerImage = LayoutInflater.Inflate(Resource.Layout.layout_feed_part_images, null, false);

                // The inflated view is not added here; it is handed to LoadImageAsyncTask together
                // with mainLL and an address built from the event's Url.
                new LoadImageAsyncTask("https://" + activity.Evt.Url + "/images/parten_horiz", activity, partnerImage, mainLL).Execute();
            });
        }

        void Search(string query)
        {
            FragmentTransaction fragmentTransaction = activity.SupportFragmentManager.BeginTransaction();
            var searchFragment = new SearchRunnerFragment(activity, query);
            // presentedFragment is set before the transaction commits.
            activity.presentedFragment = searchFragment;
            // Added to the back stack as "Home", so Back returns to this fragment.
            fragmentTransaction.Replace(Resource.Id.main_fl, searchFragment).AddToBackStack("Home").Commit();
        }

        void MoreAdAction(object sender, object e)
        {
            // Logged-in users go to the subscription screen; others are sent to log in first.
            if (prefs.GetBoolean("isLogged", false))
            {
                Intent newIntent = new Intent(activity, typeof(PremiumSubscriptionActivity));
                StartActivity(newIntent);
            }
            else
            {
                Intent newIntent = new Intent(activity, typeof(LoginActivity));
                StartActivity(newIntent);
            }
        }

    }
}
