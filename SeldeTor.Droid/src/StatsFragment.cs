/*
 * Loads an event's statistics on a background thread and shows one tab per entry in a pager. A
 * progress bar shows while loading, and a retry panel shows when nothing comes back. A load first
 * calls Rest.RetrieveStats with the current connectivity state and, if that throws, calls it again
 * as offline. After an online load it saves a timestamp in shared preferences and stores the stats
 * in the database. After an offline load it shows that timestamp as the last update, when one
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Graphics;
using Android.Content.PM;
using Android.Support.V7.Widget;
using Android.Support.V7;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Util;
using Android.Locations;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Graphics.Drawables;
using Android.Support.V4.View;
using Android.Support.V7.View;
using Android.Net;
using Com.Nostra13.Universalimageloader.Core;
using Java.Text;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.Design.Internal;
using System.Net.Http;
using Android.Support.V4.Graphics;
using Android.Preferences;
using Android.App.Usage;

namespace SeldeTor.Droid
{
    public class StatsFragment : Android.Support.V4.App.Fragment
    {
        private MainEvtActivity activity;
        private ConnectivityManager connectivityManager;
        private NetworkInfo activeConnection;
        private bool isOnline;
        private ISharedPreferences prefs;
        private Android.Support.V4.App.Fragment[] fragments;
        private ViewPager vpStats;
        private LinearLayoutManager lmStats;
        private ProgressBar progressBarStats;
        private LinearLayout llLoadingError;
        private TabLayout tabLayout;
        private View mView;

        string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);


        public StatsFragment (MainEvtActivity act)
        {
            activity = act;
        }

        public StatsFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Replaces the constructor's value with the host activity, so a fragment recreated
            // through the empty constructor also has one. The cast requires the host to be
            // MainEvtActivity.
            activity = (MainEvtActivity)Activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_stats, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
         
            base.OnViewCreated(view, savedInstanceState);

            prefs = PreferenceManager.GetDefaultSharedPreferences(activity);
            lmStats = new LinearLayoutManager(activity);
            vpStats = view.FindViewById<ViewPager>(Resource.Id.vp_stats);
            progressBarStats = view.FindViewById<ProgressBar>(Resource.Id.progressBar_stats);
            llLoadingError = view.FindViewById<LinearLayout>(Resource.Id.ll_loading_error);
            tabLayout = view.FindViewById<TabLayout>(Resource.Id.tab_layout);
            mView = view;
            var btnLoadingError = view.FindViewById<Button>(Resource.Id.btn_loading_error);
            // Retry starts another thread running the same load; DisplayStats resets the panels
            // itself.
            btnLoadingError.Click += (a, b) => {
                new System.Threading.Thread(DisplayStats).Start();
            };

            // Runs off the UI thread, so every view change in DisplayStats is posted through
            // RunOnUiThread.
            new System.Threading.Thread(DisplayStats).Start();          
        }

        /// <summary>
        /// Being async void, it cannot be awaited by the thread that starts it. The thread ends at
        /// the first await, and the method completes later.
        /// </summary>
        private async void DisplayStats()
        {
            // Resets to the loading state, which also hides an error panel left by an earlier
            // attempt.
            activity.RunOnUiThread(() => {
                progressBarStats.Visibility = ViewStates.Visible;
                vpStats.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
            }
            );

            connectivityManager = (ConnectivityManager)Context.GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            // Counts as online only when an active network exists and is connected; a null active
            // network means offline.
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            Stats[] stats;
            try
            {
                stats = await Rest.RetrieveStats(isOnline, activity.Evt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The retry runs as offline. The flag also selects the offline-banner branch below
                // and skips the database save.
                isOnline = false;
                stats = await Rest.RetrieveStats(isOnline, activity.Evt);
            }

            string itemVisible;
            // An empty result shows the retry panel instead of tabs.
            if (stats.Length > 0)
            {
                itemVisible = "vp";
                var fragments = new List<Android.Support.V4.App.Fragment>();
                var titles = new List<string>();
                foreach (var stat in stats)
                {
                    fragments.Add(StatsFragmentBis.NewInstance(stat));
                    // Race "T" gets the localized team-battle title instead of its race name.
                    if (stat.Race.Equals("T"))
                    {
                        titles.Add(GetString(Resource.String.db_team_battle));
                    } else
                    {
                        titles.Add(stat.RaceName);
                    }
                }
                // Kept in a field, so the adapter posted to the UI thread uses this array.
                this.fragments = fragments.ToArray();
                var titlesArray = CharSequence.ArrayFromStringArray(titles.ToArray());

                activity.RunOnUiThread(() => {
                    vpStats.Adapter = new TabsFragmentPagerAdapter(activity.SupportFragmentManager, this.fragments, titlesArray);
                    vpStats.Visibility = ViewStates.Visible;
                    tabLayout.Visibility = ViewStates.Visible;
                    progressBarStats.Visibility = ViewStates.Gone;
                    tabLayout.SetupWithViewPager(vpStats);
                }
                );

                if (isOnline)
                {
                    var now = DateTime.Now.ToLocalTime();
                    var editor = prefs.Edit();
                    // The key is per event: event id 42 gives "lastUpdateStats42". The value is
                    // DateTime's default text for the current culture.
                    editor.PutString("lastUpdateStats"+activity.Evt.EvtId, ""+now);
                    editor.Commit();
                    activity.RunOnUiThread(() => {
                        var llOffline = mView.FindViewById<LinearLayout>(Resource.Id.ll_offline);
                        llOffline.Visibility = ViewStates.Gone;
                    }
                    );
                } else
                {
                    var lastUpdateStats = prefs.GetString("lastUpdateStats"+activity.Evt.EvtId, "");
                    // An empty value means no online load has saved a timestamp for this event, so
                    // the offline banner is left unchanged.
                    if (!lastUpdateStats.Equals(""))
                    {
                        activity.RunOnUiThread(() => {
                            var llOffline = mView.FindViewById<LinearLayout>(Resource.Id.ll_offline);
                            llOffline.Visibility = ViewStates.Visible;
                            var tvLastUpdate = mView.FindViewById<TextView>(Resource.Id.tv_last_update);
                            tvLastUpdate.Text = GetString(Resource.String.lastupdate) + " : " + lastUpdateStats;
                        }
                        );                            
                    }
                }
            } else
            {
                itemVisible = "llLoadingError";
            }

            // itemVisible carries the outcome into this final UI step, which shows either the
            // pager or the retry panel.
            activity.RunOnUiThread(() => {
                progressBarStats.Visibility = ViewStates.Gone;
                if (itemVisible.Equals("llLoadingError"))
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    vpStats.Visibility = ViewStates.Gone;
                } else
                {
                    llLoadingError.Visibility = ViewStates.Gone;
                    vpStats.Visibility = ViewStates.Visible;
                }
            }
            );

            // Only stats fetched online are stored, so data from the offline retry is not written
            // back.
            if (isOnline && stats.Any())
            {
                DroidServiceProvider.Instance.Database.InsertStats(stats);
            }


        }
    }
}
