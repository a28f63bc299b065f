/*
 * Builds the event's home menu as a two-column grid of tiles inside a given LinearLayout. The menu
 * definition is a JSON array held in a Menu object, taken from the local database, fetched from
 * the server, or read from a bundled asset as a fallback. Each entry is filtered against race,
 * roadbook, user and login state, turned into a MenuItem, then inflated two per row. Create must
 * run first, because ReloadMenu reuses the menu, races and isHisto flag it loaded. Tapping a tile
 * records its destination in Destination and animates the tile with the activity as listener.
 */
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Com.Sothree.Slidinguppanel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using Plugin.Connectivity;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldeTor.Droid
{
    public class MenuHelper
    {
        private MainEvtActivity activity;
        private Evt evt;
        private List<Race> races;
        private LinearLayout menuLL;
        /// <summary>
        /// Menu definition whose Json is parsed into tiles. It is set by GetMenuTiles and reused
        /// unchanged by ReloadMenu.
        /// </summary>
        private Menu menu;
        /// <summary>
        /// True for a historical event, which hides both roadbook tiles. It is reset at the start
        /// of each GetMenuTiles pass.
        /// </summary>
        private bool isHisto = false;
        private List<MenuItem> tiles;
        private LayoutInflater inflater;
        private ImageView iconTop;

        //data
        private string destination;
        private ISharedPreferences prefs;

        public string Destination
        {
            get { return this.destination; }
        }

        public MenuHelper(MainEvtActivity pAct, LinearLayout pMenuLL, ImageView pIcon)
        {
            this.activity = pAct;
            this.iconTop = pIcon;
            this.menuLL = pMenuLL;

            prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(activity);
            // The event is captured once here, so a later replacement of the activity's Evt is not
            // seen by this helper.
            evt = activity.Evt;
        }

        public void Create()
        {
            GetMenuTiles();
        }

        private string GetMenuJsonString()
        {
            string json;
            // Fallback menu JSON, bundled in the app assets as default_evt_menu.json and read
            // whole.
            using (var reader = new StreamReader(activity.Assets.Open("default_evt_menu.json")))
            {
                json = reader.ReadToEnd();
            }
            return json;
        }

        /// <summary>
        /// Chooses the menu source and builds the tiles. With isUpdate false (first load) it may
        /// hit the database, the server or the asset. With true (after the background check) it
        /// clears the grid and rereads the menu by id from the database only. Being async void,
        /// callers cannot await it, and tiles appear only after any network fetch ends.
        /// </summary>
        private async void GetMenuTiles(bool isUpdate = false)
        {
            string menuId = "";
            bool isDefaultMenu = false;
            isHisto = false;

            // Races are reloaded on every pass, because the results and roadbook filters below
            // depend on them.
            races = DroidServiceProvider.Instance.Database.GetRaces(evt.evtId);
            if (isUpdate)
            {
                menuLL.RemoveAllViews();
                // The menu id is the event id, an underscore and the year of the event date, the
                // same key used on the first load.
                menuId = evt.EvtId + "_" + DateTime.Parse(evt.Date).Year;
                menu = DroidServiceProvider.Instance.Database.GetMenu(menuId);
            }
            else
            {
                // A date whose second dash-separated part is "00" marks a historical event. No
                // stored or remote menu is looked up, the asset menu is used, and the roadbook
                // tiles are hidden.
                if (evt.Date.Split("-")[1] == "00")
                {
                    this.menu = null;
                    isDefaultMenu = true;
                    isHisto = true;
                }
                else
                {
                    menuId = evt.EvtId + "_" + DateTime.Parse(evt.Date).Year;
                    this.menu = DroidServiceProvider.Instance.Database.GetMenu(menuId);
                }

                // With no local copy, the server is tried when connected. An offline state or a
                // failed fetch leaves menu null, and the asset is then used.
                if (this.menu == null && !isDefaultMenu)
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        try
                        {
                            this.menu = await new EvtManager().GetCustomEvtMenuJSON(evt, menuId);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                    isDefaultMenu = menu == null;
                }
                else if (this.menu != null)
                {
                    // A local menu is shown at once while a background thread asks the server for
                    // a newer one. A missing stored time defaults to year 2 (DateTime.MinValue
                    // plus one year), so any server time after it triggers a download. Whether or
                    // not anything was stored, the grid is then rebuilt on the UI thread from the
                    // database through GetMenuTiles(true).
                    new System.Threading.Thread(async () => {

                        string lastupdate = prefs.GetString(this.menu.MenuId + "_menu_last_update", "");
                        DateTime pref_lastUpdate = String.IsNullOrEmpty(lastupdate) ? DateTime.MinValue.AddYears(1) : DateTime.Parse(lastupdate);

                        try
                        {
                            var evtManager = new EvtManager();
                            DateTime serverLastUpdate = await evtManager.DoUpdateMenu(this.evt);
                            if (serverLastUpdate > pref_lastUpdate)
                            {
                                Menu newMenu = await evtManager.GetCustomEvtMenuJSON(evt, menuId);
                                DroidServiceProvider.Instance.Database.InsertMenu(newMenu);
                                // The timestamp is saved only after the new menu is inserted, so a
                                // download that throws leaves the old time and is retried on the
                                // next load.
                                prefs.Edit().PutString(this.menu.MenuId + "_menu_last_update", serverLastUpdate.ToString()).Apply();
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                        activity.RunOnUiThread(() => GetMenuTiles(true));
                    }).Start();
                }

                if (isDefaultMenu)
                {
                    // Historical or unreachable events get the asset menu; for historical ones
                    // menuId is still empty here.
                    this.menu = new Menu(menuId, GetMenuJsonString());
                }
            }

            // Each array entry needs TitleKey, IconName and Destination. Entries whose TitleKey is
            // not in the switch are always kept.
            JArray menuItems = JsonConvert.DeserializeObject(this.menu.Json) as JArray;
            tiles = new List<MenuItem>();
            bool skip = false;
            foreach (JToken item in menuItems)
            {
                skip = false;
                //if tile is My Roadbook , check if evt is premium and has Roadbook then add
                switch (item["TitleKey"].ToString())
                {
                    case "results_menu_title":
                        // The results tile appears only if at least one race has a finisher.
                        skip = !races.Any(r => r.HasFinisher);
                        break;

                    case "roadbook_menu_title":
                        skip = isHisto || SkipRoadbook();
                        break;

                    case "my_roadbook_menu_title":
                        skip = isHisto || SkipMyRoadbook();
                        break;
                    case "settings_menu_title":
                        // Settings is always hidden on this path; ReloadMenu shows it for a
                        // logged-in user instead.
                        skip = true;
                        break;
                }

                if (!skip)
                {
                    MenuItem menuItem = new MenuItem(item["TitleKey"].ToString(),
                                                        item["IconName"].ToString(),
                                                        item["Destination"].ToString()
                                                        );
                    tiles.Add(menuItem);
                }
            }
            InitMenuItems();
        }

        private bool SkipSettings()
        {
            // Hidden unless the "isLogged" preference is true; an absent preference counts as
            // false.
            return !(prefs.GetBoolean("isLogged", false));
        }

        private bool SkipRoadbook()
        {
            // The roadbook is hidden if every race is finished (this is also true with no races,
            // since 0 equals 0), if no point has MeetPoint 1, or if every point has a total
            // distance of zero or less. A null or empty point list does not hide it by itself.
            bool allRacesFinished = races.Count(r => r.Finished) == races.Count;
            bool noPointsS1 = false;
            bool stepsAreEmpty = false;
            List<EvtPoint> steps = DroidServiceProvider.Instance.Database.GetEvtPoints(evt.EvtId, DateTime.Parse(evt.Date).Year);
            if (steps != null && steps.Count > 0)
            {
                noPointsS1 = !steps.Any(pt => pt.MeetPoint == 1);
                stepsAreEmpty = steps.All(pt => pt.DistTot <= 0);
            }
            return (allRacesFinished || noPointsS1 || stepsAreEmpty);
        }

        private bool SkipMyRoadbook()
        {
            List<RoadbookPresence> presences = DroidServiceProvider.Instance.Database.GetRoadbookPresences(activity.Evt.EvtId, DateTime.Parse(evt.Date).Year);
            // The personal roadbook needs stored presences for the event's year and a non-null
            // user who is premium.
            return (presences == null || presences.Count == 0 || activity.User == null || activity.User.IsPremium() == false);
        }

        private void InitMenuItems()
        {
            inflater = LayoutInflater.From(activity);
            int width = activity.Resources.DisplayMetrics.WidthPixels / 2 - 20;

            // Tiles are laid out two per row: each odd index closes a row with its left neighbour,
            // and a final even index gets a row alone. For 5 tiles the rows are (0,1), (2,3),
            // (4,none); for 4 tiles the second branch never fires.
            for (int i = 0; i < tiles.Count; i++)
            {
                if (i % 2 > 0)
                {
                    InitMenuItemHorizontalLayout(tiles[i - 1], tiles[i], width);
                }
                else if (i == tiles.Count - 1)
                {
                    InitMenuItemHorizontalLayout(tiles[i], null, width);
                }
            }

            // A 100-pixel empty view pads the bottom of the grid.
            View v = new View(activity) { LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, 100) };
            menuLL.AddView(v);
        }

        private void StartSelectedActivity(object sender, EventArgs e)
        {
            RelativeLayout itemView = (sender as RelativeLayout);
            TextView tv = itemView.FindViewById<TextView>(Resource.Id.menu_item_destination);
            // The destination is stored before the animations start, so it is already set when the
            // activity receives the animation callbacks.
            this.destination = tv.Text;

            var anim1 = new Android.Views.Animations.TranslateAnimation(0, 5, 0, 5) { Duration = 100, FillAfter = true };
            itemView.StartAnimation(anim1);

            var anim2 = new Android.Views.Animations.TranslateAnimation(5, 0, 5, 0) { Duration = 100, FillAfter = true };
            // Only the second animation has the activity registered as its listener.
            anim2.SetAnimationListener(activity);
            itemView.StartAnimation(anim2);
        }

        private void InitMenuItemHorizontalLayout(MenuItem leftItem, MenuItem rightItem, int width)
        {
            inflater = LayoutInflater.From(activity);
            View hView = inflater.Inflate(Resource.Layout.main_tile_holder_layout, null, false);
            RelativeLayout leftTile = hView.FindViewById<RelativeLayout>(Resource.Id.menu_leftItem);
            RelativeLayout rightTile = hView.FindViewById<RelativeLayout>(Resource.Id.menu_rightItem);

            //Left Item
            InitMenuItem(leftItem, leftTile);

            //Right Item
            InitMenuItem(rightItem, rightTile);
            if (rightItem == null)
            {
                // The slot is set to Invisible rather than Gone, so the empty slot still takes its
                // space in the row.
                rightTile.Visibility = ViewStates.Invisible;
                hView.FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.menu_card_rightItem).Visibility = ViewStates.Invisible;
            }

            menuLL.AddView(hView);
        }

        private View InitMenuItem(MenuItem menuItem, RelativeLayout itemView)
        {
            if (menuItem == null)
                return null;

            var label = itemView.FindViewById<TextView>(Resource.Id.menu_item_title);
            // Title and icon are resolved by resource name, so each TitleKey must name a string
            // resource and each IconName a drawable in the app package.
            label.Text = activity.Resources.GetString(activity.Resources.GetIdentifier(menuItem.TitleKey, "string", activity.PackageName));

            var icon = itemView.FindViewById<ImageView>(Resource.Id.menu_item_icon);
            icon.SetImageResource(activity.Resources.GetIdentifier(menuItem.IconName, "drawable", activity.PackageName));

            var destination = itemView.FindViewById<TextView>(Resource.Id.menu_item_destination);
            destination.Text = menuItem.Destination;

            // The handler is attached to freshly inflated views each time, since every build
            // clears or starts a new grid.
            itemView.Click += StartSelectedActivity;

            return itemView;
        }

        public void EditIcon(SlidingUpPanelLayout.PanelState state)
        {
            // Only the expanded and collapsed states swap the arrow; other panel states keep the
            // current icon.
            if (state == SlidingUpPanelLayout.PanelState.Expanded)
            {
                iconTop.SetImageResource(Resource.Drawable.live_icon_up);
            }
            else if (state == SlidingUpPanelLayout.PanelState.Collapsed)
            {
                iconTop.SetImageResource(Resource.Drawable.live_icon_down);
            }
        }

		/// <summary>
		/// Rebuilds the grid from the menu, races and isHisto already held, without database or
		/// network access, so a prior load must have set menu. Unlike the first load, it shows the
		/// settings tile when the user is logged in.
		/// </summary>
		public void ReloadMenu()
		{
            JArray menuItems = JsonConvert.DeserializeObject(this.menu.Json) as JArray;

            menuLL.RemoveAllViews();

            tiles = new List<MenuItem>();
            bool skip = false;
            foreach (JToken item in menuItems)
            {
                skip = false;
                //if tile is My Roadbook , check if evt is premium and has Roadbook then add
                switch (item["TitleKey"].ToString())
                {
                    case "results_menu_title":
                        skip = !races.Any(r => r.HasFinisher);
                        break;

                    case "roadbook_menu_title":
                        skip = isHisto || SkipRoadbook();
                        break;

                    case "my_roadbook_menu_title":
                        skip = isHisto || SkipMyRoadbook();
                        break;
                    case "settings_menu_title":
                        skip = SkipSettings();
                        break;
                }

                if (!skip)
                {
                    MenuItem menuItem = new MenuItem(item["TitleKey"].ToString(),
                                                        item["IconName"].ToString(),
                                                        item["Destination"].ToString()
                                                        );
                    tiles.Add(menuItem);
                }
            }
            InitMenuItems();
        }
	}
}
