/*
 * Lists the available events so the user can pick one, then remembers the choice. On create, on
 * pull-to-refresh and on the error view's button, DisplayEvts runs on a new background thread. It
 * checks connectivity, asks Rest for the events, and either fills the RecyclerView through
 * EvtsAdapter or shows an error state, making every view change through RunOnUiThread. A tapped
 * row travels from EvtViewHolder to EvtsAdapter.OnClick and then through the ItemClick event to
 * OnItemClick. OnItemClick writes the event to default shared preferences, starts a background
 * notification-topic subscription and opens MainEvtActivity. Row logos are loaded by
 * EvtsImageLoadingListener, which tries a png and then a jpg.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Core.Assist;
using Com.Nostra13.Universalimageloader.Core.Listener;
using Firebase.Messaging;
using Java.Util;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace SeldeTor.Droid
{
    [Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Label = "LiveInfo")]
    public class EvtChoice : AppCompatActivity
    {
        RecyclerView rvEvts;
        RecyclerView.LayoutManager lmEvts;
        EvtsAdapter evtsAdapter;
        /// <summary>
        /// Rebuilt from the fetched array on each DisplayEvts run that returns at least one event.
        /// </summary>
        EvtTab evts;
        ErrorView errorView;
        ProgressBar eventsProgressBar;
        LinearLayout eventsLinearLayout;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // EvtsAdapter and EvtsImageLoadingListener both use ImageLoader.Instance, so the
            // singleton is initialised here before any list can be bound.
            ImageLoader.Instance.Init(ImageLoaderConfiguration.CreateDefault(this));
            SetContentView(Resource.Layout.evt_choice_layout);
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            SwipeRefreshLayout srl = FindViewById<SwipeRefreshLayout>(Resource.Id.refresh_evt_choice);
            // The swipe spinner is cleared at once because DisplayEvts shows its own progress bar
            // while the fetch thread runs.
            srl.Refresh += delegate
            {
                //show the loader and hide the listview
                Thread thread = new Thread(DisplayEvts);
                thread.Start();
                srl.Refreshing = false;
            };
            eventsProgressBar = FindViewById<ProgressBar>(Resource.Id.evtsProgressBar1);
            rvEvts = FindViewById<RecyclerView>(Resource.Id.rvEvts);
            eventsLinearLayout = FindViewById<LinearLayout>(Resource.Id.evtsLayout);
            errorView = FindViewById<ErrorView>(Resource.Id.errorViewEvtChoice);
            // Retrying from the error view reruns the same fetch on a fresh thread; DisplayEvts
            // hides the error view again before fetching.
            errorView.ButtonClick += delegate {
                Thread thread = new Thread(DisplayEvts);
                thread.Start();
            };
            errorView.Update();

            Android.Widget.Button evtChoixHistoButton = FindViewById<Android.Widget.Button>(Resource.Id.evtChoiceHistoButton);
            evtChoixHistoButton.Click += delegate {
                Intent intent = new Intent(this, typeof(EvtChoiceHisto));
                StartActivity(intent);
            };
            //show the loader and hide the listview
            Thread th = new Thread(DisplayEvts);
            th.Start();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The toolbar title comes from a string resource each time the options menu is
            // created, replacing the activity label.
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.SetTitle(Resource.String.evt_logo_text);
            return base.OnCreateOptionsMenu(menu);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        /// <summary>
        /// Main.OnCreate reads "evt" and "evtDate" to look this event up in the local database.
        /// Commit writes synchronously, so the values are stored before the next activity starts.
        /// </summary>
        private void OnItemClick(object sender, Evt mEvt)
        {
            //save selected event in shared preferences
            ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            ISharedPreferencesEditor editor = prefs.Edit();
            editor.PutString("evt", mEvt.EvtId);
            editor.PutString("evtDate", mEvt.Date);
            editor.PutBoolean("rememberEvt", true);
            editor.Commit();

            //ceci n est pas bloquant, juste une date ajoutée dans les prefs, je le met icic pour @avoid un ecran de chargment
            SubscribeToGeneralNotifTopic(mEvt, prefs);
            StartActivity(typeof(MainEvtActivity));
        }

        /// <summary>
        /// Subscribes the device to one push topic per event, year and language. For EvtId "1351"
        /// in 2017 with a supported device language "fr", the marker key is "1351_topic_2017" and
        /// the topic is "droid_1351_2017_fr". When the marker key already holds a value, nothing is
        /// done, except for the "demo" event, which subscribes again every time.
        /// </summary>
        private void SubscribeToGeneralNotifTopic(Evt mEvt, ISharedPreferences prefs)
        {
            var task = new Task(async () =>
            {
                //id topic composé de l id course _topic_ annee, ex : 1351_topic_2017

                //is already subscribed to a topic for that race, we unsubscribe and subscribe to new 1
                //else we subscribe right away
                String prefKey = mEvt.EvtId + "_topic_" + DateTime.Parse(mEvt.Date).Year;
                if (String.IsNullOrEmpty(prefs.GetString(prefKey, ""))  || mEvt.EvtId == "demo")
                {
                    List<string> supLangs = await Rest.GetSupportedLanguages(mEvt);
                    String userLang = Locale.Default.Language;
                    // A device language missing from the event's supported list falls back to
                    // "en", so every user lands in some topic.
                    if (!supLangs.Contains(userLang))
                    {
                        userLang = "en";
                    }

                    String idTopic = "droid_" + mEvt.EvtId + "_" + DateTime.Parse(mEvt.Date).Year + "_" + userLang;
                    FirebaseMessaging.Instance.SubscribeToTopic(idTopic);
                    Console.WriteLine("Subscribed to topic : " + idTopic);
                    // Storing the topic under the marker key is what skips later subscriptions for
                    // the same event and year; Apply writes it in the background.
                    prefs.Edit().PutString(prefKey, idTopic).Apply();
                }
            });
            task.Start();
        }

        /// <summary>
        /// Runs on a worker thread and returns nothing: its result is the screen state. Either the
        /// list layout is shown or the error view is shown, and the progress bar ends hidden in
        /// both cases.
        /// </summary>
        private async void DisplayEvts()
        {
            RunOnUiThread(() =>
            {
                eventsProgressBar.Visibility = ViewStates.Visible;
                eventsLinearLayout.Visibility = ViewStates.Gone;
                Console.WriteLine("Gone GONE, Progress progressin");
                errorView.Visibility = ViewStates.Gone;
            });
            //est ce qu on a une conn ?
            ConnectivityManager cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
            // Offline means no active network or a network that is not connected; the flag is
            // passed straight to Rest.RetrieveEvts.
            bool isOnline = activeNetwork != null && activeNetwork.IsConnected;

            Evt[] evtsTab = null;
            try
            {
                evtsTab = await Rest.RetrieveEvts(isOnline);
            }
            catch (Exception e)
            {
                // A failed fetch sets isOnline to false before retrying. The later branches
                // therefore show the last-update banner and skip the database save.
                System.Console.WriteLine(e);
                //bdd
                isOnline = false;
                evtsTab = await Rest.RetrieveEvts(isOnline);
            }

            // With an empty array, the error branch chooses its message from isOnline: online
            // means the server has no events (NoContent), offline means a Connectivity error.
            if (evtsTab.Length != 0)
            {
                evts = new EvtTab(evtsTab);
                rvEvts.HasFixedSize = true;

                // Plug the adapter into the RecyclerView:
                evtsAdapter = new EvtsAdapter(this, evts);
                evtsAdapter.ItemClick += OnItemClick;
                RunOnUiThread(() =>
                {
                    rvEvts.SetAdapter(evtsAdapter);
                });

                // Plug the layout manager into the RecyclerView:
                lmEvts = new LinearLayoutManager(this);
                RunOnUiThread(() =>
                {
                    rvEvts.SetLayoutManager(lmEvts);
                });

                // A successful online fetch stamps "lastUpdateEvts" with the local time and hides
                // the banner. Offline, the banner shows text of the form "<last_update> :
                // <stamp>", and only if a stamp was ever saved.
                if (isOnline)
                {
                    //maj de la date de derniere connexion
                    DateTime localTimeNow = System.DateTime.Now.ToLocalTime();
                    ISharedPreferencesEditor editor = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                    editor.PutString("lastUpdateEvts", localTimeNow.ToString());
                    editor.Commit();
                    RunOnUiThread(() =>
                    {
                        FindViewById<LinearLayout>(Resource.Id.connectBanner).Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
                    string lastUpdateEvts = prefs.GetString("lastUpdateEvts", "");
                    if (!lastUpdateEvts.Equals(""))
                    {
                        RunOnUiThread(() =>
                        {
                            FindViewById<LinearLayout>(Resource.Id.connectBanner).Visibility = ViewStates.Visible;
                            FindViewById<TextView>(Resource.Id.connectBannerText).Text = GetString(Resource.String.last_update) + " : " + lastUpdateEvts;
                        });
                    }
                }

                RunOnUiThread(() =>
                {
                    eventsLinearLayout.Visibility = ViewStates.Visible;
                    eventsProgressBar.Visibility = ViewStates.Gone;
                });
            }
            else
            {
                // Pauses only the worker thread for half a second before the error view appears;
                // the UI thread keeps running.
                Thread.Sleep(500);
                RunOnUiThread(() =>
                {
                    errorView.Visibility = ViewStates.Visible;
                    if (isOnline)
                    {
                        errorView.Error = ErrorView.ErrorType.NoContent;
                        errorView.Subtitle = GetString(Resource.String.no_evt);
                        errorView.Update();
                    }
                    else
                    {
                        // Clearing Title and Subtitle stops the no-event text set by an earlier
                        // NoContent attempt from staying on a connectivity error.
                        errorView.Error = ErrorView.ErrorType.Connectivity;
                        errorView.Title = null;
                        errorView.Subtitle = null;
                        errorView.Update();
                    }
                    eventsProgressBar.Visibility = ViewStates.Gone;
                });
            }

            // Only events fetched online are written back through UpdateEvts; results from the
            // offline retry are not saved again.
            if (isOnline && evtsTab.Length != 0)
            {
                DroidServiceProvider.Instance.Database.UpdateEvts(evtsTab);
            }
        }
    }

    /// <summary>
    /// Binds each entry of an EvtTab to a row. Entries whose id is in testEvtIds stay hidden and
    /// unclickable until a long press reveals them.
    /// </summary>
    public class EvtsAdapter : RecyclerView.Adapter
    {
        public EvtTab mEvts;
        public Activity mActivity;
        public event EventHandler<Evt> ItemClick;
        private ImageLoader imageLoader;
        private DisplayImageOptions optionsUIL;
        /// <summary>
        /// Ids of events that stay hidden until a long press reveals them.
        /// </summary>
        private List<String> testEvtIds = new List<String>()
        {
            "benchmarkutmb", "benchmark", "demo"
        };
        /// <summary>
        /// Becomes true on the first long press and is never reset during this adapter's lifetime.
        /// </summary>
        private bool showTestEvts = false;
        /// <summary>
        /// Guarantees the long-press handler is attached to at most one row layout.
        /// </summary>
        private bool isListenerInit = false;

        public EvtsAdapter(Activity activity, EvtTab evts)
        {
            mEvts = evts;
            mActivity = activity;
        }

        /// <summary>
        /// The image loader and its disk-caching options are assigned here; RecyclerView creates a
        /// holder before binding it, so both are set before the first OnBindViewHolder.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            EvtViewHolder vh = new EvtViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listEvts_row, parent, false), OnClick);
            imageLoader = ImageLoader.Instance;
            optionsUIL = new DisplayImageOptions.Builder().CacheOnDisk(true).Build();
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            EvtViewHolder evtHolder = holder as EvtViewHolder;
            // A hidden test row keeps its position in ItemCount, but all its child views are set
            // Gone. The first such row gets the long-press handler, which sets showTestEvts and
            // rebinds every row.
            if (!showTestEvts && testEvtIds.Contains(mEvts[position].EvtId))
            {
                evtHolder.Evt.Visibility = ViewStates.Gone;
                evtHolder.Descr.Visibility = ViewStates.Gone;
                evtHolder.Year.Visibility = ViewStates.Gone;
                evtHolder.Logo.Visibility = ViewStates.Gone;
                evtHolder.EvtDivider.Visibility = ViewStates.Gone;
                if(!isListenerInit)
                {
                    evtHolder.MainRL.LongClick += delegate
                    {
                        showTestEvts = true;
                        NotifyDataSetChanged();
                    };
                    isListenerInit = true;
                }
                return;
            }
                // Holders are recycled, so a holder last used for a hidden test row must be made
                // visible again when it binds a normal row.
                evtHolder.Evt.Visibility = ViewStates.Visible;
                evtHolder.Descr.Visibility = ViewStates.Visible;
                evtHolder.Year.Visibility = ViewStates.Visible;
                evtHolder.Logo.Visibility = ViewStates.Visible;
                evtHolder.EvtDivider.Visibility = ViewStates.Visible;
            // Clearing the old bitmap stops a recycled row from showing the previous event's logo
            // while the new one loads.
            evtHolder.Logo.SetImageBitmap(null);
            imageLoader.LoadImage("https://" + mEvts[position].Url + "/images/logo.png",
                new ImageSize(60, 60),
                optionsUIL, new EvtsImageLoadingListener("png", imageLoader, mEvts[position], evtHolder.Logo));
            evtHolder.Evt.Text = mEvts[position].EvtName;
            evtHolder.Descr.Text = mEvts[position].Url;
            DateTime time = DateTime.Parse(mEvts[position].Date);
            // Shows only the first space-separated token of the local time's default string. Under
            // a culture that prints "14/07/2017 08:00:00", that token is "14/07/2017".
            evtHolder.Year.Text = time.ToLocalTime().ToString().Split(' ')[0];
        }

        /// <summary>
        /// Counts every event, hidden test events included.
        /// </summary>
        public override int ItemCount
        {
            get { return mEvts.NumEvts; }
        }

        /// <summary>
        /// Receives the position from EvtViewHolder. The condition means a test event is clickable
        /// only after showTestEvts is set, while any other event is always clickable.
        /// </summary>
        private void OnClick(int position)
        {

            //When we want to display the hidden tests events, we roll down the user's permission
            //using OnLongClick to not impact the RecycleView UI
            if ((testEvtIds.Contains(mEvts[position].EvtId) && showTestEvts) || !testEvtIds.Contains(mEvts[position].EvtId))
            {
                if (ItemClick != null)
                    ItemClick(this, mEvts[position]);
            }
        }
    }

    /// <summary>
    /// Loads an event logo into a fixed ImageView. A failed png attempt starts one new listener for
    /// the jpg at the same path; a failed jpg attempt stops the chain.
    /// </summary>
    public class EvtsImageLoadingListener : Java.Lang.Object, IImageLoadingListener
    {
        /// <summary>
        /// Records which extension this attempt used; only "png" triggers a retry.
        /// </summary>
        readonly string ext;
        ImageLoader imageLoader;
        Evt evt;
        ImageView imageView;
        /// <summary>
        /// Options for the jpg retry, with disk caching like the adapter's options.
        /// </summary>
        readonly DisplayImageOptions optionsUIL = new DisplayImageOptions
            .Builder()
            .CacheOnDisk(true)
            .Build();

        public EvtsImageLoadingListener(string pExt, ImageLoader pImageLoader, Evt pEvt, ImageView pImageView)
        {
            ext = pExt;
            imageLoader = pImageLoader;
            evt = pEvt;
            imageView = pImageView;
        }

        public void OnLoadingCancelled(string p0, View p1)
        {
        }

        /// <summary>
        /// Draws onto the ImageView given at construction, not the view argument, because the
        /// images are requested with LoadImage rather than bound to a view.
        /// </summary>
        public void OnLoadingComplete(string imageUri, View view, Android.Graphics.Bitmap loadedImage)
        {
            imageView.SetImageBitmap(loadedImage);
        }

        public void OnLoadingFailed(string p0, View p1, FailReason p2)
        {
            // Only the png attempt retries, so at most two requests are made per logo; after a jpg
            // failure the image stays as it was (the adapter cleared it to null).
            if (ext == "png")
            {
                imageLoader.LoadImage("https://" + evt.Url + "/images/logo.jpg",
                    new ImageSize(60, 60),
                    optionsUIL, new EvtsImageLoadingListener("jpg", imageLoader, evt, imageView));
            }
        }

        public void OnLoadingStarted(string imageUri, View view)
        {
        }
    }

    /// <summary>
    /// Looks up a row's child views once so that binding does not search the layout each time.
    /// </summary>
    public class EvtViewHolder : RecyclerView.ViewHolder
    {
        public TextView Evt { get; private set; }
        public TextView Descr { get; private set; }
        public TextView Year { get; private set; }
        public ImageView Logo { get; private set; }
        public RelativeLayout MainRL { get; private set; }
        public View EvtDivider { get; private set; }
        public EvtViewHolder(View itemView, Action<int> listener)
            : base(itemView)
        {
            Evt = itemView.FindViewById<TextView>(Resource.Id.evtsListLogo);
            Descr = itemView.FindViewById<TextView>(Resource.Id.evtsListDescr);
            Year = itemView.FindViewById<TextView>(Resource.Id.evtsListDate);
            Logo = itemView.FindViewById<ImageView>(Resource.Id.evtsListImage);
            MainRL = itemView.FindViewById<RelativeLayout>(Resource.Id.evtsListLayout);
            EvtDivider = itemView.FindViewById<View>(Resource.Id.evt_divider);
            // AdapterPosition is read at click time, so the listener gets the row's current
            // position even after items change.
            itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }
}
