/*
 * Shows the favorite runners of the event saved in shared preferences, filtered by a race and a
 * category that the user picks. OnCreate looks up the event, wires the views and starts two worker
 * threads: one fetches the races and one builds the category list. Each thread sets its own loaded
 * flag, and whichever finishes second shows the filter panel and hides the progress bar. The
 * confirm button runs DisplayItraFavs on another worker thread, which fetches runners for the
 * selected race and category, fills the list, records or shows the last update time and switches
 * which panel is visible. Every view change made from a worker thread goes through RunOnUiThread,
 * and tapping a row opens RunnerInfos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;

namespace SeldeTor.Droid
{
    [Activity(Label = "ItraFavs", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ItraFavs : Android.Support.V7.App.AppCompatActivity
    {
        private RecyclerView.LayoutManager lmItraFavs;
        private ItraFavsAdapter itraFavsAdapter;
        private RecyclerView rvItraFavs;
        private ProgressBar progressBarItraFavs;
        private LinearLayout llLoadingError, llErrorNoResults, llItraFavs;
        private Android.Net.ConnectivityManager connectivityManager;
        private Android.Net.NetworkInfo activeConnection;
        /// <summary>
        /// Shared by the race loader and DisplayItraFavs: set from the active network, forced to
        /// false when a fetch throws, then used to choose the error panel and to decide whether
        /// results are written to the database and timestamped.
        /// </summary>
        private bool isOnline;
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Loaded once in OnCreate. Its EvtId is part of every last-update preference key, so the
        /// same race and category under two events keep separate timestamps.
        /// </summary>
        private Evt selectedEvt;

        private LinearLayout llFilters;
        private Spinner raceSpinner, catSpinner;
        private List<Race> races;
        private List<Cat> cats;
        /// <summary>
        /// Written by the two loader threads. Both must be true before the filters appear or the
        /// confirm button reacts.
        /// </summary>
        private bool isRacesLoaded, isCatsLoaded;

        /// <summary>
        /// Default shared preferences. They hold the "evt" and "evtDate" keys read here and the
        /// per-filter "lastUpdateItraFavs..." timestamps written by DisplayItraFavs.
        /// </summary>
        Android.Content.ISharedPreferences prefs;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.ItraFavs);

            this.prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            // The event is chosen by the "evt" and "evtDate" preference values, with an empty
            // string for any key that is absent.
            this.selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            rvItraFavs = FindViewById<RecyclerView>(Resource.Id.rvItraFavs);
            progressBarItraFavs = FindViewById<ProgressBar>(Resource.Id.progressBarItraFavs);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            llErrorNoResults = FindViewById<LinearLayout>(Resource.Id.llErrorNoResults);
            llItraFavs = FindViewById<LinearLayout>(Resource.Id.llItraFavs);

            llFilters = FindViewById<LinearLayout>(Resource.Id.llFilters);
            raceSpinner = FindViewById<Spinner>(Resource.Id.raceSpinner);
            catSpinner = FindViewById<Spinner>(Resource.Id.catSpinner);

            var toolbarFV = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarFV);
            SetSupportActionBar(toolbarFV);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.Title = GetString(Resource.String.FavoriteRunners);

            // Both lists load off the UI thread so that the race fetch does not block it. The
            // order in which the two threads finish is not fixed, which is why each one checks
            // both flags.
            new System.Threading.Thread(new System.Threading.ThreadStart(SetupRaceSpinner)).Start();
            new System.Threading.Thread(new System.Threading.ThreadStart(() => { SetupCatSpinner("full"); })).Start();

            var btnConfirmation = FindViewById<Button>(Resource.Id.btnConfirmation);
            btnConfirmation.Click += (sender, e) =>
            {
                // Reads races and cats by spinner position, so nothing happens until both lists
                // are loaded (the filters can be shown from the menu before, or after a failed load).
                if (!isRacesLoaded || !isCatsLoaded)
                    return;
                new System.Threading.Thread(new System.Threading.ThreadStart(DisplayItraFavs)).Start();
                // Runs on the UI thread right away and reads the same spinner positions that
                // DisplayItraFavs reads. For example, race title "T" and the category "Men" give
                // the subtitle "T - Men".
                SupportActionBar.Subtitle = races[raceSpinner.SelectedItemPosition].Title + " - " + cats[catSpinner.SelectedItemPosition].Name;
            };
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.favs_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.tbSetFilters:
                    {
                        // IsShown is false while the panel is gone, so one tap shows it and the
                        // next tap hides it. The same toggle also brings the filters back after
                        // DisplayItraFavs has hidden them.
                        llFilters.Visibility = llFilters.IsShown ? ViewStates.Gone : ViewStates.Visible;
                        return true;
                    }
                default:
                    // Unhandled items return false, so the framework keeps dispatching them.
                    return false;
            }
        }

        private async void SetupRaceSpinner()
        {
            this.connectivityManager = (Android.Net.ConnectivityManager)GetSystemService(Android.Content.Context.ConnectivityService);
            this.activeConnection = connectivityManager.ActiveNetworkInfo;
            // Counts as online only if a network is active and reported as connected.
            // ActiveNetworkInfo is null when there is no network.
            this.isOnline = (this.activeConnection != null) && this.activeConnection.IsConnected;

            try
            {
                // On any exception the call is repeated once with isOnline set to false.
                this.races = await Rest.RetrieveRaces(isOnline, this.selectedEvt);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                this.isOnline = false;
                this.races = await Rest.RetrieveRaces(isOnline, this.selectedEvt);
            }

            // If the list is empty, the loading error panel is shown and the filters and list are
            // hidden. isRacesLoaded stays false, so the confirm button does nothing.
            if (races.Any())
            {
                List<string> itemsList = new List<string>();
                foreach (Race race in this.races)
                {
                    itemsList.Add(race.Title);
                }

                string[] racesName = itemsList.ToArray();
                RunOnUiThread(() =>
                {
                    this.raceSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, racesName);
                });

                this.isRacesLoaded = true;
                // Whichever loader sets its flag second sees both flags true and reveals the
                // filters.
                if (isRacesLoaded && isCatsLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = ViewStates.Visible;
                        progressBarItraFavs.Visibility = ViewStates.Gone;
                    });
                }

                // Only races fetched while online are written to the database.
                if (isOnline && races.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, selectedEvt);
                }

            }
            else
            {
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarItraFavs.Visibility = ViewStates.Gone;
                    llItraFavs.Visibility = ViewStates.Gone;
                });
            }
        }

        private void SetupCatSpinner(string race)
        {
            // Three fixed categories with ids "all", "onlyH" and "onlyF". Their order is the
            // spinner order, so cats[SelectedItemPosition] maps a selection back to its IdCat.
            this.cats = new List<Cat>
            {
                new Cat("all", GetString(Resource.String.All), "", ""),
                new Cat("onlyH", GetString(Resource.String.Men), "", ""),
                new Cat("onlyF", GetString(Resource.String.Women), "", "")
            };

            List<string> itemsList = new List<string>();
            foreach (Cat cat in this.cats)
            {
                itemsList.Add(cat.Name);
            }

            string[] catsName = itemsList.ToArray();
            RunOnUiThread(() =>
            {
                this.catSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, catsName);
            });

            this.isCatsLoaded = true;
            if (isRacesLoaded && isCatsLoaded)
            {
                RunOnUiThread(() =>
                {
                    llFilters.Visibility = ViewStates.Visible;
                    progressBarItraFavs.Visibility = ViewStates.Gone;
                });
            }
        }

        private async void DisplayItraFavs()
        {
            // The progress bar is shown before the fetch, because this method runs on a worker
            // thread.
            RunOnUiThread(() =>
            {
                progressBarItraFavs.Visibility = ViewStates.Visible;
            });

            connectivityManager = (Android.Net.ConnectivityManager)GetSystemService(Android.Content.Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            // Connectivity is checked again on each confirm, so a network that dropped since the
            // races loaded is noticed here.
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            ItraFav[] itraFavs;
            try
            {
                // Fetches by the IdCat and race Id at the current spinner positions. On any
                // exception it retries once with isOnline set to false.
                itraFavs = await Rest.RetrieveItraFavs(isOnline, this.cats[catSpinner.SelectedItemPosition].IdCat, this.races[raceSpinner.SelectedItemPosition].Id, selectedEvt);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                this.isOnline = false;
                itraFavs = await Rest.RetrieveItraFavs(isOnline, this.cats[catSpinner.SelectedItemPosition].IdCat, this.races[raceSpinner.SelectedItemPosition].Id, selectedEvt);
            }

            string itemVisible;

            // An empty array leads to the "noResults" branch, and the list is left untouched.
            if (itraFavs.Length != 0)
            {
                itemVisible = "results";
                RunOnUiThread(() =>
                {
                    this.rvItraFavs.HasFixedSize = true;
                    // Each confirm builds a new adapter and layout manager, replacing the previous
                    // list, and subscribes OnClickRunner to the new adapter.
                    this.itraFavsAdapter = new ItraFavsAdapter(itraFavs, this);
                    this.itraFavsAdapter.ItemClick += OnClickRunner;
                    this.rvItraFavs.SetAdapter(this.itraFavsAdapter);
                    this.lmItraFavs = new LinearLayoutManager(this);
                    this.rvItraFavs.SetLayoutManager(this.lmItraFavs);
                });

                if (isOnline)
                {
                    DateTime dt = System.DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor editor = this.prefs.Edit();
                    // The key joins "lastUpdateItraFavs", IdCat, race Id and EvtId. For example,
                    // category "all", race 3 and event 12 give "lastUpdateItraFavsall312". The
                    // value is the current local time, formatted with DateTime.ToString.
                    editor.PutString("lastUpdateItraFavs" + this.cats[catSpinner.SelectedItemPosition].IdCat + this.races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId, dt.ToString());
                    editor.Commit();
                    RunOnUiThread(() =>
                    {
                        // Data that was just fetched online is current, so the last-update banner
                        // is hidden.
                        this.FindViewById<LinearLayout>(Resource.Id.llLastchrono).Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    // When offline, the timestamp saved under the same key is shown. A missing key
                    // yields "", and in that case the banner is left as it was.
                    string lastUpdateItraFavs = this.prefs.GetString("lastUpdateItraFavs" + this.cats[catSpinner.SelectedItemPosition].IdCat + this.races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId, "");
                    if (!lastUpdateItraFavs.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            this.FindViewById<LinearLayout>(Resource.Id.llLastchrono).Visibility = ViewStates.Visible;
                            this.FindViewById<TextView>(Resource.Id.tvLastChrono).Text = this.GetString(Resource.String.LastUpdate) + " : " + lastUpdateItraFavs;
                        });
                    }
                }
            }
            else
            {
                itemVisible = "noResults";
            }

            // With no results, the "no results" panel is shown if online, and the loading error
            // panel if offline (this includes a failed online fetch). With results, both error
            // panels and the filters are hidden and the list is shown.
            RunOnUiThread(() =>
            {
                progressBarItraFavs.Visibility = ViewStates.Gone;
                if (itemVisible.Equals("noResults"))
                {
                    if (isOnline)
                    {
                        llErrorNoResults.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llLoadingError.Visibility = ViewStates.Visible;
                    }
                    llItraFavs.Visibility = ViewStates.Gone;
                }
                else
                {
                    llLoadingError.Visibility = ViewStates.Gone;
                    llErrorNoResults.Visibility = ViewStates.Gone;
                    llFilters.Visibility = ViewStates.Gone;
                    llItraFavs.Visibility = ViewStates.Visible;
                }
            });

            if (isOnline && itraFavs.Any())
            {
                // Only runners fetched online are written to the database.
                DroidServiceProvider.Instance.Database.UpdateItraFavs(itraFavs);
            }
        }

        private void OnClickRunner(object sender, string doss)
        {
            Intent intent = new Intent(this, typeof(RunnerInfos));
            // The adapter passes the row's Doss as a string. It is parsed back to an int for the
            // "doss" extra, and Int32.Parse throws on non-numeric text.
            intent.PutExtra("doss", Int32.Parse(doss));
            StartActivity(intent);
        }
    }
}
