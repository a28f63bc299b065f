/*
 * Lets the user pick a race and a category for the event named in the preferences, then shows the
 * runners of a chosen range with one column per point. OnCreate starts two threads that fill the
 * race and category spinners through Rest, retrying offline when the online call throws, and the
 * filter panel appears only after both lists have loaded. The show button starts DisplayProgress,
 * which fetches the runner lines, builds the column header from the first line and hands the lines
 * to ProgressAdapter. Each bound row runs a SetProgressPts task that reads that runner's points
 * from the local database and fills its cells. ProgressViewHolder reports row scrolls back through
 * the adapter to OnScroll, which keeps the header and all visible rows at the same horizontal
 * offset.
 */
using System;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Support.V7.Widget;
using System.Collections.Generic;
using Android.Support.V7.App;
using Android.Preferences;
using Android.Net;
using System.Linq;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Locked to portrait. Holds the loaded race and category lists and the view references that
    /// the worker threads and the adapter callbacks update.
    /// </summary>
    [Activity(Label = "Progress", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Progress : Android.Support.V7.App.AppCompatActivity
    {
        /// <summary>
        /// Path of the app's personal folder, resolved once when the activity is constructed.
        /// </summary>
        readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        /// <summary>
        /// Event looked up in OnCreate from the "evt" and "evtDate" preferences; passed to every
        /// Rest call and database update in this class.
        /// </summary>
        Evt selectedEvt;
        /// <summary>
        /// Filled by SetupRaceSpinner. The race spinner lists these titles in the same order, so
        /// its SelectedItemPosition indexes straight into this list.
        /// </summary>
        List<Race> races;
        /// <summary>
        /// Filled by SetupCatSpinner in the same order as the category spinner, so
        /// SelectedItemPosition indexes straight into it.
        /// </summary>
        List<Cat> cats;
        /// <summary>
        /// Set by the two setup threads; whichever finishes second sees both flags true and reveals
        /// the filters. A flag stays false when its list comes back empty, since that path shows
        /// the loading error instead.
        /// </summary>
        bool isRacesLoaded = false;
        bool isCatsLoaded = false;

        /// <summary>
        /// Created in DisplayProgress and read by OnScroll to find the visible rows.
        /// </summary>
        RecyclerView.LayoutManager lmProgress;
        ProgressAdapter progressAdapter;

        RecyclerView rvProgress;
        ProgressBar progressBar;
        LinearLayout llLoadingError;
        LinearLayout llErrorNoProgress;
        LinearLayout llProgress;
        LinearLayout llFilters;
        Spinner raceSpinner;
        Spinner catSpinner;
        HorizontalScrollView hsvPtsLabel;
        LinearLayout llPtsLabel;
        TextView tvFrom;
        TextView tvTo;

        /// <summary>
        /// Connectivity state written by both setup methods and read by DisplayProgress, so
        /// isOnline holds whatever the last writer left. It is forced to false after any failed
        /// online fetch.
        /// </summary>
        ConnectivityManager connectivityManager;
        NetworkInfo activeConnection;
        bool isOnline;

        /// <summary>
        /// Default shared preferences: source of the event keys and store of the "hintProgress"
        /// flag.
        /// </summary>
        ISharedPreferences prefs;
        /// <summary>
        /// Binds the views and a toolbar with an up arrow, loads the event, then starts the two
        /// spinner loads on separate threads so they run side by side and off the UI thread. The
        /// category list is requested with "full" rather than for a selected race.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Progress);

            rvProgress = FindViewById<RecyclerView>(Resource.Id.rvProgress);
            progressBar = FindViewById<ProgressBar>(Resource.Id.pbrProgress);
            llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            llErrorNoProgress = FindViewById<LinearLayout>(Resource.Id.llErrorNoProgress);
            llProgress = FindViewById<LinearLayout>(Resource.Id.llProgress);
            llFilters = FindViewById<LinearLayout>(Resource.Id.llFilters);
            raceSpinner = FindViewById<Spinner>(Resource.Id.raceSpinner);
            catSpinner = FindViewById<Spinner>(Resource.Id.catSpinner);
            hsvPtsLabel = FindViewById<HorizontalScrollView>(Resource.Id.hsvPtsLabel);
            llPtsLabel = FindViewById<LinearLayout>(Resource.Id.llPtsLabel);
            // The range fields are EditText inputs held as TextView references, which works
            // because EditText derives from TextView; their text gives the bounds of the requested
            // range.
            tvFrom = FindViewById<EditText>(Resource.Id.tvFrom);
            tvTo = FindViewById<EditText>(Resource.Id.tvTo);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.Title = GetString(Resource.String.Progress);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            // Both threads write shared fields; they touch views only through RunOnUiThread inside
            // the setup methods.
            Thread raceThread = new Thread(SetupRaceSpinner);
            raceThread.Start();
            Thread catThread = new Thread(() => SetupCatSpinner("full"));
            catThread.Start();

            FindViewById<Button>(Resource.Id.btnShowProgress).Click += delegate
            {
                // Hides the soft keyboard, when some view has focus, before anything is loaded.
                Android.Views.View view = this.CurrentFocus;
                if (view != null)
                {
                    Android.Views.InputMethods.InputMethodManager imm = (Android.Views.InputMethods.InputMethodManager)GetSystemService(Android.Content.Context.InputMethodService);
                    imm.HideSoftInputFromWindow(view.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
                }

                // Nothing happens unless both bounds are filled in.
                if (tvFrom.Text != "" && tvTo.Text != "")
                {
                    int from = int.Parse(tvFrom.Text);
                    int to = int.Parse(tvTo.Text);

                    // Ranges wider than 301 ask for confirmation first. From 1 to 400 gives 399
                    // and shows the warning; from 1 to 302 gives exactly 301 and loads straight
                    // away.
                    if ((to - from) > 301)
                    {
                        new Android.Support.V7.App.AlertDialog.Builder(this)
                        .SetTitle(Resource.String.Warning)
                        .SetMessage(Resource.String.TooMuchRunners)
                        .SetIcon(Resource.Drawable.warning)
                        .SetPositiveButton(Resource.String.OK, (senderAlert, args) =>
                        {
                            // Confirming runs the same steps as the else branch below; Cancel
                            // leaves everything as it was.
                            Thread progressThread = new Thread(DisplayProgress);
                            progressThread.Start();
                            // Subtitle reads as "race title - category name", taken from the
                            // spinner positions, so both lists must already be loaded.
                            SupportActionBar.Subtitle = races[raceSpinner.SelectedItemPosition].Title + " - " + cats[catSpinner.SelectedItemPosition].Name;
                        })
                        .SetNegativeButton(Resource.String.Cancel, (senderAlert, args) =>
                        {
                            //Cancel
                        }).Create().Show();
                    }
                    else
                    {
                        Thread progressThread = new Thread(DisplayProgress);
                        progressThread.Start();
                        SupportActionBar.Subtitle = races[raceSpinner.SelectedItemPosition].Title + " - " + cats[catSpinner.SelectedItemPosition].Name;
                    }
                }
            };
        }
        /// <summary>
        /// Inflates the menu that holds the filters toggle handled below.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.ProgressMenu, menu);
            return base.OnCreateOptionsMenu(menu);
        }
        /// <summary>
        /// The up arrow closes the activity and the filters item flips the filter panel between
        /// shown and gone. Any other item returns false, leaving it to default handling.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    this.Finish();
                    return true;
                case Resource.Id.filtersToggle:
                    // IsShown is also false when an ancestor is hidden, in which case this press
                    // makes the panel visible.
                    llFilters.Visibility = llFilters.IsShown ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the thread started in OnCreate. After the await the rest may continue on a pool
        /// thread, so every view change goes through RunOnUiThread.
        /// </summary>
        private async void SetupRaceSpinner()
        {
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            // Online only when an active network exists and reports itself connected.
            isOnline = ((activeConnection != null) && activeConnection.IsConnected);
            try
            {
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }
            catch(Exception e)
            {
                // A failure of the online attempt is logged and the request is repeated with
                // isOnline false, which also stays false for the later checks in this class.
                Console.WriteLine(e);
                isOnline = false;
                races = await Rest.RetrieveRaces(isOnline, selectedEvt);
            }
            // An empty list shows the loading error and hides the filters instead of filling the
            // spinner.
            if (races.Any())
            {
                // Titles are copied in list order so spinner positions line up with races.
                List<string> racesList = new List<string>();
                foreach (Race r in races)
                {
                    racesList.Add(r.Title);
                }
                string[] racesName = racesList.ToArray();
                RunOnUiThread(() => { raceSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, racesName); });

                // Lets whichever load finishes second reveal the filters and hide the progress
                // bar, whatever order the threads end in.
                isRacesLoaded = true;
                if (isRacesLoaded && isCatsLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = Android.Views.ViewStates.Visible;
                        progressBar.Visibility = Android.Views.ViewStates.Gone;
                    });
                }

                // Only a list that came from the online call is saved; after a fallback isOnline
                // is false and nothing is written.
                if (isOnline && races.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateRaces(races, selectedEvt);
                }
            }
            else
            {
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = Android.Views.ViewStates.Visible;
                    llFilters.Visibility = Android.Views.ViewStates.Gone;
                    progressBar.Visibility = Android.Views.ViewStates.Gone;
                });
            }
        }
        /// <summary>
        /// Same flow as SetupRaceSpinner, for categories; race is passed through to
        /// Rest.RetrieveCats unchanged.
        /// </summary>
        private async void SetupCatSpinner(string race)
        {
            connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            activeConnection = connectivityManager.ActiveNetworkInfo;
            isOnline = ((activeConnection != null) && activeConnection.IsConnected);
            try
            {
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                cats = await Rest.RetrieveCats(isOnline, selectedEvt, race);
            }
            if (cats.Any())
            {
                List<string> catsList = new List<string>();
                foreach (Cat c in cats)
                {
                    // The scratch ids get display labels: "scratch" gets the fixed text "Scratch"
                    // and the three suffixed ids get localized strings. The first check stands
                    // apart from the else-if chain, but no id can match both, so at most one label
                    // is set per category.
                    if (c.IdCat.Equals("scratch"))
                    {
                        c.name = "Scratch";
                    }
                    if (c.IdCat.Equals("scratchH"))
                    {
                        c.name = GetString(Resource.String.scratchM);
                    }
                    else if (c.IdCat.Equals("scratchF"))
                    {
                        c.name = GetString(Resource.String.scratchF);
                    }
                    else if (c.IdCat.Equals("scratchMx"))
                    {
                        c.name = GetString(Resource.String.scratchMx);
                    }
                    catsList.Add(c.Name);
                }
                string[] catsName = catsList.ToArray();
                RunOnUiThread(() => { catSpinner.Adapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, catsName); });

                isCatsLoaded = true;
                if (isRacesLoaded && isCatsLoaded)
                {
                    RunOnUiThread(() =>
                    {
                        llFilters.Visibility = Android.Views.ViewStates.Visible;
                        progressBar.Visibility = Android.Views.ViewStates.Gone;
                    });
                }

                // UpdateCats receives the same objects, so any label set in the loop above goes
                // into the database too.
                if (isOnline && cats.Any())
                {
                    DroidServiceProvider.Instance.Database.UpdateCats(cats);
                }
            }
            else
            {
                RunOnUiThread(() =>
                {
                    llLoadingError.Visibility = Android.Views.ViewStates.Visible;
                    llFilters.Visibility = Android.Views.ViewStates.Gone;
                    progressBar.Visibility = Android.Views.ViewStates.Gone;
                });
            }
        }
        /// <summary>
        /// Runs on a thread started by the show button. Fetches the lines for the selected race,
        /// category and range, with the same offline retry as the spinner loads, then builds the
        /// header, the adapter and the layout manager. The bounds are passed as the raw field text.
        /// </summary>
        private async void DisplayProgress()
        {
            RunOnUiThread(() => { progressBar.Visibility = Android.Views.ViewStates.Visible; });

            ProgressLine[] lines;
            try
            {
                // isOnline here is whatever the spinner loads left, so after one of their
                // fallbacks this request starts offline.
                lines = await Rest.RetrieveProgress(isOnline, selectedEvt, races[raceSpinner.SelectedItemPosition], cats[catSpinner.SelectedItemPosition], tvFrom.Text, tvTo.Text);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                lines = await Rest.RetrieveProgress(isOnline, selectedEvt, races[raceSpinner.SelectedItemPosition], cats[catSpinner.SelectedItemPosition], tvFrom.Text, tvTo.Text);
            }
            if (lines.Any())
            {
                //Display table heather
                int itemNb = 0;
                // Column labels come from the first runner's points, which assumes every line has
                // the same checkpoints in the same order. The labels of an earlier show are removed
                // first.
                RunOnUiThread(() => { llPtsLabel.RemoveAllViews(); });
                // One header cell per point of the first line, built like the row cells in
                // SetProgressPts so header and rows match in width.
                foreach (ProgressLinePt point in lines[0].PtList)
                {
                    TextView textView = new TextView(this);
                    string day = "";
                    // Day numbers map to weekday names starting on Saturday: 1 is Saturday, 2
                    // Sunday, up to 7 Friday. Any other number gives no day prefix.
                    switch (point.Day)
                    {
                        case 1:
                            day = GetString(Resource.String.Sat);
                            break;
                        case 2:
                            day = GetString(Resource.String.Sun);
                            break;
                        case 3:
                            day = GetString(Resource.String.Mon);
                            break;
                        case 4:
                            day = GetString(Resource.String.Tue);
                            break;
                        case 5:
                            day = GetString(Resource.String.Wed);
                            break;
                        case 6:
                            day = GetString(Resource.String.Thu);
                            break;
                        case 7:
                            day = GetString(Resource.String.Fri);
                            break;
                        default:
                            day = "";
                            break;
                    }
                    // The label is the day, a space and the time, or the day followed by "-" when
                    // the time is empty. Day 2 with time "10:15" gives the Sunday string plus "
                    // 10:15"; day 0 with an empty time gives just "-".
                    textView.Text = day + ((point.Time == "") ? "-" : " " + point.Time);
                    // Each column is 105 dp wide, converted to pixels for this screen; at a
                    // density of 2.0 that is 210 px.
                    int width = (int)Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 105, Resources.DisplayMetrics);
                    textView.LayoutParameters = new LinearLayout.LayoutParams(width, LinearLayout.LayoutParams.MatchParent);
                    textView.Gravity = Android.Views.GravityFlags.Center;
                    // Columns at odd indexes, the second, fourth and so on, are drawn in dark grey
                    // so that neighbouring columns alternate.
                    if ((itemNb % 2) != 0)
                    {
                        textView.SetTextColor(Resources.GetColor(Resource.Color.darkGrey));
                    }
                    itemNb++;
                    // Views are built on this worker thread and only attached on the UI thread;
                    // each post runs after the RemoveAllViews posted above, so the old labels are
                    // gone before the new ones arrive.
                    RunOnUiThread(() => { llPtsLabel.AddView(textView); });
                }
                // An empty result takes the else branch below, so itemVisible is always "lines"
                // here.
                string itemVisible = "lines";
                // A new adapter is made for each show, with the header scroll view passed in so
                // rows can copy its offset; the handlers are attached to this new instance.
                progressAdapter = new ProgressAdapter(lines, this, hsvPtsLabel);
                progressAdapter.ItemClick += OnClickRunner;
                progressAdapter.Scroll += OnScroll;
                RunOnUiThread(() => { rvProgress.SetAdapter(progressAdapter); });
                // Vertical list of rows, kept in a field so OnScroll can find the visible ones.
                lmProgress = new LinearLayoutManager(this);
                RunOnUiThread(() => {
                    rvProgress.SetLayoutManager(lmProgress);
                    FindViewById<LinearLayout>(Resource.Id.llHeatherProgress).Visibility = Android.Views.ViewStates.Gone;
                });
                RunOnUiThread(() =>
                {
                    progressBar.Visibility = Android.Views.ViewStates.Gone;

                    if (itemVisible.Equals("noResults"))
                    {
                        if (isOnline)
                        {
                            llErrorNoProgress.Visibility = Android.Views.ViewStates.Visible;
                        }
                        else
                        {
                            llLoadingError.Visibility = Android.Views.ViewStates.Visible;
                        }
                        llProgress.Visibility = Android.Views.ViewStates.Gone;
                    }
                    else
                    {
                        // Results hide both error panels and the filters and show the table.
                        llLoadingError.Visibility = Android.Views.ViewStates.Gone;
                        llErrorNoProgress.Visibility = Android.Views.ViewStates.Gone;
                        llFilters.Visibility = Android.Views.ViewStates.Gone;
                        llProgress.Visibility = Android.Views.ViewStates.Visible;

                        //Display a hint for the first time
                        if (prefs.GetString("hintProgress", "false") == "false")
                        {
                            // Android M and newer get a different hint text; only there does
                            // ProgressViewHolder report row scrolls through ScrollChange.
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                            {
                                new Android.Support.V7.App.AlertDialog.Builder(this)
                                    .SetTitle(Resource.String.Information)
                                    .SetMessage(Resource.String.Hint_progress_M)
                                    .SetIcon(Resource.Drawable.info)
                                    .SetPositiveButton("Ok", (senderAlert, args) => {
                                        var editor = prefs.Edit();
                                        editor.PutString("hintProgress", "true");
                                        editor.Commit();
                                    }).Create().Show();
                            }
                            else
                            {
                                new Android.Support.V7.App.AlertDialog.Builder(this)
                                    .SetTitle(Resource.String.Information)
                                    .SetMessage(Resource.String.Hint_progress)
                                    .SetIcon(Resource.Drawable.info)
                                    .SetPositiveButton("Ok", (senderAlert, args) => {
                                        var editor = prefs.Edit();
                                        editor.PutString("hintProgress", "true");
                                        editor.Commit();
                                    }).Create().Show();
                            }
                        }
                    }
                });
            }
            else
            {
                // No lines: an online request shows the no-progress message, an offline one the
                // loading error, and the table is hidden.
                RunOnUiThread(() =>
                {
                    progressBar.Visibility = Android.Views.ViewStates.Gone;
                    if (isOnline)
                    {
                        llErrorNoProgress.Visibility = Android.Views.ViewStates.Visible;
                    }
                    else
                    {
                        llLoadingError.Visibility = Android.Views.ViewStates.Visible;
                    }
                    llProgress.Visibility = Android.Views.ViewStates.Gone;
                });
            }
        }
        /// <summary>
        /// doss arrives as the string made in ProgressAdapter.OnClick and is parsed back to an int
        /// for the "doss" extra of RunnerInfos.
        /// </summary>
        private void OnClickRunner(object sender, string doss)
        {
            Intent intent = new Intent(this, typeof(RunnerInfos));
            intent.PutExtra("doss", int.Parse(doss));
            StartActivity(intent);
        }

        /// <summary>
        /// Receives a row's new horizontal offset and copies it to the header and to every visible
        /// row. Rows outside the visible range pick up the header offset when they are bound.
        /// </summary>
        private void OnScroll(object sender, int x)
        {
            hsvPtsLabel.ScrollX = x;

            LinearLayoutManager lmProgress = (LinearLayoutManager)this.lmProgress;

            // A position without a view makes the lookup throw; the error is logged and the
            // remaining positions still get x.
            int first = lmProgress.FindFirstVisibleItemPosition();
            int last = lmProgress.FindLastVisibleItemPosition();
            for (int i = first; i <= last; i++)
            {
                try
                {
                    lmProgress.FindViewByPosition(i).FindViewById<HorizontalScrollView>(Resource.Id.rowScrollView).ScrollX = x;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
    }

    /// <summary>
    /// Binds the runner lines to rows and forwards row clicks and scrolls as events: a click gives
    /// subscribers the runner's Doss as a string, a scroll gives the new ScrollX.
    /// </summary>
    public class ProgressAdapter : RecyclerView.Adapter
    {
        public event EventHandler<string> ItemClick;
        public event EventHandler<int> Scroll;
        ProgressLine[] mProgress;
        Android.Content.Context context;
        /// <summary>
        /// Holds only the most recently created or bound holder; each row's own work goes through
        /// the holder passed to SetProgressPts.
        /// </summary>
        ProgressViewHolder vh;
        /// <summary>
        /// Header scroll view, read on each bind so new rows start at the header's offset.
        /// </summary>
        HorizontalScrollView mainHsv;

        public ProgressAdapter(ProgressLine[] pProgress, Android.Content.Context pContext, HorizontalScrollView pMainHsv)
        {
            mProgress = pProgress;
            context = pContext;
            mainHsv = pMainHsv;
        }

        /// <summary>
        /// Rows report clicks and scrolls through the two private callbacks, which raise the public
        /// events.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
        {
            Android.Views.View itemView = Android.Views.LayoutInflater.From(parent.Context).
                    Inflate(Resource.Layout.progressrow, parent, false);
            vh = new ProgressViewHolder(itemView, OnClick, OnScroll);
            return vh;
        }
        /// <summary>
        /// Sets the row offset, starts a background load of that runner's points and fills the text
        /// columns; the point cells fill in later when the task finishes.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as ProgressViewHolder;
            vh.scrollView.ScrollX = mainHsv.ScrollX;
            // Points are read per runner by Evt, Race and Doss rather than taken from the line, so
            // each row's cells come from the database while the header comes from the first
            // fetched line.
            new SetProgressPts(mProgress[position].Evt, mProgress[position].Race, mProgress[position].Doss, vh, context, mainHsv, vh.progressBar, this, position).Execute();
            vh.clt.Text = mProgress[position].Doss.ToString();
            // Underlined since a tap on it opens RunnerInfos through ItemClick.
            vh.clt.PaintFlags = Android.Graphics.PaintFlags.UnderlineText;
            vh.firstName.Text = mProgress[position].FirstName;
            vh.lastName.Text = mProgress[position].LastName;
            vh.cat.Text = mProgress[position].Cat;
        }
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            base.OnViewRecycled(holder);
        }
        public override int ItemCount => mProgress.Length;

        /// <summary>
        /// position comes from AdapterPosition; the event is raised only when a handler is
        /// attached.
        /// </summary>
        void OnClick(int position)
        {
            if (ItemClick != null)
                ItemClick(this, mProgress[position].Doss.ToString());
        }
        void OnScroll(int x)
        {
            if (Scroll != null)
                Scroll(this, x);
        }
    }
    /// <summary>
    /// Loads one runner's points from the local database off the UI thread, then rebuilds that
    /// row's cells on the UI thread and aligns its scroll with the header.
    /// </summary>
    public class SetProgressPts : Android.OS.AsyncTask
    {
        string evt;
        string race;
        int doss;
        ProgressViewHolder vh;
        Android.Content.Context context;
        HorizontalScrollView mainHsv;
        ProgressBar progressBar;
        RecyclerView.Adapter adapter;
        int position;
        ProgressLinePt[] pts;
        public SetProgressPts(string pEvt, string pRace, int pDoss, ProgressViewHolder pVh, Android.Content.Context pContext, HorizontalScrollView pMainHsv, ProgressBar pProgressBar, RecyclerView.Adapter pAdapter, int pPosition)
        {
            evt = pEvt;
            race = pRace;
            doss = pDoss;
            vh = pVh;
            context = pContext;
            mainHsv = pMainHsv;
            progressBar = pProgressBar;
            adapter = pAdapter;
            position = pPosition;
        }
        protected override void OnPreExecute()
        {

        }
        /// <summary>
        /// Runs on an AsyncTask worker thread and stores the points in the pts field that
        /// OnPostExecute reads.
        /// </summary>
        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params)
        {
            try
            {
                pts = DroidServiceProvider.Instance.Database.GetProgressLinePt(evt, race, doss);
                // The bool is returned as the task result, but OnPostExecute does not use it. On
                // failure pts is left empty, so the row shows no cells.
                return true;
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                pts = new ProgressLinePt[0];
                return false;
            }
        }
        /// <summary>
        /// Runs on the UI thread. Old cells are cleared first because the holder may have shown
        /// another runner before being rebound.
        /// </summary>
        protected override void OnPostExecute(Java.Lang.Object result)
        {
            // The row's own progress bar is set visible here and hidden at the end of this same
            // method.
            progressBar.Visibility = Android.Views.ViewStates.Visible;
            vh.pts.RemoveAllViews();
            int itemNb = 0;
            foreach (ProgressLinePt point in pts)
            {
                TextView textView = new TextView(context);
                string day = "";
                // Same weekday mapping and label format as the header in Progress.DisplayProgress,
                // so cells read like their header labels.
                switch (point.Day)
                {
                    case 1:
                        day = context.GetString(Resource.String.Sat);
                        break;
                    case 2:
                        day = context.GetString(Resource.String.Sun);
                        break;
                    case 3:
                        day = context.GetString(Resource.String.Mon);
                        break;
                    case 4:
                        day = context.GetString(Resource.String.Tue);
                        break;
                    case 5:
                        day = context.GetString(Resource.String.Wed);
                        break;
                    case 6:
                        day = context.GetString(Resource.String.Thu);
                        break;
                    case 7:
                        day = context.GetString(Resource.String.Fri);
                        break;
                    default:
                        day = "";
                        break;
                }
                textView.Text = day + ((point.Time == "") ? "-" : " " + point.Time);
                // Same 105 dp width as the header columns, which keeps each cell under its label
                // while both scroll by the same ScrollX.
                int width = (int)Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 105, context.Resources.DisplayMetrics);
                textView.LayoutParameters = new Android.Views.ViewGroup.LayoutParams(width, Android.Views.ViewGroup.LayoutParams.MatchParent);
                textView.Gravity = Android.Views.GravityFlags.Center;
                if ((itemNb % 2) != 0)
                {
                    textView.SetTextColor(context.Resources.GetColor(Resource.Color.darkGrey));
                }
                itemNb++;
                vh.pts.AddView(textView);
            }
            // The scroll view is made visible once its cells exist.
            vh.scrollView.Visibility = Android.Views.ViewStates.Visible;
            vh.scrollView.ScrollX = mainHsv.ScrollX;
            // Assigning ScrollX can be clamped when the freshly added point views have not been
            // laid out yet, so the row may not match the header. In that case the offset is set
            // again once the row has been laid out.
            if(mainHsv.ScrollX != vh.scrollView.ScrollX)
            {
                vh.scrollView.Post(() => vh.scrollView.ScrollX = mainHsv.ScrollX);
            }

            progressBar.Visibility = Android.Views.ViewStates.Gone;
        }
    }
    /// <summary>
    /// Looks up a row's views once and wires the Doss cell's click and the row scroll to the
    /// adapter's callbacks.
    /// </summary>
    public class ProgressViewHolder : RecyclerView.ViewHolder
    {
        public TextView clt { get; private set; }
        public TextView firstName { get; private set; }
        public TextView lastName { get; private set; }
        public TextView cat { get; private set; }

        /// <summary>
        /// Container that SetProgressPts empties and refills with the point cells.
        /// </summary>
        public LinearLayout pts;

        public HorizontalScrollView scrollView;
        public ProgressBar progressBar;

        public ProgressViewHolder(Android.Views.View itemView, Action<int> clickListener, Action<int> scrollListener) : base(itemView)
        {
            clt = itemView.FindViewById<TextView>(Resource.Id.tvCLT);
            firstName = itemView.FindViewById<TextView>(Resource.Id.tvFirstName);
            lastName = itemView.FindViewById<TextView>(Resource.Id.tvLastName);
            cat = itemView.FindViewById<TextView>(Resource.Id.tvCat);
            pts = itemView.FindViewById<LinearLayout>(Resource.Id.llPts);
            scrollView = itemView.FindViewById<HorizontalScrollView>(Resource.Id.rowScrollView);
            progressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBar);

            // AdapterPosition is read at click time, so it reflects the row's current position
            // rather than the one it was created for.
            clt.Click += (sender, e) => clickListener(AdapterPosition);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // Each scroll change sends the row's ScrollX up through the adapter to
                // Progress.OnScroll, which moves the header and the other visible rows.
                scrollView.ScrollChange += (sender, e) => scrollListener(scrollView.ScrollX);
            }
            else
            {
                // This handler leaves the touch to the scroll view. On older devices a swipe on a
                // row moves only that row.
                scrollView.Touch += (sender, e) => { e.Handled = false; };
            }
        }
    }
}
