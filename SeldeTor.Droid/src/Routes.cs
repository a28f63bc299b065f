/*
 * Shows a web map of an event's races and links it to native race-profile tabs in both directions.
 * The Routes activity loads the map page and registers itself as the page's "Android" object. The
 * page's call to SetTabs builds one ProfilFragment per race. Each fragment loads a profile image,
 * draws the race points on it and attaches a touch listener. A tap near a point calls the page's
 * selectPt and moves a marker on the profile, while the page's DrawSelectedPt moves that marker
 * from the map side. Location fixes start only after SetTabs, are pushed into the page, stop on
 * pause and start again on resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Core.Assist;
using Com.Nostra13.Universalimageloader.Core.Listener;
using Java.Interop;
using Java.Util;
using Newtonsoft.Json;
using Android.Support.Design.Widget;
using Android.Support.V7.App;

namespace SeldeTor.Droid
{
    [Activity(Label = "Routes", ScreenOrientation = ScreenOrientation.Portrait)]
    public class Routes : AppCompatActivity, ILocationListener
    {
        public WebView Browser { get; private set; }
        public Evt Evt { get; private set; }
        public ImageView IvRelative { get; private set; }
        readonly string[] PermissionsLocation = { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation };
        /// <summary>
        /// Both this value (milliseconds) and MIN_DIST_CHANGE (metres) are passed to
        /// RequestLocationUpdates for each enabled provider.
        /// </summary>
        private long MIN_TIME_BW_UPDATES = 180000; // 3 minutes
        private float MIN_DIST_CHANGE = 500;  // 500m
        /// <summary>
        /// OnRequestPermissionsResult compares the request code with this value to recognise the
        /// answer to this activity's location request.
        /// </summary>
        const int RequestLocationId = 0;
        private Location _currentLocation;
        private LocationManager _locationManager;
        ISharedPreferences prefs;
        LinearLayout llRoutes;
        ProgressBar progressBar;
        TextView tvProgress;
        TabLayout tabLayout;
        ViewPager vpProfils;
        LinearLayout llProfils;
        LinearLayout llError;
        /// <summary>
        /// Set only when OnPause removes updates. OnResume checks it, so location is not requested
        /// on the first resume, before the page has called SetTabs.
        /// </summary>
        bool hasStopped;
        List<RaceJson> races;
        /// <summary>
        /// Id of the race whose tab SetTabs selects once the tabs exist; null when the intent
        /// carries no race.
        /// </summary>
        string raceToSelect;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _locationManager = (LocationManager)GetSystemService(LocationService);
            Com.Nostra13.Universalimageloader.Core.ImageLoader.Instance.Init(Com.Nostra13.Universalimageloader.Core.ImageLoaderConfiguration.CreateDefault(this));
            string pt = Intent.GetStringExtra("pt") ?? "";
            string race = Intent.GetStringExtra("race") ?? "";
            // Together with the next check, this sets raceToSelect whenever "race" is non-empty,
            // whatever "pt" holds.
            if (!String.IsNullOrEmpty(pt) && !String.IsNullOrEmpty(race))
            {
                raceToSelect = race;
            }
            if (!String.IsNullOrEmpty(race) && String.IsNullOrEmpty(pt))
                raceToSelect = race;

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // The event is looked up from the "evt" and "evtDate" preferences, with an empty
            // string as the default for each.
            Evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            SetContentView(Resource.Layout.routes);

            llRoutes = FindViewById<LinearLayout>(Resource.Id.llRoutes);
            progressBar = FindViewById<ProgressBar>(Resource.Id.myProgress);
            tvProgress = FindViewById<TextView>(Resource.Id.tvProgressPerc);
            tabLayout = FindViewById<TabLayout>(Resource.Id.tabs);
            vpProfils = FindViewById<ViewPager>(Resource.Id.pager);
            llProfils = FindViewById<LinearLayout>(Resource.Id.llProfils);
            llError = FindViewById<LinearLayout>(Resource.Id.llError);
            IvRelative = FindViewById<ImageView>(Resource.Id.ivRelative);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            this.Title = GetString(Resource.String.title_routes);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            Browser = FindViewById<WebView>(Resource.Id.webView);
            Browser.Settings.JavaScriptEnabled = true;
            // Exposes this activity's [Export][JavascriptInterface] methods (SetTabs, LaunchMaps,
            // DrawSelectedPt) to the page's JavaScript as window.Android.
            Browser.AddJavascriptInterface(this, "Android");
            // The chrome client passes the page's load progress to progressBar.
            Browser.SetWebChromeClient(new MyWebChromeClient(progressBar));
            var lg = Locale.Default.Language;
            // The year sent is the text of Evt.Date before its first '-', and lg is the device
            // language code.
            Browser.LoadUrl("https://trailmaps.example/app_maps_droid.php?evt=" + Evt.EvtId + "&year=" + Evt.Date.Split('-')[0] + "&lg=" + lg);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Re-registers the listeners that OnPause removed; permission and provider state are
            // checked again on the way.
            if (hasStopped)
                TryGetLocation();
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (_locationManager != null)
            {
                // Removes every update registered with this listener, from both the GPS and the
                // network provider.
                _locationManager.RemoveUpdates(this);
                hasStopped = true;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
            }
            // Any other item is also reported as handled.
            return true;
        }

        [Export]
        [JavascriptInterface]
        public void SetTabs(string mRaces)
        {
            // Called from the page's JavaScript, off the UI thread, so every view change below
            // runs inside RunOnUiThread.
            var fragments = new List<Android.Support.V4.App.Fragment>();
            var titles = new List<string>();
            // The races are kept so later calls from the page can look up points by race
            // id.
            races = JsonConvert.DeserializeObject<List<RaceJson>>(mRaces);
            foreach (RaceJson race in races)
            {
                // Each fragment gets its race id and points; tab i shows races[i], because
                // fragments and titles are filled in the same loop.
                fragments.Add(ProfilFragment.NewInstance(race.id, race.points));
                titles.Add(race.name);
            }

            // The pager adapter takes the titles as Java char sequences.
            Java.Lang.ICharSequence[] titlesArray = Android.Runtime.CharSequence.ArrayFromStringArray(titles.ToArray());
            RunOnUiThread(() =>
            {
                var adapter = new TabsFragmentPagerAdapter(SupportFragmentManager, fragments.ToArray(), titlesArray);
                vpProfils.Adapter = adapter;
                tabLayout.SetupWithViewPager(vpProfils);
                for (int i = 0; i < races.Count; i++)
                    tabLayout.GetTabAt(i).SetTag(races[i].id);
                tabLayout.TabSelected += (sender, e) =>
                {
                    Console.WriteLine("tabselected firedddd");
                    vpProfils.SetCurrentItem(e.Tab.Position, true);
                    tabLayout.GetTabAt(e.Tab.Position).Select();
                    // The race id, taken from the tab tag, is put inside single quotes in a
                    // JavaScript call that zooms the map to that race.
                    Browser.LoadUrl("javascript:zoomToPoly('" + e.Tab.Tag + "')");
                    // The marker belongs to the previous race's profile, so it is hidden on every
                    // tab change.
                    IvRelative.Visibility = ViewStates.Gone;
                };
                if (!String.IsNullOrEmpty(raceToSelect))
                {
                    // If no race has this id, IndexOf returns -1 and GetTabAt(-1) returns null, so
                    // the first tab stays selected.
                    var index = races.IndexOf(races.Where(j => j.id == raceToSelect).FirstOrDefault());
                    tabLayout.GetTabAt(index)?.Select();
                }
                // The page has loaded, so its setCurrentLocation can take the fixes from now on.
                TryGetLocation();
            });
        }

        [Export]
        [JavascriptInterface]
        public void LaunchMaps(string lat, string lon)
        {
            // The coordinates are repeated in q so map apps put a pin there. For lat "45.9" and
            // lon "6.8" the URI is geo:45.9,6.8?q=45.9,6.8.
            var geoUri = Android.Net.Uri.Parse("geo:" + lat + "," + lon + "?q=" + lat + "," + lon);
            var mapIntent = new Intent(Intent.ActionView, geoUri);
            StartActivity(mapIntent);
        }

        [Export]
        [JavascriptInterface]
        public void DrawSelectedPt(string lat, string lon)
        {
            // Assumes SetTabs has already run; otherwise races is null and the tabs have no tags.
            var selectedRace = (string)tabLayout.GetTabAt(tabLayout.SelectedTabPosition).Tag;
            // Looks up the points of the race whose id is in the selected tab's tag.
            var points = races.Where(race => race.id == selectedRace).Select(race => race.points).First();
            // The match is exact string equality, so the page must send lat and lon in the same
            // text form as the JSON points.
            var selectedPt = points.Where(pt => pt.lon == lon && pt.lat == lat);
            if (selectedPt.Any())
            {
                RunOnUiThread(() =>
                {
                    // Scale from profile pixels to pager pixels. With a 1700 px wide pager, diffW
                    // is 2, so a point with x "100" is drawn at 200 minus half the marker's width.
                    var diffW = float.Parse(vpProfils.Width.ToString()) / 850;
                    IvRelative.SetX(float.Parse(selectedPt.First().x, CultureInfo.InvariantCulture) * diffW - IvRelative.Width / 2);
                    // Y is scaled by the same width-based factor, and half the marker's width is
                    // subtracted here too.
                    IvRelative.SetY(float.Parse(selectedPt.First().y, CultureInfo.InvariantCulture) * diffW - IvRelative.Width / 2);
                    IvRelative.Visibility = ViewStates.Visible;
                });
            }
            else
                RunOnUiThread(() =>
                {
                    // No point matches, so any marker shown earlier is hidden.
                    IvRelative.Visibility = ViewStates.Gone;
                });
        }

        public void TryGetLocation()
        {
            // Below Android M, permissions are granted at install, so updates are requested
            // without a runtime check.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                GetLocation();
                return;
            }
            GetLocationPermission();
        }

        void GetLocationPermission()
        {
            // Only the fine permission is checked here; when it is already held, updates start at
            // once.
            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted)
            {
                GetLocation();
                return;
            }
            // True only after the user has denied the request once. The dialog explains the
            // reason, and its Ok button asks again.
            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.AccessFineLocation))
            {
                new Android.Support.V7.App.AlertDialog.Builder(this)
                        .SetTitle(Resource.String.permission_location_rationale)
                        .SetMessage(Resource.String.permission_location_explanation)
                        .SetIcon(Resource.Drawable.iconev)
                        .SetPositiveButton("Ok", (senderAlert, args) =>
                        {
                            // Requests both the coarse and the fine permission; the answer arrives
                            // in OnRequestPermissionsResult.
                            ActivityCompat.RequestPermissions(this, PermissionsLocation, RequestLocationId);
                        })
                        .Create()
                        .Show();
            }
            else
            {
                ActivityCompat.RequestPermissions(this, PermissionsLocation, RequestLocationId);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requestCode == RequestLocationId)
            {
                // grantResults[0] is the answer for PermissionsLocation[0], the coarse permission.
                // On denial nothing more happens until the next TryGetLocation.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    GetLocation();
                }
            }
        }

        void GetLocation()
        {
            var isGPSEnabled = _locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            var isNetworkEnabled = _locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
            // Each enabled provider is registered, so fixes from either one reach
            // OnLocationChanged.
            if (isGPSEnabled || isNetworkEnabled)
            {
                if (isGPSEnabled)
                    _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, MIN_TIME_BW_UPDATES, MIN_DIST_CHANGE, this);
                if (isNetworkEnabled)
                    _locationManager.RequestLocationUpdates(LocationManager.NetworkProvider, MIN_TIME_BW_UPDATES, MIN_DIST_CHANGE, this);
            }
            else
                Snackbar.Make(llRoutes, Resource.String.snack_no_loc_activated, Snackbar.LengthLong)
                        .SetAction(Resource.String.open_settings, (a) =>
                        {
                            StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
                        })
                        .Show();
        }

        public void OnLocationChanged(Location location)
        {
            // Shows a toast for every fix received.
            Toast.MakeText(this, Resource.String.locGotTime, ToastLength.Short).Show();
            _currentLocation = location;
            // Replace(",", ".") keeps the numbers valid JavaScript under locales with a decimal
            // comma, so "45,92" becomes 45.92. The page's setCurrentLocation runs 2000 ms later
            // and gets the accuracy and a message string.
            Browser.LoadUrl("javascript:setTimeout(function(){setCurrentLocation(" + _currentLocation.Latitude.ToString().Replace(",", ".") + 
                ", " + _currentLocation.Longitude.ToString().Replace(",", ".") + ", " + _currentLocation.Accuracy.ToString().Replace(",", ".") + 
                ", '" + GetString(Resource.String.locGot) + "')}, 2000)");
        }

        /// <summary>
        /// These provider callbacks are required by ILocationListener and do nothing here.
        /// </summary>
        public void OnProviderDisabled(string provider) { }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }
    }

    /// <summary>
    /// Shape of one race in the JSON the page passes to SetTabs; every value is a string.
    /// </summary>
    public class RaceJson
    {
        [JsonProperty("id")]
        public string id { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("points")]
        public List<PointJson> points { get; set; }
    }

    /// <summary>
    /// x and y are positions in the profile bitmap's pixels, where points are drawn and taps are
    /// matched. lat and lon are the text DrawSelectedPt compares, and idpt is sent to selectPt.
    /// </summary>
    public class PointJson
    {
        [JsonProperty("idpt")]
        public string idpt { get; set; }
        [JsonProperty("x")]
        public string x { get; set; }
        [JsonProperty("y")]
        public string y { get; set; }
        [JsonProperty("lat")]
        public string lat { get; set; }
        [JsonProperty("lon")]
        public string lon { get; set; }
    }

    /// <summary>
    /// Hides the progress views and shows the profiles once per real page load, ignoring
    /// intermediate pages of a redirect. After a clean load it starts location through the fragment
    /// and runs an optional script.
    /// </summary>
    public class MyWebViewClient : WebViewClient
    {
        readonly RoutesFragment mFragment;
        readonly ProgressBar mProgressBar;
        readonly TextView mTvProgress;
        readonly LinearLayout mLlProfils;
        readonly LinearLayout mLlError;
        readonly LinearLayout mLlRoutes;
        readonly WebView browser;
        readonly string js;
        bool redirect;
        bool loadingFinished = true;
        bool mError;

        public MyWebViewClient(RoutesFragment pFragment, ProgressBar pProgressBar, TextView pTvProgress, LinearLayout pLlProfils, LinearLayout pLlError, LinearLayout pLlRoutes, WebView pBrowser, string pJs)
        {
            mFragment = pFragment;
            mProgressBar = pProgressBar;
            mTvProgress = pTvProgress;
            mLlProfils = pLlProfils;
            mLlError = pLlError;
            mLlRoutes = pLlRoutes;
            browser = pBrowser;
            js = pJs;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // A navigation that arrives before the current load has finished counts as a redirect.
            // Page A starts, redirects to B, and A's OnPageFinished only clears redirect; B's
            // OnPageFinished then runs the success branch.
            if (!loadingFinished)
                redirect = true;
            loadingFinished = false;
            // Every URL is loaded in this same WebView, and returning true stops the system from
            // opening it elsewhere.
            view.LoadUrl(url);
            return true;
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // A failed image or script of the page leaves the map shown.
            if (!request.IsForMainFrame)
                return;
            // Errors reported as Unknown are ignored. Any other main-frame error swaps the map for
            // the error layout.
            if (error.ErrorCode != ClientError.Unknown)
            {
                // Nothing clears mError afterwards, so OnPageFinished's success branch does not
                // run again for this client.
                mError = true;
                mProgressBar.Visibility = ViewStates.Gone;
                mLlRoutes.Visibility = ViewStates.Gone;
                mTvProgress.Visibility = ViewStates.Gone;
                mLlError.Visibility = ViewStates.Visible;
            }
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            loadingFinished = false;
            mProgressBar.Visibility = ViewStates.Visible;
            mTvProgress.Visibility = ViewStates.Visible;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            if (!redirect)
                loadingFinished = true;
            // Runs only when this finish ends a whole load without a pending redirect or an
            // earlier error.
            if (loadingFinished && !redirect && !mError)
            {
                Console.WriteLine("Page terminée load sans erreurs");
                mProgressBar.Visibility = ViewStates.Gone;
                mTvProgress.Visibility = ViewStates.Gone;
                mLlProfils.Visibility = ViewStates.Visible;
                mFragment.TryGetLocation();
                // js is a javascript: URL run once the page is ready; an empty string means no
                // script.
                if (js != "")
                    browser.LoadUrl(js);
            }
            else
                redirect = false;
        }
    }

    public class MyWebChromeClient : WebChromeClient
    {
        readonly ProgressBar mProgressBar;

        public MyWebChromeClient(ProgressBar pProgressBar)
        {
            mProgressBar = pProgressBar;
        }
        public override void OnProgressChanged(WebView view, int newProgress)
        {
            // newProgress runs from 0 to 100 and is shown as is.
            mProgressBar.Progress = newProgress;
        }
    }

    /// <summary>
    /// A JavaScript bridge object that shows short toasts on the given activity.
    /// </summary>
    public class WebAppInterface : Java.Lang.Object
    {
        AppCompatActivity mActivity;
        TabLayout tabLayout;
        ViewPager vpProfils;

        public WebAppInterface(AppCompatActivity pActivity, TabLayout pTabLayout, ViewPager pViewPager)
        {
            mActivity = pActivity;
            tabLayout = pTabLayout;
            vpProfils = pViewPager;
        }

        [Export]
        [JavascriptInterface]
        public void ShowToast(String textToast)
        {
            Toast.MakeText(mActivity, textToast, ToastLength.Short).Show();
        }

        [Export]
        [JavascriptInterface]
        public void ShowSnackNoLoc()
        {
            // Despite the method's name, this shows a Toast with the activateGpsLoc text.
            Toast.MakeText(mActivity, mActivity.GetString(Resource.String.activateGpsLoc), ToastLength.Short).Show();
        }
    }

    /// <summary>
    /// Shows one race's profile image with its points drawn on it and handles taps on those points.
    /// </summary>
    public class ProfilFragment : Android.Support.V4.App.Fragment
    {
        View view;
        Com.Nostra13.Universalimageloader.Core.ImageLoader imageLoader;
        DisplayImageOptions optionsUIL;
        MainEvtActivity activity;
        RoutesFragment routes;

        public static ProfilFragment NewInstance(string pIdRace, List<PointJson> pPoints)
        {
            var fragment = new ProfilFragment();
            var args = new Bundle();
            args.PutString("idRace", pIdRace);
            // A Bundle cannot hold the list, so the points travel as a JSON string and are parsed
            // again in OnActivityCreated.
            args.PutString("points", JsonConvert.SerializeObject(pPoints));
            fragment.Arguments = args;
            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            imageLoader = Com.Nostra13.Universalimageloader.Core.ImageLoader.Instance;
            // Profile images are cached on disk, so the same race's profile is not downloaded
            // again.
            optionsUIL = new DisplayImageOptions.Builder()
                .CacheOnDisk(true)
                .Build();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.profilFragment, container, false);
            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            activity = Activity as MainEvtActivity;
            // In MainEvtActivity the map is the presented RoutesFragment's; in the Routes activity it
            // is the activity's own.
            routes = activity?.presentedFragment as RoutesFragment;
            Routes host = Activity as Routes;
            var idRace = Arguments.GetString("idRace");
            var imgProfil = "https://" + (activity?.Evt ?? host.Evt).Url + "/images/profil_" + idRace + ".png";
            var points = JsonConvert.DeserializeObject<List<PointJson>>(Arguments.GetString("points"));
            var ivProfil = view.FindViewById<ImageView>(Resource.Id.ivProfil);
            // ImageSize(0, 0) is passed as the target size; drawing and touch setup happen in the
            // listener once the image arrives.
            imageLoader.LoadImage(imgProfil, new ImageSize(0, 0), optionsUIL, new ProfilImageLoadingListener(Activity, idRace, points, ivProfil, routes?.Browser ?? host.Browser, routes?.IvRelative ?? host.IvRelative));
        }
    }

    /// <summary>
    /// Draws every point of a race on its loaded profile image, shows the result and installs the
    /// touch listener with the screen-to-bitmap scale.
    /// </summary>
    public class ProfilImageLoadingListener : Java.Lang.Object, IImageLoadingListener
    {
        Context context;
        string idRace;
        List<PointJson> points;
        ImageView imageView;
        WebView browser;
        ImageView ivRelative;

        public ProfilImageLoadingListener(Context pContext, string pIdRace, List<PointJson> pPoints, ImageView pImageView, WebView pBrowser, ImageView pIvRelative)
        {
            context = pContext;
            idRace = pIdRace;
            points = pPoints;
            imageView = pImageView;
            browser = pBrowser;
            ivRelative = pIvRelative;
        }

        public void OnLoadingCancelled(string p0, View p1)
        {
        }

        public void OnLoadingComplete(string imageUri, View view, Bitmap loadedImage)
        {
            // A Canvas can only draw on a mutable bitmap, so the loaded image is copied into a
            // mutable ARGB_8888 one first.
            var mutableBitmap = loadedImage.Copy(Bitmap.Config.Argb8888, true);
            Canvas canvas = new Canvas(mutableBitmap);
            foreach (var mPoint in points)
            {
                var x = float.Parse(mPoint.x, CultureInfo.InvariantCulture);
                var y = float.Parse(mPoint.y, CultureInfo.InvariantCulture);
                Paint paint = new Paint();
                paint.SetStyle(Paint.Style.Fill);
                paint.Color = context.Resources.GetColor(Resource.Color.colorAccent);
                // Circles have a radius of 10 bitmap pixels, so they grow or shrink with the image
                // on screen.
                canvas.DrawCircle(x, y, 10, paint);
            }
            imageView.SetImageBitmap(mutableBitmap);
            // Ratio of the shown width to the bitmap width: a 1080 px view showing a 540 px bitmap
            // gives 2. The touch listener divides tap positions by this ratio.
            var diffW = float.Parse(imageView.Width.ToString()) / mutableBitmap.Width;
            imageView.SetOnTouchListener(new MyProfilOnTouchListener(context, idRace, browser, points, diffW, ivRelative));
        }

        public void OnLoadingFailed(string p0, View p1, Com.Nostra13.Universalimageloader.Core.Assist.FailReason p2)
        {
        }

        public void OnLoadingStarted(string imageUri, View view)
        {
        }
    }

    /// <summary>
    /// Turns a tap on a profile image into a point selection on the map and on the profile marker.
    /// </summary>
    public class MyProfilOnTouchListener : Java.Lang.Object, View.IOnTouchListener
    {
        Context context;
        string idRace;
        List<PointJson> points;
        float diffW;
        WebView browser;
        ImageView ivRelative;

        public MyProfilOnTouchListener(Context pContext, string pIdRace, WebView pBrowser, List<PointJson> pPoints, float pDiffW, ImageView pIvRelative)
        {
            context = pContext;
            idRace = pIdRace;
            browser = pBrowser;
            points = pPoints;
            diffW = pDiffW;
            ivRelative = pIvRelative;
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            if (e.Action == MotionEventActions.Up)
            {
                // Tap coordinates are turned into bitmap pixels and compared with 25 px of slack
                // in x and 40 in y. With diffW 2, a tap at (210, 300) becomes (105, 150) and
                // matches a point at x 100, y 170.
                var selectedPt = points.Where(point => NearlyEqual(float.Parse(point.x, CultureInfo.InvariantCulture), e.GetX() / diffW, 25f) && NearlyEqual(float.Parse(point.y, CultureInfo.InvariantCulture), e.GetY() / diffW, 40f));
                if (selectedPt.Count() > 0)
                {
                    Console.WriteLine("occur " + selectedPt.Count().ToString() + " idpt " + selectedPt.First().idpt + " x " + selectedPt.First().x + " y " + selectedPt.First().y);
                    // Only the first matching point is used; the page receives the race id and its
                    // idpt.
                    browser.LoadUrl("javascript:selectPt('" + idRace + "', '" + selectedPt.First().idpt + "');");
                    ivRelative.SetX(float.Parse(selectedPt.First().x, CultureInfo.InvariantCulture) * diffW - ivRelative.Width / 2);
                    ivRelative.SetY(float.Parse(selectedPt.First().y, CultureInfo.InvariantCulture) * diffW - ivRelative.Width / 2);
                    ivRelative.Visibility = ViewStates.Visible;
                }
            }
            else
                return true;
            return true;
        }

        public static bool NearlyEqual(float a, float b, float tolerance)
        {
            // Both bounds are inclusive: with a at 100 and tolerance 25, any b from 75 to 125
            // counts as equal.
            if (a - tolerance <= b && b <= a + tolerance)
                return true;
            return false;
        }
    }
}
