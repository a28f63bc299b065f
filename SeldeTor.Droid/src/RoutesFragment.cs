/*
 * Hosts a web map of an event's routes in a WebView and ties it to native views. The page calls
 * back through the bridge object named Android to build one profile tab per race, to open a point
 * in an external maps app, and to place a marker over the profile. Tab selections and device
 * locations are sent back to the page as JavaScript calls. Location updates stop in OnPause and,
 * after a pause, restart in OnResume. SetTabs must run before DrawSelectedPt, which reads the
 * races it stores.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Content.Res;
using Android.Support.V4.Graphics;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SeldeTor.Droid
{
    public class RoutesFragment : Android.Support.V4.App.Fragment, ILocationListener
    {

        /// <summary>
        /// Both permissions are requested together. The checks below look only at fine location
        /// before the request and at the first grant result after it.
        /// </summary>
        readonly string[] PermissionsLocation =
        {
            Manifest.Permission.AccessCoarseLocation,
            Manifest.Permission.AccessFineLocation
        };

       
        private MainEvtActivity activity;
        private string pt;
        private string race;
        private int runnerPredictedPosition;

        /// <summary>
        /// Request code passed to RequestPermissions and matched in OnRequestPermissionsResult.
        /// </summary>
        const int RequestLocationId = 0;
        Location _currentLocation;
        LocationManager _locationManager;
        /// <summary>
        /// Set in OnPause and never cleared, so after the first pause every resume requests
        /// location again.
        /// </summary>
        private bool hasStopped;
        /// <summary>
        /// Passed to RequestLocationUpdates as the minimum time (180000 ms) and distance (500 m)
        /// between updates.
        /// </summary>
        long MIN_TIME_BW_UPDATES = 180000; // 3min
        float MIN_DIST_CHANGE = 500; // 500m

        public Android.Webkit.WebView Browser { get; private set; }
        private ISharedPreferences prefs;
        private LinearLayout llRoutes;
        private ProgressBar progressBar;
        private TextView tvProgress;
        private TabLayout tabLayout;
        private ViewPager vpProfils;
        private LinearLayout llProfils;
        private LinearLayout llError;
        public ImageView IvRelative { get; private set; }
        private List<RaceJson> races;
        public TabLayout TabLayout { get { return tabLayout; } }
        private string raceToSelect;

        public RoutesFragment()
        {
        }

        /// <summary>
        /// With both a point and a race, the page is asked to select that point. A race alone only
        /// preselects its tab. A predicted position above zero (the default is -1) is added to the
        /// page URL.
        /// </summary>
        public RoutesFragment(MainEvtActivity act, string pPt = null, string pRace = null, int pRunnerPredictedPosition = -1)
        {
            activity = act;
            pt = pPt;
            race = pRace;
            runnerPredictedPosition = pRunnerPredictedPosition;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A fragment the system recreates has only its host, which is always the event screen.
            activity = activity ?? (MainEvtActivity)Activity;
            _locationManager = (LocationManager)Context.GetSystemService(Context.LocationService);
            ImageLoader.Instance.Init(ImageLoaderConfiguration.CreateDefault(activity));
            prefs = PreferenceManager.GetDefaultSharedPreferences(activity);
        }       

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.routesfragment, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            llRoutes = view.FindViewById<LinearLayout>(Resource.Id.ll_routes);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            tvProgress = view.FindViewById<TextView>(Resource.Id.tv_progress);
            tabLayout = view.FindViewById<TabLayout>(Resource.Id.tab_layout);
            vpProfils = view.FindViewById<ViewPager>(Resource.Id.vp_profils);
            llProfils = view.FindViewById<LinearLayout>(Resource.Id.ll_profils);
            llError = view.FindViewById<LinearLayout>(Resource.Id.ll_error);
            IvRelative = view.FindViewById<ImageView>(Resource.Id.iv_relative);

#pragma warning disable CS0618
            // The WebView reference is kept so that bridge callbacks, tab handlers and location
            // updates can run JavaScript in the page.
            this.Browser = view.FindViewById<Android.Webkit.WebView>(Resource.Id.web_view);
#pragma warning restore CS0618
            Browser.Settings.JavaScriptEnabled = true;
            // Makes this fragment's [JavascriptInterface] methods callable from the page as the
            // global object Android; JavaScript must be enabled first.
            Browser.AddJavascriptInterface(this, "Android");
            Browser.SetWebChromeClient(new MyWebChromeClient(progressBar));
            // Stays empty unless both pt and race are set. It is handed to MyWebViewClient.
            var url = "";
            if (!String.IsNullOrEmpty(pt) && !String.IsNullOrEmpty(race))
            {
                url = "javascript:setTimeout(selectPt('" + race + "', '" + pt + "'), 30000);";
                raceToSelect = race;
            }
            if (!String.IsNullOrEmpty(race) && String.IsNullOrEmpty(pt))
            {
                raceToSelect = race;
            }
            Browser.SetWebViewClient(new MyWebViewClient(this, progressBar, tvProgress, llProfils, llError, llRoutes, Browser, url));
            String lang = Java.Util.Locale.Default.Language;
            // The year is the text before the first '-' of the event date, and lg is the device
            // language code.
            string uri = "https://maps.example/app_maps_droid_v2.php?evt=" + activity.Evt.EvtId + "&year=" + activity.Evt.Date.Split('-')[0] + "&lg=" + lang;
            if (runnerPredictedPosition > 0)
            {
                // For example, a position of 12 appends "&km=12&rc=" followed by the race id.
                uri += "&km="+runnerPredictedPosition+"&rc="+ race;
            }
            Browser.LoadUrl(uri);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Skipped on the first resume; the first request must come through a direct
            // TryGetLocation call.
            if (hasStopped)
            {
                TryGetLocation();
            }

        }

        public override void OnPause()
        {
            base.OnPause();
            if (_locationManager != null)
            {
                // One call removes this listener from both providers, since GetLocation registers
                // the same listener for each.
                _locationManager.RemoveUpdates(this);
                hasStopped = true;
            }
        }

        [Java.Interop.Export]
        [JavascriptInterface]
        public void SetTabs(string mRaces)
        {

            var fragments = new List<Android.Support.V4.App.Fragment>();
            var titles = new List<string>();
            // The page sends a JSON array of races. Tab order follows array order, and the tab
            // index matches the list index used when tags are set below.
            races = JsonConvert.DeserializeObject<List<RaceJson>>(mRaces);

            foreach (var race in races)
            {
                // Each race gets a ProfilFragment built from its id and its points.
                fragments.Add(ProfilFragment.NewInstance(race.id, race.points));
                titles.Add(race.name);
            }
            var titlesArray = CharSequence.ArrayFromStringArray(titles.ToArray());

            activity.RunOnUiThread(() => {
                // Replaces any earlier adapter with one built from this call's fragments and
                // titles.
                vpProfils.Adapter = new TabsFragmentPagerAdapter(activity.SupportFragmentManager, fragments.ToArray(), titlesArray);
                tabLayout.SetupWithViewPager(vpProfils);
                for (int i = 0; i < races.Count; i++)
                {
                    tabLayout.GetTabAt(i).SetTag(races[i].id);
                }
                // Selecting a tab moves the pager and asks the page to zoom to that race through
                // the race id stored in the tab's tag. It also hides the marker, which was placed
                // for the previous profile.
                tabLayout.TabSelected += delegate (object sender, TabLayout.TabSelectedEventArgs e) {
                    vpProfils.SetCurrentItem(e.Tab.Position, true);
                    tabLayout.GetTabAt(e.Tab.Position).Select();
                    Browser.LoadUrl("javascript:zoomToPoly('"+ e.Tab.Tag+ "')");
                    IvRelative.Visibility = ViewStates.Gone;
                };
                if (!String.IsNullOrEmpty(raceToSelect))
                {
                    // FirstOrDefault gives null when no race id matches. IndexOf then returns -1
                    // and GetTabAt(-1) gives null, which leaves the first tab selected.
                    var index = races.IndexOf(races.Where(j => j.id == raceToSelect).FirstOrDefault());
                    tabLayout.GetTabAt(index)?.Select();
                }            
            }
            );            
        }

        [Java.Interop.Export]
        [JavascriptInterface]
        public void LaunchMaps(string lat, string lon)
        {
            // The coordinates are used both as the centre and as the query, so a maps app shows a
            // pin there. The strings are used exactly as the page sent them.
            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("geo:"+lat+","+lon+"?q="+lat+ ","+lon));
            StartActivity(intent);
        }

        [Java.Interop.Export]
        [JavascriptInterface]
        public void DrawSelectedPt(string lat, string lon)
        {
            // Reads tab state from the bridge thread. This assumes SetTabs has already filled
            // races, and First throws if no race matches the selected tag.
            var selectedRace = (string) tabLayout.GetTabAt(tabLayout.SelectedTabPosition).Tag;
            var points = races.Where(race => race.id == selectedRace).Select(race => race.points).First();
            // Points match only on exact string equality of both lat and lon, so the page must
            // send the same text the race points hold.
            var selectedPt = points.Where(pt => pt.lon == lon && pt.lat == lat);
            
            if (selectedPt.Any())
            {
                activity.RunOnUiThread(() => {
                    
                    // Profile x and y are scaled by pager width / 850. For example, a width of
                    // 1700 gives 2, so an x of "100" lands at 200 minus half the marker width.
                    var divideCoeff = float.Parse(vpProfils.Width + "") / 850;
                    // Parsed with the invariant culture, so "12.5" reads the same on devices that
                    // use a decimal comma. Y is also offset by half the marker's width.
                    IvRelative.SetX((float.Parse(selectedPt.First().x, CultureInfo.InvariantCulture) * divideCoeff) - (IvRelative.Width / 2));
                    IvRelative.SetY((float.Parse(selectedPt.First().y, CultureInfo.InvariantCulture) * divideCoeff) - (IvRelative.Width / 2));
                    IvRelative.Visibility = ViewStates.Visible;
                }
                );
            }
            else
            {
                activity.RunOnUiThread(() => {
                    // No point matches the sent coordinates, so any marker shown earlier is
                    // hidden.
                    IvRelative.Visibility = ViewStates.Gone;
                }
                );
            }
        }

        /// <summary>
        /// Before Android 6.0 (M), permissions are granted at install, so no runtime request is
        /// made.
        /// </summary>
        public void TryGetLocation()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                GetLocation();
                return;
            }

            GetLocationPermission();   

        }


        private void GetLocationPermission()
        {

            if (ContextCompat.CheckSelfPermission(activity, Manifest.Permission.AccessFineLocation) == Permission.Granted)
            {
                GetLocation();
                return;
            }

            // True when the user has declined before. A dialog explains the need and sends the
            // request only when OK is pressed.
            if (ActivityCompat.ShouldShowRequestPermissionRationale(activity, Manifest.Permission.AccessFineLocation))
            {
                new Android.App.AlertDialog.Builder(activity)
                    .SetTitle(Resource.String.location_permission_title)
                    .SetMessage(Resource.String.location_permission_message)
                    .SetIcon(Resource.Mipmap.ic_launcher)
                    .SetPositiveButton("Ok", (senderAlert, args) => {
                        ActivityCompat.RequestPermissions(activity, PermissionsLocation, RequestLocationId);
                    })
                    .Create()
                    .Show();
                return;
            }
 
            ActivityCompat.RequestPermissions(activity, PermissionsLocation, RequestLocationId);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {

            // grantResults follows the order of PermissionsLocation, so index 0 is the
            // coarse-location result. A refusal or an empty result does nothing.
            if (requestCode == RequestLocationId && grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                GetLocation();
            }
        }

        private void GetLocation()
        {
            // When both providers are on, both register this listener, so OnLocationChanged may
            // get fixes from either provider.
            bool isGpsEnabled = _locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            bool isNetworkEnabled = _locationManager.IsProviderEnabled(LocationManager.NetworkProvider);

            if (isGpsEnabled || isNetworkEnabled)
            {
                if (isGpsEnabled)
                {
                    _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, MIN_TIME_BW_UPDATES, MIN_DIST_CHANGE, this);
                }
                if (isNetworkEnabled)
                {
                    _locationManager.RequestLocationUpdates(LocationManager.NetworkProvider, MIN_TIME_BW_UPDATES, MIN_DIST_CHANGE, this);

                }
            } else
            {
                // With no provider enabled, a snackbar offers to open the system location
                // settings.
                Snackbar.Make(llRoutes, Resource.String.activate_location, Snackbar.LengthLong)
                .SetAction(Resource.String.snackbar_display_settings, (a) => {
                    StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
                })
                .Show();
            }
        }

        public void OnLocationChanged(Location location)
        {           

            Toast.MakeText(activity, GetString(Resource.String.locationmessage_success), ToastLength.Short).Show();
            _currentLocation = location;
            // Replace(",", ".") keeps numbers valid in JavaScript under locales with a decimal
            // comma, so "45,9" becomes "45.9". The page call runs after 2000 ms, with the
            // localized label quoted.
            Browser.LoadUrl("javascript:setTimeout(function(){setCurrentLocation(" + _currentLocation.Latitude.ToString().Replace(",",".") + ", " + _currentLocation.Longitude.ToString().Replace(",", ".") + ", "+ _currentLocation.Accuracy.ToString().Replace(",", ".") + ", '"+GetString(Resource.String.mylocation)+"')}, 2000)");
            
        }

        /// <summary>
        /// This and the two methods below are required by ILocationListener and do nothing.
        /// </summary>
        public void OnProviderDisabled(string provider)
        {

            
        }

        public void OnProviderEnabled(string provider)
        {

        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {

        }


    }
}
