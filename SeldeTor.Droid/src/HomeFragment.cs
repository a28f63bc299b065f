/*
 * Builds the event's home screen as a list of tiles and keeps it current. After the view exists,
 * it reads two default layouts from assets and calls CreateTiles. CreateTiles picks a layout (a
 * JSON array of tiles) and expands it into HomeTile objects on a background thread, using local
 * races, favourites and leaders. It then binds a HomeAdapter on the UI thread. Each OnResume runs
 * RefreshTilesData, which fetches the same data over the network, stores it locally when online,
 * and rebuilds the tiles from it. Adapter events lead to handlers that open other activities or
 * swap in another fragment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SeldeTor.Droid
{
    public class HomeFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// JSON text of the default layout, read from assets in OnActivityCreated;
        /// GetHomeScreenJson needs it loaded first.
        /// </summary>
        private string DEFAULT_HOME_SCREEN_PREMIUM;
        private string DEFAULT_HOME_SCREEN_NON_PREMIUM;

        private ISharedPreferences prefs;

        private Android.Views.View view;
        
        /// <summary>
        /// Host activity cast to Main; it supplies the current event (Evt) and user (User) that
        /// every data lookup and preference key depends on.
        /// </summary>
        private Main activity;

        /// <summary>
        /// Races from the latest CreateTiles run, assigned on a background thread; MoreRanking
        /// reads hasFinisher from it.
        /// </summary>
        private List<Race> races;

        private RecyclerView homeRecyclerView;

        /// <summary>
        /// progressBar covers a full tile rebuild in place of the list; updateProgressBar stays
        /// visible only while RefreshTilesData fetches from the network.
        /// </summary>
        private Android.Widget.ProgressBar progressBar, updateProgressBar;

        public static HomeFragment NewInstance()
        {
            return new HomeFragment();
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.fragment_home, container, false);
            return view;
        }

        /// <summary>
        /// Views, preferences and both default layouts must be in place before CreateTiles, which
        /// reads all of them. The fragment then also reaches OnResume, so the first display builds
        /// tiles from local data and then rebuilds them after the network refresh.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Console.WriteLine(Activity.GetType());
            // Throws InvalidCastException if the hosting activity is not Main.
            activity = (Main) Activity;
            prefs = PreferenceManager.GetDefaultSharedPreferences(Context);

            homeRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.homeRecyclerView);
            progressBar = view.FindViewById<Android.Widget.ProgressBar>(Resource.Id.progressBar);
            updateProgressBar = view.FindViewById<Android.Widget.ProgressBar>(Resource.Id.updateProgressBar);

            DEFAULT_HOME_SCREEN_PREMIUM = new StreamReader(Context.Assets.Open("default_home_screen_premium.json")).ReadToEnd();
            DEFAULT_HOME_SCREEN_NON_PREMIUM = new StreamReader(Context.Assets.Open("default_home_screen_non_premium.json")).ReadToEnd();

            CreateTiles();
        }

        public override void OnResume()
        {
            base.OnResume();
            
            RefreshTilesData();
        }

        /// <summary>
        /// Chooses the layout JSON. The year is the text before the first '-' of Evt.Date, so a
        /// yyyy-MM-dd date gives yyyy. The stored key is then user id, event id and year joined by
        /// underscores, plus "_homeScreenLayout".
        /// </summary>
        JArray GetHomeScreenJson()
        {
            string year = activity.Evt.Date.Split('-')[0];

            string homeScreenString;

            // Only logged-in premium users get a stored layout. Because && short-circuits, User is
            // touched only when the isLogged preference is true.
            if (prefs.GetBoolean("isLogged", false) && activity.User.IsPremium())
            {
                homeScreenString = prefs.GetString(
                    activity.User.IdUser + "_" + activity.Evt.EvtId + "_" + year + "_homeScreenLayout", "");

                Console.WriteLine("### RÉCUPERATION ###");

                Console.WriteLine("KEY : " + activity.User.IdUser + "_" + activity.Evt.EvtId + "_" + year +
                                  "_homeScreenLayout");

                Console.WriteLine("VALUE : " + homeScreenString);

                // A missing or empty stored layout falls back to the premium default.
                if (string.IsNullOrEmpty(homeScreenString)) homeScreenString = DEFAULT_HOME_SCREEN_PREMIUM;
            }
            else
            {
                homeScreenString = DEFAULT_HOME_SCREEN_NON_PREMIUM;
            }

            // The `as` cast yields null when the JSON is not an array; callers call Any on the
            // result directly.
            return JsonConvert.DeserializeObject(homeScreenString) as JArray;
        }

        /// <summary>
        /// Null arguments mean "load locally": races from the database, favourites through
        /// FavoritesHelper, leaders from the database. RefreshTilesData passes non-null lists to
        /// reuse freshly fetched data.
        /// </summary>
        void CreateTiles(List<Race> refreshedRaces = null, List<Runner> refreshedFavs = null, List<ResultJson> refreshedResults = null)
        {
            progressBar.Visibility = ViewStates.Visible;
            homeRecyclerView.Visibility = ViewStates.Gone;

            // The layout is read on the calling thread, before the background thread starts, and
            // shared with it by closure.
            JArray homeScreenJson = GetHomeScreenJson();

            // With an async lambda, the thread runs only until the first await. The rest continues
            // wherever the awaited task completes, which is why the final view changes go through
            // RunOnUiThread.
            new Thread(async () =>
            {
                races = new List<Race>();
                races = refreshedRaces ?? DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);
                
                List<Runner> favs = new List<Runner>();
                // Favourites are loaded only when the layout contains at least one "fav" tile;
                // otherwise favs stays an empty list.
                if (homeScreenJson.Any(tile => (string)tile["Type"] == "fav"))
                {
                    if (refreshedFavs != null) favs = refreshedFavs;
                    else favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, true);
                }
                
                List<HomeTile> homeTiles = new List<HomeTile>();
                // i counts race tiles added since the last ad. It is declared outside the loop, so
                // the count carries across several "all" race tiles in one layout.
                int i = 0;
                bool isPremium = activity.User != null && activity.User.IsPremium();
                List<ResultJson> results = new List<ResultJson>();
                
                foreach (JToken tile in homeScreenJson)
                {
                    switch ((string)tile["Type"])
                    {
                        case "race":
                            RaceTile raceTile = JsonConvert.DeserializeObject<RaceTile>(tile.ToString());

                            // "all" expands into one RaceTile per race, each taking the template's
                            // Position, instead of adding the template tile itself.
                            if (raceTile.RaceId == "all")
                            {
                                foreach (Race r in races)
                                {
                                    homeTiles.Add(new RaceTile(r.Id, raceTile.Position));
                                
                                    i++;
                                    // For non-premium users, an AdTile follows every third
                                    // expanded race. For example, 7 races give ads after the 3rd
                                    // and 6th, 9 tiles in all.
                                    if (i == 3 && !isPremium)
                                    {
                                        homeTiles.Add(new AdTile("AboutPremium", raceTile.Position));
                                        i = 0;
                                    }
                                }
                            }
                            else
                            {
                                homeTiles.Add(raceTile);
                            }
                            break;
                        case "fav":
                            
                            FavTile fav = JsonConvert.DeserializeObject<FavTile>(tile.ToString());

                            // A favourite tile stays if it is "all" or its Bib equals a
                            // favourite's Doss as a string.
                            if (fav.Bib == "all" || favs.FirstOrDefault(f => f.Doss.ToString() == fav.Bib) != null)
                            {
                                homeTiles.Add(fav);
                            }
                            else
                            {
                                // Otherwise the tile is not shown. A reparsed copy of the layout,
                                // with Remove applied to it, is saved under the same per-user key
                                // that GetHomeScreenJson reads.
                                string year = activity.Evt.Date.Split('-')[0];
                                JArray newJson = JsonConvert.DeserializeObject(homeScreenJson.ToString()) as JArray;
                                newJson.Remove(tile);
                                
                                Console.WriteLine("SUPPRESSION de tile fav " + fav.Bib + 
                                                  " ceci est la nouvelle string homeScreen " + newJson?.ToString());

                                var editor = prefs.Edit();
                                editor.PutString(activity.User.IdUser + "_" + activity.Evt.EvtId + "_" + year + "_homeScreenLayout", newJson.ToString());
                                editor.Commit();
                            }
                            break;
                        case "ranking":
                            RankingTile ranking = JsonConvert.DeserializeObject<RankingTile>(tile.ToString());
                            homeTiles.Add(ranking);
                            
                            break;
                    }
                }

                // OrderBy is stable, so tiles that share a Position keep their insertion order.
                // That keeps expanded races and their ads in sequence.
                homeTiles = homeTiles.OrderBy(t => t.Position).ToList();
                // Without refreshed results, each ranking tile gets its leaders from the local
                // database for country "all". They are stored as serialized JSON in a ResultJson.
                if (homeScreenJson.Any(tile => (string)tile["Type"] == "ranking"))
                {
                    if (refreshedResults != null) results = refreshedResults;
                    else
                    {
                        foreach (var t in homeTiles.Where(t => t.Type == "ranking").ToList())
                        {
                            var ranking = t as RankingTile;
                            var leaders = DroidServiceProvider.Instance.Database.GetLeaders(ranking.Category, ranking.Race, "all", activity.Evt.EvtId).ToList();
                            ResultJson result = new ResultJson
                            {
                                Race = ranking.Race,
                                Category = ranking.Category,
                                Country = "all",
                                Results = JsonConvert.SerializeObject(leaders)
                            };
                            results.Add(result);
                        }
                    }
                }
                
                // The adapter receives the ordered tiles together with the shared races,
                // favourites and leader results it renders them from.
                HomeAdapter adapter = new HomeAdapter(activity, homeTiles, races, favs, results);

                adapter.Search += Search;

                if (adapter.MoreFavs != null) adapter.MoreFavs -= MoreFavs;
                adapter.MoreFavs += MoreFavs;

                adapter.MoreRunner += MoreRunner;
                adapter.MoreRanking += MoreRanking;

                adapter.GoToRoutes += GoToRoutes;

                adapter.MoreAdAction += MoreAdAction;

                // Swapping the adapter and visibility must happen on the UI thread; the list
                // becomes visible only once the adapter is set.
                activity.RunOnUiThread(() =>
                {
                    homeRecyclerView.SetAdapter(adapter);
                    homeRecyclerView.SetLayoutManager(new LinearLayoutManager(activity));
                    homeRecyclerView.Visibility = ViewStates.Visible;
                    progressBar.Visibility = ViewStates.Gone;
                });
            }).Start();
        }

        /// <summary>
        /// Network refresh. Each fetch is wrapped on its own, so one failure leaves that list null
        /// or incomplete while the others still go through to CreateTiles.
        /// </summary>
        void RefreshTilesData()
        {
            updateProgressBar.Visibility = ViewStates.Visible;
            
            JArray homeScreenJson = GetHomeScreenJson();
            
            new Thread(async () =>
            {
                ConnectivityManager connectivityManager = 
                    (ConnectivityManager)activity.GetSystemService(Android.Content.Context.ConnectivityService);

                NetworkInfo activeConnection = connectivityManager.ActiveNetworkInfo;
                // A missing active network counts as offline; isOnline is passed to every Rest
                // call and gates the local database writes.
                bool isOnline = (activeConnection != null) && activeConnection.IsConnected;
                
                List<Race> races = null;
                try
                {
                    // On failure the exception is logged and races stays null, so CreateTiles
                    // later reloads races from the database.
                    races = await Rest.RetrieveRaces(isOnline, activity.Evt);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                List<Runner> favs = null;

                if (homeScreenJson.Any(tile => (string)tile["Type"] == "fav"))
                {
                    try
                    {
                        // Passes false as the last argument, where CreateTiles' local load passes
                        // true.
                        favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, false);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }    
                }

                List<ResultJson> results = new List<ResultJson>();

                if (homeScreenJson.Where(tile => (string) tile["Type"] == "ranking").Any())
                {
                    var rankingTilesJson = homeScreenJson
                        .Where(tile => (string) tile["Type"] == "ranking").ToList();

                    // Leaders are fetched once per ranking tile in the layout. A tile whose fetch
                    // throws adds no ResultJson, so results may hold fewer entries than there are
                    // ranking tiles.
                    foreach (var rt in rankingTilesJson)
                    {
                        RankingTile rankingTile = JsonConvert.DeserializeObject<RankingTile>(rt.ToString());
                        List<Leader> result = null;

                        try
                        {
                            result = (await Rest.RetrieveLeaders(isOnline, rankingTile.Category, rankingTile.Race, "all",activity.Evt)).ToList();
                            ResultJson res = new ResultJson
                            {
                                Race = rankingTile.Race,
                                Category = rankingTile.Category,
                                Country = "all",
                                Results = JsonConvert.SerializeObject(result)
                            };
                            results.Add(res);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }

                        if (result != null)
                        {
                            // Leaders are written to the database only when online and non-empty,
                            // so an offline or empty response never replaces stored leaders.
                            if (isOnline && result.Count > 0)
                            {
                                DroidServiceProvider.Instance.Database.UpdateLeaders(rankingTile.Category, result.ToArray());
                            }    
                        }
                        
                        result = null;
                    }
                }

                // Same rule for races: the local copy is replaced only by a non-empty online
                // result.
                if (races != null)
                {
                    if (isOnline && races.Count > 0)
                    {
                        DroidServiceProvider.Instance.Database.UpdateRaces(races, activity.Evt);
                    }    
                }
                
                activity.RunOnUiThread(() =>
                {
                    // CreateTiles is handed the fresh data so it skips the database and favourites
                    // lookups; a null argument (a failed or skipped fetch, or no leaders fetched)
                    // makes it fall back to the local copy.
                    CreateTiles(races, favs, results.Count > 0 ? results : null);
                    updateProgressBar.Visibility = ViewStates.Gone;
                });
            }).Start();
        }

        /// <summary>
        /// Opens SearchableActivity with the query text from the adapter's search event.
        /// </summary>
        private void Search(object sender, string query)
        {
            Intent intent = new Intent(activity, typeof(SearchableActivity));
            intent.PutExtra("query", query);
            StartActivity(intent);
        }

        private void MoreFavs(object sender, object e)
        {
            activity.SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, new FavFragment()).AddToBackStack("Home").Commit();
        }

        /// <summary>
        /// The bib arrives as text and is sent as an int extra; a non-numeric bib makes int.Parse
        /// throw FormatException.
        /// </summary>
        private void MoreRunner(object sender, string bib)
        {
            Intent intent = new Intent(activity, typeof(RunnerInfos));
            intent.PutExtra("doss", int.Parse(bib));
            StartActivity(intent);
        }

        /// <summary>
        /// The tile is deserialized twice: first as the base HomeTile to read Type, then as the
        /// matching subtype to read its own fields.
        /// </summary>
        private void MoreRanking(object sender, string tileJson)
        {
            var tile = JsonConvert.DeserializeObject<HomeTile>(tileJson);

            Intent intent = null;
                
            switch (tile.Type)
            {
                case "ranking":
                    var ranking = JsonConvert.DeserializeObject<RankingTile>(tileJson);
                    // hasFinisher picks the results screen over the live leaders screen; a race
                    // that is not among the loaded races opens the live leaders screen.
                    if (races.FirstOrDefault(r => r.id == ranking.Race)?.hasFinisher == true) intent = new Intent(activity, typeof(Results));
                    else intent = new Intent(activity, typeof(Leaders));
                    intent.PutExtra("race", ranking.Race);
                    intent.PutExtra("country", "all");
                    intent.PutExtra("category", ranking.Category);
                    break;
                // Race tiles open the same screens as ranking tiles, with the category fixed to
                // "scratch".
                case "race":
                    var raceTile = JsonConvert.DeserializeObject<RaceTile>(tileJson);
                    if (races.FirstOrDefault(r => r.id == raceTile.RaceId)?.hasFinisher == true) intent = new Intent(activity, typeof(Results));
                    else intent = new Intent(activity, typeof(Leaders));
                    intent.PutExtra("race", raceTile.RaceId);
                    intent.PutExtra("country", "all");
                    intent.PutExtra("category", "scratch");
                    break;
            }
            
            StartActivity(intent);
        }

        /// <summary>
        /// Opens Routes for the race id taken from the tile's JSON.
        /// </summary>
        private void GoToRoutes(object sender, string raceTileJson)
        {
            RaceTile raceTile = JsonConvert.DeserializeObject<RaceTile>(raceTileJson);

            Intent intent = new Intent(activity, typeof(Routes));
            intent.PutExtra("race", raceTile.RaceId);
            StartActivity(intent);
        }

        /// <summary>
        /// Logged-in users go to the premium subscription screen; anyone else is sent to log in
        /// first.
        /// </summary>
        private void MoreAdAction(object sender, object e)
        {
            if (prefs.GetBoolean("isLogged", false))
            {
                Intent intent = new Intent(activity, typeof(PremiumSubscriptionActivity));
                StartActivity(intent);
            }
            else
            {
                Intent intent = new Intent(activity, typeof(LoginActivity));
                StartActivity(intent);
            }
        }
    }

    /// <summary>
    /// One leaderboard for a race, category and country, as built by CreateTiles and
    /// RefreshTilesData. Results holds the leader list serialized as a JSON string, not as objects.
    /// </summary>
    public class ResultJson
    {
        [JsonProperty("Race")]
        public string Race { get; set; }
        
        [JsonProperty("Category")]
        public string Category { get; set; }
        
        [JsonProperty("Country")]
        public string Country { get; set; }
        
        [JsonProperty("Results")]
        public string Results { get; set; }
    }
}
