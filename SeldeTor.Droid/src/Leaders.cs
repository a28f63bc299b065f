/*
 * Shows an event's leader ranking, filtered by race, category and country, in a paged list.
 * OnCreate reads the event from the database using keys kept in shared preferences, then starts
 * three background threads that fill the race, category and country spinners through Rest. The
 * loaders share three loaded flags, so whichever one finishes last shows the filters and hides the
 * progress bar. If the intent supplies all three filters, DisplayLeaders runs at once and the
 * filters stay hidden; otherwise the submit button runs it with the spinner choices.
 * DisplayLeaders fetches the leaders, records or shows a last-update time, hands paged rows with
 * section headers to LeadersAdapter, and writes online results back to the database.
 * LeadersAdapter binds the rows into LeadersViewHolder and raises ItemClick with a Doss value,
 * which opens RunnerInfos.
 */
using System;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Preferences;

using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using System.Collections.Generic;


namespace SeldeTor.Droid
{
    [Activity(Label = "Leaders", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Leaders : AppCompatActivity
    {
        /// <summary>
        /// Loaded in OnCreate from the "evt" and "evtDate" preferences. It is passed to every Rest
        /// and database call, and its EvtId is part of every last-update preference key.
        /// </summary>
        Evt selectedEvt;

        /// <summary>
        /// Filled by the setup methods in the same order as their spinner adapters, so a spinner's
        /// SelectedItemPosition indexes straight into its list.
        /// </summary>
        List<Race> races;
        List<Cat> cats;
        List<Country> countries;

        LeadersAdapter leadersAdapter;
        RecyclerView.LayoutManager lmLeaders;
        RecyclerView rvLeaders;
        /// <summary>
        /// The full result of the last fetch. PrepareData exposes only a prefix of it, so paging
        /// never refetches.
        /// </summary>
        Leader[] leaders;
        /// <summary>
        /// Number of 15-row pages shown; for example, 2 means the first 30 leaders. The only change
        /// in this class is an increment in rvLeaders_scrollChange.
        /// </summary>
        int pagination = 1;

        ProgressBar progressBarLeaders;
        LinearLayout llLoadingError, llErrorNoResults, llLeaders;

        ISharedPreferences prefs;
        ConnectivityManager connectivityManager;
        NetworkInfo activeConnection;

        /// <summary>
        /// Shared and overwritten by all three loader threads and by DisplayLeaders. It is set to
        /// false after a failed fetch so that the retry passes false to Rest.
        /// </summary>
        bool isOnline = false;

        LinearLayout llFilters;

        Spinner raceSpinner,catSpinner,countrySpinner;

        /// <summary>
        /// Set when the country list comes back empty. DisplayLeaders then sends "all" as the
        /// country and uses last-update keys without a country part.
        /// </summary>
        bool noCountries = false;

        /// <summary>
        /// Set when the intent supplies all three filters, so the loaders keep the filter panel
        /// hidden when they finish.
        /// </summary>
        bool shouldHideFilters = false;

        /// <summary>
        /// Each flag is set by its own loader once it has a non-empty list, or by the country
        /// loader even when that list is empty. The submit handler and the filter reveal both wait
        /// for all three.
        /// </summary>
        bool isRacesLoaded = false;
        bool isCatsLoaded = false;
        bool isCountriesLoaded = false;

        /// <summary>
        /// Finish value that PrepareData and the adapter treat as finished. Any other value falls
        /// under the still-racing header.
        /// </summary>
        const int FINISHER = 1;
        const int IN_RACE = 0;

        /// <summary>
        /// Binds the views and loads the event, then either shows the leaders straight from the
        /// intent's filters or waits for the spinners and the submit button.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Leaders);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            rvLeaders = FindViewById<RecyclerView>(Resource.Id.rvLeaders);
            progressBarLeaders = FindViewById<ProgressBar>(Resource.Id.progressBarLeaders);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            llErrorNoResults = FindViewById<LinearLayout>(Resource.Id.llErrorNoResults);
            llLeaders = FindViewById<LinearLayout>(Resource.Id.llLeaders);
            llFilters = FindViewById<LinearLayout>(Resource.Id.llFilters);
            raceSpinner = FindViewById<Spinner>(Resource.Id.RaceSpinner);
            catSpinner = FindViewById<Spinner>(Resource.Id.CatsSpinner);
            countrySpinner = FindViewById<Spinner>(Resource.Id.CountrySpinner);
            // Empty defaults are passed when either preference key is missing.
            selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt",""), prefs.GetString("evtDate",""));

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar_leaders);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.Title = GetString(Resource.String.TheRanking);

            // Starts empty so that the array exists before any fetch has replaced it.
            leaders = new Leader[] { };

       
            // The direct path needs all three extras to be non-empty; a missing or empty one falls
            // back to the normal filter flow.
            if (Intent.Extras != null)
            {
                var race = Intent.GetStringExtra("race");
                var category = Intent.GetStringExtra("category");
                var country = Intent.GetStringExtra("country");

                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    shouldHideFilters = true;
                    // Runs on the UI thread, unlike the submit path. Its RunOnUiThread calls run
                    // inline until its first await.
                    DisplayLeaders(race, category, country);
                    llFilters.Visibility = ViewStates.Gone;
                }
            }

            // The three loaders run at the same time and can finish in any order, which is why
            // each one checks all three flags.
            new Thread(new ThreadStart(SetupRaceSpinner)).Start();
            // "full" is passed as the race argument for both the category and country lists.
            new Thread(new ThreadStart(() => SetupCatSpinner("full"))).Start();
            new Thread(new ThreadStart(() => SetupCountrySpinner("full"))).Start();
           
            FindViewById<Button>(Resource.Id.btnSubmit).Click += (s, a) => {
                // The filter item can show the button before the lists it reads have loaded.
                if (!isRacesLoaded || !isCatsLoaded || !isCountriesLoaded)
                    return;
                // Passing nulls makes DisplayLeaders read the race, category and country from the
                // spinner positions.
                new Thread(new ThreadStart(() => DisplayLeaders(null, null, null))).Start();
                // The subtitle is read from the spinner positions on the UI thread.
                SupportActionBar.Subtitle = races[raceSpinner.SelectedItemPosition].Title + " - " + cats[catSpinner.SelectedItemPosition].Name;
            };   
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Inflates the toolbar menu, which holds the filter toggle item.
            MenuInflater.Inflate(Resource.Menu.toolbar_leaders, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Home closes the screen and the filter item toggles the filter panel; other items are
        /// reported as not handled here.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.filtre:
                    // IsShown is true only when the panel and all of its ancestors are visible, so
                    // a shown panel becomes Gone and a hidden one becomes Visible.
                    llFilters.Visibility = llFilters.IsShown ? ViewStates.Gone : ViewStates.Visible;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks connectivity, fetches the races, and falls back to an offline retry if the fetch
        /// throws. It then fills the race spinner or shows the loading error.
        /// </summary>
        private async void SetupRaceSpinner()
        {
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            // If the online fetch throws, isOnline is cleared and the same call is repeated with
            // false. The retry itself is not wrapped.
            try
            {
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                this.isOnline = false;
               races = await Rest.RetrieveRaces(this.isOnline, selectedEvt);
            }

            // An empty list shows the loading error and leaves isRacesLoaded false, so the submit
            // button stays inert.
            if (races.Any())
            {
                List<string> RacesNameList = new List<string>();

                foreach (Race race in races)
                {
                    RacesNameList.Add(race.Title);
                }

                string[] racesName = RacesNameList.ToArray();

                RunOnUiThread(() => {
                    raceSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleListItem1, racesName);
                });
                isRacesLoaded = true;

                // Only the loader that finds all three flags set reveals the filters, and even
                // then only when they are not meant to stay hidden.
                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarLeaders.Visibility = ViewStates.Gone;
                    });
                }

                // Only results fetched while online are written back to the database.
                if (isOnline && races.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, selectedEvt);
                }
            }
            else
            {
                RunOnUiThread(() => {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarLeaders.Visibility = ViewStates.Gone;
                });
            }
        }

        /// <summary>
        /// Same connectivity, fetch and retry pattern as SetupRaceSpinner. The race argument is
        /// forwarded to Rest.RetrieveCats and is "full" from OnCreate.
        /// </summary>
        private async void SetupCatSpinner(string race)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                this.isOnline = false;
                cats = await Rest.RetrieveCats(this.isOnline, selectedEvt, race);
            }

            if (cats.Any())
            {
                List<string> CatListName = new List<string>();

                // Gives localized display names to the known scratch ids and leaves every other
                // category name unchanged. For example, id "scratchF" gets the LabelScratchWomen
                // string.
                foreach (Cat cat in cats)
                {
                    if (cat.IdCat.Equals("scratch"))
                    {
                        cat.name = "Scratch";
                        cat.idCat = "scratch";                    
                    }
                    // This chain is separate from the "scratch" check above, so an id is matched
                    // by at most one of the four rename branches.
                    if (cat.IdCat.Equals("scratchH"))
                    {
                        cat.name = GetString(Resource.String.LabelScratchMen);
                        cat.idCat = "scratchH";
                    }
                    else if (cat.IdCat.Equals("scratchF"))
                    {
                        cat.name = GetString(Resource.String.LabelScratchWomen);
                        cat.idCat = "scratchF";
                    }
                    else if (cat.IdCat.Equals("scratchMx"))
                    {
                        cat.name = GetString(Resource.String.LabelScratchMx);
                        cat.idCat = "scratchMx";
                    }
                    // One entry per category keeps spinner position i aligned with cats[i].
                    CatListName.Add(cat.Name);
                }

                string[] catsName = CatListName.ToArray();

                RunOnUiThread(() => {
                    catSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleListItem1, catsName);
                });

                isCatsLoaded = true;

                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarLeaders.Visibility = ViewStates.Gone;
                    });
                }

                // Online results update the stored categories.
                if (isOnline && cats.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateCats(cats);
                }
            }
            else
            {
                // No categories means there is nothing to filter by, so the loading error replaces
                // the filters.
                RunOnUiThread(() => {
                    llLoadingError.Visibility = ViewStates.Visible;
                    llFilters.Visibility = ViewStates.Gone;
                    progressBarLeaders.Visibility = ViewStates.Gone;
                });
            }
        }

        /// <summary>
        /// Same pattern as the other loaders, except that an empty result is not treated as an
        /// error.
        /// </summary>
        private async void SetupCountrySpinner(string race)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                countries = await Rest.RetrieveCountries(isOnline, selectedEvt,race);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                this.isOnline = false;
                countries = await Rest.RetrieveCountries(this.isOnline, selectedEvt, race);
            }

            if (countries.Any())
            {
                List<string> CountryListName = new List<string>();

                foreach (Country country in countries)
                {
                    // The entry with id "all" shows the localized LabelCountry text instead of its
                    // own name.
                    if (country.IdCountry.Equals("all"))
                    {
                        country.name = GetString(Resource.String.LabelCountry);
                    }
                    CountryListName.Add(country.Name);
                }

                string[] countriesName = CountryListName.ToArray();

                RunOnUiThread(() => {
                    countrySpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleListItem1, countriesName);
                });

                isCountriesLoaded = true;

                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarLeaders.Visibility = ViewStates.Gone;
                    });
                }

                // Online results update the stored countries.
                if (isOnline && countries.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateCountries(countries);
                }
            }
            else //dans le cas ou le json ne contient pas les pays, on met un booléen a true
            {
                // Marking countries as loaded lets the other two loaders still reveal the filters;
                // the country row is removed instead.
                noCountries = true;
                isCountriesLoaded = true;
                RunOnUiThread(() => {
                    FindViewById<LinearLayout>(Resource.Id.llCountry).Visibility = ViewStates.Gone;
                });

                if (isRacesLoaded && isCatsLoaded && isCountriesLoaded)
                {
                    RunOnUiThread(() => {
                        llFilters.Visibility = shouldHideFilters ? ViewStates.Gone : ViewStates.Visible;
                        progressBarLeaders.Visibility = ViewStates.Gone;
                    });
                }
            }
        }

        /// <summary>
        /// Fetches leaders either from explicit arguments (all three non-empty) or from the spinner
        /// positions, then chooses which panel to show and stores or reports the update time.
        /// </summary>
        private async void DisplayLeaders(string race = null, string category = null, string country = null)
        {
            // Set to "results" or "noResults" after the fetch, and read in the final UI update to
            // pick a panel.
            string itemVisible;
            RunOnUiThread(() => {
                progressBarLeaders.Visibility = ViewStates.Visible;
            });

            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = activeConnection != null && activeConnection.IsConnected;

            try
            {
                // Spinner positions index into races, cats and countries. When noCountries is set,
                // "all" is sent as the country because countries is empty.
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    leaders = await Rest.RetrieveLeaders(isOnline, category, race, country, selectedEvt);
                }
                else if (noCountries == false)
                {
                    leaders = await Rest.RetrieveLeaders(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, selectedEvt);
                }
                else
                {
                    leaders = await Rest.RetrieveLeaders(isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all",selectedEvt);
                }
            }
            catch (Exception e)
            {
                // The retry repeats the same three-way choice with isOnline false. The middle
                // branch also requires all arguments to be empty, which matches the shown submit
                // call.
                Console.WriteLine(e);
                this.isOnline = false;

                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    leaders = await Rest.RetrieveLeaders(this.isOnline, category, race, country, selectedEvt);
                }
                else if (String.IsNullOrEmpty(race) && String.IsNullOrEmpty(category) && String.IsNullOrEmpty(country) && noCountries == false)
                {
                    leaders = await Rest.RetrieveLeaders(this.isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, countries[countrySpinner.SelectedItemPosition].IdCountry, selectedEvt);
                }
                else
                {
                    leaders = await Rest.RetrieveLeaders(this.isOnline, cats[catSpinner.SelectedItemPosition].IdCat, races[raceSpinner.SelectedItemPosition].Id, "all", selectedEvt);
                }
            }

            // An empty array leads to the no-results or loading-error panel below.
            if (leaders.Length != 0)
            {
                itemVisible = "results";

                RunOnUiThread(() =>
                {
                    // The adapter and layout manager are rebuilt for every fetch, so old rows
                    // never mix with new ones.
                    rvLeaders.HasFixedSize = true;
                    leadersAdapter = new LeadersAdapter(PrepareData(leaders), this);
                    leadersAdapter.ItemClick += OnClickRunner;

                    rvLeaders.SetAdapter(leadersAdapter);
                    lmLeaders = new LinearLayoutManager(this);
                    rvLeaders.SetLayoutManager(lmLeaders);

                    if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                    {
                        // Removing the handler before adding it keeps exactly one scroll handler
                        // attached across repeated fetches.
                        rvLeaders.ScrollChange -= rvLeaders_scrollChange;
                        rvLeaders.ScrollChange += rvLeaders_scrollChange;
                    }

                });


                // Online, the current local time is stored under a key made of category id, race
                // id, EvtId and, for the spinner path with countries, the country id. For example,
                // "scratchH", "12", "5" and "all" give "lastUpdateLeadersscratchH125all".
                if (isOnline)
                {
                    DateTime date = DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor editor = prefs.Edit();

                    if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                    {
                        // The explicit-argument key has no country part, so the offline read below
                        // uses the same shape.
                        editor.PutString("lastUpdateLeaders" + category + race + selectedEvt.EvtId, date.ToString());
                    }
                    else if (String.IsNullOrEmpty(race) && String.IsNullOrEmpty(category) && String.IsNullOrEmpty(country) && noCountries == false)
                    {
                        editor.PutString("lastUpdateLeaders" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, date.ToString());
                    }
                    else
                    {
                        editor.PutString("lastUpdateLeaders" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId, date.ToString());
                    }
                    // Commit writes the preference before returning. The last-update row is then
                    // hidden because the data is fresh.
                    editor.Commit();
                    RunOnUiThread(() => {
                        FindViewById<LinearLayout>(Resource.Id.llLastUpdate).Visibility = ViewStates.Gone;
                    });

                }
                else
                {
                    // Offline, the same key shapes are read back, so a stored time is shown only
                    // for the exact filter combination it was saved under.
                    string lastUpdateLeaders;

                    if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                    {
                        lastUpdateLeaders = prefs.GetString("lastUpdateLeaders" + category + race + selectedEvt.EvtId, "");
                    }
                    else
                    {
                        // With noCountries set, the key drops the country id, matching the shape
                        // written when online.
                        lastUpdateLeaders = noCountries ? prefs.GetString("lastUpdateLeaders" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id +  selectedEvt.EvtId, "") : prefs.GetString("lastUpdateLeaders" + cats[catSpinner.SelectedItemPosition].IdCat + races[raceSpinner.SelectedItemPosition].Id + selectedEvt.EvtId + countries[countrySpinner.SelectedItemPosition].IdCountry, "");
                    }

                    // The empty default means no time was ever saved for this key, and the row is
                    // left as it was.
                    if (!lastUpdateLeaders.Equals(""))
                    {
                        RunOnUiThread(() => {
                            FindViewById<LinearLayout>(Resource.Id.llLastUpdate).Visibility = ViewStates.Visible;
                            FindViewById<TextView>(Resource.Id.tvLastUpdate).Text = GetString(Resource.String.LastUpdate) + " : " + lastUpdateLeaders;
                        });
                    }
                }
            }
            else
            {
                itemVisible = "noResults";
            }

            // No results while online shows the no-results panel and offline shows the loading
            // error; results show the list and collapse the filters.
            RunOnUiThread(() => {
                progressBarLeaders.Visibility = ViewStates.Gone;

                if (itemVisible.Equals("noResults"))
                {
                    if (isOnline)
                    {
                        llErrorNoResults.Visibility = ViewStates.Visible;
                        llLoadingError.Visibility = ViewStates.Gone;
                        llLeaders.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        llLoadingError.Visibility = ViewStates.Visible;
                        llErrorNoResults.Visibility = ViewStates.Gone;
                        llLeaders.Visibility = ViewStates.Gone;
                    }
                    
                }
                else
                {
                    llLoadingError.Visibility = ViewStates.Gone;
                    llErrorNoResults.Visibility = ViewStates.Gone;
                    llFilters.Visibility = ViewStates.Gone;
                    llLeaders.Visibility = ViewStates.Visible;
                }
            });

            // Leaders are saved under the category id, taken from the arguments or from the
            // category spinner.
            if (isOnline && leaders.Any())
            {
                if (!String.IsNullOrEmpty(race) && !String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(country))
                {
                    DroidServiceProvider.Instance.Database.UpdateLeaders(category, leaders);
                }
                else
                {
                    DroidServiceProvider.Instance.Database.UpdateLeaders(cats[catSpinner.SelectedItemPosition].IdCat, leaders);
                }
            }
        }

        /// <summary>
        /// Fires on every scroll. When the list cannot scroll further down but can scroll up (at
        /// the bottom of a list taller than the screen), it adds a page and rebuilds the rows.
        /// </summary>
        private void rvLeaders_scrollChange(object sender, View.ScrollChangeEventArgs e)
        {
            if (!rvLeaders.CanScrollVertically(1) && rvLeaders.CanScrollVertically(-1))
            {
                // For example, with 40 leaders: page 1 shows 15, page 2 shows 30, and page 3 shows
                // all 40. Further increments leave the rows unchanged because Take caps at the
                // array length.
                pagination++;
                leadersAdapter.mLeaders = PrepareData(leaders);
                // Rebinds every visible row, since the header and leader rows are rebuilt from
                // scratch.
                leadersAdapter.NotifyDataSetChanged();
            }
        }

        //prepare leader list for recyclerview
        private Leader[] PrepareData(Leader[] pLeaders)
        {
            List<Leader> rows = new List<Leader>();

            // Takes the first pagination*15 leaders; for example, pagination 1 gives at most 15.
            var leaderslist = pLeaders.Take(pagination * 15);

            // GroupBy keeps groups in order of first appearance and keeps each group's original
            // order. So 10 finishers followed by 5 runners still racing give a header, 10 rows, a
            // header and 5 rows: 17 rows in all.
            var groupByFinisher = leaderslist.GroupBy(l => l.Finish);

            foreach (var finishGroup in groupByFinisher)
            {
                // Header rows are Leader objects built from "header" and the section label.
                // LeadersAdapter treats rows whose Type is "header" as section titles and shows
                // their FirstName.
                Leader header = new Leader("header", finishGroup.First().Finish == FINISHER ? this.Resources.GetString(Resource.String.LabelFinisher) : this.Resources.GetString(Resource.String.LabelStillRacing));
                rows.Add(header);
                foreach (Leader leader in finishGroup)
                {
                    rows.Add(leader);
                }
            }
            return rows.ToArray();
        }

        private void OnClickRunner(object sender, string doss)
        {
            Intent openRunnerInfos = new Intent(this, typeof(RunnerInfos));
            // The adapter sends Doss.ToString(), so the parse turns it back into the int passed as
            // the "doss" extra.
            openRunnerInfos.PutExtra("doss", Int32.Parse(doss));


            this.StartActivity(openRunnerInfos);
        }
    }

    /// <summary>
    /// Binds a mixed array of section-header rows and leader rows into one row layout by toggling
    /// its header and runner sub-layouts.
    /// </summary>
    public class LeadersAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Public so that the activity can swap in more rows when paging, followed by
        /// NotifyDataSetChanged.
        /// </summary>
        public Leader[] mLeaders;
        Context context;
        /// <summary>
        /// Scratch reference that is reassigned in both OnCreateViewHolder and OnBindViewHolder; it
        /// carries no state between calls.
        /// </summary>
        LeadersViewHolder vh;

        //event handler for onclick
        public event EventHandler<string> ItemClick;

        public LeadersAdapter(Leader[] pLeader, Context pContext)
        {
            mLeaders = pLeader;
            context = pContext;
        }

        //create and fill the view
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // attachToRoot is false because the RecyclerView attaches the row view itself.
            View itemView = Android.Views.LayoutInflater.From(parent.Context).
                        Inflate(Resource.Layout.LeadersRowView, parent, false);

            // OnClick is handed to the holder so that a tap reports the row's adapter position
            // back here.
            vh = new LeadersViewHolder(itemView, OnClick);
            return vh;
        }

        /// <summary>
        /// Holders are reused for both kinds of row, so each branch sets the visibility of both
        /// sub-layouts.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Both stay empty when a day number is outside 1 to 7.
            string lastDayPoint = "", nextDayPoint = "";

            vh = holder as LeadersViewHolder;

            if (mLeaders[position].Type == "header")
            {
                vh.RunnerLL.Visibility = ViewStates.Gone;

                vh.HeaderTV.Text = mLeaders[position].FirstName;

                vh.HeaderLL.Visibility = ViewStates.Visible;
            }
            else
            {
                // LastDay 1 to 7 maps Monday to Sunday; for example, 3 gives the LabelWednesday
                // string.
                switch (mLeaders[position].LastDay)
                {
                    case 1:
                        lastDayPoint = context.GetString(Resource.String.LabelMonday);
                        break;
                    case 2:
                        lastDayPoint = context.GetString(Resource.String.LabelTuesday);
                        break;
                    case 3:
                        lastDayPoint = context.GetString(Resource.String.LabelWednesday);
                        break;
                    case 4:
                        lastDayPoint = context.GetString(Resource.String.LabelThurday);
                        break;
                    case 5:
                        lastDayPoint = context.GetString(Resource.String.LabelFriday);
                        break;
                    case 6:
                        lastDayPoint = context.GetString(Resource.String.LabelSaturday);
                        break;
                    case 7:
                        lastDayPoint = context.GetString(Resource.String.LabelSunday);
                        break;
                }

                nextDayPoint = "";
                // Same 1 to 7 mapping for NextDay.
                switch (mLeaders[position].NextDay)
                {
                    case 1:
                        nextDayPoint = context.GetString(Resource.String.LabelMonday);
                        break;
                    case 2:
                        nextDayPoint = context.GetString(Resource.String.LabelTuesday);
                        break;
                    case 3:
                        nextDayPoint = context.GetString(Resource.String.LabelWednesday);
                        break;
                    case 4:
                        nextDayPoint = context.GetString(Resource.String.LabelThurday);
                        break;
                    case 5:
                        nextDayPoint = context.GetString(Resource.String.LabelFriday);
                        break;
                    case 6:
                        nextDayPoint = context.GetString(Resource.String.LabelSaturday);
                        break;
                    case 7:
                        nextDayPoint = context.GetString(Resource.String.LabelSunday);
                        break;
                }

                // Clt is shown followed by a degree sign.
                vh.RankingTextView.Text = mLeaders[position].Clt + "°";
                // For example, LastPt "CP4", LastDay 6 and LastTime "14:32" give "CP4 - " followed
                // by the Saturday label and " 14:32".
                vh.LastPointTextView.Text = mLeaders[position].LastPt + " - " + lastDayPoint + " " + mLeaders[position].LastTime;

                if (String.IsNullOrEmpty(mLeaders[position].TeamName))
                {
                    vh.RunnerNameTextView.Text = $"{mLeaders[position].FirstName} {mLeaders[position].LastName} - {mLeaders[position].Doss}";
                    // Clears teammate rows left behind when this holder last showed a team.
                    vh.TeammatesLL.RemoveAllViews();

                }
                else
                {

                    char charSeparators = ',';
                    // FirstName and LastName hold comma-separated lists aligned by index, so
                    // LastName needs at least as many entries as FirstName.
                    string[] firstNameSplitted = mLeaders[position].FirstName.Split(charSeparators);
                    string[] lastNameSplitted = mLeaders[position].LastName.Split(charSeparators);

                    vh.RunnerNameTextView.Text = $"{mLeaders[position].TeamName} - {mLeaders[position].Doss}";
                    vh.RunnerNameTextView.Text = mLeaders[position].TeamName;

                    // Old teammate views are removed before the new ones are added, because the
                    // holder may be reused.
                    vh.TeammatesLL.RemoveAllViews();

                    // Adds one centered line per first-name and last-name pair, stopping before
                    // the last split entry. For example, "Ann,Bob," splits into three entries and
                    // yields Ann and Bob.
                    for(int lastIndex = firstNameSplitted.Length-1, i = 0; i< lastIndex; i++)
                    {
                        TextView tv = new TextView(context);
                        tv.Gravity = GravityFlags.Center;
                        tv.Text = firstNameSplitted[i] + " " + lastNameSplitted[i];
                        vh.TeammatesLL.AddView(tv);
                    }
                }

                // Prefers the next point and its time. Without one, it shows the finisher label
                // when Finish is 1 and the pending label otherwise.
                if (mLeaders[position].NextPt != "")
                    vh.NextPointTextView.Text = mLeaders[position].NextPt + " - " + nextDayPoint + " " + mLeaders[position].NextTime;

                else if (mLeaders[position].Finish == 1)
                    vh.NextPointTextView.Text = context.GetString(Resource.String.LabelFinisher);

                else
                    vh.NextPointTextView.Text = context.GetString(Resource.String.LabelPending);

                vh.CountryTextView.Text = mLeaders[position].Country;

                vh.CatTextView.Text = mLeaders[position].Cat;
                // Only finishers show a time; everyone else shows the still-racing label.
                if (mLeaders[position].Finish == 1)
                {
                    vh.RunningTimeTextView.Text = mLeaders[position].Tps;
                }
                else
                {
                    vh.RunningTimeTextView.Text = context.Resources.GetString(Resource.String.LabelStillRacing);
                }

                vh.RunnerLL.Visibility = ViewStates.Visible;
                vh.HeaderLL.Visibility = ViewStates.Gone;
            }
        }

        public override int ItemCount
        {
            // Counts header rows as well as leader rows.
            get { return mLeaders.Length; }
        }

        void OnClick(int position)
        {
            // Taps on header rows are ignored, and only a leader's Doss is sent, as a string.
            if (mLeaders[position].Type != "header")
                ItemClick?.Invoke(this, mLeaders[position].Doss.ToString());
        }

    }

    /// <summary>
    /// Looks up every row view once at construction and forwards taps on the row to the adapter's
    /// listener.
    /// </summary>
    public class LeadersViewHolder : RecyclerView.ViewHolder
    {
        public LinearLayout RunnerLL { get; private set; }
        public LinearLayout HeaderLL { get; private set; }
        public LinearLayout TeammatesLL;
        public TextView HeaderTV { get; private set; }
        public TextView RankingTextView { get; private set; }
        public TextView CatTextView { get; private set; }
        public TextView RunnerNameTextView { get; private set; }
        public TextView CountryTextView { get; private set; }
        public TextView RunningTimeTextView { get; private set; }
        public TextView NextPointTextView { get; private set; }
        public TextView LastPointTextView { get; private set; }

        public LeadersViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            RunnerLL = itemView.FindViewById<LinearLayout>(Resource.Id.llRunner);
            HeaderLL = itemView.FindViewById<LinearLayout>(Resource.Id.llHeader);
            HeaderTV = itemView.FindViewById<TextView>(Resource.Id.tvHeader);
            RankingTextView = itemView.FindViewById<TextView>(Resource.Id.rankingRun);
            CatTextView = itemView.FindViewById<TextView>(Resource.Id.catRun);
            RunnerNameTextView = itemView.FindViewById<TextView>(Resource.Id.nameRun);
            CountryTextView = itemView.FindViewById<TextView>(Resource.Id.countryRun);
            RunningTimeTextView = itemView.FindViewById<TextView>(Resource.Id.timeRun);
            NextPointTextView = itemView.FindViewById<TextView>(Resource.Id.nextPointRun);
            LastPointTextView = itemView.FindViewById<TextView>(Resource.Id.lastPointRun);
            TeammatesLL = itemView.FindViewById<LinearLayout>(Resource.Id.llTeammates);



            // AdapterPosition is read at tap time, so the reported position follows later data
            // changes.
            itemView.Click += (sender, e) => listener(AdapterPosition);
        }
    }
}
