/*
 * Searches the runners of the selected event and lists them. A search starts from the keyboard's
 * search action, the validate button, or a query passed to the constructor, and each search runs
 * DisplayRunners on a new thread. DisplayRunners asks Rest.RetrieveRunners for runners, online
 * when a connection exists and offline after a failure. It then, on the UI thread, shows the list,
 * opens RunnerInfos at once for a single hit, or shows an error panel. The query field is shared
 * between the triggers and the worker, and online results are stored in the local database and
 * timestamped per query in preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class SearchRunnerFragment : Android.Support.V4.App.Fragment
    {
        private View view;
        private string query;
        private Evt selectedEvt;
        RecyclerView rvRunners;
        RecyclerView.LayoutManager lmRunners;
        RunnersAdapter runnersAdapter;
        ISharedPreferences prefs;
        private EditText searchBar;
        private MainEvtActivity activity;
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        private LinearLayout searchHintLL;

        /// <summary>
        /// Used when the system recreates the fragment; the host is then taken in OnViewCreated and
        /// query stays null, so no search starts by itself.
        /// </summary>
        public SearchRunnerFragment()
        {
        }

        /// <summary>
        /// A non-null pQuery makes OnViewCreated fill the search bar and search at once.
        /// </summary>
        public SearchRunnerFragment(MainEvtActivity act, string pQuery = null)
        {
            this.activity = act;
            this.query = pQuery;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.search_view, container, false);
            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // A fragment the system recreated takes its host from the activity it is attached to.
            activity = activity ?? (MainEvtActivity)Activity;
            activity.InitTopBar();
            // Swaps the default toolbar for the white one in this layout.
            view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar).Visibility = ViewStates.Gone;
            view.FindViewById(Resource.Id.toolbar_white).Visibility = ViewStates.Visible;

            searchBar = view.FindViewById<EditText>(Resource.Id.searchView_searchBar);
            searchBar.EditorAction += Search;

            prefs = PreferenceManager.GetDefaultSharedPreferences(Context);

            // The event is read from the local database, keyed by the evt and evtDate preference
            // strings.
            selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            view.FindViewById<Button>(Resource.Id.searchView_validSearchButton).Click += delegate
            {
                // Trimmed into the shared query field before the worker thread reads it.
                query = searchBar.Text.Trim();
                new System.Threading.Thread(DisplayRunners).Start();
            };

            if (query != null)
            {
                searchBar.Text = query;
                // The bar shows the query as passed; only the copy used for searching is trimmed.
                query = query.Trim();
                SearchFromHome();
            }
        }

        void Search(object sender, TextView.EditorActionEventArgs e)
        {
            // Only the keyboard's search action with non-blank text starts a search, and the
            // keyboard is hidden first.
            if (e.ActionId == Android.Views.InputMethods.ImeAction.Search &&
                searchBar.Text != null &&
                searchBar.Text.Trim() != "")
            {
                query = searchBar.Text.Trim();
                InputMethodManager imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(activity.CurrentFocus.WindowToken, HideSoftInputFlags.None);
                new System.Threading.Thread(DisplayRunners).Start();
            }
        }

        void SearchFromHome()
        {
            new System.Threading.Thread(DisplayRunners).Start();
        }

        void OnItemClick(object sender, Runner mRunner)
        {
            var runnerInfos = new Intent(Context, typeof(RunnerInfos));
            runnerInfos.PutExtra("doss", mRunner.Doss);

            StartActivity(runnerInfos);
        }

        /// <summary>
        /// async void so it can serve as a thread start; because it does not run on the UI thread,
        /// every view change is posted through RunOnUiThread.
        /// </summary>
        private async void DisplayRunners()
        {
            // Names the panel shown at the end: "rv" for the list, or one of the two error
            // layouts.
            string itemVisible = "rv";

            rvRunners = view.FindViewById<RecyclerView>(Resource.Id.searchRview);
            ProgressBar progressBarRunners = view.FindViewById<ProgressBar>(Resource.Id.searchView_pb);
            LinearLayout llLoadingError = view.FindViewById<LinearLayout>(Resource.Id.searchView_ll_loadingError);
            LinearLayout llFindError = view.FindViewById<LinearLayout>(Resource.Id.searchView_ll_findError);
            searchHintLL = view.FindViewById<LinearLayout>(Resource.Id.searchView_search_hint_ll);

            // Resets the screen before fetching, so only the progress bar is visible.
            activity.RunOnUiThread(() =>
            {
                searchHintLL.Visibility = ViewStates.Gone;
                progressBarRunners.Visibility = ViewStates.Visible;
                rvRunners.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
                llFindError.Visibility = ViewStates.Gone;
            });

            ConnectivityManager connectivityManager = (ConnectivityManager)activity.GetSystemService(Context.ConnectivityService);
            NetworkInfo activeConnection = connectivityManager.ActiveNetworkInfo;
            // Offline when there is no active network or it is not connected; RetrieveRunners gets
            // this flag with the event and the query.
            bool isOnline = (activeConnection != null) && activeConnection.IsConnected;
            List<Runner> runnersTab;
            try
            {
                runnersTab = await Rest.RetrieveRunners(isOnline, selectedEvt, query);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                isOnline = false;
                runnersTab = await Rest.RetrieveRunners(isOnline, selectedEvt, query);
            }

            activity.RunOnUiThread(() =>
            {
                // Two or more runners fill the list, exactly one opens its RunnerInfos, and none
                // shows an error panel.
                if (runnersTab.Count != 0 && runnersTab.Count != 1)
                {
                    itemVisible = "rv";
                    rvRunners.HasFixedSize = true;
                    runnersAdapter = new RunnersAdapter(runnersTab.ToArray(), activity);
                    runnersAdapter.ItemClick += OnItemClick;
                    rvRunners.SetAdapter(runnersAdapter);
                    lmRunners = new LinearLayoutManager(activity);
                    rvRunners.SetLayoutManager(lmRunners);

                    if (isOnline)
                    {
                        DateTime date = DateTime.Now.ToLocalTime();
                        var edit = prefs.Edit();
                        // The key appends the query, so query "smith" gives
                        // "lastUpdateRunnerssmith" and each search keeps its own time.
                        edit.PutString("lastUpdateRunners" + this.query, date.ToString());
                        edit.Commit();
                    }
                    else
                    {
                        // Offline, a stored time for this query is shown in a snackbar whose
                        // refresh action runs the search again on a new thread.
                        var lastUpdateSearch = prefs.GetString("lastUpdateRunners" + this.query, "");
                        if (!lastUpdateSearch.Equals(""))
                        {
                            Snackbar.Make(rvRunners, this.GetString(Resource.String.home_last_update) + " : " + lastUpdateSearch, Snackbar.LengthLong)
                                .SetAction(Resource.String.snackbar_refresh, (obj) =>
                                {
                                    new System.Threading.Thread(DisplayRunners).Start();
                                })
                                .Show();
                        }
                    }
                }
                else if (runnersTab.Count == 1)
                {
                    var intent = new Intent(activity, typeof(RunnerInfos));
                    intent.PutExtra("doss", runnersTab[0].Doss);
                    StartActivity(intent);
                }
                else
                {
                    // Reached only with no runners: offline gives the loading-error panel and
                    // online gives the not-found panel.
                    if (!isOnline || runnersTab.Count != 0)
                    {
                        itemVisible = "llLoadingError";
                    }
                    else
                    {
                        itemVisible = "llFindError";
                    }
                }

                progressBarRunners.Visibility = ViewStates.Gone;

                // itemVisible keeps "rv" after the single-runner branch too, so the list view is
                // made visible there as well.
                if (itemVisible.Equals("llLoadingError"))
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                }
                else if (itemVisible.Equals("llFindError"))
                {
                    llFindError.Visibility = ViewStates.Visible;
                }
                else
                {
                    rvRunners.Visibility = ViewStates.Visible;
                }

                // CurrentFocus can be null when no view has focus, so hiding the keyboard here is
                // guarded.
                try
                {
                    InputMethodManager imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                    imm.HideSoftInputFromWindow(activity.CurrentFocus.WindowToken, HideSoftInputFlags.None);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Keyboard dismmiss action failed " + e.Message);
                }
            });

            // Runs on the worker thread without waiting for the posted UI work; only results
            // fetched online are stored.
            if (isOnline && runnersTab.Any())
            {
                DroidServiceProvider.Instance.Database.UpdateRunners(runnersTab, selectedEvt);
            }
        }
    }
}
