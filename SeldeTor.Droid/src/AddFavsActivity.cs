/*
 * Lets the user search the runners of one event and build a followed-favorites strip from the
 * results. OnCreate reads the event from the intent and local database, then loads favorites on a
 * background thread. Each keystroke starts a search thread, and only the newest search may fill
 * the results list. Adding and removing run on their own threads, guarded by isProcessingFav, and
 * update the server (when logged in), the local database, favs, favsList and the chip adapter.
 * favs holds the Runner shown per chip, while favsList holds the matching Favorite records keyed
 * by bib.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;

namespace SeldeTor.Droid
{
    [Activity(Label = "AddFavsActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AddFavsActivity : AppCompatActivity
    {
        /// <summary>
        /// Loaded in OnCreate from the EVT_ID and EVT_DATE extras, and read by every background
        /// thread started here.
        /// </summary>
        Evt evt;
        User user;
        /// <summary>
        /// The text before the first '-' of evt.Date, used as the year key for Favorite records and
        /// database lookups.
        /// </summary>
        string evtYear;

        /// <summary>
        /// Runners shown as chips, in adapter order; RemoveFriend indexes it with the position the
        /// chip adapter reports.
        /// </summary>
        List<Runner> favs;
        /// <summary>
        /// Favorite records for this event, year and user; AddFav checks a new bib against it to
        /// reject duplicates.
        /// </summary>
        List<Favorite> favsList;
        /// <summary>
        /// Set on the UI thread when an add or remove starts and cleared at the end of its worker
        /// thread, so a second request meanwhile only gets a "please wait" message.
        /// </summary>
        bool isProcessingFav = false;
        LinearLayoutManager lmRunners;
        RunnersAdapter runnersAdapter;
        FavsChipAdapter favsAdapter;
        string query = "";
        /// <summary>
        /// One timestamp per search started; entries are only ever added, so the maximum always
        /// marks the newest search.
        /// </summary>
        List<DateTime> queriesDt = new List<DateTime>();

        RecyclerView resultsRecyclerView;
        RecyclerView followedFavsRecyclerView;
        RelativeLayout mainView;
        ImageButton backBtn;
        View mainContent;
        LinearLayout searchResultsLinearLayout;
        ErrorView searchErrorView;
        LinearLayout typeToSearch;
        EditText searchEditText;
        TextView noFollowedFavsTextView;
        ProgressBar progressBar;
        ProgressBar followedFavsProgressBar;

        ISharedPreferences prefs;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Create your application here
            SetContentView(Resource.Layout.activity_add_favs);

            // Its "isLogged" flag decides whether AddFav and RemoveFriend talk to the server or
            // only to the local database.
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);

            InitViews();

            string evtId = Intent.GetStringExtra("EVT_ID");
            string evtDate = Intent.GetStringExtra("EVT_DATE");

            user = DroidServiceProvider.Instance.Database.GetUser();
            // The event id and date from the intent together select the event row; evtYear below
            // depends on its Date.
            evt = DroidServiceProvider.Instance.Database.GetEvt(evtId, evtDate);
            evtYear = evt.Date.Split('-')[0];
            // Favourites load on a background thread, so favs and favsList stay null until
            // InitFavs has set them; AddFav asks the user to wait until then.
            new System.Threading.Thread(new System.Threading.ThreadStart(InitFavs)).Start();
        }

        void InitViews()
        {
            resultsRecyclerView = FindViewById<RecyclerView>(Resource.Id.searchRunnersResults);
            followedFavsRecyclerView = FindViewById<RecyclerView>(Resource.Id.followedFavsRecyclerView);
            searchResultsLinearLayout = FindViewById<LinearLayout>(Resource.Id.searchResultsLL);
            searchErrorView = FindViewById<ErrorView>(Resource.Id.searchErrorView);
            typeToSearch = FindViewById<LinearLayout>(Resource.Id.typeToSearchLL);
            mainView = FindViewById<RelativeLayout>(Resource.Id.mainRL);
            mainContent = FindViewById<View>(Android.Resource.Id.Content);
            backBtn = FindViewById<ImageButton>(Resource.Id.iButtonBack);
            searchEditText = FindViewById<EditText>(Resource.Id.searchEditText);
            noFollowedFavsTextView = FindViewById<TextView>(Resource.Id.noFollowedFavsTextView);
            progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            followedFavsProgressBar = FindViewById<ProgressBar>(Resource.Id.followedFavsProgressBar);

            // The error view is set up once as "no results", since SearchRunners shows it whenever
            // a search yields an empty list, including a failed request.
            searchErrorView.Error = ErrorView.ErrorType.NoResults;
            searchErrorView.Subtitle = GetString(Resource.String.no_results_found);
            searchErrorView.Update();

            // Every text change starts a new search thread, so fast typing runs several requests
            // at once; the timestamp check in SearchRunners keeps only the last one's results.
            searchEditText.TextChanged += (sender, e) => {
                SearchRunners();
            };


            // The editor action only hides the keyboard, because the search has already run from
            // TextChanged.
            searchEditText.EditorAction += (sender, e) => {
                InputMethodManager imm = (InputMethodManager)this.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(this.CurrentFocus.WindowToken, HideSoftInputFlags.None);

            };

            backBtn.Click += BackBtn_Click;
        }

        private void BackBtn_Click(object sender, EventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// Runs on the plain thread started in OnCreate. GetMyFavorites is called with localDb left
        /// false, so each runner is fetched over the network and cached. favsList is read from the
        /// database afterwards, so it reflects any server merge GetFavs has just saved.
        /// </summary>
        private async void InitFavs()
        {
            favs = await FavoritesHelper.GetMyFavorites(evt, user, this);
            favsList = DroidServiceProvider.Instance.Database.GetFavs(evt.EvtId, evtYear, user?.IdUser);
            RunOnUiThread(() => {
                // An empty favorites list shows the "no followed favorites" text instead of the
                // chip list.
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
                favsAdapter = new FavsChipAdapter(favs);
                // The chip adapter reports a position, which RemoveFriend uses as an index into
                // favs.
                favsAdapter.RemoveRunnerClick += RemoveFriend;
                followedFavsRecyclerView.SetLayoutManager(new LinearLayoutManager(this, LinearLayoutManager.Horizontal, false));
                followedFavsRecyclerView.SetAdapter(favsAdapter);
            });
        }


        /// <summary>
        /// Called on the UI thread for each text change. It records the search time, shows only the
        /// progress bar, and fetches results on a new thread.
        /// </summary>
        void SearchRunners()
        {
            DateTime queryDt = DateTime.Now;
            lock (queriesDt)
                queriesDt.Add(queryDt);
            progressBar.Visibility = ViewStates.Visible;
            searchResultsLinearLayout.Visibility = ViewStates.Gone;
            searchErrorView.Visibility = ViewStates.Gone;
            typeToSearch.Visibility = ViewStates.Gone;
            query = searchEditText.Text;

            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(async () => {
                RunnersManager _runnersManager = new RunnersManager();
                List<Runner> runners = new List<Runner>();
                try
                {
                    // A failed request is logged and leaves runners empty, so the user sees the
                    // no-results view.
                    runners = await Rest.RetrieveRunners(true, evt, query);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                // Only the newest query gets through, so an older reply that arrives late cannot
                // overwrite newer results. The UI thread adds to queriesDt meanwhile, hence the lock.
                lock (queriesDt)
                    if (queriesDt.Any() && queryDt != queriesDt.Max())
                        return;
                if (runners.Count > 0)
                {
                    resultsRecyclerView.HasFixedSize = true;
                    // A new adapter is built for each accepted search, and its item clicks are
                    // routed to AddFav.
                    runnersAdapter = new RunnersAdapter(runners.ToArray(), this);

                    runnersAdapter.ItemClick += AddFav;
                    RunOnUiThread(() =>
                    {
                        resultsRecyclerView.SetAdapter(runnersAdapter);
                    });

                    lmRunners = new LinearLayoutManager(this);
                    RunOnUiThread(() =>
                    {
                        resultsRecyclerView.SetLayoutManager(lmRunners);
                        searchResultsLinearLayout.Visibility = ViewStates.Visible;
                    });

                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        searchErrorView.Visibility = ViewStates.Visible;
                    });
                }
                // The progress bar is hidden on both branches. A superseded search returns before
                // this point, and the newer search hides it instead.
                RunOnUiThread(() =>
                {
                    progressBar.Visibility = ViewStates.Gone;
                });
            }));
            thread.Start();
        }

        /// <summary>
        /// The checks run in this order: favorites loaded, per-account limit, no other add or
        /// remove running. Only then does a worker thread add the runner.
        /// </summary>
        void AddFav(object sender, Runner runner)
        {
            // favs and favsList are null until InitFavs has loaded them.
            if (favs == null || favsList == null)
            {
                Snackbar.Make(mainView, GetString(Resource.String.please_wait), Snackbar.LengthShort).Show();
                return;
            }

            // Limits are counted on favs: 30 for a logged-in premium user and 10 otherwise. For
            // example, a free user with 10 favorites is refused an eleventh.
            if (prefs.GetBoolean("isLogged", false))
            {
                if (user.IsPremium())
                {
                    if (favs.Count >= 30)
                    {
                        Snackbar.Make(mainView, GetString(Resource.String.premium_favorites_limit_reached), Snackbar.LengthShort).Show();
                        return;
                    }
                }
                else
                {
                    if (favs.Count >= 10)
                    {
                        Snackbar.Make(mainView, GetString(Resource.String.free_favorites_limit_reached), Snackbar.LengthShort).Show();
                        return;
                    }
                }
            }
            else
            {
                if(favs.Count >= 10)
                {
                    Snackbar.Make(mainView, GetString(Resource.String.not_logged_favorites_limit_reached), Snackbar.LengthShort).Show();
                    return;
                }
                
            }

            if (isProcessingFav)
            {
                Snackbar.Make(mainView, GetString(Resource.String.please_wait), Snackbar.LengthShort).Show();
                return;
            }
            isProcessingFav = true;
            // The chip list is swapped for a spinner until the worker thread finishes.
            followedFavsRecyclerView.Visibility = ViewStates.Gone;
            followedFavsProgressBar.Visibility = ViewStates.Visible;
            noFollowedFavsTextView.Visibility = ViewStates.Gone;

            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(async (Object obj) =>
            {
                // Builds the record from the user id (null when there is no user), the event id,
                // evtYear and the runner's bib.
                Favorite newFav = new Favorite(user?.IdUser, evt.evtId, evtYear, runner.Doss);
                var bibList = favsList.Select(f => f.Bib);
                // Duplicates are detected by bib against favsList; a repeat only shows the
                // "already in favorites" message.
                if (!bibList.Contains(newFav.Bib))
                {
                    // When logged in, the server must accept the add before any local state
                    // changes; on failure nothing local is touched.
                    if (prefs.GetBoolean("isLogged", false))
                    {
                        if (await new RunnersManager().AddFav(user.IdUser, evt, runner.Doss.ToString()))
                        {
                            // favs is changed on the UI thread, as the UI thread is told about the
                            // insert.
                            RunOnUiThread(() =>
                         {
                             favs.Add(runner);
                             favsAdapter.NotifyItemInserted(favs.Count() - 1);
                             followedFavsRecyclerView.SmoothScrollToPosition(favs.Count() - 1);
                         });

                            // favsList and the database are updated on this worker thread after
                            // the UI update has been posted.
                            favsList.Add(newFav);
                            DroidServiceProvider.Instance.Database.InsertFav(newFav);
                            // A runner row keyed by event id and bib is stored next to the
                            // favorite.
                            DroidServiceProvider.Instance.Database.InsertRunner(new Runner(evt.EvtId, newFav.Bib));
                        }
                        else
                        {
                            RunOnUiThread(() =>
                            {
                                Snackbar.Make(mainView, GetString(Resource.String.operation_failed), Snackbar.LengthShort).Show();
                            });
                        }
                    }
                    else
                    {
                        // Without a login the favorite is kept only locally, with the same updates
                        // as a successful server add.
                        favsList.Add(newFav);
                        RunOnUiThread(() =>
                        {
                            favs.Add(runner);
                            favsAdapter.NotifyItemInserted(favs.Count() - 1);
                            followedFavsRecyclerView.SmoothScrollToPosition(favs.Count() - 1);
                        });
                        DroidServiceProvider.Instance.Database.InsertFav(newFav);
                        DroidServiceProvider.Instance.Database.InsertRunner(new Runner(evt.EvtId, newFav.Bib));
                    }
                }
                else
                {
                    RunOnUiThread(() =>
                    {

                        Snackbar.Make(mainView, Resource.String.already_in_favs, Snackbar.LengthLong).Show();
                    });
                }
                // The spinner is replaced by the chip list on every path, whether the add
                // succeeded, failed or was a duplicate.
                RunOnUiThread(() =>
                {
                    followedFavsProgressBar.Visibility = ViewStates.Gone;
                    followedFavsRecyclerView.Visibility = ViewStates.Visible;
                });
                isProcessingFav = false;
            }));
            thread.Start();
        }

        /// <summary>
        /// position comes from the chip adapter and indexes favs. The matching Favorite is found in
        /// favsList by bib, and First throws if no record has that bib.
        /// </summary>
        void RemoveFriend(object sender, int position)
        {
            if (isProcessingFav)
            {
                Toast.MakeText(this, "please wait", ToastLength.Short).Show();
                return;
            }
            isProcessingFav = true;
            followedFavsRecyclerView.Visibility = ViewStates.Gone;
            followedFavsProgressBar.Visibility = ViewStates.Visible;
            noFollowedFavsTextView.Visibility = ViewStates.Gone;
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(async (Object obj) =>
            {

                Favorite fav = favsList.First(f => f.Bib == favs[position].Doss);

                if (prefs.GetBoolean("isLogged", false))
                {
                    // When logged in, the server must confirm removal first; if it does not, only
                    // a toast is shown and local data stays as it was.
                    if (await new RunnersManager().RemoveFav(user.IdUser, evt, favs[position].Doss.ToString()))
                    {
                        // The database row, the favs entry and the favsList entry are removed, in
                        // that order, before the adapter is told.
                        DroidServiceProvider.Instance.Database.DeleteFav(evt.EvtId, evtYear, user?.IdUser, favs[position].Doss);
                        favs.Remove(favs[position]);
                        favsList.Remove(fav);
                        RunOnUiThread(() =>
                        {
                            favsAdapter.NotifyItemRemoved(position);
                            // Rebinding from position onward updates the positions later chips
                            // report. For example, removing index 2 of 5 moves the old items 3 and
                            // 4 to 2 and 3.
                            favsAdapter.NotifyItemRangeChanged(position, favsAdapter.ItemCount);
                        });

                    }
                    else
                    {
                        RunOnUiThread(() =>
                        {
                            Toast.MakeText(this, GetString(Resource.String.operation_failed), ToastLength.Short).Show();
                        });
                    }
                }
                else
                {
                    DroidServiceProvider.Instance.Database.DeleteFav(evt.EvtId, evtYear, user?.IdUser, favs[position].Doss);
                    favs.Remove(favs[position]);
                    favsList.Remove(fav);
                    RunOnUiThread(() =>
                    {
                        favsAdapter.NotifyItemRemoved(position);
                        favsAdapter.NotifyItemRangeChanged(position, favsAdapter.ItemCount);
                    });
                }
                RunOnUiThread(() =>
                {
                    followedFavsProgressBar.Visibility = ViewStates.Gone;
                });
                // After the removal, an empty favs shows the "no followed favorites" text;
                // otherwise the chip list stays visible.
                if (favs.Any())
                {
                    RunOnUiThread(() =>
                    {
                        noFollowedFavsTextView.Visibility = ViewStates.Gone;
                        followedFavsRecyclerView.Visibility = ViewStates.Visible;
                    });
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        noFollowedFavsTextView.Visibility = ViewStates.Visible;
                        followedFavsRecyclerView.Visibility = ViewStates.Gone;
                    });
                }
                isProcessingFav = false;
            }));
            thread.Start();
        }
    }
}
