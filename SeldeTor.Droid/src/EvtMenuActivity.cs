/*
 * Shows a two-column grid of menu tiles for the event saved in preferences and hands the tapped
 * tile's destination back to the calling activity. OnCreate loads the event and, if logged in, the
 * user from the local database. GetMenuTiles then picks the menu JSON from the database, from the
 * server through EvtManager, or from the bundled default asset. When a stored menu exists, a
 * background thread checks the server for a newer one and then reruns GetMenuTiles on the UI
 * thread in update mode, which clears and rebuilds the grid. Tiles are filtered by race, roadbook,
 * presence and login state and laid out in pairs; a tap plays a short nudge animation whose end
 * callback finishes the activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Util;
using Com.Nostra13.Universalimageloader.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Object = Java.Lang.Object;
using View = Android.Views.View;
using Android.Preferences;
using Android.Graphics.Drawables;

namespace SeldeTor.Droid
{
    [Activity(Label = "EvtMenuActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class EvtMenuActivity : AppCompatActivity, Animation.IAnimationListener
    {
        /// <summary>
        /// Filtered tiles rebuilt on every GetMenuTiles call and consumed right after by
        /// InitMenuItems.
        /// </summary>
        List<MenuItem> tiles;
        List<Race> races;
        ISharedPreferences prefs;
        Evt evt;
        User user;
        LinearLayout menuLL;
        LayoutInflater inflater;
        /// <summary>
        /// Set on each tap and read when the animation ends, so the most recent tap decides where
        /// the activity goes.
        /// </summary>
        string destination;
        LTButton backToEvt;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.EvtMenu);

            menuLL = FindViewById<LinearLayout>(Resource.Id.evtMenu);
            backToEvt = FindViewById<LTButton>(Resource.Id.backToEvt);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // The event is found by the "evt" and "evtDate" preferences; InitTopbar and
            // GetMenuTiles read evt, so this lookup must come first.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            
            // user stays null when not logged in, which hides the premium tile in SkipMyRoadbook.
            if(prefs.GetBoolean("isLogged", false))
            {
                user = DroidServiceProvider.Instance.Database.GetUser();
            }
            InitTopbar();

            // GetMenuTiles is async void, so OnCreate returns before a server fetch finishes and
            // the grid appears once it completes.
            GetMenuTiles();
            backToEvt.Click += BackToEvt_Click;
        }

        private void InitTopbar()
        {
            var evtNameTV = FindViewById<TextView>(Resource.Id.topbarEvtName);
            evtNameTV.Text = evt.EvtName;
            var backBtn = FindViewById<ImageButton>(Resource.Id.topbarBack);
            // The top-bar back button finishes without setting a result, unlike a tile tap.
            backBtn.Click += delegate { this.Finish(); };
        }
        /// <summary>
        /// Bundled fallback menu, used when neither the database nor the server supplies one.
        /// </summary>
        private string GetMenuJsonString()
        {
            string jsonString = "";
            using (StreamReader sr = new StreamReader(this.Assets.Open("default_evt_menu.json")))
            {
                jsonString = sr.ReadToEnd();
            }
            return jsonString;
        }
        private async void GetMenuTiles(bool isUpdate = false)
        {
            Menu menu;
            bool isMenuInSettings = false;
            string menuId = "";
            bool isHisto = false;
            // Races are reloaded on every call so the results tile reflects the latest finisher
            // data, including after a background refresh.
            races = DroidServiceProvider.Instance.Database.GetRaces(evt.evtId);

            // Update mode only rereads the database: it starts no server fetch and no refresh
            // thread, so the refresh cycle runs once.
            if (isUpdate)
            {
                menuLL.RemoveAllViews();

                // Menus are keyed by event id plus year, e.g. event "abc" dated "2019-06-01" gives
                // "abc_2019".
                menuId = evt.EvtId + "_" + DateTime.Parse(evt.Date).Year.ToString();

                menu = DroidServiceProvider.Instance.Database.GetMenu(menuId);

            }
            else
            {
                // The date's second dash-separated part is the month; "00" marks a historical
                // event, which skips DateTime.Parse here and goes straight to the bundled menu.
                if (evt.Date.Split("-")[1] == "00")
                {
                    menu = null;
                    isMenuInSettings = true;
                    isHisto = true;
                }
                else
                {
                    menuId = evt.EvtId + "_" + DateTime.Parse(evt.Date).Year.ToString();

                    menu = DroidServiceProvider.Instance.Database.GetMenu(menuId);
                }

                if (menu == null && !isMenuInSettings)
                {
                    // Without connectivity no fetch is tried; a failed fetch is only logged, and
                    // both cases fall through to the bundled menu.
                    if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                    {
                        try 
                        {
                            var evtManager = new EvtManager();
                            menu = await evtManager.GetCustomEvtMenuJSON(evt, menuId);
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }

                    isMenuInSettings = menu == null;
                }
                else if (menu != null)
                {
                    // The stored menu is shown at once, while this thread checks the server's last
                    // update time against the one saved for this menu id.
                    var t = new Thread(async () =>
                    {
                        string lastUpdate = prefs.GetString($"{menu.MenuId}_menu_last_update", "");
                        // With no saved timestamp, year 2 is used, so any real server date counts
                        // as newer and triggers a download.
                        var MenuLastUpdate = string.IsNullOrEmpty(lastUpdate) ? DateTime.MinValue.AddYears(1) : DateTime.Parse(lastUpdate);

                        try
                        {
                            var evtManager = new EvtManager();
                            var serverLastUpdate = await evtManager.DoUpdateMenu(evt);

                            if (serverLastUpdate > MenuLastUpdate)
                            {
                                var customMenu = await evtManager.GetCustomEvtMenuJSON(evt, menuId);

                                DroidServiceProvider.Instance.Database.InsertMenu(customMenu);
                                // The timestamp is saved only after the new menu is inserted, so a
                                // failed download is retried on the next visit.
                                prefs.Edit().PutString($"{menu.MenuId}_menu_last_update", serverLastUpdate.ToString()).Apply();
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }

                        // The grid is rebuilt from the database whether or not a newer menu
                        // arrived, and must be marshalled back to the UI thread.
                        RunOnUiThread(() => GetMenuTiles(true));
                    });
                    t.Start();
                }

                if (isMenuInSettings)
                {
                    menu = new Menu(menuId, GetMenuJsonString());
                }
            }

            // The JSON must be an array of objects with TitleKey, IconName and Destination fields.
            var parsed = JsonConvert.DeserializeObject(menu.Json) as JArray;
            tiles = new List<MenuItem>();

            var skip = false;
            foreach (JToken item in parsed)
            {
                skip = false;

                // Only these four title keys have visibility rules; any other tile is always
                // shown.
                switch(item["TitleKey"].ToString())
                {
                    case "results_menu_title":
                        // Results appear only when at least one race has a finisher.
                        skip = !races.Any(r => r.HasFinisher);
                        break;
                    case "roadbook_menu_title":
                        // Historical events never show either roadbook tile.
                        skip = isHisto ? true : SkipRoadbook();
                        break;
                    case "my_roadbook_menu_title":
                        skip = isHisto ? true : SkipMyRoadbook();
                        break;
                    case "settings_menu_title":
                        // Settings is shown only to logged-in users.
                        skip = SkipSettings();
                        break;
                }

                if(!skip)
                {
                    var tile = new MenuItem(item["TitleKey"].ToString(), item["IconName"].ToString(), item["Destination"].ToString());
                    tiles.Add(tile);
                }
            }

            InitMenuItems();
        }

        private bool SkipSettings()
        {
            return !prefs.GetBoolean("isLogged", false);
        }

        private void BackToEvt_Click(object sender, EventArgs e)
        {
            // Commit writes synchronously, so the cleared event is stored before EvtChoice starts
            // and reads it.
            var editor = prefs.Edit();
            editor.PutBoolean("rememberEvt", false);
            editor.PutString("evt", "");
            editor.Commit();
            Intent i = new Intent(this, typeof(EvtChoice));
            // These flags clear the existing task, so pressing back from EvtChoice cannot return
            // to this menu.
            i.SetFlags(ActivityFlags.ClearTask | ActivityFlags.ClearTop | ActivityFlags.NewTask);
            StartActivity(i);
            Finish();
        }

        private bool SkipRoadbook()
        {
            // Hidden when every race is finished; an event with no races also counts, since 0
            // equals 0.
            var skip = races.Count(r => r.Finished) == races.Count;
            var noMeetpoints = false;
            var noDistances = false;
            var roadbookPoints = DroidServiceProvider.Instance.Database.GetEvtPoints(evt.EvtId, DateTime.Parse(evt.Date).Year);

            if(roadbookPoints != null && roadbookPoints.Count > 0)
            {
                // These flags are true when no point is a meet point, or when
                // no point has a positive total distance; either one hides the roadbook. An empty
                // or null point list hides nothing here.
                noMeetpoints = !roadbookPoints.Any(pt => pt.MeetPoint == 1);
                noDistances = roadbookPoints.All(pt => pt.DistTot <= 0);
            }

            // Any one of the three conditions hides the roadbook tile.
            return skip || noMeetpoints || noDistances;
        }
        private bool SkipMyRoadbook()
        {
            var calcOffsets = DroidServiceProvider.Instance.Database.GetRoadbookPresences(evt.EvtId, DateTime.Parse(evt.Date).Year);
            // My roadbook needs stored presences for this event and year and a logged-in premium
            // user.
            return calcOffsets == null || calcOffsets.Count == 0 || user == null || !user.IsPremium();
        }

        private void InitMenuItems()
        {
            inflater = LayoutInflater.From(this);
            // Each column is half the screen minus 20 px, e.g. 1080 px gives 520.
            int width = (Resources.DisplayMetrics.WidthPixels / 2) - 20;

            for(int i = 0; i < tiles.Count; i++)
            {
                // Rows are built at odd indexes from the previous and current tile; a trailing
                // unpaired tile gets a row of its own, e.g. 5 tiles give rows (0,1), (2,3), (4,
                // empty).
                if(i % 2  > 0) //first element
                {
                    InitMenuItemHorizontalLayout(tiles[i - 1], tiles[i], width);
                }
                else if(i == tiles.Count - 1)
                {
                    InitMenuItemHorizontalLayout(tiles[i], null, width);
                }

            }
            // bottom spacer
            View spacer = new View(this)
            {
                LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, 100)
            };
            // A 100 px spacer keeps the last row clear of the screen's bottom edge.
            this.menuLL.AddView(spacer);
        }

        void StartSelectedActivity(object sender, EventArgs e)
        {
            var v = sender as RelativeLayout;
            // The destination travels in a hidden TextView set by InitMenuItem, not in a field of
            // the view.
            TextView destinationView = v.FindViewById<TextView>(Resource.Id.destination);
            destination = destinationView.Text;

            var translate = new TranslateAnimation(0, 5, 0, 5);
            translate.Duration = 100;
            translate.FillAfter = true;
            v.StartAnimation(translate);

            // Starting a second animation on the same view replaces the first, so the visible
            // motion is the return half, and its listener does the navigation.
            var translateBack = new TranslateAnimation(5, 0, 5, 0);
            translateBack.Duration = 100;
            translateBack.FillAfter = true;
            translateBack.SetAnimationListener(this);
            v.StartAnimation(translateBack);
        }

        private void InitMenuItemHorizontalLayout(MenuItem leftItem, MenuItem rightItem, int width)
        {
            inflater = LayoutInflater.From(this);

            var itemsLayout = inflater.Inflate(Resource.Layout.menu_items_horizontalLayout, null, false);
            var itemLeft = itemsLayout.FindViewById<RelativeLayout>(Resource.Id.itemLayoutLeft);

            var itemRight = itemsLayout.FindViewById<RelativeLayout>(Resource.Id.itemLayoutRight);

            InitMenuItem(leftItem, itemLeft);
            InitMenuItem(rightItem, itemRight);

            if(rightItem == null)
            {
                // Invisible rather than Gone keeps the empty slot's space, so a lone left tile
                // keeps its half width.
                itemRight.Visibility = ViewStates.Invisible;
                itemsLayout.FindViewById<CardView>(Resource.Id.itemPaddingRight).Visibility = ViewStates.Invisible;
            }

            this.menuLL.AddView(itemsLayout);
        }

        private View InitMenuItem(MenuItem menuItem, RelativeLayout itemView)
        {
            if (menuItem == null)
            {
                return null;
            }
            // Title and icon are resolved by name at run time, so JSON keys must match string and
            // drawable resource names; an unknown name gives id 0, which GetString rejects with an
            // exception.
            itemView.FindViewById<TextView>(Resource.Id.TitleKey).Text = Resources.GetString(Resources.GetIdentifier(menuItem.TitleKey, "string", PackageName));
            itemView.FindViewById<ImageView>(Resource.Id.imageMenuItem).SetImageResource(Resources.GetIdentifier(menuItem.IconName, "drawable", PackageName));
            itemView.FindViewById<TextView>(Resource.Id.destination).Text = menuItem.Destination;
            itemView.Click += StartSelectedActivity;

            return itemView;
        }

        public void OnAnimationEnd(Animation animation)
        {
            try
            {
                // A "BackToEvt" tile does the same as the back-to-event button: it clears the
                // remembered event and restarts event choice as a new task.
                if(destination.Equals("BackToEvt"))
                {
                    var editor = prefs.Edit();
                    editor.PutBoolean("rememberEvt", false);
                    editor.PutString("evt", "");
                    editor.Commit();
                    Intent i = new Intent(this, typeof(EvtChoice));
                    i.SetFlags(ActivityFlags.ClearTask | ActivityFlags.ClearTop | ActivityFlags.NewTask);
                    StartActivity(i);
                    Finish();
                    return;
                }

                var data = new Intent();
                // Any other destination goes back to the caller as the DESTINATION extra on an Ok
                // result.
                data.PutExtra("DESTINATION", destination);
                SetResult(Result.Ok, data);
                var options = ActivityOptions.MakeCustomAnimation(this, Resource.Animation.pull_in_right, Resource.Animation.push_out_left).ToBundle();
                Finish();
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc);
            }
        }

        public void OnAnimationRepeat(Animation animation)
        {
        }

        public void OnAnimationStart(Animation animation)
        {
        }
    }
}
