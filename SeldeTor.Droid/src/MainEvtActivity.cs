/*
 * Hosts an event's screens as fragments swapped inside one frame layout, under a top bar and
 * beside a sliding-up menu panel. OnCreate loads the user and the event from the local database,
 * using the event id and date kept in shared preferences. It then picks the starting fragment from
 * intent extras, wires the controls, and starts background fetches for event points and a video
 * flag. When an animation this activity listens to ends, OnAnimationEnd reads the menu helper's
 * chosen destination and either returns to event choice or calls UpdateUI to replace the fragment.
 * presentedFragment records which screen is shown, and InitTopBar reads it to set button
 * visibility.
 */
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Content;
using System.Threading;
using System;
using System.Linq;
using Android.Support.V4.App;
using Android.Widget;
using Android.Graphics;
using Android.Provider;
using Android.Media;
using Android.Preferences;
using Android.Runtime;
using Newtonsoft.Json;
using Android.Util;
using Android.Views.Animations;
using static Android.Views.Animations.Animation;
using Com.Sothree.Slidinguppanel;
using static Com.Sothree.Slidinguppanel.SlidingUpPanelLayout;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Support.Design.BottomSheet;
using Android.Support.Design.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The screen is locked to portrait, and AdjustResize makes the window shrink when the soft
    /// keyboard opens.
    /// </summary>
    [Activity(Label = "MainEvtActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MainEvtActivity : AppCompatActivity, INavigationInterface, IPanelSlideListener, Animation.IAnimationListener
    {
        public User User { get; set; }
        /// <summary>
        /// Set only in OnCreate, from the "evt" and "evtDate" preference strings. InitTopBar and
        /// GetEvtHasVideos use it without a null check, while GetEvtPoints checks for null first.
        /// </summary>
        public Evt Evt { get; private set; }
        /// <summary>
        /// Updated by hand on each fragment replace. UpdateUI compares its runtime type to skip
        /// reloading the same screen, and InitTopBar uses it to decide whether the edit button
        /// shows.
        /// </summary>
        public Android.Support.V4.App.Fragment presentedFragment { get; set; }
        private FrameLayout mainFL;
        private RelativeLayout navbar;
        private LTButton backToEvt;
        private MenuHelper menuHelper;
        private ImageButton accountIV;
        private ImageButton editIV;
        private ImageButton signinIV;
        private SlidingUpPanelLayout mLayout;
        /// <summary>
        /// Default shared preferences, holding the selected event id and date, the login flag,
        /// rememberEvt and the per-event video flags.
        /// </summary>
        private ISharedPreferences prefs;

        public MenuHelper MenuHelper { get { return menuHelper; } }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MainEvtActivityDynamic);

            // Must be assigned before the event keys are read below.
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);

            mainFL = FindViewById<FrameLayout>(Resource.Id.main_fl);
            navbar = FindViewById<RelativeLayout>(Resource.Id.navbar);
            accountIV = FindViewById<ImageButton>(Resource.Id.account_iv);
            editIV = FindViewById<ImageButton>(Resource.Id.edit_iv);
            signinIV = FindViewById<ImageButton>(Resource.Id.signin_iv);
            mLayout = FindViewById<SlidingUpPanelLayout>(Resource.Id.sliding_layout);
            // This activity receives the panel callbacks, and OnPanelStateChanged forwards each
            // new state to the menu helper.
            mLayout.AddPanelSlideListener(this);

            User = DroidServiceProvider.Instance.Database.GetUser();
            // Empty strings are passed when no event id or date was stored.
            Evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            //Fragment
            Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction();
            // Default start screen. The checks below override it in order, so a ROUTES request
            // wins over a notification intent when both extras are set.
            Android.Support.V4.App.Fragment frag = new HomeFragmentv2();

            if (Intent.GetBooleanExtra("isNotifIntent", false))
            {
                frag = new NotifsFragment();
            }

            if (Intent.GetStringExtra("SHOW_FRAGMENT") == "ROUTES")
            {
                var pt = Intent.GetStringExtra("pt");
                var race = Intent.GetStringExtra("race");
                // Defaults to -1 when the extra is absent, the same value UpdateUI passes for a
                // routes screen with no preselected position.
                var index = Intent.GetIntExtra("predictedPositionIndex", -1);
                frag = new RoutesFragment(this, pt, race, index);
            }

            presentedFragment = frag;
            // The first fragment is not added to the back stack, so pressing back from it leaves
            // the activity.
            ft.Replace(Resource.Id.main_fl, frag).Commit();

            // InitMenu creates menuHelper, which OnPanelStateChanged and OnAnimationEnd depend on.
            InitTopBarControls();
            InitMenu();
            // Neither fetch is awaited, so OnCreate returns before they finish.
            GetEvtPoints();
            GetEvtHasVideos(Evt);
            // A new receiver instance is registered for this action filter on every OnCreate.
            RegisterReceiver(new NotifsBroadcastReceiver(this), new IntentFilter("net.seldetor.seldetor"));
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, so login or premium changes made in other activities show up
            // in the top bar.
            InitTopBar();
            User = DroidServiceProvider.Instance.Database.GetUser();

            if(Intent.GetBooleanExtra("GENE_NOTIF_INTENT", false))
            {
                var title = Intent.GetStringExtra("NOTIF_TITLE");
                var message = Intent.GetStringExtra("NOTIF_BODY");

                var dialog = new GeneralNotifBootomSheetDialogFragment(title, message);
                dialog.Show(SupportFragmentManager, "general_notif");

                // Resets the extra on the activity's own intent so the dialog does not appear
                // again on later resumes.
                Intent.PutExtra("GENE_NOTIF_INTENT", false);
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only results for request code 1 are handled; OpenMenu starts its activity with code
            // 0.
            if (resultCode==Result.Ok && requestCode==1)
            {
                var arrivalTime = data.GetStringExtra("ARRIVAL_TIME");
                var raceId = data.GetStringExtra("RACE_ID");
                var arrivalCityId = data.GetStringExtra("ARRIVAL_CITY");

                TransportFragment frag;

                // With no arrival time, the default transport screen opens. Otherwise the string
                // goes through DateTime.Parse, which throws on a bad format, and an empty city id
                // becomes null.
                if (string.IsNullOrEmpty(arrivalTime))
                {
                    frag = new TransportFragment(this);
                }
                else
                {
                    frag = new TransportFragment(this, DateTime.Parse(arrivalTime), raceId, string.IsNullOrEmpty(arrivalCityId) ? null : arrivalCityId);
                }

                var key = "Transports";
                presentedFragment = frag;
                // Added to the back stack under "Transports", so back returns to the previous
                // screen.
                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.main_fl, frag).AddToBackStack(key).Commit();
            }
        }

        public void OpenMenu()
        {
            // Slides the navbar back to its resting vertical position, then opens the menu
            // activity with the custom enter and exit animations.
            navbar.Animate().TranslationY(0).SetInterpolator(new AccelerateInterpolator(2)).Start();
            Bundle anim = ActivityOptions.MakeCustomAnimation(this, Resource.Animation.menu_in, Resource.Animation.menu_out).ToBundle();
            Intent i = new Intent(this, typeof(EvtMenuActivity));
            // Uses request code 0, which OnActivityResult does not act on.
            StartActivityForResult(i, 0, anim);
        }

        public void InitTopBar()
        {
            FindViewById<TextView>(Resource.Id.evt_name_tv).Text = Evt.EvtName;

            if (prefs.GetBoolean("isLogged", false))
            {
                // Hides edit unless the user is premium and on HomeFragment; the next block shows
                // it again for premium users on HomeFragment or HomeFragmentv2. The net result is
                // that edit is visible only to logged-in premium users on either home fragment.
                if (!User.IsPremium() || !(presentedFragment is HomeFragment))
                {
                    editIV.Visibility = ViewStates.Gone;
                }
                if (User.IsPremium())
                {
                    if (presentedFragment is HomeFragment || presentedFragment is HomeFragmentv2)
                    {
                        editIV.Visibility = ViewStates.Visible;
                    }
                }

                // Logged-in users see the account button in place of sign-in.
                accountIV.Visibility = ViewStates.Visible;
                signinIV.Visibility = ViewStates.Gone;
            }
            else
            {
                accountIV.Visibility = ViewStates.Gone;
                signinIV.Visibility = ViewStates.Visible;
                editIV.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Each button plays the small press animation and starts its activity straight away; the
        /// animation does not delay the start.
        /// </summary>
        private void InitTopBarControls()
        {
            signinIV.Click += delegate
            {
                Animate(signinIV);
                StartActivity(typeof(LoginActivity));
            };
            accountIV.Click += delegate
            {
                Animate(accountIV);
                StartActivity(typeof(AccountManagementActivity));
            };
            editIV.Click += delegate
            {
                Animate(editIV);
                StartActivity(typeof(EditHomeActivity));
            };
        }

        /// <summary>
        /// Pushes the favourites screen under the "Favs" back stack entry, without UpdateUI's check
        /// against the screen already shown.
        /// </summary>
        internal void StartFavsFragment()
        {
            var evtId = prefs.GetString("evt", "");
            Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction();
            var frag = new FavFragment();
            presentedFragment = frag;
            ft.Replace(Resource.Id.main_fl, frag).AddToBackStack("Favs").Commit();
        }

        /// <summary>
        /// Declared async void, so callers cannot observe failures; every exception is caught and
        /// logged inside.
        /// </summary>
        async void GetEvtHasVideos(Evt evt)
        {
            try
            {
                var result = await Rest.GetEvtHasVideos(evt);

                // The key is "videos_" plus the event id. When the second dash-separated part of
                // the date is "00", the first part is appended, so id 7 with date "X-00" gives
                // "videos_7_X".
                string key = "videos_" + evt.evtId;

                if (evt.date.Split('-')[1] == ("00"))
                {
                    key += "_" + evt.date.Split('-')[0];
                }
                
                // bool.Parse accepts only "True" or "False", ignoring case and surrounding spaces.
                // Anything else throws into the catch, and nothing is stored.
                prefs.Edit().PutBoolean(key, bool.Parse(result)).Apply();
            }
            catch (Exception x)
            { Console.WriteLine(x); }
        }

        private void GetEvtPoints()
        {
            // The work runs on a new thread. The async lambda returns at its first pending await,
            // so the thread can end before the fetch completes.
            Thread t = new Thread(async () =>
            {
                // Skipped entirely when offline; nothing here retries later.
                if (CrossConnectivity.Current.IsConnected)
                {
                    try
                    {
                        if (Evt != null)
                            await new EvtManager().GetEvtPoints(Evt);
                    }
                    catch (Exception x)
                    { Console.WriteLine(x); }
                }
            });
            t.Start();
        }

        /// <summary>
        /// Maps a menu destination name to a new fragment. Names that set no fragment, including
        /// any name without a case, leave newFrag null and take the settings branch below.
        /// </summary>
        private void UpdateUI(string dest)
        {
            Android.Support.V4.App.Fragment newFrag = null;

            switch (dest)
            {
                case "Home":
                    newFrag = new HomeFragmentv2();
                    break;
                case "Favs":
                    newFrag = new FavFragment();
                    break;
                case "Results":
                    newFrag = new ResultsFragment(this);
                    break;
                case "Following":
                    newFrag = new FollowingFragment(this);
                    break;
                case "Search":
                    newFrag = new SearchRunnerFragment(this, null);
                    break;
                case "Notifs":
                    newFrag = new NotifsFragment();
                    break;
                case "Transports":
                    newFrag = new TransportFragment(this);
                    break;
                case "Webcams":
                    newFrag = new WebcamsFragment(this);
                    break;
                case "Routes":
                    newFrag = new RoutesFragment(this, null, null, -1);
                    break;
                case "Stats":
                    newFrag = new StatsFragment(this);
                    break;
                case "Roadbook":
                    newFrag = new PointsListFragment(this);
                    break;
                case "WebTV":
                    newFrag = new WebTVFragment(this);
                    break;
                case "Informations":
                    newFrag = new GeneralInformationsFragment(this);
                    break;
                case "MyRoadbook":
                    newFrag = new MyRoadbookDetailsFragment(this);
                    break;
                case "Livefeed":
                    newFrag = new LiveFeedFragment(this);
                    break;
                case "Main":
                    // Opens the Main activity and returns without touching the fragments.
                    StartActivity(typeof(Main));
                    return;
                case "BackToEvt":
                    newFrag = null;
                    break;
                case "Settings":
                    newFrag = null;
                    break;
            }
            //test si on demande la meme frag que celle courante
            if (newFrag != null && newFrag.GetType() == presentedFragment.GetType())
            {
                return;
            }
                

            //si frag demandé il y a on fait le changement
            if (newFrag != null)
            {
                presentedFragment = newFrag;
                // The transaction is tagged and back-stacked with the destination name, so each
                // menu jump can be undone with back.
                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.main_fl, newFrag, dest).AddToBackStack(dest).Commit();
            }
            //si c'est settings on ouvre l'activité
            else
            {
                Intent intent = new Intent(this, typeof(SettingsActivity));
                StartActivity(intent);
            }
        }

        private void Animate(View v)
        {
            // Shifts the view 3 pixels diagonally and back, 100 ms each way. FillAfter keeps each
            // animation's end position after it finishes.
            TranslateAnimation anim = new TranslateAnimation(0, 3, 0, 3);
            anim.Duration = 100;
            anim.FillAfter = true;
            v.StartAnimation(anim);
            TranslateAnimation anim2 = new TranslateAnimation(3, 0, 3, 0);
            anim2.Duration = 100;
            anim2.FillAfter = true;
            v.StartAnimation(anim2);
        }
        private void InitMenu()
        {
            ImageView iv = FindViewById<ImageView>(Resource.Id.menu_icon_iv);
            LinearLayout menuLL = FindViewById<LinearLayout>(Resource.Id.elements_ll);

            // Builds the menu entries into elements_ll, with menu_icon_iv as the icon the helper
            // later updates from the panel state.
            menuHelper = new MenuHelper(this, menuLL, iv);
            menuHelper.Create();

            backToEvt = FindViewById<LTButton>(Resource.Id.back_to_list_btn);
            backToEvt.Click += BackToEvt_Click;
        }

        /// <summary>
        /// Clears the stored event id and the rememberEvt flag with a synchronous Commit before
        /// leaving. It then opens EvtChoice as a new task, clearing the existing stack, and
        /// finishes this activity.
        /// </summary>
        private void BackToEvt_Click(object sender, EventArgs e)
        {
            var editor = prefs.Edit();
            editor.PutBoolean("rememberEvt", false);
            editor.PutString("evt", "");
            editor.Commit();

            Intent intent = new Intent(this, typeof(EvtChoice));
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);
            StartActivity(intent);
            this.Finish();
        }

        #region IAnimationListener
        /// <summary>
        /// Treats menuHelper.Destination as the chosen menu entry. "BackToEvt" repeats the back
        /// button's reset, and any other name collapses the panel and goes through UpdateUI.
        /// Exceptions are only logged.
        /// </summary>
        public void OnAnimationEnd(Animation animation)
        {
            try
            {
                var destination = menuHelper.Destination;

                if (destination.Equals("BackToEvt"))
                {
                    var editor = prefs.Edit();
                    editor.PutBoolean("rememberEvt", false);
                    editor.PutString("evt", "");
                    editor.Commit();

                    Intent intent = new Intent(this, typeof(EvtChoice));
                    intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);
                    StartActivity(intent);
                    this.Finish();
                }
                else
                {
                    Bundle anim = ActivityOptions.MakeCustomAnimation(this, Resource.Animation.toleft_in, Resource.Animation.toleft_out).ToBundle();
                    // Resyncs presentedFragment with the first fragment held by the manager before
                    // UpdateUI compares types. First throws on an empty list, which the catch
                    // below absorbs.
                    presentedFragment = SupportFragmentManager.Fragments.First();
                    mLayout.SetPanelState(PanelState.Collapsed);
                    UpdateUI(destination);
                }

            }
            catch (Exception x)
            { Console.WriteLine(x); }
        }

        public void OnAnimationRepeat(Animation animation)
        {
            return;
        }

        public void OnAnimationStart(Animation animation)
        {
            return;
        }

        public void OnPanelSlide(View p0, float p1)
        {
            return;
        }

        /// <summary>
        /// Passes the new panel state to the menu helper so it can change its icon to match.
        /// </summary>
        public void OnPanelStateChanged(View panel, PanelState previousState, PanelState newState)
        {
            menuHelper.EditIcon(newState);
        }
        #endregion
    }
}
