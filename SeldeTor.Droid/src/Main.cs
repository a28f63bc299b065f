/*
 * Hosts the screens for the event chosen in EvtChoice. OnCreate loads that event from the local
 * database using the "evt" and "evtDate" preferences, or sends the user back to EvtChoice when
 * none is found. It then builds the navigation drawer and its header, places a notifications or
 * home fragment in content_frame, and may ask the user to review the app. OnResume and the drawer
 * handler keep the header, the notification count and the edit-home menu button in step with the
 * login and premium state read from preferences and the database. Drawer items either swap the
 * fragment in content_frame, recording it in SelectedFragment, or start another activity.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using ActionBarDrawerToggle = Android.Support.V7.App.ActionBarDrawerToggle;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using View = Android.Views.View;

namespace SeldeTor.Droid
{
    [Android.App.Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Main : AppCompatActivity
    {
        /// <summary>
        /// Default shared preferences, loaded first in OnCreate and read by every handler below.
        /// </summary>
        private ISharedPreferences prefs;
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        private ImageLoader imageLoader;
        private DisplayImageOptions optionsUIL;
        /// <summary>
        /// Tracks the fragment currently in content_frame so OnResume can decide whether the
        /// edit-home button applies.
        /// </summary>
        public Android.Support.V4.App.Fragment SelectedFragment { get; set; }
        private DrawerLayout drawerLayout;
        private NavigationView navigationView;
        /// <summary>
        /// Stays null until OnCreateOptionsMenu runs, which is why OnResume and the home case check
        /// it first.
        /// </summary>
        private IMenuItem editHomeButton;
        /// <summary>
        /// The action view of the notifications drawer item; OnResume writes the unread count into
        /// it.
        /// </summary>
        public TextView NotifsMenuTextView { get; set; }
        public User User { get; set; }

        public Evt Evt { get; set; }

        protected override void OnCreate(Bundle savedInstanceState) 
        {
            base.OnCreate(savedInstanceState);
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // An empty "evt", as left by the change-event drawer item, is expected to find no
            // event and lead to the early exit below.
            Evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            if(Evt == null)
            {
                StartActivity(typeof(EvtChoice));
                Finish();
                return;
            }
            // Not awaited: OnCreate continues while the request runs, and the answer lands in
            // preferences later.
            GetEvtHasVideos(Evt);
            // A user is loaded only while "isLogged" is set; code that reads User after the same
            // check relies on this.
            User = prefs.GetBoolean("isLogged", false) ? DroidServiceProvider.Instance.Database.GetUser() : null;
            new System.Security.Cryptography.AesCryptoServiceProvider();

            ImageLoader.Instance.Init(ImageLoaderConfiguration.CreateDefault(this));
            imageLoader = ImageLoader.Instance;
            optionsUIL = new DisplayImageOptions.Builder().CacheOnDisk(true).Build();

            // With SearchLocal, key presses the activity does not handle start a local search.
            SetDefaultKeyMode(Android.App.DefaultKey.SearchLocal);

            SetContentView(Resource.Layout.app_bar_layout);

            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            navigationView = FindViewById<NavigationView>(Resource.Id.navigation_view);
            navigationView.NavigationItemSelected += NavigationItemSelected;
            Android.Support.V7.App.ActionBarDrawerToggle toggle = new Android.Support.V7.App.ActionBarDrawerToggle(this,
                drawerLayout, toolbar, Resource.String.navigation_drawer_open, Resource.String.navigation_drawer_close);
            // SyncState matches the toolbar's drawer icon to the drawer's current open or closed
            // state.
            toggle.SyncState();

            View headerView = navigationView.GetHeaderView(0);

            TextView titleTextView = headerView.FindViewById<TextView>(Resource.Id.textViewTite);
            TextView urlTextView = headerView.FindViewById<TextView>(Resource.Id.textViewUrl);
            titleTextView.Text = Evt.EvtName;
            urlTextView.Text = Evt.Url;
            
            //load le drawer header image
            ImageView headerImageView = headerView.FindViewById<ImageView>(Resource.Id.imgView);
            // Reuses the adapter's listener, so the header logo also falls back from logo.png to
            // logo.jpg; ImageSize(0, 0) sets no 60x60 target here.
            imageLoader.LoadImage("https://" + Evt.Url + "/images/logo.png", new Com.Nostra13.Universalimageloader.Core.Assist.ImageSize(0, 0), optionsUIL, new EvtsImageLoadingListener("png", imageLoader, Evt, headerImageView));

            //display the right fragment depeding on intent
            FragmentTransaction ft = SupportFragmentManager.BeginTransaction();
            // A launch carrying the "isNotifIntent" extra opens the notifications screen; any
            // other launch opens home. SelectedFragment and the checked drawer item are set even
            // if the guarded commit is skipped.
            if (Intent.GetBooleanExtra("isNotifIntent", false) == true)
            {
                //the fragment that should be replaced
                NotifsFragment notifsF = new NotifsFragment();
                //the fragment is going to be replaced
                if (!IsFinishing && !IsDestroyed)
                {
                    ft.Replace(Resource.Id.content_frame, notifsF).Commit();
                }
                SelectedFragment = notifsF;
                navigationView.Menu.FindItem(Resource.Id.nav_notif).SetChecked(true);
            }

            else
            {
                HomeFragment homeF = HomeFragment.NewInstance();
                if (!IsFinishing && !IsDestroyed)
                {
                    ft.Replace(Resource.Id.content_frame, homeF).Commit();
                }
                SelectedFragment = homeF;
                navigationView.Menu.FindItem(Resource.Id.nav_home).SetChecked(true);
            }
            //hide settings button if not logged
            if (prefs.GetBoolean("isLogged", false) == true)
            {
                navigationView.Menu.FindItem(Resource.Id.nav_settings).SetVisible(true);
            }

            else
            {
                navigationView.Menu.FindItem(Resource.Id.nav_settings).SetVisible(false);
            }

            Android.Widget.Button LoginOrAccountButton = headerView.FindViewById<Android.Widget.Button>(Resource.Id.loginButton);

            LoginOrAccountButton.Click += (object sender, EventArgs e) =>
            {
                StartActivity(typeof(LoginActivity));
                OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.abc_fade_out);
            };

            ImageView accountImgView = headerView.FindViewById<ImageView>(Resource.Id.accountImgBtn);

            accountImgView.Click += (object sender, EventArgs e) =>
            {
                StartActivity(typeof(AccountManagementActivity));
            };

            LinearLayout premiumSubLayout = headerView.FindViewById<LinearLayout>(Resource.Id.premiumSubLayout);
            premiumSubLayout.Click += (object sender, EventArgs e) =>
            {
                StartActivity(typeof(PremiumSubscriptionActivity));
            };

            IMenuItem notifsMenuItem = navigationView.Menu.FindItem(Resource.Id.nav_notif);
            // The cast relies on the nav_notif menu item declaring a TextView as its action view.
            NotifsMenuTextView = (TextView)notifsMenuItem.ActionView;
            NotifsMenuTextView.Gravity = GravityFlags.CenterVertical;
            NotifsMenuTextView.SetTypeface(null, TypefaceStyle.Bold);
            NotifsMenuTextView.SetTextColor(ContextCompat.GetColorStateList(this, Resource.Drawable.notif_menu_item_selector));

            //si c est le 5ème dl envoyer un prompt pour notifier la playstore
            if (prefs.GetInt("launchNumber", 0) >= 5)
            {
                if (prefs.GetBoolean("hasReviewedApp", false) == true)
                {
                    return;
                }

                //check si l'user a déjà dit non
                bool shouldDisplayReviewDialog = false;
                String shouldNotPromptUserReviewDateString = prefs.GetString("shouldNotPromptUserReviewDate", "");
                // A "remind me later" date holds the prompt back for 7 days: a date stored 3 days
                // ago keeps it hidden, while one stored 8 days ago lets it show.
                if (!string.IsNullOrEmpty(shouldNotPromptUserReviewDateString))
                {
                    if ((DateTime.Parse(shouldNotPromptUserReviewDateString).AddDays(7) < DateTime.Now))
                    {
                        shouldDisplayReviewDialog = true;
                    }
                }
                else
                {
                    shouldDisplayReviewDialog = true;
                }

                if (shouldDisplayReviewDialog == false)
                {
                    return;
                }

                //afficher popup
                AlertDialog reviewDialog = new AlertDialog.Builder(this)
                .SetTitle(GetString(Resource.String.alert))
                .SetMessage(GetString(Resource.String.review_app_message))
                .SetIcon(Resource.Mipmap.ic_launcher)
                .SetPositiveButton(GetString(Resource.String.yes), (senderAlert, args) => {
                    // Opens the app's store listing through a market URI and marks the app as
                    // reviewed so the prompt never returns.
                    Android.Content.Intent goToMarket = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=net.seldetor.seldetor"));
                    StartActivity(goToMarket);
                    (senderAlert as AlertDialog).Dismiss();

                    ISharedPreferencesEditor editor = prefs.Edit();
                    editor.PutBoolean("hasReviewedApp", true);
                    editor.Commit();
                })
                      .SetNegativeButton(GetString(Resource.String.no), (senderAlert, args) =>
                      {
                          // Saying no sets the same flag as yes, so a refusal also stops every
                          // later prompt.
                          ISharedPreferencesEditor editor = prefs.Edit();
                          editor.PutBoolean("hasReviewedApp", true);
                          editor.Commit();
                      })
                      .SetNeutralButton(GetString(Resource.String.remind_me_later), (senderAlert, args) =>
                      {
                          ISharedPreferencesEditor editor = prefs.Edit();
                          // Stored as yyyy-MM-dd, a form DateTime.Parse reads back in the 7-day
                          // check above.
                          editor.PutString("shouldNotPromptUserReviewDate", System.DateTime.Now.ToString("yyyy-MM-dd"));
                          editor.Commit();
                      }).Create();
                reviewDialog.Show();
            }
        }

        /// <summary>
        /// Caches whether the event has videos under "videos_" + evtId. When the date's second
        /// dash-separated part is "00", "_" + the first part (the year) is appended. bool.Parse
        /// accepts only true or false text in any case; any other response throws.
        /// </summary>
        private async void GetEvtHasVideos(Evt evt) {
            string response = await Rest.GetEvtHasVideos(evt);
            string isEvtHasVideosKey = "videos_" + evt.evtId;
            //si c une edition ont prends l annee en compte
            if (evt.date.Split('-')[1] == "00") {
                isEvtHasVideosKey = isEvtHasVideosKey + "_" + evt.date.Split('-')[0];
            }
            bool isEvtHasVideos = bool.Parse(response);
            prefs.Edit().PutBoolean(isEvtHasVideosKey, isEvtHasVideos).Apply();
            Console.WriteLine(isEvtHasVideosKey + " *** " + response);
        }

        /// <summary>
        /// Runs on every return to the activity, for example after LoginActivity, so the header
        /// reflects a login, logout or premium change made elsewhere.
        /// </summary>
        protected override void OnResume()
        {
            View headerView = navigationView.GetHeaderView(0);
            if(prefs.GetBoolean("isLogged", false))
            {
                // The user is reread from the database because another screen may have changed the
                // account.
                User = DroidServiceProvider.Instance.Database.GetUser();
                headerView.FindViewById<LinearLayout>(Resource.Id.loggedPanel).Visibility = ViewStates.Visible;
                headerView.FindViewById<LinearLayout>(Resource.Id.notLoggedPanelView).Visibility = ViewStates.Gone;
                headerView.FindViewById<TextView>(Resource.Id.textViewUserName).Text = User.FirstName + " " + User.LastName;
                if(User.IsPremium())
                {
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumTextLayout).Visibility = ViewStates.Visible;
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumSubLayout).Visibility = ViewStates.Gone;
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumViewLogin).Visibility = ViewStates.Visible;
                    headerView.FindViewById<TextView>(Resource.Id.premiumTextNumDays).Text = GetString(Resource.String.premium_until) + " " + User.Premium.ToShortDateString();
                    // With less than a week left, shows the whole days remaining, truncated: 2.9
                    // days shows "2 days", and exactly 1 whole day uses the singular.
                    if (User.Premium - DateTime.Now < TimeSpan.FromDays(7))
                    {
                        headerView.FindViewById<TextView>(Resource.Id.premiumTextPeriodEnd).Text = GetString(Resource.String.ends_in) + " " + (User.Premium - DateTime.Now).Days 
                            + " " + (((User.Premium - DateTime.Now).Days == 1) ? GetString(Resource.String.day).ToLower() : GetString(Resource.String.days).ToLower());
                    }
                    // For premium users, the edit-home button is shown only while HomeFragment is
                    // in content_frame.
                    if (editHomeButton != null && SelectedFragment.GetType() == typeof(HomeFragment))
                    {
                        editHomeButton.SetVisible(true);
                    }
                }
                else
                {
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumViewLogin).Visibility = ViewStates.Visible;
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumTextLayout).Visibility = ViewStates.Gone;
                    headerView.FindViewById<LinearLayout>(Resource.Id.premiumSubLayout).Visibility = ViewStates.Visible;
                    if (editHomeButton != null)
                    {
                        editHomeButton.SetVisible(false);
                    }
                }
                int notifsCount = prefs.GetInt("notifsCount", 0);
                // A count of 0 shows nothing next to the item instead of "0".
                NotifsMenuTextView.Text = notifsCount == 0 ? "" : notifsCount.ToString();
            }
            else
            {
                if (editHomeButton != null)
                {
                    editHomeButton.SetVisible(false);
                }
            }
            base.OnResume();
        }

        /// <summary>
        /// Replaces the toolbar title with the event name and captures editHomeButton for the other
        /// handlers. The button is visible only to a logged-in premium user, and User must have
        /// been loaded in OnCreate whenever "isLogged" is true.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Title = Evt.EvtName;

            MenuInflater.Inflate(Resource.Menu.topbar_menu, menu);
            editHomeButton = menu.FindItem(Resource.Id.edit_home_panel_button);

            if (prefs.GetBoolean("isLogged", false) == true)
            {
                if(User.IsPremium())
                {
                    editHomeButton.SetVisible(true);
                }
                else
                {
                    editHomeButton.SetVisible(false);
                }
            }
            else
            {
                editHomeButton.SetVisible(false);
            }

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Returns false for every item, so no item is reported as handled here.
        /// </summary>
        public bool OnMenuItemClick(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.prompt:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the edit-home button is handled; false for any other item tells the framework the
        /// selection was not consumed.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.edit_home_panel_button:
                    StartActivity(typeof(EditHomeActivity));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Back closes an open drawer first; only a second press reaches the default behaviour.
        /// </summary>
        public override void OnBackPressed()
        {
            if (drawerLayout.IsDrawerOpen((int)GravityFlags.Start))
            {
                drawerLayout.CloseDrawer((int)GravityFlags.Start);
                return;
            }
            base.OnBackPressed();
        }

        /// <summary>
        /// Home is the only fragment change added to the back stack, so Back returns from it to the
        /// previous fragment; notifications and favourites replace without history. The edit-home
        /// button is recomputed for home and hidden for notifications and favourites, and the
        /// drawer closes after any item.
        /// </summary>
        void NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.nav_home:
                    HomeFragment homeF = HomeFragment.NewInstance();
                    FragmentTransaction fta = SupportFragmentManager.BeginTransaction();
                    fta.AddToBackStack(null);
                    //the fragment is going to be replaced
                    fta.Replace(Resource.Id.content_frame, homeF).Commit();
                    SelectedFragment = homeF;
                    if (editHomeButton != null)
                    {
                        if (prefs.GetBoolean("isLogged", false) == true)
                        {
                            if (User.IsPremium())
                            {
                                editHomeButton.SetVisible(true);
                            }
                            else
                            {
                                editHomeButton.SetVisible(false);
                            }
                        }
                        else
                        {
                            editHomeButton.SetVisible(false);
                        }
                    }
                    break;
                case Resource.Id.nav_notif:
                    NotifsFragment notifsF = new NotifsFragment();
                    SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, notifsF).Commit();

                    SelectedFragment = notifsF;
                    if (prefs.GetBoolean("isLogged", false) == true)
                    {
                        editHomeButton.SetVisible(false);
                    }
                    break;
                case Resource.Id.nav_routes:
                    StartActivity(typeof(Routes));
                    break;
                case Resource.Id.nav_participants:
                    StartActivity(typeof(ListRunners));
                    break;
                case Resource.Id.nav_ranking:
                    StartActivity(typeof(ItraFavs));
                    break;
                case Resource.Id.nav_results:
                    StartActivity(typeof(Results));
                    break;
                case Resource.Id.nav_leaderboard:
                    StartActivity(typeof(Leaders));
                    break;
                case Resource.Id.nav_race_progress:
                    StartActivity(typeof(Progress));
                    break;
                case Resource.Id.nav_favorites:
                    if (prefs.GetBoolean("isLogged", false) == true)
                    {
                        editHomeButton.SetVisible(false);
                    }
                    StartFavsFragment();
                    break;
                case Resource.Id.nav_stats:
                    StartActivity(typeof(StatsActivity));
                    break;
                case Resource.Id.nav_changeEvent:
                    // Clearing "evt" and "rememberEvt" makes a later Main.OnCreate find no event
                    // and fall back to EvtChoice; this activity itself keeps running.
                    ISharedPreferencesEditor editorRememberEvt = prefs.Edit();
                    editorRememberEvt.PutBoolean("rememberEvt", false);
                    editorRememberEvt.PutString("evt", "");
                    editorRememberEvt.Commit();
                    StartActivity(typeof(EvtChoice));
                    break;
                case Resource.Id.nav_settings:
                    StartActivity(new Intent(this, typeof(SettingsActivity)));
                    break;
            }
            drawerLayout.CloseDrawers();
        }

        /// <summary>
        /// Public so other code can switch to favourites; the replacement is not added to the back
        /// stack.
        /// </summary>
        public void StartFavsFragment()
        {
            FavFragment favsF = FavFragment.NewInstance();
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, favsF).Commit();
            SelectedFragment = favsF;
        }
    }
}
