/*
 * Shows one runner, identified by the "doss" intent extra, within the event named in shared
 * preferences. OnCreate sets up the toolbar and reads the event, the optional logged-in user,
 * favourites and any cached runner from the local database. OnResume, the refresh item and the
 * retry button each start LoadRunner on a new thread. LoadRunner fetches the runner through Rest,
 * retrying offline if the online call throws, caches online results and rebuilds the tab pager.
 * The options menu shows either the add-favourite or the remove-favourite item, depending on the
 * favourites list, and sets a share intent; AddFav and RemoveFav apply favourite limits, call the
 * server when logged in, update the local database and swap those two items.
 */
using System;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Support.V4.View;
using System.Collections.Generic;
using Android.Views;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V4.App;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Graphics.Drawable;
using Android.Net;
using Android.Content.PM;
using Java.Lang;
using System.Timers;
using Android.Graphics;
using Android.Content;
using Com.Nostra13.Universalimageloader.Core;
using Android.Support.V4.Widget;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using ShareActionProvider = Android.Support.V7.Widget.ShareActionProvider;

namespace SeldeTor.Droid
{
    [Activity(Label = "RunnerInfos", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RunnerInfos : AppCompatActivity
    {
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        private View mainView = null;
        private ISharedPreferences prefs = null;

        /// <summary>
        /// Starts as the locally stored runner from OnCreate and is replaced on each LoadRunner
        /// run; AddFav falls back to a bare Runner when it is null.
        /// </summary>
        private Runner mRunner;

        private TabLayout tabLayout;
        private ProgressBar progressBarRunner;
        private ViewPager vpRunner;
        private LinearLayout llLoadingError;

        /// <summary>
        /// Rebuilt on each successful load; its order must match the titles array given to the
        /// pager adapter.
        /// </summary>
        private Android.Support.V4.App.Fragment[] fragments;

        /// <summary>
        /// Assigned in OnCreateOptionsMenu, which must have run before AddFav or RemoveFav touch
        /// them.
        /// </summary>
        private IMenuItem addFav;
        private IMenuItem rmFav;

        private ShareActionProvider share;
        private User user;
        /// <summary>
        /// Loaded once in OnCreate; the menu choice and the limit checks in AddFav count this list
        /// as it was loaded then.
        /// </summary>
        private List<Favorite> favs;

        /// <summary>
        /// Public so that tab fragments such as DetailsRunnerFragment can read the bib and event
        /// from their host activity.
        /// </summary>
        public int Doss { get; private set; }
        public Evt Evt { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Create ImageLoader instance
            ImageLoader.Instance.Init(ImageLoaderConfiguration.CreateDefault(this));

            // Create your application here
            SetContentView(Resource.Layout.activity_runner_infos);


            Toolbar mToolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(mToolbar);
            SupportActionBar.Title = GetString(Resource.String.runner_info);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_white_24dp);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Defaults to 0 when the extra is absent.
            Doss = Intent.GetIntExtra("doss", 0);

            mainView = FindViewById(Resource.Id.coordinator);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // Event lookup keyed by two preference strings, which are empty when unset.
            Evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            // user stays null when logged out; later calls pass user?.IdUser, which is then null.
            if (prefs.GetBoolean("isLogged", false))
                user = DroidServiceProvider.Instance.Database.GetUser();

            // The date argument is the part of Evt.Date before its first '-', e.g. "A-B" gives
            // "A"; the same part is used when favourites are inserted and deleted.
            favs = DroidServiceProvider.Instance.Database.GetFavs(Evt.EvtId, Evt.Date.Split('-')[0], user?.IdUser);

            // The pattern binds the returned list to r; a non-null, non-empty list yields its
            // first runner, and otherwise mRunner becomes null.
            mRunner = DroidServiceProvider.Instance.Database.GetRunnersFromDoss(new List<int> { Doss }, Evt.EvtId) is var r && r?.Count > 0 ? mRunner = r[0] : null;

            Button btnLoadError = FindViewById<Button>(Resource.Id.btnLoadError);
            // Each click starts a new thread, independent of any load already running.
            btnLoadError.Click += (a, b) => new System.Threading.Thread(new System.Threading.ThreadStart(LoadRunner)).Start();

            tabLayout = FindViewById<TabLayout>(Resource.Id.tabLayout);
            progressBarRunner = FindViewById<ProgressBar>(Resource.Id.progressBarRunner);
            vpRunner = FindViewById<ViewPager>(Resource.Id.vpRunner);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, so coming back to the activity reloads the runner and rebuilds
            // the tabs.
            new System.Threading.Thread(new System.Threading.ThreadStart(LoadRunner)).Start();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

            MenuInflater.Inflate(Resource.Menu.menu_runner, menu);
            addFav = menu.FindItem(Resource.Id.menu_addFav);
            rmFav = menu.FindItem(Resource.Id.menu_rmFav);

            // The runner counts as a favourite when any stored entry matches both the bib and the
            // event id.
            if (favs.Any(f => f.Bib == Doss && f.EvtId == Evt.EvtId))
            {
                addFav.SetVisible(false);
                rmFav.SetVisible(true);
            }
            else
            {
                addFav.SetVisible(true);
                rmFav.SetVisible(false);
            }

            share = (ShareActionProvider)MenuItemCompat.GetActionProvider(menu.FindItem(Resource.Id.menu_share));

            // The share text is a localized prefix followed by a link to the event site's
            // coureur.php page, with the bib as the rech query value.
            Intent shareIntent = new Intent(Intent.ActionSend)
                .PutExtra(Intent.ExtraText, GetString(Resource.String.hereRunner) + " https://" + Evt.Url + "/coureur.php?rech=" + Doss.ToString())
                .SetType("text/plain");
            share.SetShareIntent(shareIntent);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            ISharedPreferencesEditor editor = prefs.Edit();

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:

                    Finish();

                    return true;

                case Resource.Id.menu_refresh:
                    new System.Threading.Thread(new System.Threading.ThreadStart(LoadRunner)).Start();

                    return true;

                // The ShareActionProvider handles sharing; returning true only consumes the click.
                case Resource.Id.menu_share:
                    return true;

                case Resource.Id.menu_addFav:

                    AddFav();

                    return true;

                case Resource.Id.menu_rmFav:

                    RemoveFav();

                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs on a thread started by its callers; async void, so its exceptions do not reach
        /// those callers. It shows the spinner, checks connectivity and fetches the runner. On a
        /// null State it shows the error layout; otherwise it sets the toolbar, caches online data,
        /// rebuilds the tabs and updates the last-update banner.
        /// </summary>
        private async void LoadRunner()
        {
            RunOnUiThread(() =>
            {
                progressBarRunner.Visibility = ViewStates.Visible;
                vpRunner.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
            });

            ConnectivityManager cm = (ConnectivityManager)GetSystemService(ConnectivityService);
            NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
            // Offline when there is no active network or it is not connected; this flag also
            // decides below whether the database and the timestamp are updated.
            bool isOnline = activeNetwork != null && activeNetwork.IsConnected;

            try
            {
                mRunner = await Rest.RetrieveRunner(isOnline, Evt, Doss);
                Console.WriteLine(mRunner.State);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex);
                // Any failure of the first call retries once with isOnline false, which also skips
                // the caching and timestamp steps below; a failure of this second call is not
                // caught here.
                isOnline = false;
                mRunner = await Rest.RetrieveRunner(isOnline, Evt, Doss);
            }

            // A null State is treated as a failed load: the error layout replaces the spinner,
            // tabs and pager.
            if (mRunner.State == null)
            {
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    progressBarRunner.Visibility = ViewStates.Gone;
                    tabLayout.Visibility = ViewStates.Gone;
                    vpRunner.Visibility = ViewStates.Gone;
                });
            }
            else
            {
                Java.Lang.ICharSequence[] titles;

                // Title of the third tab: the team name when set, otherwise the generic team
                // label.
                string teamString = mRunner.TeamName ?? GetString(Resource.String.team);

                this.RunOnUiThread(() =>
                {
                    Toolbar toolbar = this.FindViewById<Toolbar>(Resource.Id.toolbar);
                    // ?? binds looser than +, so the title is the team name, or else "First Last".
                    toolbar.Title = mRunner.TeamName ?? mRunner.FirstName + " " + mRunner.LastName;
                    toolbar.Subtitle = mRunner.Doss.ToString();
                });

                // Only data from a successful online call is written back to the local database.
                if (isOnline && mRunner.State != null)
                {
                    List<Runner> runners = new List<Runner>
                    {
                        mRunner
                    };
                    
                    DroidServiceProvider.Instance.Database.UpdateRunners(runners, Evt);
                }

                // Key for whether the event has videos; when the second date part is "00", the
                // first part is appended, e.g. evtId "E" with date "A-00" gives "videos_E_A".
                var videosKey = "videos_" + Evt.evtId;
                if(Evt.date.Split('-')[1] == "00")
                {
                    videosKey = videosKey + "_" + Evt.date.Split('-')[0];
                }

                // A missing key defaults to true, so the Videos tab is shown unless a stored false
                // says otherwise.
                bool haveVideos = prefs.GetBoolean(videosKey, true);

                Console.WriteLine(videosKey + " ### " + haveVideos.ToString());

                if(haveVideos)
                {
                    // Five tabs with videos and four without; the titles array below keeps the
                    // same order.
                    fragments = new Android.Support.V4.App.Fragment[]
                    {
                        GlobalRunnerFragment.NewInstance(), DetailsRunnerFragment.NewInstance(), InfosRunnerFragment.NewInstance(), ItraRunnerFragment.NewInstance(), VideosRunnerFragment.NewInstance()
                    };

                    titles = Android.Runtime.CharSequence.ArrayFromStringArray(new string[]
                    {
                        GetString(Resource.String.global), GetString(Resource.String.details), teamString, GetString(Resource.String.itra), GetString(Resource.String.videos)
                    });
                }
                
                else
                {
                    fragments = new Android.Support.V4.App.Fragment[]
                    {
                        GlobalRunnerFragment.NewInstance(), DetailsRunnerFragment.NewInstance(), InfosRunnerFragment.NewInstance(), ItraRunnerFragment.NewInstance()
                    };

                    titles = Android.Runtime.CharSequence.ArrayFromStringArray(new string[]
                    {
                        GetString(Resource.String.global), GetString(Resource.String.details), teamString, GetString(Resource.String.itra)
                    });
                }

                this.RunOnUiThread(() =>
                {
                    // Clears the previous adapter before the new set of fragments is attached.
                    vpRunner.Adapter = null;
                    vpRunner.Adapter = new TabsFragmentPagerAdapter(SupportFragmentManager, fragments, titles);
                    vpRunner.Visibility = ViewStates.Visible;
                    tabLayout.Visibility = ViewStates.Visible;
                    progressBarRunner.Visibility = ViewStates.Gone;
                });

                if (isOnline)
                {
                    DateTime lastUpdate = DateTime.Now.ToLocalTime();

                    ISharedPreferencesEditor editor = prefs.Edit();
                    // The key joins bib, race and event, e.g. bib 42, race "R", evt "E" gives
                    // "lastUpdateRunner42RE"; the time is stored as DateTime.ToString text and
                    // shown unchanged later.
                    editor.PutString("lastUpdateRunner" + mRunner.Doss.ToString() + mRunner.Race + mRunner.evt, lastUpdate.ToString());
                    editor.Commit();

                    RunOnUiThread(() =>
                    {
                        // Fresh online data hides the last-update banner.
                        this.FindViewById<LinearLayout>(Resource.Id.llLastUpdateResults).Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    string lastUpdateResults = prefs.GetString("lastUpdateRunner" + mRunner.Doss.ToString() + mRunner.Race + mRunner.evt, "");

                    // Offline, the banner appears only if an earlier online load saved a time;
                    // otherwise its visibility is left as it was.
                    if (!lastUpdateResults.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            this.FindViewById<LinearLayout>(Resource.Id.llLastUpdateResults).Visibility = ViewStates.Visible;
                            this.FindViewById<TextView>(Resource.Id.tvLastUpdateResultsTime).Text = GetString(Resource.String.lastUpdate) + " : " + lastUpdateResults;
                        });
                    }
                }

                RunOnUiThread(() =>
                {
                    // Posted last, so it runs after the new adapter has been set.
                    tabLayout.SetupWithViewPager(vpRunner);
                });
            }
        }

        /// <summary>
        /// Called from the menu handler on the UI thread; shows a spinner in the add item, then
        /// applies limits. Logged-out users and non-premium users get at most 10 favourites,
        /// premium users 30; e.g. a logged-in non-premium user with 10 favourites gets the maxFavs
        /// snackbar and nothing is stored. Otherwise the favourite is stored locally, and for
        /// logged-in users only after the server accepts it.
        /// </summary>
        private async void AddFav()
        {
            ProgressBar progressBarToolbar = new ProgressBar(this, null, Android.Resource.Attribute.ProgressBarStyle);
            progressBarToolbar.IndeterminateDrawable.SetColorFilter(Resources.GetColor(Resource.Color.primary), PorterDuff.Mode.SrcIn);
            // LayoutParams sizes are in pixels.
            progressBarToolbar.LayoutParameters = new ViewGroup.LayoutParams(25, 25);
            addFav.SetActionView(progressBarToolbar);

            // Already 10 runners in favorites and not connected
            if (!prefs.GetBoolean("isLogged", false) && favs.Count >= 10)
            {
                RunOnUiThread(() =>
                {
                    addFav.SetActionView((View)null);
                    Snackbar.Make(mainView, GetString(Resource.String.maxFavs), Snackbar.LengthShort).Show();
                });

                return;
            }
            // Already 10 runners in favorites and connected but not premium
            else if (prefs.GetBoolean("isLogged", false) && !user.IsPremium() && favs.Count >= 10)
            {
                RunOnUiThread(() =>
                {
                    addFav.SetActionView((View)null);
                    Snackbar.Make(mainView, GetString(Resource.String.maxFavs), Snackbar.LengthShort).Show();
                });

                return;
            }
            // Already 30 runners in favorites (max) and connected and premium
            else if (prefs.GetBoolean("isLogged", false) && user.IsPremium() && favs.Count >= 30)
            {
                RunOnUiThread(() =>
                {
                    addFav.SetActionView((View)null);
                    Snackbar.Make(mainView, GetString(Resource.String.maxFavsTotal), Snackbar.LengthShort).Show();
                });

                return;
            }

            ISharedPreferencesEditor editor = prefs.Edit();
            
            // Not connected
            if (!prefs.GetBoolean("isLogged", false))
            {
                // Logged out: the favourite is stored locally only, with a null user id; a
                // placeholder runner holding just the event and bib is stored if none has loaded
                // yet.
                Favorite fav = new Favorite(user?.IdUser, Evt.EvtId, Evt.Date.Split('-')[0], Doss);
                DroidServiceProvider.Instance.Database.InsertFav(fav);
                DroidServiceProvider.Instance.Database.InsertRunner(mRunner ?? new Runner(Evt.EvtId, Doss));

                RunOnUiThread(() =>
                {
                    addFav.SetActionView((View)null);

                    rmFav.SetVisible(true);
                    addFav.SetVisible(false);
                });
            }
            // Connected
            else if (prefs.GetBoolean("isLogged", false))
            {
                // The server must confirm first; on failure nothing is stored locally, and the add
                // item stays visible with an error snackbar.
                if (await new RunnersManager().AddFav(user.IdUser, Evt, Doss.ToString()))
                {
                    Favorite fav = new Favorite(user.IdUser, Evt.EvtId, Evt.Date.Split('-')[0], Doss);
                    DroidServiceProvider.Instance.Database.InsertFav(fav);
                    DroidServiceProvider.Instance.Database.InsertRunner(mRunner ?? new Runner(Evt.EvtId, Doss));

                    RunOnUiThread(() =>
                    {
                        addFav.SetActionView((View)null);

                        rmFav.SetVisible(true);
                        addFav.SetVisible(false);
                    });
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        Snackbar.Make(mainView, GetString(Resource.String.errorOccured), Snackbar.LengthShort).Show();

                        addFav.SetActionView((View)null);

                        rmFav.SetVisible(false);
                        addFav.SetVisible(true);
                    });
                }
            }

            editor.Commit();
        }

        /// <summary>
        /// Mirrors AddFav without limits: logged out, it deletes locally at once; logged in, it
        /// deletes locally only after the server confirms, and otherwise shows a toast and keeps
        /// the remove item visible.
        /// </summary>
        private async void RemoveFav()
        {
            RunOnUiThread(() =>
            {
                ProgressBar progressBarToolbar = new ProgressBar(this, null, Android.Resource.Attribute.ProgressBarStyle)
                {
                    LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)
                };

                progressBarToolbar.IndeterminateDrawable.SetColorFilter(Resources.GetColor(Resource.Color.primary), PorterDuff.Mode.SrcIn);
                rmFav.SetActionView(progressBarToolbar);
            });

            ISharedPreferencesEditor editor = prefs.Edit();

            if (!prefs.GetBoolean("isLogged", false))
            {
                // Deletion uses the same key parts as the inserted Favorite: event id, first date
                // part, user id (null when logged out) and bib.
                DroidServiceProvider.Instance.Database.DeleteFav(Evt.EvtId, Evt.Date.Split('-')[0], user?.IdUser, Doss);
                
                RunOnUiThread(() =>
                {
                    rmFav.SetActionView((View)null);

                    rmFav.SetVisible(false);
                    addFav.SetVisible(true);
                });
            }
            else if (prefs.GetBoolean("isLogged", false))
            {
                if (await new RunnersManager().RemoveFav(user.IdUser, Evt, Doss.ToString()))
                {
                    DroidServiceProvider.Instance.Database.DeleteFav(Evt.EvtId, Evt.Date.Split('-')[0], user?.IdUser, Doss);
                    
                    RunOnUiThread(() =>
                    {
                        rmFav.SetActionView((View)null);

                        rmFav.SetVisible(false);
                        addFav.SetVisible(true);
                    });
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        Android.Widget.Toast.MakeText(this, GetString(Resource.String.errorOccured), Android.Widget.ToastLength.Short).Show();

                        rmFav.SetActionView((View)null);

                        rmFav.SetVisible(true);
                        addFav.SetVisible(false);
                    });
                }
            }

            editor.Commit();
        }
    }
}
