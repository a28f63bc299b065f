/*
 * Shows race results for the event saved in preferences, with filters for race, category and
 * country. On creation it loads the saved event. If the starting intent carries all three filter
 * values, it fetches those results at once and keeps the filter panel hidden. Three background
 * threads then fill the race, category and country spinners; each sets its own loaded flag, and
 * the last to finish hides the progress bar and shows the filters. The update button reruns the
 * result query with the spinner selections. Every loader refreshes the shared isOnline field,
 * retries offline when the online fetch throws, and writes online data back to the local database.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Support.V7.App;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Net;
using Android.Preferences;

using System.Linq;
using Android.Support.V7.Widget;
using Android.Support.V4.Widget;
using Android.Runtime;
using System.Collections.Generic;
using System.Threading;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Portrait-only screen. It can be started with optional "race", "category" and "country"
    /// string extras, which OnCreate reads.
    /// </summary>
    [Activity(Label = "Results", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Results : AppCompatActivity
    {
        /// <summary>
        /// Resolved in OnCreate from the saved event id and date, then passed to every Rest and
        /// database call on this screen.
        /// </summary>
        private Evt selectedEvt;
        /// <summary>
        /// These lists hold items in the same order as their spinners, so each spinner's
        /// SelectedItemPosition indexes straight into the matching list.
        /// </summary>
        private List<Race> races;
        private List<Cat> cats;
        private List<Country> countries;
        private RecyclerView.LayoutManager lmResults;
        private ResultsAdapter resultsAdapter;
        private RecyclerView rvResults;
        private ProgressBar progressBarResults;
        private LinearLayout llLoadingError;
        private LinearLayout llErrorNoResults;
        private LinearLayout llResults;
        private LinearLayout llFilters;
        private Spinner raceSpinner;
        private Spinner catSpinner;
        private Spinner countrySpinner;
        /// <summary>
        /// Set when the country list comes back empty. Result queries then send the country id
        /// "all", and the country filter row stays hidden.
        /// </summary>
        private bool noCountries;
        /// <summary>
        /// True when the intent supplied all three filters. It keeps the filter panel hidden even
        /// after the spinners finish loading.
        /// </summary>
        private bool shouldHideFilters;
        /// <summary>
        /// Completion flags for the three spinner loaders. The update button acts, and the filters
        /// are revealed, only once all three are true.
        /// </summary>
        private bool isRacesLoaded;
        private bool isCatsLoaded;
        private bool isCountriesLoaded;
        /// <summary>
        /// Shared by every loader and by DisplayResults, and each of them rewrites it. It also
        /// drops to false when an online fetch throws, which selects the retry path and skips
        /// database writes.
        /// </summary>
        private bool isOnline;
        private ConnectivityManager connectivityManager;
        private NetworkInfo activeConnection;
        private ISharedPreferences prefs;
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        /// <summary>
        /// Finds the views, sets up the toolbar and resolves the event. It shows intent-driven
        /// results if the extras are complete, then starts the three spinner loaders on separate
        /// threads.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.results);

            rvResults = FindViewById<RecyclerView>(Resource.Id.rvResults);
            progressBarResults = FindViewById<ProgressBar>(Resource.Id.progressBarResults);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.ll_loading_failed);
            llErrorNoResults = FindViewById<LinearLayout>(Resource.Id.ll_no_results);
            llResults = FindViewById<LinearLayout>(Resource.Id.ll_results);
            llFilters = FindViewById<LinearLayout>(Resource.Id.ll_filters);
            Button buttonUpdateResults = FindViewById<Button>(Resource.Id.button_update_results);
            raceSpinner = FindViewById<Spinner>(Resource.Id.spRaceResults);
            catSpinner = FindViewById<Spinner>(Resource.Id.spCatResults);
            countrySpinner = FindViewById<Spinner>(Resource.Id.spCountryResults);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarResults);
            SetSupportActionBar(toolbar);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.Title = GetString(Resource.String.results_title);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // The saved event id and date together select the event from the local database.
            String evtId = prefs.GetString("evt", "");
            String evtDate = prefs.GetString("evtDate", "");
            selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(evtId, evtDate);

            if (Intent.Extras != null)
            {
                String race = Intent.GetStringExtra("race");
                String category = Intent.GetStringExtra("category");
                String country = Intent.GetStringExtra("country");

                // The direct view applies only when all three extras are non-empty: results load
                // immediately and the filter panel stays hidden. Otherwise the user picks filters
                // from the spinners.
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    shouldHideFilters = true;
                    // Passing explicit values keeps DisplayResults away from the spinner lists,
                    // which have not loaded at this point.
                    DisplayResults(race, category, country);
                    llFilters.Visibility = ViewStates.Gone;
                }
            }

            // Check internet connection
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            // Connectivity snapshot taken here; each loader takes its own snapshot again when its
            // thread runs.
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            // Each spinner loads on its own thread, so the three can finish in any order. The
            // loaded flags and the all-loaded check repeated in every loader handle any order.
            Thread tRace = new Thread(SetupRaceSpinner);
            tRace.Start();
            // Categories and countries are fetched once with the fixed race value "full". Changing
            // the race spinner never reloads them.
            Thread tCat = new Thread(() => SetupCatSpinner("full"));
            tCat.Start();
            Thread tCountry = new Thread(() => SetupCountrySpinner("full"));
            tCountry.Start();

            buttonUpdateResults.Click += (object sender, EventArgs e) =>
            {
                // The filter action can show the button before the lists it reads have loaded.
                if (!isRacesLoaded || !isCatsLoaded || !isCountriesLoaded)
                    return;
                // With no arguments, DisplayResults reads the current spinner selections; it runs
                // on a new thread here.
                Thread t = new Thread(() => DisplayResults());
                t.Start();
                // The subtitle changes immediately from the selected race title and category name,
                // before the new results arrive.
                SupportActionBar.Subtitle = races[raceSpinner.SelectedItemPosition].Title + " - " + cats[catSpinner.SelectedItemPosition].Name;
            };
        }

        /// <summary>
        /// Inflates the results toolbar menu, which contains the filter toggle handled in
        /// OnOptionsItemSelected.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.topbar_results, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Home closes the screen and the filter action flips the filter panel. Any other item
        /// returns false as unhandled.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.action_filters_results:
                    // IsShown is false when an ancestor is hidden as well, so in that case the
                    // panel is set visible.
                    if (llFilters.IsShown)
                    {
                        llFilters.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        llFilters.Visibility = ViewStates.Visible;
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches the event's races, fills the race spinner and saves the list to the database. An
        /// empty list counts as a load failure and shows the error panel.
        /// </summary>
        private async void SetupRaceSpinner()
        {
            // Check internet connection
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            try
            {
                // If this throws, the catch clears isOnline and repeats the call with the flag
                // off. An exception from that retry is not caught here.
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                isOnline = false;
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }

            // An empty list leaves isRacesLoaded false, so the update button does nothing for the
            // rest of this screen's life.
            if (races.Any())
            {
                List<string> racesNameList = new List<string>();
                foreach (Race race in races)
                {
                    racesNameList.Add(race.Title);
                }
                string[] racesName = racesNameList.ToArray();

                // The adapter is replaced on the UI thread. The flag is set without waiting for
                // that, so it can be true slightly before the spinner shows its items.
                RunOnUiThread(() => raceSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, racesName));
                isRacesLoaded = true;

                // Change Visibilies once everything has been loaded
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    // Runs once all three flags are set, usually by the loader that completes
                    // last. An intent-driven view keeps the filters hidden.
                    RunOnUiThread(() =>
                    {
                        progressBarResults.Visibility = ViewStates.Gone;
                        if (shouldHideFilters)
                        {
                            llFilters.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            llFilters.Visibility = ViewStates.Visible;
                        }
                    });
                }

                // Update DB
                if (isOnline && races.Any())
                {
                    // Only a list fetched while online is written back, stored against this event.
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, selectedEvt);
                }
            }
            else
            {
                // Without races no query can be built, so the filters are hidden and the
                // loading-error panel is shown.
                RunOnUiThread(() =>
                {
                    progressBarResults.Visibility = ViewStates.Gone;
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                });
            }
        }

        /// <summary>
        /// Loads categories the way SetupRaceSpinner loads races, but first replaces the display
        /// names of four scratch categories.
        /// </summary>
        private async void SetupCatSpinner(String race)
        {
            // Check internet connection
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            try
            {
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                isOnline = false;
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }

            if (cats.Any())
            {
                List<string> catsNameList = new List<string>();
                foreach (Cat cat in cats)
                {
                    // "scratch" becomes "Scratch". "scratchH", "scratchF" and "scratchMx" take the
                    // scratch_men, scratch_women and scratch_mixed strings. Any other category
                    // keeps its fetched name.
                    if (cat.IdCat.Equals("scratch"))
                    {
                        cat.name = "Scratch";
                        cat.idCat = "scratch";
                    }
                    if (cat.IdCat.Equals("scratchH"))
                    {
                        cat.name = GetString(Resource.String.scratch_men);
                        cat.idCat = "scratchH";
                    }
                    if (cat.IdCat.Equals("scratchF"))
                    {
                        cat.name = GetString(Resource.String.scratch_women);
                        cat.idCat = "scratchF";
                    }
                    if (cat.IdCat.Equals("scratchMx"))
                    {
                        cat.name = GetString(Resource.String.scratch_mixed);
                        cat.idCat = "scratchMx";
                    }
                    catsNameList.Add(cat.Name);
                }
                string[] catsName = catsNameList.ToArray();

                RunOnUiThread(() => catSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, catsName));
                // The flag is set before the UI thread necessarily applies the adapter, the same
                // as in the race loader.
                isCatsLoaded = true;

                // Change Visibilies once everything has been loaded
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }

                // Update DB
                if (isOnline && cats.Any())
                {
                    // The renamed labels are saved too, because the Cat objects were edited in
                    // place in the loop above.
                    DroidServiceProvider.Instance.Database.UpdateCats(cats);
                }
            }
            else
            {
                RunOnUiThread(() =>
                {
                    progressBarResults.Visibility = ViewStates.Gone;
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                });
            }
        }

        /// <summary>
        /// Loads countries. Unlike the other two loaders, an empty list is not an error: the
        /// country row is hidden and queries fall back to the country id "all".
        /// </summary>
        private async void SetupCountrySpinner(String race)
        {
            // Check internet connection
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            try
            {
                countries = await Rest.RetrieveCountries(isOnline, selectedEvt, race);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                isOnline = false;
                countries = await Rest.RetrieveCountries(isOnline, selectedEvt, race);
            }

            if (countries.Any())
            {
                List<string> countriesNameList = new List<string>();
                foreach (Country country in countries)
                {
                    // Only the name of the "all" entry is localized; its id stays "all", which is
                    // what queries send.
                    if (country.IdCountry.Equals("all"))
                    {
                        country.name = GetString(Resource.String.country_all);
                    }
                    countriesNameList.Add(country.Name);
                }
                string[] countriesName = countriesNameList.ToArray();

                RunOnUiThread(() =>
                {
                    ArrayAdapter adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, countriesName);
                    countrySpinner.Adapter = adapter;
                });
                // Set before the UI thread necessarily applies the adapter, as in the other
                // loaders.
                isCountriesLoaded = true;

                // Change Visibilies once everything has been loaded
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }

                // Update DB
                if (isOnline && countries.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateCountries(countries);
                }
            }
            else
            {
                // An empty country list still counts as loaded, so the all-loaded check and the
                // update button keep working.
                noCountries = true;
                isCountriesLoaded = true;
                // Only the country row is hidden, not the whole filter panel.
                RunOnUiThread(() => FindViewById<LinearLayout>(Resource.Id.ll_filters_country).Visibility = ViewStates.Gone);

                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }
            }
        }


        /// <summary>
        /// Displays the results 
        /// </summary>
        /// <param name="race"></param>
        /// <param name="category"></param>
        /// <param name="country"></param>
        private async void DisplayResults(String race = null, String category = null, String country = null)
        {
            // Show spinner
            RunOnUiThread(() => progressBarResults.Visibility = ViewStates.Visible);

            // Check internet connection
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            // DisplayResults checks connectivity again because it can run long after OnCreate,
            // whenever the update button is pressed.
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = (activeConnection != null) && activeConnection.IsConnected;

            ResultLt[] results;
            try
            {
                // Explicit arguments from the intent take priority. The spinner branches index
                // races, cats and countries by SelectedItemPosition, so they need the loaders to
                // have finished first.
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    results = await Rest.RetrieveResults(isOnline, category, race, country, selectedEvt);
                }
                else
                {
                    if (!noCountries)
                    {
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, selectedEvt);
                    }
                    else
                    {
                        // With no country list, the country id "all" is sent.
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all", selectedEvt);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                // The retry chooses its arguments the same three ways as the try block, only with
                // isOnline false.
                isOnline = false;
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    results = await Rest.RetrieveResults(isOnline, category, race, country, selectedEvt);
                }
                else
                {
                    if (!noCountries)
                    {
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, selectedEvt);
                    }
                    else
                    {
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all", selectedEvt);
                    }
                }
            }

            // Populate view
            String itemVisible;
            // An empty array selects the noResults state. Any other array installs a fresh adapter
            // and layout manager.
            if (results.Length > 0)
            {
                itemVisible = "results";
                rvResults.HasFixedSize = true;
                resultsAdapter = new ResultsAdapter(results, this);
                // A row tap passes that runner's Doss, as a string, to OnClickRunner.
                resultsAdapter.ItemClick += OnClickRunner;
                // The RecyclerView takes its adapter and layout manager on the UI thread, because
                // this method can run on a worker thread.
                RunOnUiThread(() => rvResults.SetAdapter(resultsAdapter));
                lmResults = new LinearLayoutManager(this);
                RunOnUiThread(() => rvResults.SetLayoutManager(lmResults));

                // Online fetches record a timestamp and hide the last-update line. Offline fetches
                // show the timestamp stored for the same filter combination, if there is one.
                if (isOnline)
                {
                    // Save the last update time
                    DateTime now = DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor editor = prefs.Edit();
                    if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                    {
                        // The key is the prefix followed by category, race, country and event id.
                        // For example, category scratchH, race 12, country all and event 7 give
                        // "lastUpdateResultsscratchH12all7".
                        editor.PutString("lastUpdateResults" + category + race + country + selectedEvt.EvtId, now.ToString());
                    }
                    else if (String.IsNullOrEmpty(race) && String.IsNullOrEmpty(category) && String.IsNullOrEmpty(country) && !noCountries)
                    {
                        // Spinner keys order the parts as category, race, event id, then country.
                        editor.PutString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, now.ToString());
                    }
                    else
                    {
                        // Without a country list, the key ends at the event id.
                        editor.PutString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId, now.ToString());
                    }
                    editor.Commit();
                    RunOnUiThread(() => FindViewById<LinearLayout>(Resource.Id.ll_last_update_results).Visibility = ViewStates.Gone);
                }
                else
                {
                    // Show the last update time
                    String lastUpdateResults;
                    if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                    {
                        // Each read below builds the same key layout as the matching write above,
                        // so an offline view finds the time saved by the last online fetch of that
                        // combination.
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + category + race + country + selectedEvt.EvtId, "");
                    }
                    else if (noCountries)
                    {
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId, "");
                    }
                    else
                    {
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, "");
                    }
                    // GetString returns the "" default when nothing was saved under this key, and
                    // then no last-update line is shown.
                    if (!lastUpdateResults.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            FindViewById<LinearLayout>(Resource.Id.ll_last_update_results).Visibility = ViewStates.Visible;
                            FindViewById<TextView>(Resource.Id.tv_last_update_results).Text = GetString(Resource.String.last_update) + " : " + lastUpdateResults;
                        });
                    }
                }
            }
            else
            {
                itemVisible = "noResults";
            }

            // On the UI thread: with no results, show the no-results panel when online or the
            // loading-error panel when offline. Otherwise hide both errors and the filters, and
            // show the list.
            RunOnUiThread(() =>
            {
                progressBarResults.Visibility = ViewStates.Gone;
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
                    llResults.Visibility = ViewStates.Gone;
                    return;
                }
                llLoadingError.Visibility = ViewStates.Gone;
                llErrorNoResults.Visibility = ViewStates.Gone;
                llFilters.Visibility = ViewStates.Gone;
                llResults.Visibility = ViewStates.Visible;
            });

            // Update DB
            if (isOnline && results.Length > 0)
            {
                // Results are saved under the category id, taken from the explicit argument or
                // from the category spinner.
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    DroidServiceProvider.Instance.Database.UpdateResults(category, results);
                }
                else
                {
                    DroidServiceProvider.Instance.Database.UpdateResults(cats[catSpinner.SelectedItemPosition].IdCat, results);
                }
            }
        }

        /// <summary>
        /// Opens RunnerInfos for the tapped runner, passing Doss as the int extra "doss".
        /// Int32.Parse throws if the string is not an integer.
        /// </summary>
        private void OnClickRunner(Object sender, String doss)
        {
            Intent intent = new Intent(this, typeof(RunnerInfos));
            intent.PutExtra("doss", Int32.Parse(doss));
            StartActivity(intent);
        }
    }
}
