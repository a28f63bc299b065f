/*
 * Lets the user search the runners of the current event and follow them as favourites, showing the
 * search results in a list and the followed runners as chips. Each change to the search box starts
 * a worker thread that calls Rest.RetrieveRunners, and only the newest search shows its results.
 * Tapping a result calls AddFav and tapping a chip calls RemoveFriend. Both change the shared favs
 * list and the local database, and also the server when the user is logged in, on background
 * threads that post view changes back through RunOnUiThread. The isProcessingFav flag lets only
 * one add or remove run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Views.Animations;
using Android.Widget;
using SeldeTor.Droid;
using Console = System.Console;
using Debug = System.Diagnostics.Debug;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using Fragment = Android.Support.V4.App.Fragment;
using Java.Util;
using SearchView = Android.Support.V7.Widget.SearchView;
using System.Threading;
using Android.Preferences;
using static Android.Views.ViewAnimationUtils;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Binds a list of runners to fav_tile_simple tiles and raises ItemClick with the runner at the
    /// tapped position. The list is kept by reference, so later changes to it show only after the
    /// owner notifies the adapter.
    /// </summary>
    public class FavsAdapterSimple : RecyclerView.Adapter
    {
        private Context context;

        private List<Runner> mRunners;

        /// <summary>
        /// Reassigned in both OnCreateViewHolder and OnBindViewHolder before any use, so it carries
        /// no state from one call to the next.
        /// </summary>
        private FavsViewHolderSimple vh;

        public event EventHandler<Runner> ItemClick;

        private string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        public FavsAdapterSimple(Context pContext, List<Runner> pRunners)
        {
            context = pContext;
            this.mRunners = pRunners;
        }

        /// <summary>
        /// Inflates the tile without attaching it, since RecyclerView attaches it itself. The
        /// holder's click is wired to OnClick, which turns the position into a runner.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.fav_tile_simple, parent, false);

            vh = new FavsViewHolderSimple(itemView, OnClick);
            return vh;
        }

        /// <summary>
        /// Holders are recycled, so every view whose visibility depends on the data is set in each
        /// branch. A holder last used for a team would otherwise keep its member rows visible for a
        /// single runner.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as FavsViewHolderSimple;
            // A runner with a null City has no details stored (only its bib), so its tile is hidden
            // rather than bound; a recycled holder is shown again for the next runner.
            if (mRunners[position].City == null)
            {
                vh.ItemView.Visibility = ViewStates.Gone;
                return;
            }
            vh.ItemView.Visibility = ViewStates.Visible;

            vh.doss.Text = mRunners[position].Doss.ToString();
            vh.cat.Text = mRunners[position].Cat;
            vh.race.Text = mRunners[position].Race;

            // Check CLUB
            if(mRunners[position].Club.Equals("") || mRunners[position].Club.Equals(" - ") || mRunners[position].Club.Equals("-") || mRunners[position].Club.Equals("X"))
            {

                // Reached for an empty club or for one of the placeholders " - ", "-" or "X". Club
                // is dereferenced by the check, so it must not be null.
                vh.club.Visibility = ViewStates.Gone;
            }
            else
            {
                vh.club.Text = mRunners[position].Club;
                vh.club.Visibility = ViewStates.Visible;
            }

            // Check COUNTRY
            if(mRunners[position].Country.Equals(""))
            {
                // Only the empty string hides the country; unlike the club, no placeholders are
                // recognised. Country must not be null.
                vh.country.Visibility = ViewStates.Gone;
            }
            else {
                vh.country.Text = mRunners[position].Country;
                vh.country.Visibility = ViewStates.Visible;
            }

            // A runner with a TeamName is shown as a team. FirstName and LastName hold
            // comma-separated member names, matched by index, each name followed by a comma
            // ("A,B,"), so the split has one empty part after the last member. Up to four members
            // are listed, each row shown only when there are more split parts than that row's
            // index plus one. For example, "A,B," yields rows 1 and 2.
            if (mRunners[position].TeamName != null)
            {
                char c = ',';
                var firstNames = mRunners[position].FirstName.Split(c);
                var lastNames = mRunners[position].LastName.Split(c);
                vh.firstName.Text = mRunners[position].TeamName;
                // The team branch hides the club even if the club check above made it visible. The
                // single-runner branch keeps what the club check decided.
                vh.lastName.Visibility = ViewStates.Gone;
                vh.club.Visibility = ViewStates.Gone;

                // The first member row is always shown, because Split returns at least one part
                // even for an empty string.
                vh.firstName1.Text = "- " + firstNames[0];
                // lastNames is read with the same index as firstNames, so LastName must split into
                // at least as many parts as FirstName.
                vh.lastName1.Text = lastNames[0];
                vh.firstName1.Visibility = ViewStates.Visible;
                vh.lastName1.Visibility = ViewStates.Visible;

                // Rows 2 to 4 are hidden first and reopened below as the part count allows, so a
                // recycled holder never keeps rows from a larger team.
                vh.lastName2.Visibility = ViewStates.Gone;
                vh.lastName3.Visibility = ViewStates.Gone;
                vh.lastName4.Visibility = ViewStates.Gone;
                vh.firstName2.Visibility = ViewStates.Gone;
                vh.firstName3.Visibility = ViewStates.Gone;
                vh.firstName4.Visibility = ViewStates.Gone;


                if (firstNames.Length > 2)
                {
                    vh.firstName2.Text = "- " + firstNames[1];
                    vh.lastName2.Text = lastNames[1];
                    vh.firstName2.Visibility = ViewStates.Visible;
                    vh.lastName2.Visibility = ViewStates.Visible;
                }

                if (firstNames.Length > 3)
                {
                    vh.firstName3.Text = "- " + firstNames[2];
                    vh.lastName3.Text = lastNames[2];
                    vh.firstName3.Visibility = ViewStates.Visible;
                    vh.lastName3.Visibility = ViewStates.Visible;
                }

                // Members after the fourth are not shown. "A,B,C,D,E," splits into six parts, but
                // only rows 1 to 4 are filled.
                if (firstNames.Length > 4)
                {
                    vh.firstName4.Text = "- " + firstNames[3];
                    vh.lastName4.Text = lastNames[3];
                    vh.firstName4.Visibility = ViewStates.Visible;
                    vh.lastName4.Visibility = ViewStates.Visible;
                }
            }
            else
            { 
                // A single runner uses the main name views, shows the last name that the team
                // branch hides, and hides all four member rows.
                vh.firstName.Text = mRunners[position].FirstName;
                vh.lastName.Text = mRunners[position].LastName;
                vh.lastName.Visibility = ViewStates.Visible;
                vh.firstName1.Visibility = ViewStates.Gone;
                vh.lastName1.Visibility = ViewStates.Gone;
                vh.firstName2.Visibility = ViewStates.Gone;
                vh.lastName2.Visibility = ViewStates.Gone;
                vh.firstName3.Visibility = ViewStates.Gone;
                vh.lastName3.Visibility = ViewStates.Gone;
                vh.firstName4.Visibility = ViewStates.Gone;
                vh.lastName4.Visibility = ViewStates.Gone;
            }

            
        }

        /// <summary>
        /// Count() is LINQ's extension, which for a List returns its Count property.
        /// </summary>
        public override int ItemCount
        {
            get { return mRunners.Count(); }
        }

        /// <summary>
        /// The position comes from the holder's AdapterPosition at tap time. Nothing happens when
        /// no handler is attached.
        /// </summary>
        void OnClick(int position)
        {
            if (ItemClick != null)
                ItemClick(this, mRunners[position]);
        }
    }

    /// <summary>
    /// Holder for a tile whose whole content is the RunnerTileView found by the runner_tile id.
    /// </summary>
    public class FavsViewHolder : RecyclerView.ViewHolder
    {
        public RunnerTileView RunnerTileView { get; private set; }

        public FavsViewHolder(Context context, View itemView, Action<int> listener) : base(itemView)
        {
            this.RunnerTileView = itemView.FindViewById<RunnerTileView>(Resource.Id.runner_tile);
        }

    }

    /// <summary>
    /// Caches the tile's text views once, so binding does not search the view tree for each runner.
    /// The club is shown in the view with id runner_tile_ville.
    /// </summary>
    public class FavsViewHolderSimple : RecyclerView.ViewHolder
    {
        public TextView doss { get; private set; }
        public TextView firstName { get; private set; }
        public TextView lastName { get; private set; }
        public TextView cat { get; private set; }
        public TextView country { get; private set; }
        public TextView race { get; private set; }
        public TextView club { get; private set; }
        /// <summary>
        /// The four pairs below are the member rows used only for teams.
        /// </summary>
        public TextView firstName1 { get; private set; }
        public TextView lastName1 { get; private set; }
        public TextView firstName2 { get; private set; }
        public TextView lastName2 { get; private set; }
        public TextView firstName3 { get; private set; }
        public TextView lastName3 { get; private set; }
        public TextView firstName4 { get; private set; }
        public TextView lastName4 { get; private set; }


        public FavsViewHolderSimple(View itemView, Action<int> listener) : base(itemView)
        {
            this.doss = itemView.FindViewById<TextView>(Resource.Id.runner_tile_doss);
            this.firstName = itemView.FindViewById<TextView>(Resource.Id.runner_tile_firstname);
            this.lastName = itemView.FindViewById<TextView>(Resource.Id.runner_tile_lastname);
            this.cat = itemView.FindViewById<TextView>(Resource.Id.runner_tile_cat);
            this.country = itemView.FindViewById<TextView>(Resource.Id.runner_tile_country);
            this.race = itemView.FindViewById<TextView>(Resource.Id.runner_tile_race);
            this.club = itemView.FindViewById<TextView>(Resource.Id.runner_tile_ville);

            this.firstName1 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_firstname1);
            this.lastName1 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_lastname1);
            this.firstName2 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_firstname2);
            this.lastName2 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_lastname2);
            this.firstName3 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_firstname3);
            this.lastName3 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_lastname3);
            this.firstName4 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_firstname4);
            this.lastName4 = itemView.FindViewById<TextView>(Resource.Id.runner_tile_lastname4);

            // Reads AdapterPosition when the tap happens rather than capturing the bound position,
            // so the position stays current after items are inserted or removed.
            itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }

    /// <summary>
    /// These are the chips for followed runners. The fragment uses RemoveRunnerClick to remove the
    /// tapped favourite; it passes the position instead of the runner.
    /// </summary>
    public class FavsChipAdapter : RecyclerView.Adapter
    {
        private List<Runner> mRunners;

        private FavsChipViewHolder vh;
        /// <summary>
        /// Carries the adapter position; the handler indexes the same list that was passed to the
        /// constructor.
        /// </summary>
        public event EventHandler<int> RemoveRunnerClick;

        public FavsChipAdapter(List<Runner> pRunners)
        {
            this.mRunners = pRunners;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.fav_chip, parent, false);

            // Taps on a chip go through OnClickAddRunner, which raises RemoveRunnerClick.
            vh = new FavsChipViewHolder(itemView, OnClickAddRunner);

            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {

            vh = holder as FavsChipViewHolder;
            // A team chip shows only the team name. A single runner's chip reads bib, " - ", first
            // name and last name, for example "42 - First Last".
            if (mRunners[position].TeamName != null)
            {
                vh.runnerChip.Text = mRunners[position].TeamName;
            }
            else
            {
                vh.runnerChip.Text = mRunners[position].Doss.ToString() + " - " + mRunners[position].FirstName + " " + mRunners[position].LastName;
            }
        }

        public override int ItemCount
        {
            get { return mRunners.Count; }
        }

        /// <summary>
        /// The null-conditional Invoke skips raising the event when no handler is attached.
        /// </summary>
        void OnClickAddRunner(int position)
        {
            RemoveRunnerClick?.Invoke(this, position);
        }
    }

    public class AddFavFragment : Fragment
    {
        /// <summary>
        /// Holds the text of the latest search. The worker thread reads it when it calls
        /// RetrieveRunners.
        /// </summary>
        private string query = "";
        private Thread runnerThread;

        /// <summary>
        /// The same list instance is handed to favsAdapter, so adds and removes made here are what
        /// the chips show once the adapter is notified.
        /// </summary>
        private List<Runner> favs;
        /// <summary>
        /// Set on the UI thread when an add or remove starts and cleared at the end of its worker
        /// thread. While it is set, further taps only show a wait message.
        /// </summary>
        private bool isProcessingFav = false;

        /// <summary>
        /// Start times of all searches, used to tell which search is the newest.
        /// </summary>
        private List<DateTime> queriesDt = new List<DateTime>();

        private MainEvtActivity activity;

        private View rootView;
        private View shape;

        private LinearLayoutManager lmRunners;

        RunnersAdapter runnersAdapter;
        private FavsChipAdapter favsAdapter;


        private RecyclerView resultsRecyclerView;
        private RecyclerView followedFavsRecyclerView;


        private RelativeLayout mainView;
        private LinearLayout searchResultsLinearLayout;
        private ErrorView searchErrorView;
        private LinearLayout typeToSearch;
        private EditText searchEditText;
        private TextView noFollowedFavsTextView;

        private ProgressBar progressBar;
        private ProgressBar followedFavsProgressBar;

        /// <summary>
        /// Its "isLogged" flag decides between server-backed and local-only favourites, and which
        /// limit and message apply.
        /// </summary>
        ISharedPreferences prefs;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            rootView = inflater.Inflate(Resource.Layout.AddFav, container, false);

            activity = (MainEvtActivity)Activity;

            // Circular reveal needs API 21 (Lollipop); earlier versions show the view without the
            // animation.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                // Declared as null first so the lambda can refer to itself and unsubscribe, which
                // makes the reveal run on the first layout only.
                EventHandler<View.LayoutChangeEventArgs> layoutChange = null;
                layoutChange = (sender, e) =>
                {
                    rootView.LayoutChange -= layoutChange;
                    // The radius is the distance from the origin to the view's bottom-right
                    // corner. For a view at the parent's origin, 1080 by 1920, it is about 2203,
                    // so a circle centred on the bottom-right corner covers the whole view.
                    float finalRadius = (float)Hypotenuse(((View)sender).Right,
                        ((View)sender).Bottom);

                    Android.Animation.Animator anim = ViewAnimationUtils.CreateCircularReveal(rootView,
                        rootView.Right, rootView.Bottom, 0, finalRadius);

                    // A factor of 2 slows the end of the animation more strongly than the default
                    // factor of 1. The animation lasts 1000 ms.
                    anim.SetInterpolator(new DecelerateInterpolator(2f));
                    anim.SetDuration(1000);
                    anim.Start();
                };
                rootView.LayoutChange += layoutChange;
            }

            return rootView;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Views are looked up here from rootView, which OnCreateView inflated.
            resultsRecyclerView = rootView.FindViewById<RecyclerView>(Resource.Id.resultsRecyclerView);
            followedFavsRecyclerView = rootView.FindViewById<RecyclerView>(Resource.Id.favorites_RecyclerView);
            searchResultsLinearLayout = rootView.FindViewById<LinearLayout>(Resource.Id.searchResultsLinearLayout);
            searchErrorView = rootView.FindViewById<ErrorView>(Resource.Id.error);
            typeToSearch = rootView.FindViewById<LinearLayout>(Resource.Id.typeToSearch);
            mainView = rootView.FindViewById<RelativeLayout>(Resource.Id.main_view);
            searchEditText = rootView.FindViewById<EditText>(Resource.Id.searchEditText);
            noFollowedFavsTextView = rootView.FindViewById<TextView>(Resource.Id.favorites_heading_text);
            progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.pBarMyRunners);
            followedFavsProgressBar = rootView.FindViewById<ProgressBar>(Resource.Id.favorites_progressBar);


            // The error view is set up once as "no results"; SearchRunners only toggles its
            // visibility.
            searchErrorView.Error = ErrorView.ErrorType.NoResults;
            searchErrorView.Subtitle = GetString(Resource.String.no_results);
            searchErrorView.Update();

            prefs = PreferenceManager.GetDefaultSharedPreferences(Context);

            // Favourites load off the UI thread. Searching can start before loading finishes,
            // which is why AddFav checks favs for null.
            Thread thread = new Thread(InitFavs);

            thread.Start();

            // Every text change starts a new search, including edits that leave the box empty.
            searchEditText.TextChanged += (sender, e) => SearchRunners();
            // The keyboard's action button only hides the keyboard, since the search has already
            // run on the text change.
            searchEditText.EditorAction += (sender, e) =>
            {
                InputMethodManager imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(Activity.CurrentFocus.WindowToken, HideSoftInputFlags.None);
            };
        }
        /// <summary>
        /// Runs on a plain thread started from OnActivityCreated. favs stays null until
        /// GetMyFavorites returns; until then AddFav asks the user to wait.
        /// </summary>
        private async void InitFavs()
        {
            // Because the method is async void, the thread ends at the first await that does not
            // complete at once, and the rest runs as a continuation. That is why the view work
            // below is posted with RunOnUiThread.
            favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity);

            activity.RunOnUiThread(() =>
            {
                // The chip list or the heading is shown depending on whether any favourites were
                // loaded.
                if (!favs.Any())
                {
                    noFollowedFavsTextView.Visibility = ViewStates.Visible;
                    followedFavsRecyclerView.Visibility = ViewStates.Gone;
                }
                else
                {
                    noFollowedFavsTextView.Visibility = ViewStates.Gone;
                    followedFavsRecyclerView.Visibility = ViewStates.Visible;
                }

                followedFavsRecyclerView.HasFixedSize = true;
                // The adapter is created once, here, around the favs list. AddFav and RemoveFriend
                // later notify it of changes.
                favsAdapter = new FavsChipAdapter(favs);
                favsAdapter.RemoveRunnerClick += RemoveFriend;
                followedFavsRecyclerView.SetLayoutManager(new LinearLayoutManager(Context, LinearLayoutManager.Horizontal, false));
                followedFavsRecyclerView.SetAdapter(favsAdapter);
            });
        }

        /// <summary>
        /// Runs on the UI thread for each text change. It shows the progress bar and hands the
        /// request to a new worker thread.
        /// </summary>
        private void SearchRunners()
        {
            // This timestamp identifies the search when the worker later checks whether it is
            // still the newest.
            var queryDt = DateTime.Now;
            lock (queriesDt)
                queriesDt.Add(queryDt);
            // Progress is shown and every result state is hidden until the worker decides which
            // one to show.
            progressBar.Visibility = ViewStates.Visible;
            searchResultsLinearLayout.Visibility = ViewStates.Gone;
            searchErrorView.Visibility = ViewStates.Gone;
            typeToSearch.Visibility = ViewStates.Gone;
            query = searchEditText.Text;



            runnerThread = new Thread(async () =>
            {
                var runnersManager = new RunnersManager();
                // Starts empty, so a request that throws (logged to the console) ends in the
                // no-results view.
                List<Runner> runners = new List<Runner>();
                try
                {
                    runners = await Rest.RetrieveRunners(true, activity.Evt, query);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                // Several searches can run at once, one thread per keystroke. Only the thread
                // whose start time is the latest in queriesDt goes on to show results, so a slow
                // reply to an older query cannot overwrite the results of a newer one. queriesDt
                // is never cleared and grows by one entry per keystroke; it is read and added to
                // under a lock, as the UI thread adds to it while the workers read it.
                lock (queriesDt)
                {
                    // For example, with searches started at t1 < t2, the t1 thread finds Max = t2
                    // and returns here. That also skips its progress-bar update, which the t2
                    // thread performs.
                    if (queriesDt.Any() && queryDt != queriesDt.Max())
                    {
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    // The adapter and layout manager are built on the worker thread, but they are
                    // attached and made visible only through RunOnUiThread.
                    this.resultsRecyclerView.HasFixedSize = true;
                    this.runnersAdapter = new RunnersAdapter(runners.ToArray(), Context);
                    // Tapping a result adds that runner as a favourite through AddFav.
                    this.runnersAdapter.ItemClick += AddFav;
                    Activity.RunOnUiThread(() => resultsRecyclerView.SetAdapter(this.runnersAdapter));
                    lmRunners = new LinearLayoutManager(Context);
                    Activity.RunOnUiThread(() =>
                    {
                        resultsRecyclerView.SetLayoutManager(lmRunners);
                        searchResultsLinearLayout.Visibility = ViewStates.Visible;
                    });
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        searchErrorView.Visibility = ViewStates.Visible;
                    });
                }

                // Posted after either outcome, so the progress bar hides once the newest search
                // has finished.
                Activity.RunOnUiThread(() =>
                {
                    progressBar.Visibility = ViewStates.Gone;
                });
            });

            runnerThread.Start();
        }
        
        /// <summary>
        /// Handles a tap on a search result. It checks that favourites are loaded, then the limit,
        /// then the busy flag, and only then starts a worker thread that stores the new favourite.
        /// </summary>
        private void AddFav(object sender, Runner runner)
        {
            // favs is null until InitFavs has loaded the favourites.
            if (favs == null)
            {
                Snackbar.Make(mainView,
                    GetString(Resource.String.pls_wait),
                    Snackbar.LengthShort).Show();
                return;
            }

            #region virality restrictions (for free users)
            // Limits: 10 for a logged-in non-premium user, 30 for a premium user, and 10 with a
            // different message when not logged in. A premium user with 29 favourites can add one
            // more; with 30 the tap is refused.
            if (prefs.GetBoolean("isLogged", false))
            {
                if (!activity.User.IsPremium())
                {
                    if (favs.Count >= 10)
                    {
                        Snackbar.Make(mainView,
                            GetString(Resource.String.only_ten_favs),
                            Snackbar.LengthShort).Show();
                        return;
                    }
                }
                else
                {
                    if (favs.Count >= 30)
                    {
                        Snackbar.Make(mainView,
                            GetString(Resource.String.only_thirty_favs),
                            Snackbar.LengthShort).Show();
                        return;
                    }
                }
            }
            else
            {
                if (favs.Count >= 10)
                {
                    Snackbar.Make(mainView,
                        GetString(Resource.String.only_ten_favs_notlog),
                        Snackbar.LengthShort).Show();
                    return;
                }
            }
            #endregion

            // Checked after the limit, so a user at the limit sees the limit message even while
            // another change is running.
            if (isProcessingFav)
            {
                Snackbar.Make(mainView,
                   GetString(Resource.String.pls_wait),
                   Snackbar.LengthShort).Show();
                return;
            }
            // Set on the UI thread before the worker starts, so a second tap in the meantime is
            // refused.
            isProcessingFav = true;

            // The chip list is swapped for a progress bar until the worker finishes.
            followedFavsRecyclerView.Visibility = ViewStates.Gone;
            followedFavsProgressBar.Visibility = ViewStates.Visible;
            noFollowedFavsTextView.Visibility = ViewStates.Gone;

            var thread = new Thread(async (obj) =>
            {
                // Favourites are keyed by event id, the part of the event's Date before the first
                // '-', and the user id, which is null when there is no user.
                var rawFavs = DroidServiceProvider.Instance.Database.GetFavs(activity.Evt.EvtId, activity.Evt.Date.Split('-')[0], activity.User?.IdUser);

                var newFav = new Favorite(activity.User?.IdUser, activity.Evt.evtId, activity.Evt.Date.Split('-')[0], runner.Doss);
                // Contains relies on Favorite's equality to decide whether this runner is already
                // stored for the key.
                if (!rawFavs.Contains(newFav))
                {
                    if (prefs.GetBoolean("isLogged", false))
                    {

                        // When logged in, the server is updated first, and the local row is
                        // inserted only if it reports success.
                        if (await new RunnersManager().AddFav(activity.User.IdUser, activity.Evt, runner.Doss.ToString()))
                        {

                            // The list is changed on the UI thread, together with the adapter's
                            // notification, using the index of the new last item.
                            Activity.RunOnUiThread(() =>
                            {
                                favs.Add(runner);
                                favsAdapter.NotifyItemInserted(favs.Count() - 1);
                                followedFavsRecyclerView.SmoothScrollToPosition(favs.Count() - 1);
                            });
                            // The local insert runs on the worker thread, while the list change is
                            // posted to the UI thread.
                            DroidServiceProvider.Instance.Database.InsertFav(newFav);
                        }
                        else
                        {
                            Activity.RunOnUiThread(() =>
                            Snackbar.Make(mainView,
                            GetString(Resource.String.fav_add_failed),
                            Snackbar.LengthShort).Show());
                        }
                    }
                    else
                    {
                        // When not logged in, the favourite is kept only in the local database and
                        // the list.
                        Activity.RunOnUiThread(() =>
                        {
                            favs.Add(runner);
                            favsAdapter.NotifyItemInserted(favs.Count() - 1);
                            followedFavsRecyclerView.SmoothScrollToPosition(favs.Count() - 1);
                        });
                        DroidServiceProvider.Instance.Database.InsertFav(newFav);
                    }
                }
                else
                {
                    // Shown when a stored favourite already matches this runner; nothing is
                    // changed.
                    Activity.RunOnUiThread(() =>
                        Snackbar.Make(mainView,
                            Resource.String.already_marked_favorite,
                            Snackbar.LengthLong).Show());
                }

                // Runs after every outcome, so the chip list comes back even when the add failed
                // or was refused as a duplicate.
                Activity.RunOnUiThread(() =>
                {
                    followedFavsProgressBar.Visibility = ViewStates.Gone;
                    followedFavsRecyclerView.Visibility = ViewStates.Visible;
                });

                // Cleared on the worker thread at the very end, after the UI updates have been
                // posted.
                isProcessingFav = false;
            });
            thread.Start();
        }
        /// <summary>
        /// Handles a tap on a chip, using the chip's adapter position as the index into favs. It
        /// follows the same busy-flag protocol as AddFav.
        /// </summary>
        private void RemoveFriend(object sender, int position)
        {
            if (isProcessingFav)
            {
                Toast.MakeText(Context, "pls wait", ToastLength.Short).Show();
                return;
            }
            isProcessingFav = true;

            followedFavsRecyclerView.Visibility = ViewStates.Gone;
            followedFavsProgressBar.Visibility = ViewStates.Visible;
            noFollowedFavsTextView.Visibility = ViewStates.Gone;

            var thread = new Thread(async (obj) =>
            {
                if (prefs.GetBoolean("isLogged", false))
                {
                    // When logged in, the server removal must succeed before the local row and the
                    // list entry are removed.
                    if (await new RunnersManager().RemoveFav(activity.User.IdUser, activity.Evt, favs[position].Doss.ToString()))
                    {
                        // The database row and the list entry are removed on the worker thread
                        // before the adapter is notified on the UI thread.
                        DroidServiceProvider.Instance.Database.DeleteFav(activity.Evt.EvtId, activity.Evt.Date.Split('-')[0], activity.User?.IdUser, favs[position].Doss);
                        favs.Remove(favs[position]);

                        Activity.RunOnUiThread(() =>
                        {
                            favsAdapter.NotifyItemRemoved(position);
                            // Rebinds the chips from the removed position onward, so their
                            // positions match the shortened list.
                            favsAdapter.NotifyItemRangeChanged(position, favsAdapter.ItemCount);
                        });
                    }
                    else
                    {
                        Activity.RunOnUiThread(() =>
                            Toast.MakeText(Context, GetString(Resource.String.fav_delete_failed), ToastLength.Short).Show());
                    }
                }
                else
                {
                    // When not logged in, only the local row and the list entry are removed.
                    DroidServiceProvider.Instance.Database.DeleteFav(activity.Evt.EvtId, activity.Evt.Date.Split('-')[0], activity.User?.IdUser, favs[position].Doss);
                    favs.Remove(favs[position]);

                    Activity.RunOnUiThread(() =>
                    {
                        favsAdapter.NotifyItemRemoved(position);
                        favsAdapter.NotifyItemRangeChanged(position, favsAdapter.ItemCount);
                    });
                }

                Activity.RunOnUiThread(() => followedFavsProgressBar.Visibility = ViewStates.Gone);

                // After the removal, the heading or the chip list is shown depending on whether
                // any favourites remain.
                if (favs.Any())
                {
                    Activity.RunOnUiThread(() =>
                    {
                        noFollowedFavsTextView.Visibility = ViewStates.Gone;
                        followedFavsRecyclerView.Visibility = ViewStates.Visible;
                    });
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        noFollowedFavsTextView.Visibility = ViewStates.Visible;
                        followedFavsRecyclerView.Visibility = ViewStates.Gone;
                    });
                }
                isProcessingFav = false;
            });
            thread.Start();


        }

        /// <summary>
        /// Euclidean length of a right triangle's hypotenuse; for sides 3 and 4 it returns 5.
        /// </summary>
        public static double Hypotenuse(int a, int b)
        {
            return Math.Sqrt(Math.Pow(a, 2) + Math.Pow(b, 2));
        }

        /// <summary>
        /// Builds the reverse of the opening reveal: a circle centred at (cx, cy) that shrinks from
        /// the radius enclosing the whole view to 0. The caller starts the animator.
        /// </summary>
        public Android.Animation.Animator PrepareUnrevealAnimator(float cx, float cy)
        {
            var finalRadius = (float)GetEnclosingCircleRadius(View, (int)cx, (int)cy);

            Android.Animation.Animator anim = ViewAnimationUtils.CreateCircularReveal(
                View, (int)cx, (int)cy, finalRadius, 0);

            anim.SetInterpolator(new DecelerateInterpolator(2f));
            anim.SetDuration(1000);
            return anim;
        }

        /// <summary>
        /// Adding Left and then subtracting it again means each distance is measured from (cx, cy)
        /// in the view's own coordinates. For example, the right edge gives width − cx.
        /// </summary>
        private int GetEnclosingCircleRadius(View v, int cx, int cy)
        {
            var unrevealedCx = cx + v.Left;
            var unrevealedCy = cy + v.Top;

            // farthest corner
            var distTopLeft = (int)Hypotenuse(unrevealedCx - v.Left, unrevealedCy - v.Top);
            var distTopRight = (int)Hypotenuse(v.Right - unrevealedCx, unrevealedCy - v.Top);
            var distBottomLeft = (int)Hypotenuse(unrevealedCx - v.Left, v.Bottom - unrevealedCy);
            var distBottomRight = (int)Hypotenuse(v.Right - unrevealedCx, v.Bottom - unrevealedCy);

            // The largest corner distance, so the circle covers the view. For a view 1000 by 2000
            // with centre (1000, 2000), the top-left distance, about 2236, is the largest,
            // truncated to an int.
            return Math.Max(distTopLeft, Math.Max(distTopRight, Math.Max(distBottomLeft, distBottomRight)));
        }
    }
}
