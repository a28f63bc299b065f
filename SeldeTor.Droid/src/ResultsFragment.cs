/*
 * Shows a filterable list of results. Once the view exists, three background threads load races,
 * categories and countries into spinners, and the search button starts another thread that fetches
 * results for the selected filters into a RecyclerView. The loaders share the isRacesLoaded,
 * isCatsLoaded and isCountriesLoaded flags, and the one that finds all three set shows the filters
 * and hides the progress bar. Each fetch first uses the current connection state and, if it
 * throws, runs again with isOnline false. Data fetched online is written back to the local
 * database, and result fetch times go into shared preferences so an offline search can show when
 * its data was last updated. All view changes made from these threads are posted to the activity's
 * UI thread.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.OS;
using Android.Support.V7.Widget;
using System.Linq;
using Android.Text;
using SeldeTor.Classes;
using System.Threading;
using Plugin.Connectivity;
using Android.Runtime;
using Android.Preferences;
using Android.Graphics;
using Android.Support.V4.View;
using Android.Support.V4.App;
using Android.Support.V4.Content;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The races, cats and countries lists hold their items in the same order as the spinner
    /// entries, so a spinner's selected position indexes straight into its list.
    /// </summary>
    public class ResultsFragment : Android.Support.V4.App.Fragment
    {
        MainEvtActivity activity;

        private List<Race> races;
        private List<Cat> cats;
        private List<Country> countries;

        private RecyclerView.LayoutManager lmResults;
        private ResultsAdapter resultsAdapter;

        private RecyclerView rvResults;
        private ProgressBar progressBarResults;

        /// <summary>
        /// The loaders and DisplayResults switch these panels: loading error, no results, results
        /// list, filters, and the bar that leads from results back to the filters.
        /// </summary>
        private LinearLayout llLoadingError, llErrorNoResults, llResults, llFilters, backToResultsLL;

        private Spinner raceSpinner, catSpinner, countrySpinner;

        string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        //used to hide country filter if no country for this race
        bool noCountries = false;

        //used to hide all spinners if there is no race or no category.
        bool shouldHideFilters = false;

        /// <summary>
        /// Each flag is set by its own loader on success. The country flag is also set when a race
        /// has no countries.
        /// </summary>
        private bool isRacesLoaded = false;
        private bool isCatsLoaded = false;
        private bool isCountriesLoaded = false;

        /// <summary>
        /// Shared by all the threads. Each loader and DisplayResults reread it from the
        /// connectivity plugin, and a failed first fetch sets it to false.
        /// </summary>
        private bool isOnline;

        ISharedPreferences prefs;

        /// <summary>
        /// Keeps the host activity given by the caller; OnViewCreated falls back to Activity when
        /// this constructor was not used.
        /// </summary>
        public ResultsFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        /// <summary>
        /// Used when the system recreates the fragment; the activity is then taken from the host.
        /// </summary>
        public ResultsFragment()
        {
        }

        /// <summary>
        /// Only inflates the layout. View lookups and loading wait for OnViewCreated, once the view
        /// exists.
        /// </summary>
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.Results, container, false);
        }

        public override void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // Covers the parameterless constructor, where activity is still null at this point.
            activity = activity ?? (MainEvtActivity)Activity;

            rvResults = view.FindViewById<RecyclerView>(Resource.Id.rvResults);
            progressBarResults = view.FindViewById<ProgressBar>(Resource.Id.progressBarResults);
            llLoadingError = view.FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            llErrorNoResults = view.FindViewById<LinearLayout>(Resource.Id.llErrorNoResults);
            llResults = view.FindViewById<LinearLayout>(Resource.Id.llResults);
            llFilters = view.FindViewById<LinearLayout>(Resource.Id.llFilters);

            raceSpinner = view.FindViewById<Spinner>(Resource.Id.raceSpinner);
            catSpinner = view.FindViewById<Spinner>(Resource.Id.catSpinner);
            countrySpinner = view.FindViewById<Spinner>(Resource.Id.countrySpinner);

            backToResultsLL = view.FindViewById<LinearLayout>(Resource.Id.backToResultsLL);

            // Holds the stored last-update times that DisplayResults writes and reads.
            prefs = PreferenceManager.GetDefaultSharedPreferences(activity);

            backToResultsLL.Click += BackToResultsLL_Click;

            // Initial connection state; each loader reads it again before fetching.
            isOnline = CrossConnectivity.Current.IsConnected;

            // The three loaders run in parallel on their own threads, and categories and countries
            // are requested with the race key "full".
            new Thread(SetupRaceSpinner).Start();
            new Thread(()=> SetupCatSpinner("full")).Start();
            new Thread(()=> SetupCountrySpinner("full")).Start();

            Button buttonSearchResults = view.FindViewById<Button>(Resource.Id.buttonSearchResults);
            buttonSearchResults.Click += (sender, e) => {
                // Called with no arguments, so DisplayResults builds its request from the spinner
                // selections.
                new Thread(()=>DisplayResults()).Start();
                };
        }

        /// <summary>
        /// Loads the races and fills the race spinner with their titles in list order. An empty
        /// list shows the loading error instead of the filters, since nothing can be searched.
        /// </summary>
        async void SetupRaceSpinner()
        {
            isOnline = CrossConnectivity.Current.IsConnected;
            try
            {
                races = await Classes.Rest.RetrieveRaces(isOnline, activity.Evt);

            }catch (System.Exception e)
            {
                // After any exception the same request runs again with isOnline false, and that
                // state then decides below whether the database is updated.
                System.Console.WriteLine(e);
                isOnline = false;
                races = await Classes.Rest.RetrieveRaces(isOnline, activity.Evt);
            }
            if (races.Any()){
                List<string> racesNameList = new List<string>();
                foreach (var race in races)
                {
                    racesNameList.Add(race.Title);
                }
                // The titles are built on this thread and copied into an array before the UI post
                // creates the adapter.
                string[] racesName = racesNameList.ToArray();
                activity.RunOnUiThread(() => {
                    ArrayAdapter<string> aaRaces = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, racesName);
                    raceSpinner.Adapter = aaRaces;
                });
                isRacesLoaded = true;
                // Only the loader that finds all three flags set reveals the filters, or keeps
                // them hidden when shouldHideFilters is set, and removes the progress bar.
                if(isRacesLoaded && isCatsLoaded && isCountriesLoaded) { 
                    activity.RunOnUiThread(() =>{
                        if(shouldHideFilters){
                            llFilters.Visibility=ViewStates.Gone;
                        }else{
                            llFilters.Visibility=ViewStates.Visible;
                        }
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }
                // Races are saved to the local database only when the first attempt succeeded
                // while connected.
                if(isOnline && races.Any()){
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, activity.Evt);
                }
            } else {
                activity.RunOnUiThread(() => {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarResults.Visibility = ViewStates.Gone;
                });
            }
            
        }

        /// <summary>
        /// Returns from the results list to the filter form by hiding every other panel.
        /// </summary>
        void BackToResultsLL_Click(object sender, EventArgs e)
        {
            llLoadingError.Visibility = ViewStates.Gone;
            llErrorNoResults.Visibility = ViewStates.Gone;
            llFilters.Visibility = ViewStates.Visible;
            llResults.Visibility = ViewStates.Gone;
            backToResultsLL.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// race is passed through to the category request; the threads started in OnViewCreated
        /// pass "full".
        /// </summary>
        async void SetupCatSpinner(string race)
        {
            isOnline = CrossConnectivity.Current.IsConnected;
            try
            {
                cats = await Rest.RetrieveCats(isOnline, activity.Evt, race);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e);
                isOnline = false;
                cats = await Rest.RetrieveCats(isOnline, activity.Evt, race);
            }
            if (cats.Any()){
                List<string> catsNameList = new List<string>();

                foreach (var cat in cats)
                {
                    // Known scratch ids get display names. "scratch" is named Scratch, and
                    // scratchH, scratchF and scratchMx take the mens, womens and mixte strings;
                    // any other category keeps its name.
                    if(cat.IdCat.Equals("scratch")){
                        cat.name = "Scratch";
                        cat.idCat = "scratch";
                    }

                    if(cat.IdCat.Equals("scratchH")){
                        cat.name = GetString(Resource.String.mens);
                        cat.idCat = "scratchH";
                    }else if (cat.IdCat.Equals("scratchF"))
                    {
                        cat.name = GetString(Resource.String.womens);
                        cat.idCat = "scratchF";
                    }
                    else if (cat.IdCat.Equals("scratchMx"))
                    {
                        cat.name = GetString(Resource.String.mixte);
                        cat.idCat = "scratchMx";
                    }

                    catsNameList.Add(cat.Name);
                }
                
                string[] catsName = catsNameList.ToArray();

                activity.RunOnUiThread(() => {
                    ArrayAdapter<string> aaCats = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, catsName);
                    catSpinner.Adapter = aaCats;
                });

                // The same last-finisher check as in the race loader.
                isCatsLoaded = true;
                if(isRacesLoaded && isCatsLoaded && isCountriesLoaded) { 
                    activity.RunOnUiThread(() => {
                        llFilters.Visibility=shouldHideFilters?ViewStates.Gone:ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }
                if(isOnline && cats.Any()){
                    // Categories are cached only when the first attempt succeeded while connected.
                    DroidServiceProvider.Instance.Database.UpdateCats(cats);
                }
            } else {
                activity.RunOnUiThread(() => {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarResults.Visibility = ViewStates.Gone;
                });
            }
        }

        /// <summary>
        /// Loads countries for the given race key and fills the country spinner. Unlike races and
        /// categories, an empty list is not treated as a loading error.
        /// </summary>
        async void SetupCountrySpinner(string race)
        {
            isOnline = CrossConnectivity.Current.IsConnected;
            try
            {
                countries = await Rest.RetrieveCountries(isOnline, activity.Evt, race);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                isOnline = false;
                countries = await Rest.RetrieveCountries(isOnline, activity.Evt, race);
            }
            if (countries.Any()){
                List<string> countriesNameList = new List<string>();

                foreach (var country in countries)
                {
                    // The "all" entry is shown with the localized country_all string; other
                    // countries keep their names.
                    if(country.IdCountry.Equals("all")){
                        country.name = GetString(Resource.String.country_all);
                    }
                    countriesNameList.Add(country.Name);
                }

                string[] countriesName = countriesNameList.ToArray();
                activity.RunOnUiThread(() => {
                    ArrayAdapter<string> aaCountries = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, countriesName);
                    countrySpinner.Adapter = aaCountries;
                });

                isCountriesLoaded = true;
                if(isRacesLoaded && isCatsLoaded && isCountriesLoaded) { 
                    activity.RunOnUiThread(() => {
                        llFilters.Visibility=shouldHideFilters?ViewStates.Gone:ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }

                if(isOnline && countries.Any()){
                    DroidServiceProvider.Instance.Database.UpdateCountries(countries);
                }
            } else {
                // With no countries, the country filter is hidden and noCountries makes
                // DisplayResults send "all". The loaded flag is still set, so the filters can
                // appear.
                noCountries=true;
                isCountriesLoaded = true;
                activity.RunOnUiThread(() => {
                    // View is the fragment's root view, looked up on the UI thread.
                    LinearLayout llCountryFilter = View.FindViewById<LinearLayout>(Resource.Id.llCountryFilter);
                    llCountryFilter.Visibility = ViewStates.Gone;
                });
                if(isRacesLoaded && isCatsLoaded && isCountriesLoaded) {
                    activity.RunOnUiThread(() => {
                        llFilters.Visibility=shouldHideFilters?ViewStates.Gone:ViewStates.Visible;
                        progressBarResults.Visibility = ViewStates.Gone;
                    });
                }

            }
        }

        /// <summary>
        /// If all three arguments are non-empty they are used as given. Otherwise the ids come from
        /// the selected spinner positions, with country "all" when the race had no countries.
        /// </summary>
        async void DisplayResults(string race = null, string category = null, string country = null)
        {
            // The progress bar stays visible while the fetch runs and is hidden again in the final
            // UI post.
            activity.RunOnUiThread(() =>{
                progressBarResults.Visibility = ViewStates.Visible;
            });

            string itemVisible;

            isOnline = CrossConnectivity.Current.IsConnected;
            ResultLt[] results;

            try
            {
                if(!string.IsNullOrEmpty(race) && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(country))
                {
                    results = await Rest.RetrieveResults(isOnline, category, race, country, activity.Evt);
                }
                else
                {
                    if(!noCountries){
                        // Indexes each list by its spinner's selected position, which relies on
                        // the loaders having filled both the lists and the spinners.
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, activity.Evt);
                    }else{
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all", activity.Evt);
                    }
                }
            }
            catch (Exception e)
            {
                // Repeats the same choice of request with isOnline false.
                System.Console.WriteLine(e);
                isOnline = false;

                if(!string.IsNullOrEmpty(race) && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(country)){
                    results = await Rest.RetrieveResults(isOnline, category, race, country, activity.Evt);
                }
                else
                {
                    if(!noCountries){
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, activity.Evt);
                    }else{
                        results = await Rest.RetrieveResults(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all", activity.Evt);
                    }
                }
            }


            // Non-empty results build a new adapter and layout manager for each search. An empty
            // array leads to the no-results or loading-error panel instead.
            if(results.Length!=0){

                itemVisible = "results";
                rvResults.HasFixedSize = true;
                resultsAdapter = new ResultsAdapter(results, activity);
                resultsAdapter.ItemClick += OnClickRunner;

                activity.RunOnUiThread(() =>{
                    rvResults.SetAdapter(resultsAdapter);
                });

                lmResults = new LinearLayoutManager(activity);
                activity.RunOnUiThread(() => {
                    rvResults.SetLayoutManager(lmResults);
                });

                // Online, the current local time is stored and the offline note is hidden. The key
                // order depends on the path: category scratch, race 12, country all and event 5
                // give lastUpdateResultsscratch12all5 with explicit arguments, but
                // lastUpdateResultsscratch125all from the spinners.
                if(isOnline){
                    var now = DateTime.Now.ToLocalTime();

                    ISharedPreferencesEditor editor = prefs.Edit();

                    if(!string.IsNullOrEmpty(race) && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(country)){
                        editor.PutString("lastUpdateResults" + category + race + country + activity.Evt.EvtId, now.ToString());
                    }
                    else if (string.IsNullOrEmpty(race) && string.IsNullOrEmpty(category) && string.IsNullOrEmpty(country) && !noCountries)
                    {
                        editor.PutString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + activity.Evt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, now.ToString());
                    }
                    else
                    {
                        editor.PutString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + activity.Evt.EvtId, now.ToString());
                    }

                    editor.Commit();

                    activity.RunOnUiThread(() => {
                        View.FindViewById<LinearLayout>(Resource.Id.llLastUpdateResult).Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    // Offline, the time saved under the matching key is read back. An empty string
                    // means no online fetch was stored, and the note is left as it is.
                    string lastUpdateResults;

                    if(!string.IsNullOrEmpty(race) && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(country)){
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + category + race + country + activity.Evt.EvtId, "");
                    }
                    else if (noCountries)
                    {
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + activity.Evt.EvtId, "");
                    }
                    else
                    {
                        lastUpdateResults = prefs.GetString("lastUpdateResults" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + activity.Evt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, "");
                    }

                    if(!lastUpdateResults.Equals(""))
                    {
                        activity.RunOnUiThread(() => {
                            View.FindViewById<LinearLayout>(Resource.Id.llLastUpdateResult).Visibility = ViewStates.Visible;
                            View.FindViewById<TextView>(Resource.Id.tvLastUpdateResult).Text = GetString(Resource.String.last_update) + " : " + lastUpdateResults;
                        });
                    } 
                }
                
            }else{
                itemVisible = "noResults";
            }

            // A single UI post decides the panels. With no results, a connection shows the
            // no-results panel and no connection shows the loading error; otherwise the list
            // replaces the filters and the back bar appears.
            activity.RunOnUiThread(() =>{
                progressBarResults.Visibility = ViewStates.Gone;

                if(itemVisible.Equals("noResults"))
                {
                    if(isOnline){
                        llErrorNoResults.Visibility = ViewStates.Visible;
                    }else{
                        llLoadingError.Visibility = ViewStates.Visible;
                    }

                    llResults.Visibility = ViewStates.Gone;

                    return;
                }

                llLoadingError.Visibility = ViewStates.Gone;
                llErrorNoResults.Visibility = ViewStates.Gone;
                llFilters.Visibility = ViewStates.Gone;
                llResults.Visibility = ViewStates.Visible;
                backToResultsLL.Visibility = ViewStates.Visible;
            });

            // Caches only results fetched online, passing the category id with them.
            if(isOnline && results.Any()){
                if(!string.IsNullOrEmpty(race) && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(country)){
                    DroidServiceProvider.Instance.Database.UpdateResults(category ,results);
                }
                else
                {
                    DroidServiceProvider.Instance.Database.UpdateResults(cats[catSpinner.SelectedItemPosition].IdCat, results);
                }
            }
        }

        /// <summary>
        /// doss is the clicked runner's bib as a string. It is parsed to int for the RunnerInfos
        /// extra, so a non-numeric value throws FormatException.
        /// </summary>
        void OnClickRunner (object sender, string doss)
        {

            Intent intent = new Intent(activity, typeof(RunnerInfos));
            intent.PutExtra("doss", int.Parse(doss));
            this.StartActivity(intent);
        }
    }
}
