/*
 * Lets the user choose and order the tiles of a home screen for the current event. A background
 * thread loads the stored layout or a default JSON asset, fetches the races and, for premium
 * users, the favorite runners. It then splits every possible tile into an enabled list and a
 * disabled list, shown in two RecyclerViews. Tapping a tile's action button moves it between the
 * lists, and the enabled list can be reordered by dragging a handle. Save writes the enabled list
 * as a JSON array into shared preferences, and hasSaved makes Back ask before unsaved changes are
 * lost.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SeldeTor.Droid
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Label = "EditHomeActivity")]
    public class EditHomeActivity : AppCompatActivity
    {
        readonly string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        /// <summary>
        /// Both strings are filled in OnCreate from asset files. The premium one is the fallback
        /// when a logged-in premium user has no stored layout, and the non-premium one is used for
        /// every other user.
        /// </summary>
        string DEFAULT_HOME_SCREEN_PREMIUM;
        string DEFAULT_HOME_SCREEN_NON_PREMIUM;

        private ISharedPreferences prefs;
        private Evt evt;
        private User user;

        private NestedScrollView scrollView;
        private RecyclerView enabledTilesRecyclerView;
        private RecyclerView disabledTilesRecyclerView;
        private LinearLayout progressBarLayout;

        /// <summary>
        /// Starts true so leaving an untouched screen skips the confirmation dialog. AddEnabledTile
        /// and AddDisabledTile set it to false, and Save sets it back to true.
        /// </summary>
        private bool hasSaved = true;
        private View mainView;

        private IMenuItem saveButton;

        private EditHomeAdapter enabledTilesAdapter;
        private EditHomeAdapter disabledTilesAdapter;
        /// <summary>
        /// Init replaces both lists with sorted copies before the adapters are built. From then on
        /// each adapter holds the same list object as these fields. So the Add and Remove calls
        /// here and the Swap calls in the adapter all change one shared list.
        /// </summary>
        private List<HomeTile> disabledTiles = new List<HomeTile>();
        private List<HomeTile> enabledTiles = new List<HomeTile>();

        private ItemTouchHelper itemTouchHelper;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_edit_home);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            SupportActionBar.Title = GetString(Resource.String.edit_home_toolbar_title);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Each asset is read whole once per activity creation, before Init needs them.
            DEFAULT_HOME_SCREEN_PREMIUM = new StreamReader(Assets.Open("default_home_screen_premium.json")).ReadToEnd();
            DEFAULT_HOME_SCREEN_NON_PREMIUM = new StreamReader(Assets.Open("default_home_screen_non_premium.json")).ReadToEnd();

            prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            // The event is looked up from the "evt" and "evtDate" preference values. Init and Save
            // both use evt.Date, evt.EvtId and user.IdUser to build the layout key.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            user = DroidServiceProvider.Instance.Database.GetUser();

            scrollView = FindViewById<NestedScrollView>(Resource.Id.scrollView);
            enabledTilesRecyclerView = FindViewById<RecyclerView>(Resource.Id.enabledTilesRecyclerView);
            disabledTilesRecyclerView = FindViewById<RecyclerView>(Resource.Id.disabledTilesRecyclerView);
            progressBarLayout = FindViewById<LinearLayout>(Resource.Id.progressBarLayout);
            mainView = FindViewById<View>(Resource.Id.mainView);

            // Runs last, after all views, prefs, evt and user are set, because the loading thread
            // uses every one of them.
            Init();
        }

        public override void OnBackPressed()
        {
            // With nothing unsaved, Back behaves normally without a prompt.
            if (hasSaved)
            {
                base.OnBackPressed();
                return;
            }

            // "Yes" calls base.OnBackPressed directly, so it leaves without re-entering this
            // check. "No" only closes the dialog and keeps the edits on screen.
            Android.Support.V7.App.AlertDialog dialog = new Android.Support.V7.App.AlertDialog.Builder(this)
                .SetTitle(GetString(Resource.String.edit_home_quit_popup_title))
                .SetMessage(GetString(Resource.String.edit_home_quit_popup_message))
                .SetIcon(Resource.Mipmap.icon)
                .SetPositiveButton(GetString(Resource.String.yes), (senderAlert, args) => 
                {
                    base.OnBackPressed();
                })
                .SetNegativeButton(GetString(Resource.String.no), (senderAlert, args) => 
                {
                })
                .Create();

            dialog.Show();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The toolbar Up arrow goes through OnBackPressed, so it also asks before
                // discarding unsaved changes.
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                case Resource.Id.action_save:
                    Save();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            MenuInflater.Inflate(Resource.Menu.menu_edit_home, menu);
            saveButton = menu.FindItem(Resource.Id.action_save);
            // The item stays disabled until Init's UI callback enables it, so Save cannot run on
            // half-built lists. That callback calls this field, so it relies on the menu having
            // been created by then.
            saveButton.SetEnabled(false);
            return base.OnCreateOptionsMenu(menu);
        }

        private void Init()
        {
            // The spinner stays visible and the lists stay hidden until the background work
            // finishes.
            progressBarLayout.Visibility = ViewStates.Visible;
            scrollView.Visibility = ViewStates.Gone;

            // Loading and list building run on a new thread. All view changes are posted back in
            // one RunOnUiThread call at the end.
            new Thread(new ThreadStart(async () =>
            {
                // Keeps the text before the first '-' of the event date. For example, "2019-06-01"
                // gives "2019".
                string d = evt.Date.Split('-')[0];
                string serialized;
                // Only logged-in premium users read a stored layout. The key joins IdUser, EvtId,
                // d and a fixed suffix, the same key that Save writes. For example, 12, 5 and
                // "2019" give "12_5_2019_homeScreenLayout".
                if (prefs.GetBoolean("isLogged", false) == true && user.IsPremium())
                {
                    serialized = prefs.GetString(user.IdUser + "_" + evt.EvtId + "_" + d + "_homeScreenLayout", "");
                    if(String.IsNullOrEmpty(serialized))
                    {
                        serialized = DEFAULT_HOME_SCREEN_PREMIUM;
                        Console.WriteLine("HomeScreen RESTORED : " + serialized);
                    }
                }
                else
                {
                    serialized = DEFAULT_HOME_SCREEN_NON_PREMIUM;
                }
                // The layout must be a JSON array whose elements carry a "Type" field, which the
                // switch below reads.
                var savedHomeScreen = JsonConvert.DeserializeObject<JArray>(serialized);

                ConnectivityManager connManager = (ConnectivityManager)GetSystemService(ConnectivityService);
                Android.Net.NetworkInfo activeconnection = connManager.ActiveNetworkInfo;
                // Connectivity counts as available only when there is an active network and it
                // reports itself connected.
                bool available = (activeconnection != null) && activeconnection.IsConnected;

                List<Race> races;
                try
                {
                    // If the call with the detected connectivity throws, it is retried once with
                    // available = false. If that second call throws too, no race is listed.
                    races = await Rest.RetrieveRaces(available, evt);
                }
                catch (System.Exception e1)
                {
                    Console.WriteLine(e1);
                    available = false;
                    try
                    {
                        races = await Rest.RetrieveRaces(available, evt);
                    }
                    catch (System.Exception e3)
                    {
                        Console.WriteLine(e3);
                        races = new List<Race>();
                    }
                }
                // Favorites stay empty for non-premium users or when fetching fails. In that case
                // no fav tile is offered.
                List<Runner> favs = new List<Runner>();
                if(user.IsPremium())
                {
                    try
                    {
                        favs = await FavoritesHelper.GetMyFavorites(evt, user, this, true);
                    }
                    catch (System.Exception e2)
                    {
                        Console.WriteLine(e2);
                    }
                }

                // Each saved token is rebuilt according to its "Type"; unknown types are skipped.
                // A race tile whose RaceId is "all" expands into one RaceTile per fetched race,
                // all sharing its Position.
                foreach (JToken token in savedHomeScreen)
                {
                    switch (token["Type"].Value<string>())
                    {
                        case "race":
                            RaceTile raceTile = JsonConvert.DeserializeObject<RaceTile>(token.ToString());
                            if (raceTile.RaceId == "all")
                            {
                                foreach (Race r in races)
                                {
                                    enabledTiles.Add(new RaceTile(r.Id, raceTile.Position));
                                }
                            }
                            else
                            {
                                enabledTiles.Add(raceTile);
                            }
                            break;
                        case "fav":
                            FavTile favTile = JsonConvert.DeserializeObject<FavTile>(token.ToString());
                            enabledTiles.Add(favTile);
                            break;
                        case "ranking":
                            RankingTile rankingTile = JsonConvert.DeserializeObject<RankingTile>(token.ToString());
                            enabledTiles.Add(rankingTile);
                            break;
                    }
                }
                // OrderBy is a stable sort, so tiles with equal Position, such as those expanded
                // from "all", keep the order in which they were added.
                enabledTiles = enabledTiles.OrderBy(t => t.Position).ToList();

                
                // Builds every tile that could be shown. Each favorite runner gives one fav tile
                // keyed by its Doss. Each race gives one race tile and two ranking tiles, with
                // categories "scratch" and "scratchF".
                List<HomeTile> allTilesAvailable = new List<HomeTile>();
                // Every fav tile gets Position 0. The race loop counts from 0 per race, so the
                // three tiles of the first race get 0, those of the second race get 1, and so on.
                int position = 0;
                foreach (Runner f in favs)
                {
                    allTilesAvailable.Add(new FavTile(f.Doss.ToString(), position));
                }

                position = 0;
                foreach (Race r in races)
                {
                    allTilesAvailable.Add(new RaceTile(r.Id, position));
                    allTilesAvailable.Add(new RankingTile(r.Id, "scratch", position));
                    allTilesAvailable.Add(new RankingTile(r.Id, "scratchF", position));
                    position++;
                }

                // A candidate goes to the disabled list only when no enabled tile of the same type
                // matches it. Race tiles match by RaceId, fav tiles by Bib, and ranking tiles by
                // both Race and Category.
                foreach (HomeTile tile in allTilesAvailable)
                {
                    switch (tile.Type)
                    {
                        case "race":

                            RaceTile raceTile = tile as RaceTile;

                            if (!enabledTiles.ToList().Where(t => t.Type == "race").ToList().Where(rt => (rt as RaceTile).RaceId == raceTile.RaceId).Any())
                            {
                                disabledTiles.Add(raceTile);
                            }

                            break;
                        case "fav":

                            FavTile favTile = tile as FavTile;

                            if (!enabledTiles.ToList().Where(t => t.Type == "fav").ToList().Where(ft => (ft as FavTile).Bib == favTile.Bib).Any())
                            {
                                disabledTiles.Add(favTile);
                            }

                            break;
                        case "ranking":

                            RankingTile rankingTile = tile as RankingTile;

                            if (!enabledTiles.ToList().Where(t => t.Type == "ranking").ToList().Where(ft => (ft as RankingTile).Race == rankingTile.Race && (ft as RankingTile).Category == rankingTile.Category).Any())
                            {
                                disabledTiles.Add(rankingTile);
                            }

                            break;
                    }
                }

                // Sorting by Position groups the disabled tiles race by race. Because the sort is
                // stable and favs were added first, fav tiles at 0 come before the first race's
                // tiles.
                disabledTiles = disabledTiles.OrderBy(t => t.Position).ToList();

                RunOnUiThread(() =>
                {
                    enabledTilesRecyclerView.HasFixedSize = true;
                    enabledTilesRecyclerView.SetLayoutManager(new LinearLayoutManager(this));
                    disabledTilesRecyclerView.HasFixedSize = true;
                    disabledTilesRecyclerView.SetLayoutManager(new LinearLayoutManager(this));

                    // Both adapters get the races and favs so they can look up labels for the tile
                    // ids.
                    enabledTilesAdapter = new EditHomeAdapter(this, "enabled", enabledTiles, races, favs);
                    disabledTilesAdapter = new EditHomeAdapter(this, "disabled", disabledTiles, races, favs);

                    // A tap on an enabled tile moves it to the disabled list. The tap handler on
                    // the disabled adapter below does the reverse.
                    enabledTilesAdapter.ItemClick += (sender, e) =>
                    {
                        AddDisabledTile(e);
                    };

                    // The callback turns off long-press dragging. A drag starts only when the
                    // adapter raises Drag from a touch on a reorder handle, which OnDrag turns
                    // into StartDrag.
                    ItemTouchHelper.Callback callback = new SimpleItemTouchHelperCallback(enabledTilesAdapter);
                    itemTouchHelper = new ItemTouchHelper(callback);
                    itemTouchHelper.AttachToRecyclerView(enabledTilesRecyclerView);
                    enabledTilesAdapter.Drag += OnDrag;

                    disabledTilesAdapter.ItemClick += (sender, e) =>
                    {
                        AddEnabledTile(e);
                    };

                    saveButton.SetVisible(true);
                    progressBarLayout.Visibility = ViewStates.Gone;
                    scrollView.Visibility = ViewStates.Visible;

                    enabledTilesRecyclerView.SetAdapter(enabledTilesAdapter);
                    disabledTilesRecyclerView.SetAdapter(disabledTilesAdapter);

                    scrollView.RequestLayout();

                    saveButton.SetEnabled(true);
                });
            })).Start();
        }

        /// <summary>
        /// Appends the tapped disabled tile to the end of the enabled list, then removes it from
        /// the disabled list. For example, with disabled [A,B,C] and position 1, B becomes the last
        /// enabled tile and disabled becomes [A,C]. NotifyItemRemoved(1) then updates that view.
        /// </summary>
        private void AddEnabledTile(int position)
        {
            hasSaved = false;
            enabledTiles.Add(disabledTiles[position]);
            enabledTilesAdapter.NotifyItemInserted(enabledTiles.Count() - 1);
            enabledTilesRecyclerView.RequestLayout();

            disabledTiles.Remove(disabledTiles[position]);
            disabledTilesAdapter.NotifyItemRemoved(position);
            disabledTilesRecyclerView.RequestLayout();
        }

        /// <summary>
        /// Mirror of AddEnabledTile: the tapped enabled tile is appended to the end of the disabled
        /// list and removed from the enabled list.
        /// </summary>
        private void AddDisabledTile(int position)
        {
            hasSaved = false;
            disabledTiles.Add(enabledTiles[position]);
            disabledTilesAdapter.NotifyItemInserted(disabledTiles.Count() - 1);
            disabledTilesRecyclerView.RequestLayout();

            enabledTiles.Remove(enabledTiles[position]);
            enabledTilesAdapter.NotifyItemRemoved(position);
            enabledTilesRecyclerView.RequestLayout();
        }

        /// <summary>
        /// Serializes the enabled tiles in their current on-screen order and stores them under the
        /// same key that Init reads. An empty list shows an error snackbar and stores nothing.
        /// </summary>
        private void Save()
        {
            hasSaved = true;
            if(enabledTilesAdapter.Tiles.Count() == 0)
            {
                Snackbar.Make(mainView, Resource.String.edit_home_snackbar_error, Snackbar.LengthLong).Show();
                return;
            }

            saveButton.SetEnabled(false);

            progressBarLayout.Visibility = ViewStates.Visible;
            scrollView.Visibility = ViewStates.Gone;

            // This is the same list object as enabledTiles, already in the order left by any
            // drags.
            List<HomeTile> sortedTiles = enabledTilesAdapter.Tiles;
            string sortedTilesToSave = "[";
            int i = 0;
            foreach (HomeTile homeTile in sortedTiles)
            {
                // A comma goes before every element except the first. For example, three tiles
                // give "[t0,t1,t2]".
                if(i != 0)
                {
                    sortedTilesToSave += ",";
                }
                switch (homeTile.Type)
                {
                    case "race":
                        RaceTile raceTile = homeTile as RaceTile;
                        // Each tile's Position is overwritten with its index, so a later load
                        // sorts the tiles back into this order.
                        raceTile.Position = i;
                        sortedTilesToSave += JsonConvert.SerializeObject(raceTile);
                        break;
                    case "fav":
                        FavTile favTile = homeTile as FavTile;
                        favTile.Position = i;
                        sortedTilesToSave += JsonConvert.SerializeObject(favTile);
                        break;
                    case "ranking":
                        RankingTile rankingTile = homeTile as RankingTile;
                        rankingTile.Position = i;
                        sortedTilesToSave += JsonConvert.SerializeObject(rankingTile);
                        break;
                    default:
                        break;
                }
                i++;
            }
            sortedTilesToSave += "]";

            Console.WriteLine("saved performed " + sortedTilesToSave);

            ISharedPreferencesEditor edit = prefs.Edit();
            string d = evt.Date.Split('-')[0];
            edit.PutString(user.IdUser + "_" + evt.EvtId + "_" + d + "_homeScreenLayout", sortedTilesToSave);
            // Commit writes the preferences synchronously before the success snackbar is shown.
            edit.Commit();

            Snackbar.Make(mainView, Resource.String.edit_home_snackbar_success, Snackbar.LengthLong).Show();

            progressBarLayout.Visibility = ViewStates.Gone;
            scrollView.Visibility = ViewStates.Visible;

            saveButton.SetEnabled(true);
        }

        /// <summary>
        /// Handler for the enabled adapter's Drag event. It hands the touched row to the
        /// ItemTouchHelper so the drag starts without a long press.
        /// </summary>
        private void OnDrag(object sender, RecyclerView.ViewHolder viewHolder)
        {
            itemTouchHelper.StartDrag(viewHolder);
        }
    }
}
