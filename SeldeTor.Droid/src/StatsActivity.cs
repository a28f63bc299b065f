/*
 * Shows per-race statistics for the event saved in preferences as swipeable tabs. OnCreate loads
 * the event from the database using the "evt" and "evtDate" preference strings, sets up the
 * toolbar, and starts DisplayStats on a background thread, again each time the reload button is
 * clicked. DisplayStats checks connectivity, fetches stats through Rest.RetrieveStats, retries in
 * offline mode if that call throws, then builds one fragment and one tab title per stats entry and
 * posts every view change to the UI thread. When online with results, it records the refresh time
 * per event and stores the stats in the database.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldeTor.Droid
{
    [Activity(Label = "StatsActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class StatsActivity : AppCompatActivity
    {
        string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        ConnectivityManager connectivityManager;
        NetworkInfo activeConnection;
        bool isOnline;
        public Evt Evt;
        ISharedPreferences prefs;
        Android.Support.V4.App.Fragment[] fragments;
        private ViewPager vpStats;
        private LinearLayoutManager lmStats;
        private ProgressBar progressBarStats;
        private LinearLayout llLoadingError;
        private TabLayout tabLayout;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.stats);
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);

            lmStats = new LinearLayoutManager(this);

            vpStats = FindViewById<ViewPager>(Resource.Id.vpStats);
            progressBarStats = FindViewById<ProgressBar>(Resource.Id.progressBarStats);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            tabLayout = FindViewById<TabLayout>(Resource.Id.tabLayout);

            // Evt is used by DisplayStats both for the request and for the per-event preference
            // key, so it has to be set before the thread below starts.
            Evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            Android.Support.V7.Widget.Toolbar toolBar = (Android.Support.V7.Widget.Toolbar)FindViewById(Resource.Id.toolbar);
            SetSupportActionBar(toolBar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.Title = GetString(Resource.String.stats);

            Button reloadButton = FindViewById<Button>(Resource.Id.btReload);
            reloadButton.Click += delegate
            {
                // Runs the whole load again on a new thread; DisplayStats first resets the views
                // to the loading state.
                new System.Threading.Thread(new System.Threading.ThreadStart(DisplayStats)).Start();
            };
            // The first load runs off the UI thread; DisplayStats touches views only through
            // RunOnUiThread.
            new System.Threading.Thread(new System.Threading.ThreadStart(DisplayStats)).Start();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The up arrow enabled in OnCreate arrives as Android.Resource.Id.Home and closes
                // this screen; returning false for other items leaves them unhandled.
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Declared async void so it can serve as a ThreadStart; code after an await need not
        /// resume on the UI thread, which is why every view change is posted with RunOnUiThread.
        /// </summary>
        private async void DisplayStats()
        {
            Stats[] stats;
            RunOnUiThread(() =>
            {
                progressBarStats.Visibility = ViewStates.Visible;
                vpStats.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
            });

            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            // A null ActiveNetworkInfo means no network at all, so isOnline is true only for an
            // existing, connected network.
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            try
            {
                stats = await Rest.RetrieveStats(isOnline, Evt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // On any exception the request is repeated with isOnline false so the offline path
                // runs; an exception from this second call is not caught here.
                isOnline = false;
                stats = await Rest.RetrieveStats(isOnline, Evt);
            }

            string itemVisible;
            // An empty result leaves nothing to show, so the error layout is chosen instead of the
            // pager.
            if (stats.Length > 0)
            {
                itemVisible = "vp";

                List<Android.Support.V4.App.Fragment> fragmentList = new List<Android.Support.V4.App.Fragment>();
                List<string> titleList = new List<string>();
                foreach (Stats st in stats)
                {
                    fragmentList.Add(StatsFragmentBis.NewInstance(st));
                    // The race code "T" gets the localized "all" title instead of its RaceName, so
                    // stats for races A and T give the tabs A's RaceName and "all".
                    if (st.Race.Equals("T"))
                    {
                        titleList.Add(GetString(Resource.String.all));
                    }
                    else
                    {
                        titleList.Add(st.RaceName);
                    }
                }
                fragments = fragmentList.ToArray();
                // Titles become Java char sequences for the pager adapter; titles[i] matches
                // fragments[i] because both lists are filled in the same loop.
                Java.Lang.ICharSequence[] titles = Android.Runtime.CharSequence.ArrayFromStringArray(titleList.ToArray());

                RunOnUiThread(() =>
                {
                    vpStats.Adapter = new TabsFragmentPagerAdapter(SupportFragmentManager, fragments, titles);
                    vpStats.Visibility = ViewStates.Visible;
                    tabLayout.Visibility = ViewStates.Visible;
                    progressBarStats.Visibility = ViewStates.Gone;
                    tabLayout.SetupWithViewPager(vpStats);
                });
                if (isOnline == true)
                {
                    var time = DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor prefsEditor = prefs.Edit();
                    // The key adds EvtId, so EvtId 12 gives "lastUpdateStats12" and each event
                    // keeps its own timestamp.
                    prefsEditor.PutString("lastUpdateStats" + Evt.EvtId, time.ToString());
                    prefsEditor.Commit();

                    RunOnUiThread(() =>
                    {
                        LinearLayout llLastUpdate = FindViewById<LinearLayout>(Resource.Id.llLastUpdate);
                        llLastUpdate.Visibility = Android.Views.ViewStates.Gone;
                    });
                }
                else
                {
                    // Offline, the saved timestamp is shown only if one exists; the empty default
                    // means no online load has been recorded for this event.
                    string lastUpdateStats = prefs.GetString("lastUpdateStats" + Evt.EvtId, "");
                    if (!lastUpdateStats.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            LinearLayout llLastUpdate = FindViewById<LinearLayout>(Resource.Id.llLastUpdate);
                            TextView tvLastUpdate = FindViewById<TextView>(Resource.Id.tvLastUpdate);
                            llLastUpdate.Visibility = ViewStates.Visible;
                            tvLastUpdate.Text = GetString(Resource.String.lastUpdate) + " : " + lastUpdateStats;
                        });
                    }            
                }
            }
            else
            {
                itemVisible = "llLoadingError";
            }

            // Final visibility pass; itemVisible picks either the pager or the error layout.
            RunOnUiThread(() =>
            {
                progressBarStats.Visibility = ViewStates.Gone;
                if (itemVisible.Equals("llLoadingError"))
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    vpStats.Visibility = ViewStates.Gone;
                }
                else
                {
                    llLoadingError.Visibility = ViewStates.Gone;
                    vpStats.Visibility = ViewStates.Visible;
                }
            });
            // Stats are saved only when the fetch ran online and returned data; the offline path
            // and an empty result skip the write.
            if (isOnline && stats.Any())
            {
                DroidServiceProvider.Instance.Database.InsertStats(stats);
            }
        }
    }
}
