/*
 * Loads the race, category and country lists for the selected event on three background threads,
 * fills one spinner from each, and reveals the filter panel once all three have loaded. The filter
 * button then builds a query from the three selections and loads the matching runners into a
 * RecyclerView. When online, the lists and runners are passed to the local database and a
 * last-update time is saved in preferences under a key built from the filters. When offline, the
 * saved time for the same filters is shown instead. A scroll listener shows the runner count only
 * while the first row is fully visible.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Portrait-only screen. Its fields are shared by the three spinner loaders and the runner
    /// loader, which all run off the UI thread.
    /// </summary>
    [Activity(Label = "ListRunners", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ListRunners : AppCompatActivity
    {
        /// <summary>
        /// Each loader re-reads these three fields before its request and sets isOnline to false
        /// when the request throws. The result then decides whether that loader writes its data to
        /// the database.
        /// </summary>
        ConnectivityManager connectivityManager;
        NetworkInfo activeConnection;
        Boolean isOnline;
        ISharedPreferences prefs;
        /// <summary>
        /// Resolved once in OnCreate from the "evt" and "evtDate" preferences, and passed to every
        /// Rest call and database update.
        /// </summary>
        private Evt selectedEvt;
        /// <summary>
        /// Holds no leading scratch entry, so race spinner position i maps to races[i - 1].
        /// Position 0 is the scratch label.
        /// </summary>
        List<Race> races;
        /// <summary>
        /// Spinner position i maps directly to cats[i], because the spinner is filled from this
        /// list after its renames and removals.
        /// </summary>
        List<Cat> cats;
        /// <summary>
        /// Spinner position i maps directly to countries[i], including the "all" entry.
        /// </summary>
        List<Country> countries;
        Spinner raceSpinner;
        Spinner catSpinner;
        Spinner countrySpinner;

        RecyclerView rvListRunners;
        LinearLayoutManager lmListRunners;
        RunnersAdapter listRunnersAdapter;
        ProgressBar progressBarListRunners;
        private LinearLayout llLoadingError;
        private LinearLayout llPrivateList;
        LinearLayout llFilters;
        TextView tvNbRunners;
        LinearLayout llListRunners;

        /// <summary>
        /// Each loader sets its own flag. Whichever loader finishes last sees all three set and
        /// reveals the filters, so the order in which they finish does not matter.
        /// </summary>
        private bool isRacesLoaded = false;
        private bool isCatsLoaded = false;
        private bool isCountriesLoaded = false;
        /// <summary>
        /// Set when the country list comes back empty. Queries and preference keys then leave out
        /// the country part.
        /// </summary>
        private bool noCountries = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.list_runners);
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            this.SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            this.SupportActionBar.SetDisplayShowHomeEnabled(true);
            this.SupportActionBar.Title = GetString(Resource.String.list_runners);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // Both preferences default to empty strings when unset.
            selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            // ActiveNetworkInfo is null when no network is active, hence the null check before
            // IsConnected.
            isOnline = activeConnection != null && activeConnection.IsConnected;

            lmListRunners = new LinearLayoutManager(this);
            raceSpinner = FindViewById<Spinner>(Resource.Id.raceSpinner);
            catSpinner = FindViewById<Spinner>(Resource.Id.catSpinner);
            countrySpinner = FindViewById<Spinner>(Resource.Id.countrySpinner);
            rvListRunners = FindViewById<RecyclerView>(Resource.Id.rvListRunners);
            progressBarListRunners = FindViewById<ProgressBar>(Resource.Id.progressBarListRunners);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            llPrivateList = FindViewById<LinearLayout>(Resource.Id.llPrivateList);
            llFilters = FindViewById<LinearLayout>(Resource.Id.llFilters);
            tvNbRunners = FindViewById<TextView>(Resource.Id.tvNbRunners);
            llListRunners = FindViewById<LinearLayout>(Resource.Id.llListRunners);

            // The three loads run in parallel. Categories and countries are requested with "full"
            // as their race argument.
            new Thread(SetupRaceSpinner).Start();
            new Thread(() => SetupCatSpinner("full")).Start();
            new Thread(() => SetupCountrySpinner("full")).Start();

            FindViewById<Button>(Resource.Id.btnListRunners).Click += (a, b) =>
            {
                // The filter item can show the button before the lists it reads have loaded.
                if (!isRacesLoaded || !isCatsLoaded || !isCountriesLoaded)
                    return;
                // The list loads on its own thread, while the subtitle below is set right away on
                // the UI thread.
                new Thread(DisplayListRunners).Start();
                // Race position 0 is the scratch label; otherwise races[pos - 1] gives the title,
                // e.g. position 2 gives races[1]. Categories index cats directly, and position 0
                // adds no category text.
                SupportActionBar.Subtitle = ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Title : GetString(Resource.String.scratch)) + " " + ((catSpinner.SelectedItemPosition != 0) ? cats[catSpinner.SelectedItemPosition].Name : "");
            };
            // Hands the layout manager and count label to the listener so it can toggle the count
            // as the list scrolls.
            rvListRunners.AddOnScrollListener(new ListRunnersScrollListener(this, lmListRunners, tvNbRunners));
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate (Resource.Menu.menu_listrunners, menu);

            return base.OnCreateOptionsMenu (menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Home closes this screen. The filter item toggles the filter panel according to
            // whether it is currently shown.
            switch (item.ItemId) {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.buttonFilter:
                    llFilters.Visibility = llFilters.IsShown ? ViewStates.Gone : ViewStates.Visible;
                    return true;
            }

            // Other menu items are not handled here.
            return false;
        }

        /// <summary>
        /// Runs on a worker thread started in OnCreate. If the request throws, it retries once with
        /// the offline flag, then fills the spinner or shows the loading error.
        /// </summary>
        private async void SetupRaceSpinner()
        {
            connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }

            // Spinner entries are the scratch label followed by each race title, e.g. races A and
            // B give [scratch, A, B].
            if(races.Count() > 0)
            {
                List<string> list = new List<string>();
                list.Add(GetString(Resource.String.scratch));
                foreach (Race race in races)
                {
                    list.Add(race.Title);
                }
                string[] racesName = list.ToArray();
                // The adapter must be set on the UI thread because this method runs on a worker
                // thread.
                RunOnUiThread(() => raceSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, racesName));
                isRacesLoaded = true;
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = ViewStates.Visible;
                        progressBarListRunners.Visibility = ViewStates.Gone;
                    });
                }

                // The database is updated only when the data arrived while online.
                if (isOnline && races.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, selectedEvt);
                }
            } else
            {
                // With no races, isRacesLoaded stays false, so no other loader can reveal the
                // filters afterwards and the error panel stays up.
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarListRunners.Visibility = ViewStates.Gone;
                });
            }
        }
        /// <summary>
        /// Same flow as the race loader, but the server's category ids are first rewritten to the
        /// ids used in runner queries.
        /// </summary>
        private async void SetupCatSpinner(string race)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }
            catch (Exception)
            {
                isOnline = false;
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }

            if(cats.Any())
            {
                List<string> list = new List<string>();
                // Iterates over a copy, so removing an entry from cats inside the loop does not
                // break the enumeration.
                foreach (Cat cat in cats.ToList())
                {
                    // "scratch" becomes "all" with the localized "all" label. Once renamed, it
                    // matches none of the checks below.
                    if (cat.IdCat.Equals("scratch"))
                    {
                        cat.name = GetString(Resource.String.all);
                        cat.idCat = "all";
                    }
                    // The men's and women's entries become "onlyH" and "onlyF". These rewritten
                    // ids go into the cat= query parameter and the preference keys.
                    if (cat.IdCat.Equals("scratchH"))
                    {
                        cat.name = GetString(Resource.String.filter_cat_man);
                        cat.idCat = "onlyH";
                    }
                    else if (cat.IdCat.Equals("scratchF"))
                    {
                        cat.name = GetString(Resource.String.filter_cat_woman);
                        cat.idCat = "onlyF";
                    }
                    else if (cat.IdCat.Equals("scratchMx"))
                    {
                        // The mixed entry is not offered. It leaves cats too, so that spinner
                        // position i keeps matching cats[i].
                        cats.Remove(cat);
                        continue;
                    }

                    // Names are added in the same order as the entries that stay in cats, so
                    // spinner positions line up with the list.
                    list.Add(cat.Name);
                }
                string[] catsName = list.ToArray();
                RunOnUiThread(() => catSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, catsName));
                isCatsLoaded = true;
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = ViewStates.Visible;
                        progressBarListRunners.Visibility = ViewStates.Gone;
                    });
                }

                if (isOnline && cats.Any())
                {
                    // The database receives the entries with their rewritten ids and names.
                    DroidServiceProvider.Instance.Database.UpdateCats(cats);
                }
            } else
            {
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarListRunners.Visibility = ViewStates.Gone;
                });
            }
        }
        /// <summary>
        /// Same flow as the other loaders, except that an empty country list is not treated as an
        /// error.
        /// </summary>
        private async void SetupCountrySpinner(string race)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                countries = await Rest.RetrieveCountries(isOnline, selectedEvt, race);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                countries = await Rest.RetrieveCountries(isOnline, selectedEvt, race);
            }

            if(countries.Any())
            {
                List<string> list = new List<string>();
                foreach (Country country in countries)
                {
                    // Only the label of the "all" entry is replaced; its id stays "all" for the
                    // pays= parameter.
                    if (country.IdCountry.Equals("all"))
                    {
                        country.name = GetString(Resource.String.filter_nat);
                    }
                    list.Add(country.Name);
                }
                string[] countriesName = list.ToArray();
                RunOnUiThread(() => {
                    countrySpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, countriesName);
                });
                isCountriesLoaded = true;
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = ViewStates.Visible;
                        progressBarListRunners.Visibility = ViewStates.Gone;
                    });
                }
                if (isOnline && countries.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateCountries(countries);
                }
            } else
            {
                // An empty list still counts as loaded. The country row is hidden, and noCountries
                // makes later queries omit pays=.
                noCountries = true;
                isCountriesLoaded = true;
                RunOnUiThread(() => {
                    FindViewById<LinearLayout>(Resource.Id.llCountrySpinner).Visibility = ViewStates.Gone;
                });

                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = ViewStates.Visible;
                        progressBarListRunners.Visibility = ViewStates.Gone;
                    });
                }
            }
            
        }

        /// <summary>
        /// Opens the runner detail screen, passing the runner's Doss value under the "doss" extra.
        /// </summary>
        private void OnItemClick(object sender, Runner runner)
        {
            Intent intent = new Intent(this, typeof(RunnerInfos));
            intent.PutExtra("doss", runner.Doss);
            StartActivity(intent);
        }

        /// <summary>
        /// Runs on a worker thread for each click of the filter button. It shows the progress bar,
        /// fetches the runners, then picks one of three panels to show.
        /// </summary>
        async void DisplayListRunners()
        {
            string itemVisible;

            RunOnUiThread(() => {
                progressBarListRunners.Visibility = ViewStates.Visible;
                llListRunners.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
            });

            connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            List<Runner> runnersTab;
            try
            {
                // Query example: race position 0, category onlyF and country all give
                // "&course=T&cat=onlyF&pays=all". Race position 0 sends "T" instead of a race id.
                if(!noCountries)
                {
                    runnersTab = await Rest.RetrieveListRunners(isOnline, selectedEvt, "&course=" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + "&cat=" + cats[catSpinner.SelectedItemPosition].IdCat + "&pays=" + countries[countrySpinner.SelectedItemPosition].IdCountry);
                } else
                {
                    runnersTab = await Rest.RetrieveListRunners(isOnline, selectedEvt, "&course=" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + "&cat=" + cats[catSpinner.SelectedItemPosition].IdCat);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                // Retries once with the offline flag, building the same query as above.
                if (!noCountries)
                {
                    runnersTab = await Rest.RetrieveListRunners(isOnline, selectedEvt, "&course=" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + "&cat=" + cats[catSpinner.SelectedItemPosition].IdCat + "&pays=" + countries[countrySpinner.SelectedItemPosition].IdCountry);
                }
                else
                {
                    runnersTab = await Rest.RetrieveListRunners(isOnline, selectedEvt, "&course=" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + "&cat=" + cats[catSpinner.SelectedItemPosition].IdCat);
                }
            }

            // An empty result shows the loading error.
            if(runnersTab.Count != 0)
            {
                // A first runner whose LastName is "error" marks a private list, so the
                // private-list panel is shown instead of runners.
                if (runnersTab[0].LastName == "error")
                {
                    itemVisible = "llPrivateList";
                }
                else
                {
                    itemVisible = "rv";

                    rvListRunners.HasFixedSize = true;
                    // The adapter is built here and attached on the UI thread. The final UI step
                    // reads its ItemCount for the count label.
                    listRunnersAdapter = new RunnersAdapter(runnersTab.ToArray(), this);
                    listRunnersAdapter.ItemClick += OnItemClick;

                    RunOnUiThread(() => rvListRunners.SetAdapter(listRunnersAdapter));
                    RunOnUiThread(() => rvListRunners.SetLayoutManager(lmListRunners));

                    // Online: the current time is saved under "lastUpdateListRunners" plus race
                    // id, category id and, when countries exist, country id, e.g.
                    // "lastUpdateListRunnersTallall". The last-update row is then hidden.
                    if(isOnline)
                    {
                        DateTime currentDate = DateTime.Now.ToLocalTime();
                        ISharedPreferencesEditor editor = prefs.Edit();
                        if (!noCountries)
                        {
                            editor.PutString("lastUpdateListRunners" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + cats[catSpinner.SelectedItemPosition].IdCat + countries[countrySpinner.SelectedItemPosition].IdCountry, currentDate.ToString());
                        } else
                        {
                            editor.PutString("lastUpdateListRunners" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + cats[catSpinner.SelectedItemPosition].IdCat, currentDate.ToString());
                        }
                        editor.Commit();

                        RunOnUiThread(() => {
                            FindViewById<LinearLayout>(Resource.Id.llLastUpdateListRunners).Visibility = ViewStates.Gone;
                        });
                    } else
                    {
                        // Offline: the time is read back from the same key. It is shown only if
                        // one was saved; otherwise the row is left as it was.
                        string lastUpdateListRunners;
                        if (!noCountries)
                        {
                            lastUpdateListRunners = prefs.GetString("lastUpdateListRunners" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + cats[catSpinner.SelectedItemPosition].IdCat + countries[countrySpinner.SelectedItemPosition].IdCountry, "");
                        } else
                        {
                            lastUpdateListRunners = prefs.GetString("lastUpdateListRunners" + ((raceSpinner.SelectedItemPosition != 0) ? races[raceSpinner.SelectedItemPosition - 1].Id : "T") + cats[catSpinner.SelectedItemPosition].IdCat, "");
                        }

                        if (!lastUpdateListRunners.Equals(""))
                        {
                            RunOnUiThread(() => {
                                FindViewById<LinearLayout>(Resource.Id.llLastUpdateListRunners).Visibility = ViewStates.Visible;
                                FindViewById<TextView>(Resource.Id.tvLastUpdateListRunnersValue).Text = GetString(Resource.String.lastUpdateListRunners) + " : " + lastUpdateListRunners;
                            });
                        }
                    }
                }
            }
            else
            {
                itemVisible = "llLoadingError";
            }

            // One UI pass applies the chosen state. In the list state the count is shown and the
            // filter panel collapses.
            RunOnUiThread(() => {
                progressBarListRunners.Visibility = ViewStates.Gone;
                if (itemVisible.Equals("llLoadingError"))
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llListRunners.Visibility = ViewStates.Gone;
                    llPrivateList.Visibility = ViewStates.Gone;
                    tvNbRunners.Visibility = ViewStates.Gone;
                }
                else if (itemVisible.Equals("llPrivateList"))
                {
                    llPrivateList.Visibility = ViewStates.Visible;
                    llLoadingError.Visibility = ViewStates.Gone;
                    llListRunners.Visibility = ViewStates.Gone;
                    llFilters.Visibility = ViewStates.Gone;
                    tvNbRunners.Visibility = ViewStates.Gone;
                }
                else {
                    tvNbRunners.Visibility = ViewStates.Visible;
                    tvNbRunners.Text = listRunnersAdapter.ItemCount.ToString() + " " + GetString(Resource.String.runners);
                    llFilters.Visibility = ViewStates.Gone;
                    llListRunners.Visibility = ViewStates.Visible;
               }
            });

            // Runners are passed to the database only when they arrived while online.
            if (isOnline && runnersTab.Any())
            {
                DroidServiceProvider.Instance.Database.UpdateRunners(runnersTab, selectedEvt);
            }
        }
    }

    /// <summary>
    /// Shows the runner count label only while the first row is fully visible, that is, when the
    /// list is scrolled to the top.
    /// </summary>
    public class ListRunnersScrollListener : RecyclerView.OnScrollListener
    {
        private Activity activity;
        private LinearLayoutManager lmListRunners;
        TextView nbRunners;
        
        public ListRunnersScrollListener(Activity pActivity, LinearLayoutManager pLmListRunners, TextView pNbRunners)
        {
            activity = pActivity;
            lmListRunners = pLmListRunners;
            nbRunners = pNbRunners;
        }

        public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
        {
            base.OnScrolled(recyclerView, dx, dy);
            // The check runs on a task, and each visibility change is posted back to the UI
            // thread.
            Task.Factory.StartNew(() =>
            {
                // FindFirstCompletelyVisibleItemPosition returns -1 when no row is fully visible,
                // which falls into the hide branch.
                if(lmListRunners.FindFirstCompletelyVisibleItemPosition() == 0)
                {
                    // Showing the label waits 100 ms, while hiding it happens without delay.
                    Thread.Sleep(100);
                    activity.RunOnUiThread(() =>
                    {
                        nbRunners.Visibility = ViewStates.Visible;
                    });
                } else
                {
                    activity.RunOnUiThread(() =>
                    {
                        nbRunners.Visibility = ViewStates.Gone;
                    });
                }
            });
        }
    }
}
