/*
 * Shows a searchable list of past events in which each row groups every edition of one event, and
 * opens MainEvtActivity for the edition the user picks. OnCreate, and each tap on the retry
 * button, runs DisplayEvts on a new worker thread. DisplayEvts fetches events through
 * Rest.RetrieveHisto, groups them into evtsHistoSortedList and binds an adapter to the
 * RecyclerView. Each change to the search text filters that shared list into a new adapter, and an
 * empty query puts the full adapter back. After an online load, the update time is saved and the
 * events go to the database's UpdateHisto; after an offline load, a banner shows the last saved
 * update time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V4.Widget;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Preferences;
using Android.Net;
using SearchView = Android.Support.V7.Widget.SearchView;

namespace SeldeTor.Droid
{
    [Activity(Label = "LiveInfo", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class EvtChoiceHisto : AppCompatActivity
    {
        private RecyclerView rvEvts;
        private RecyclerView.LayoutManager lmEvts;
        private EvtsHistoAdapter evtsAdapter;
        /// <summary>
        /// Each inner list holds every edition sharing one EvtId, and the outer list follows
        /// event-name order. The first element of each inner list supplies the name that search
        /// matches against.
        /// </summary>
        private List<List<Evt>> evtsHistoSortedList;
        readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        private SearchView searchView;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The image loader singleton is set up here, before any row binds, because the adapter
            // loads event logos through ImageLoader.Instance.
            Com.Nostra13.Universalimageloader.Core.ImageLoader.Instance.Init(Com.Nostra13.Universalimageloader.Core.ImageLoaderConfiguration.CreateDefault(this));
            SetContentView(Resource.Layout.EvtChoiceHisto);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarW);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);


            // Pull-to-refresh is turned off, so this layout only serves as the container that
            // DisplayEvts shows or hides.
            FindViewById<SwipeRefreshLayout>(Resource.Id.srl).Enabled = false;
            rvEvts = FindViewById<RecyclerView>(Resource.Id.rvEvts);

            var btRetry = FindViewById<Button>(Resource.Id.btRetry);
            btRetry.Click += (_, __) =>
            {
                // A retry starts a fresh thread, and DisplayEvts itself shows the progress bar and
                // hides the error panel again.
                new System.Threading.Thread(DisplayEvts).Start(); 
            };

            new System.Threading.Thread(DisplayEvts).Start();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarW).SetTitle(Resource.String.title_EvtChoiceHisto);
            this.MenuInflater.Inflate(Resource.Menu.search_menu, menu);
            var searchItem = menu.FindItem(Resource.Id.action_search);
            searchView = (SearchView)searchItem.ActionView;
            searchView.QueryTextChange += (object sender, SearchView.QueryTextChangeEventArgs e) =>
            {
                List<List<Evt>> evtsTmp = null;
                // Nothing to filter until the events have loaded.
                if (evtsHistoSortedList == null)
                    return;
                // An empty query puts back the full adapter, which kept its ItemClick subscription
                // from DisplayEvts.
                if (e.NewText == "")
                {
                    rvEvts.SetAdapter(evtsAdapter);
                    return;
                }
                // Queries shorter than four characters match only name prefixes, using a
                // case-insensitive comparison in the current culture. For example, "Ro" matches
                // "Rock Fest" but not "Big Rock", while "rock" matches both.
                if (e.NewText.Length < 4) // search in beginning of name
                {
                    evtsTmp = evtsHistoSortedList.Where(editions => editions[0].evtName.StartsWith(e.NewText, StringComparison.CurrentCultureIgnoreCase)).ToList();
                }
                else // search in whole name
                {
                    evtsTmp = evtsHistoSortedList.Where(editions => editions[0].evtName.IndexOf(e.NewText, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
                }
                // A new adapter is built on every keystroke and given the same OnItemClick
                // handler, so filtered rows open the event just as full-list rows do.
                var evtsAdapterTmp = new EvtsHistoAdapter(this, evtsTmp); // Copy data for the adapter
                evtsAdapterTmp.ItemClick += OnItemClick;

                rvEvts.SetAdapter(evtsAdapterTmp);
            };
            searchView.QueryTextSubmit += (object sender, SearchView.QueryTextSubmitEventArgs e) =>
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                // Submitting only hides the keyboard, because filtering already ran on each text
                // change.
                imm.HideSoftInputFromWindow(this.CurrentFocus.WindowToken, HideSoftInputFlags.None);

            };


            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {

            switch (item.ItemId)
            {
                case Resource.Id.action_search:
                    break;
                // The toolbar's up arrow closes this activity rather than starting a new one.
                case Android.Resource.Id.Home:
                    Finish();
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        void OnItemClick(object sender, Evt mEvt)
        {

            ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
            editor.PutString("evt", mEvt.EvtId);
            editor.PutString("evtDate", mEvt.Date);
            // SplashActivity opens MainEvtActivity directly only when this flag is true, so an
            // event picked from history is not restored on the next launch. Commit writes
            // synchronously, so the keys are stored before the next activity reads them.
            editor.PutBoolean("rememberEvt", false);
            editor.Commit();
            StartActivity(typeof(MainEvtActivity));
        }

        /// <summary>
        /// Runs on a worker thread, so each view change is sent through RunOnUiThread.
        /// </summary>
        async private void DisplayEvts()
        {
            Evt[] evtsTab = null;
            ProgressBar progressBarEvts = FindViewById<ProgressBar>(Resource.Id.progressBarEvts);
            SwipeRefreshLayout srl = FindViewById<SwipeRefreshLayout>(Resource.Id.srl);
            LinearLayout llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
            RunOnUiThread(() =>
            {
                progressBarEvts.Visibility = ViewStates.Visible;
                srl.Visibility = ViewStates.Gone;
                llLoadingError.Visibility = ViewStates.Gone;
            });

            var connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;
            // ActiveNetworkInfo is null when no network is active, and that case counts as
            // offline.
            bool isOnline = (activeConnection != null) && activeConnection.IsConnected;

            try
            {
                evtsTab = await Rest.RetrieveHisto(isOnline);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // If the first request throws, the fetch is retried in offline mode. Because
                // isOnline is now false, the steps below neither store an update time nor write to
                // the database.
                isOnline = false;
                evtsTab = await Rest.RetrieveHisto(isOnline);
            }

            string itemVisible = null;
            // An empty result leaves the list hidden and shows the error panel with its retry
            // button.
            if (evtsTab.Length > 0)
            {
                rvEvts.HasFixedSize = true;
                itemVisible = "srl";
                evtsHistoSortedList = new List<List<Evt>>();
                List<Evt> evts = evtsTab.ToList();
                // Ordering by name before Distinct keeps the ids in name order, since Distinct
                // keeps the first occurrence of each id. For example, id 2 "Beta" and id 1 "Alpha"
                // yield [1, 2]. Each group then keeps its editions in the order RetrieveHisto
                // returned them.
                string[] uniqueEvts = evts.OrderBy(e => e.evtName).Select(e => e.EvtId).Distinct().ToArray();
                for (int i = 0; i < uniqueEvts.Length; i++)
                {
                    string evtId = uniqueEvts[i];
                    evtsHistoSortedList.Add(evts.Where(e => e.EvtId == evtId).ToList());
                }
                evtsAdapter = new EvtsHistoAdapter(this, evtsHistoSortedList);
                evtsAdapter.ItemClick += OnItemClick;
                RunOnUiThread(() =>
                {
                    rvEvts.SetAdapter(evtsAdapter);
                });

                lmEvts = new LinearLayoutManager(this);
                RunOnUiThread(() =>
                {
                    rvEvts.SetLayoutManager(lmEvts);
                });
                if (isOnline)
                {
                    //update last update GetLastUpdate preferences

                    var dateUpdate = DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                    // The saved local time is shown in the offline banner the next time loading
                    // falls back to offline data.
                    editor.PutString("lastUpdateEvtsHisto", dateUpdate.ToString());
                    editor.Commit();

                    RunOnUiThread(() =>
                    {
                        FindViewById<LinearLayout>(Resource.Id.mLayoutPasHorsLigne).Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
                    string lastUpdateEvts = prefs.GetString("lastUpdateEvtsHisto", "");
                    // The banner only appears if an earlier online load stored a time. Otherwise
                    // no offline notice is shown at all.
                    if (!lastUpdateEvts.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            FindViewById<LinearLayout>(Resource.Id.mLayoutPasHorsLigne).Visibility = ViewStates.Visible;
                            FindViewById<TextView>(Resource.Id.mTextPasHorsLigne).Text = GetString(Resource.String.textHorsLigne) + " : " + lastUpdateEvts;
                        });
                    }
                }
            }
            else
                itemVisible = "llLoadingError";

            // itemVisible decides which panel takes the progress bar's place: the list container
            // when there are events, or the error panel when there are none.
            RunOnUiThread(() =>
            {
                if (itemVisible.Equals("llLoadingError"))
                {
                    llLoadingError.Visibility = ViewStates.Visible;
                    progressBarEvts.Visibility = ViewStates.Gone;
                }
                else
                {
                    srl.Visibility = ViewStates.Visible;
                    progressBarEvts.Visibility = ViewStates.Gone;
                }
            });

            // Only results from a successful online fetch are written to the database, so offline
            // data is never written back over itself.
            if (isOnline && evtsTab.Length > 0)
            {
                foreach (Evt evt in evtsTab)
                {
                    Console.WriteLine(evt.ToString());
                }
                DroidServiceProvider.Instance.Database.UpdateHisto(evtsTab);
            }
        }
    }
}
