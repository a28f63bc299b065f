/*
 * Shows one roadbook point of an event race: its name, distance and climb, assistance rule,
 * service and access pictograms, a map link, the user's favorite runners in that race with their
 * estimated times at the point, and the user's planned presence there. OnCreate reads ids from the
 * intent, loads the point, the event named in shared preferences and the user from the local
 * database, then builds each card in turn. Favorites load on a background thread, first from cache
 * then live, and each pass redraws the list through RunOnUiThread. The hasSaved flag, cleared by
 * any presence edit and set by the save button, guards leaving by back or by the transport button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Task = System.Threading.Tasks.Task;
using AlertDialog = Android.App.AlertDialog;

namespace SeldeTor.Droid
{
    [Activity(Label = "RoadbookPointDetailsActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RoadbookPointDetailsActivity : AppCompatActivity
    {
        private CardView mainCardview;
        private CardView favsCardview;
        private LinearLayout servicesLL;
        private TextView pointNameTV;
        private TextView distDenivTV;
        private View servicesDivider;
        /// <summary>
        /// The point being shown; every card reads its id, race id, coordinates and JSON service
        /// and access fields from it.
        /// </summary>
        private EvtPoint evtPoint;
        private LinearLayout favsLL;
        private LinearLayout noFavsLL;
        private ProgressBar pgbar;
        private RelativeLayout toolbar;
        private ImageButton backBtn;
        private TextView raceTitleTV;
        private TextView lastUpdateTV;
        private Button updateBtn;
        private CardView presenceCardview;
        private LinearLayout presenceDataLL;
        private LinearLayout presenceTransportsLL;
        private Button showTransportFragmentBtn;
        private Switch presenceSwitch;
        private TextView arriveTV;
        private TextView leaveTV;
        private ImageView filterBtn;
        private ImageButton setArriveTimeBtn;
        private ImageButton setLeaveTimeBtn;
        private ImageView helpIV;
        private ImageView saveBtn;
        private Button seeOnMapBtn;
        private TextView authorizedAssistanceTV;
        private LinearLayout accessLL;
        private LinearLayout accessPictosLL;
        /// <summary>
        /// Starts true, so leaving is free until the switch or a time picker changes something;
        /// SaveBtn_Click sets it back.
        /// </summary>
        private bool hasSaved = true;

        Evt evt;
        User user;
        private ISharedPreferences prefs;
        /// <summary>
        /// Records whether a stored presence existed when the card was built.
        /// </summary>
        private bool hasPresenceValue;
        /// <summary>
        /// Read once by InitPresenceCardView to decide whether the transport section and its button
        /// appear.
        /// </summary>
        private bool showTransports;
        /// <summary>
        /// Favorite runners restricted to this point's race; each load or refresh replaces the
        /// whole list.
        /// </summary>
        private List<Runner> favs;
        /// <summary>
        /// Estimated passage times at this point, read from the database for this event, race and
        /// point.
        /// </summary>
        private List<RunnerEstimate> estimates;
        //<id, isVisible>
        private Dictionary<int, bool> filteredBibs;

        /// <summary>
        /// The order below matters: the point and event must be loaded before any Init method, and
        /// InitViews must fill the view fields before the others use them.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            SetContentView(Resource.Layout.activity_roadbook_point_details);

            string evtId = Intent.GetStringExtra("EVT_ID");
            // A missing point id falls back to 0.
            int pointId = Intent.GetIntExtra("PT_ID", 0);
            string raceId = Intent.GetStringExtra("RACE_ID");

            evtPoint = DroidServiceProvider.Instance.Database.GetEvtPoint(evtId, pointId, raceId);

            // The event comes from the "evt" and "evtDate" preferences, not from the intent;
            // missing preferences are passed as empty strings.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            user = DroidServiceProvider.Instance.Database.GetUser();
            // Must run before InitPresenceCardView, which reads the showTransports flag it sets.
            GetEvtHasBuses();

            InitViews();
            InitToolbar();
            InitMainCardView();
            InitFavsCardView();
            InitPresenceCardView();
        }

        /// <summary>
        /// With unsaved presence edits, asks for confirmation first; OK leaves and drops the edits,
        /// Cancel stays on the screen.
        /// </summary>
        public override void OnBackPressed()
        {
            if (hasSaved)
            {
                base.OnBackPressed();
            }
            else
            {
                new AlertDialog.Builder(this)
                    .SetTitle(GetString(Resource.String.progress_not_saved))
                    .SetMessage(GetString(Resource.String.progress_not_saved_desc))
                    .SetIcon(Resource.Drawable.ic_warning)
                    .SetPositiveButton(GetString(Resource.String.ok), (senderAlert, args) =>
                    {
                        base.OnBackPressed();
                    })
                    .SetNegativeButton(GetString(Resource.String.cancel), (senderAlert, args) =>
                    {
                        return;
                    }).Create().Show();
            }
        }
        void InitViews()
        {
            mainCardview = FindViewById<CardView>(Resource.Id.roadbook_point_main_cardview);
            favsCardview = FindViewById<CardView>(Resource.Id.details_favs_cardview);
            servicesLL = FindViewById<LinearLayout>(Resource.Id.roadbook_point_services_LL);
            pointNameTV = FindViewById<TextView>(Resource.Id.roadbook_point_name_TV);
            distDenivTV = FindViewById<TextView>(Resource.Id.roadbook_params_distdeniv_TV);
            servicesDivider = FindViewById<View>(Resource.Id.roadbook_params_services_divider_V);

            favsLL = FindViewById<LinearLayout>(Resource.Id.favsLL);
            pgbar = FindViewById<ProgressBar>(Resource.Id.pgbarLoadingFavs);
            toolbar = FindViewById<RelativeLayout>(Resource.Id.toolbar);
            backBtn = FindViewById<ImageButton>(Resource.Id.btnBack);
            raceTitleTV = FindViewById<TextView>(Resource.Id.tvRaceSelected);
            lastUpdateTV = FindViewById<TextView>(Resource.Id.roadbook_point_favs_update_TV);
            updateBtn = FindViewById<Button>(Resource.Id.roadbook_point_favs_update_BTN);

            presenceCardview = FindViewById<CardView>(Resource.Id.presence_cardview);
            presenceDataLL = FindViewById<LinearLayout>(Resource.Id.presence_data_LL);
            presenceSwitch = FindViewById<Switch>(Resource.Id.presence_SW);
            arriveTV = FindViewById<TextView>(Resource.Id.arrive_TV);
            leaveTV = FindViewById<TextView>(Resource.Id.leave_TV);
            filterBtn = FindViewById<ImageView>(Resource.Id.filter_BTN);
            setLeaveTimeBtn = FindViewById<ImageButton>(Resource.Id.setLeaveTime_BTN);
            setArriveTimeBtn = FindViewById<ImageButton>(Resource.Id.setArriveTime_BTN);
            helpIV = FindViewById<ImageView>(Resource.Id.helpIV);
            noFavsLL = FindViewById<LinearLayout>(Resource.Id.no_favorites_LL);
            saveBtn = FindViewById<ImageView>(Resource.Id.presence_save_BTN);
            seeOnMapBtn = FindViewById<Button>(Resource.Id.see_on_map_BTN);
            presenceTransportsLL = FindViewById<LinearLayout>(Resource.Id.transport_LL);
            showTransportFragmentBtn = FindViewById<Button>(Resource.Id.transport_BTN);
            authorizedAssistanceTV = FindViewById<TextView>(Resource.Id.authorized_assitance);

            accessLL = FindViewById<LinearLayout>(Resource.Id.access_LL);
            accessPictosLL = FindViewById<LinearLayout>(Resource.Id.accesspictos_LL);
        }

        void InitToolbar()
        {
            // The back button routes through OnBackPressed so it gets the same unsaved-changes
            // check.
            raceTitleTV.Text = evtPoint.RaceTitle;
            backBtn.Click += delegate
            {
                OnBackPressed();
            };
            filterBtn.Click += delegate
            {
                ShowFilterDialog();
            };
            saveBtn.Click += SaveBtn_Click;
        }

        /// <summary>
        /// Writes the presence card to the database and hides the save button again.
        /// </summary>
        void SaveBtn_Click(object sender, EventArgs e)
        {
            if (presenceSwitch.Checked)
            {
                // Both texts were written with ToShortDateString and ToShortTimeString in the
                // current culture. They parse back only under that culture; while either still
                // shows the legend_empty text, nothing is saved until a time is picked.
                if (!DateTime.TryParse(arriveTV.Text, out DateTime arrive) || !DateTime.TryParse(leaveTV.Text, out DateTime leave))
                    return;
                // The year comes from the event date, so the stored presence gets the same key
                // that InitPresenceCardView looks up.
                RoadbookPresence presence = new RoadbookPresence(evt.EvtId, DateTime.Parse(evt.Date).Year, evtPoint.IdPt, evtPoint.RaceId, arrive, leave);
                DroidServiceProvider.Instance.Database.UpdatePointPresence(presence, false);
            }
            else
            {
                // Switch off: only the key is built, and UpdatePointPresence gets true as its
                // second argument on this branch alone.
                RoadbookPresence presence = new RoadbookPresence
                {
                    Id = evt.EvtId + "_" + evtPoint.RaceId + "_" + evtPoint.IdPt.ToString() + "_" + DateTime.Parse(evt.Date).Year.ToString()
                };

                // The Id format matches the lookup key; for event "ev", race "r1" and point 7 it
                // is "ev_r1_7_" followed by the event year.
                DroidServiceProvider.Instance.Database.UpdatePointPresence(presence, true);
            }
            saveBtn.Visibility = ViewStates.Gone;
            hasSaved = true;
        }

        void InitMainCardView()
        {
            pointNameTV.Text = evtPoint.Name;
            // Numbers use current-culture ToString; DistTot 42.5 and DenivTot 2500 give "42.5 km
            // 2500m+".
            distDenivTV.Text = evtPoint.DistTot.ToString() + " km " + evtPoint.DenivTot.ToString() + "m+";

            // Assistance 1 shows the authorized text and 0 the unauthorized one; any other value
            // leaves the view as the layout defines it.
            if (evtPoint.Assistance == 1)
            {
                authorizedAssistanceTV.Text = this.Resources.GetString(Resource.String.authorized_assistance);
                authorizedAssistanceTV.Visibility = ViewStates.Visible;
            }
            else if(evtPoint.Assistance == 0)
            {
                authorizedAssistanceTV.Text = this.Resources.GetString(Resource.String.unauthorized_assistance);
                authorizedAssistanceTV.Visibility = ViewStates.Visible;
            }

            InitServices();
            InitAccess();

            // Removing before adding keeps a repeated call from attaching the handler twice.
            seeOnMapBtn.Click -= SeeOnMapBtn_Click;
            seeOnMapBtn.Click += SeeOnMapBtn_Click;
        }

        /// <summary>
        /// Access holds a JSON object of access mode to bool; a null field or the literal string
        /// "NULL" hides the whole access row.
        /// </summary>
        void InitAccess()
        {
            if (evtPoint.Access != null && !evtPoint.Access.Equals("NULL"))
            {
                var acc = JsonConvert.DeserializeObject<Dictionary<string, bool>>(evtPoint.Access);
                foreach (var item in acc)
                {
                    Bitmap bm = null;

                    // Only "voiture" looks at its value, choosing the car or car-not-ok icon; the
                    // other known keys show their icon whatever the value, and unknown keys add
                    // nothing.
                    switch (item.Key)
                    {
                        case "marche":
                            bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.run48);
                            break;
                        case "voiture":
                            bm = item.Value == true ? BitmapFactory.DecodeResource(Resources, Resource.Drawable.car) : BitmapFactory.DecodeResource(Resources, Resource.Drawable.car_notok);
                            break;
                        case "bus":
                            bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_bus);
                            break;
                        case "voiture&marche":
                            bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.run48andcar);
                            break;
                        default:
                            break;
                    }

                    if (bm != null)
                    {
                        var iv = new ImageView(this);
                        iv.SetImageBitmap(bm);
                        
                        // 35 is in density-independent units, so on a density of 2.0 each icon is
                        // 70 by 70 pixels; the margins are raw pixels.
                        var param = new LinearLayout.LayoutParams((int)(35 * this.Resources.DisplayMetrics.Density), (int)(35 * this.Resources.DisplayMetrics.Density));
                        param.SetMargins(5, 5, 5, 0);
                        iv.LayoutParameters = param;

                        accessPictosLL.AddView(iv);
                    }
                }
            }
            else
            {
                accessLL.Visibility = ViewStates.Gone;
            }
        }
        void SeeOnMapBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // ToString follows the current culture, so a decimal comma is turned into a dot;
                // 45,92 becomes 45.92 for the geo URI.
                string lat = evtPoint.Lat.ToString().Replace(',', '.');
                string lon = evtPoint.Lon.ToString().Replace(',', '.');
                // The coordinates appear both as the geo location and as the q query.
                Android.Net.Uri geoUri = Android.Net.Uri.Parse("geo:" + lat + "," + lon + "?q=" + lat + "," + lon);

                Intent mapIntent = new Intent(Intent.ActionView, geoUri);
                StartActivity(mapIntent);
            }
            catch (Exception ex)
            {
                // Any failure, such as no installed app handling a geo URI, is logged and reported
                // with a toast instead of crashing.
                Console.WriteLine(ex);
                Android.Widget.Toast.MakeText(this, "Google maps is required", Android.Widget.ToastLength.Long).Show();
            }
        }

        void InitFavsCardView()
        {
            // Starts the background favorites load before the buttons are wired; the list fills in
            // later through UpdateUI.
            InitFavs();

            updateBtn.Click -= UpdateBtn_Click;
            updateBtn.Click += UpdateBtn_Click;
            helpIV.Click -= HelpIV_Click;
            helpIV.Click += HelpIV_Click;
        }

        private void HelpIV_Click(object sender, EventArgs e)
        {
            AlertDialog alert = new AlertDialog.Builder(this).Create();
            alert.SetTitle(this.Resources.GetString(Resource.String.roadbook_presence_help_title));
            alert.SetMessage(this.Resources.GetString(Resource.String.roadbook_presence_help_desc));
            alert.SetIcon(Resource.Drawable.ic_info);
            alert.SetButton("OK", (c, ev) => { });
            alert.Show();
        }

        /// <summary>
        /// The button stays disabled and the spinner visible until the refresh finishes, so taps
        /// cannot start overlapping refreshes.
        /// </summary>
        private void UpdateBtn_Click(object sender, EventArgs e)
        {
            updateBtn.Enabled = false;
            pgbar.Visibility = ViewStates.Visible;
            Task t = new Task(async () =>
            {
                await UpdateFavsAndEstimates();
                // The refresh runs off the UI thread, so restoring the button and spinner has to
                // be posted back.
                RunOnUiThread(() =>
                {
                    updateBtn.Enabled = true;
                    pgbar.Visibility = ViewStates.Gone;
                });
            });
            t.Start();
        }

        /// <summary>
        /// Fills the presence card from a stored presence, if any, and wires the time pickers and
        /// transport button.
        /// </summary>
        void InitPresenceCardView()
        {
            setArriveTimeBtn.Click -= ShowArriveDatePicker;
            setArriveTimeBtn.Click += ShowArriveDatePicker;
            setLeaveTimeBtn.Click -= ShowLeaveDatePicker;
            setLeaveTimeBtn.Click += ShowLeaveDatePicker;

            // Same key format as SaveBtn_Click: event id, race id, point id and event year joined
            // by underscores.
            string key = evt.EvtId + "_" + evtPoint.RaceId + "_" + evtPoint.IdPt.ToString() + "_" + DateTime.Parse(evt.Date).Year.ToString();

            RoadbookPresence presence = DroidServiceProvider.Instance.Database.GetRoadbookPresence(key);
            if (presence == null)
            {
                hasPresenceValue = false;
            }
            else
            {
                hasPresenceValue = true;
                // Stored times are written in the culture's short date and time format, the format
                // the pickers and save parse back.
                arriveTV.Text = presence.ArrivalTime.ToShortDateString() + " " + presence.ArrivalTime.ToShortTimeString();
                leaveTV.Text = presence.DepartureTime.ToShortDateString() + " " + presence.DepartureTime.ToShortTimeString();

                presenceDataLL.Visibility = ViewStates.Visible;
                // The CheckedChange handler is only attached later in UpdateUI, so checking the
                // switch here keeps the stored times instead of replacing them with estimates.
                presenceSwitch.Checked = true;
            }

            if (showTransports)
            {
                // GetEvtHasBuses sets the flag to true, so this section is shown.
                presenceTransportsLL.Visibility = ViewStates.Visible;
                showTransportFragmentBtn.Click -= ShowTransportFragmentBtn_Click;
                showTransportFragmentBtn.Click += ShowTransportFragmentBtn_Click;
            }
        }

        /// <summary>
        /// Same unsaved-changes confirmation as OnBackPressed before leaving for the transport
        /// screen.
        /// </summary>
        private void ShowTransportFragmentBtn_Click(object sender, EventArgs e)
        {
            if (hasSaved)
            {
                GoToTransportFragment();
            }
            else
            {
                new AlertDialog.Builder(this)
                    .SetTitle(GetString(Resource.String.progress_not_saved))
                    .SetMessage(GetString(Resource.String.progress_not_saved_desc))
                    .SetIcon(Resource.Drawable.ic_warning)
                    .SetPositiveButton(GetString(Resource.String.ok), (senderAlert, args) =>
                    {
                        GoToTransportFragment();
                    })
                    .SetNegativeButton(GetString(Resource.String.cancel), (senderAlert, args) =>
                    {
                        return;
                    }).Create().Show();
            }
        }

        /// <summary>
        /// Ends this activity with an OK result for the caller instead of opening anything itself;
        /// extras are added only when presence is switched on.
        /// </summary>
        private void GoToTransportFragment()
        {
            Intent intent = new Intent();

            if (presenceSwitch.Checked)
            {
                intent.PutExtra("ARRIVAL_TIME", arriveTV.Text);
                // Only for these two event ids is the race id passed along.
                if (evt.EvtId == "zenrorel" || evt.EvtId == "benchmarkutmb")
                {
                    intent.PutExtra("RACE_ID", evtPoint.RaceId);
                }
                // Bus stops are looked up by an "eventId_year" key and the point id as a string; a
                // point with no stop adds no city.
                var evtId_year = evt.EvtId + "_" + DateTime.Parse(evt.Date).Year.ToString();
                var busStop = DroidServiceProvider.Instance.Database.GetBusStopFromPointId(evtId_year, evtPoint.IdPt.ToString());
                if (busStop != null)
                {
                    intent.PutExtra("ARRIVAL_CITY", busStop.City);
                }
            }
            // The result is OK even when the intent carries no extras.
            SetResult(Result.Ok, intent);
            Finish();
        }

        void ShowArriveDatePicker(object sender, EventArgs e)
        {
            DateTime dateTime;
            if ((string.IsNullOrEmpty(arriveTV.Text) || arriveTV.Text == GetString(Resource.String.legend_empty)) && evt.Date != null)
            {
                // With no time entered yet (or the empty legend when no estimate gave one), the
                // picker starts at the later of the event date and now. Once a time exists, it is
                // parsed back, so it must stay in a format DateTime.Parse accepts.
                dateTime = DateTime.Parse(evt.Date) < DateTime.Now ? DateTime.Now : DateTime.Parse(evt.Date);
            }
            else
            {
                dateTime = DateTime.Parse(arriveTV.Text);
            }

            // SpecifyKind changes only the Kind flag, not the clock value.
            dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);

            // The callback writes the picked time in the same short format, marks the card unsaved
            // and shows the save button.
            DatePickerFragment frag = new DatePickerFragment(
                (DateTime date) => {
                    arriveTV.Text = date.ToShortDateString() + " " + date.ToShortTimeString();
                    hasSaved = false;
                    saveBtn.Visibility = ViewStates.Visible;
                },
                this,
                dateTime);

            frag.Show(this.SupportFragmentManager, "arrive");
        }

        /// <summary>
        /// Mirrors ShowArriveDatePicker for the departure time, with its own fragment tag.
        /// </summary>
        void ShowLeaveDatePicker(object sender, EventArgs e)
        {
            DateTime dateTime;
            if ((string.IsNullOrEmpty(leaveTV.Text) || leaveTV.Text == GetString(Resource.String.legend_empty)) && evt.Date != null)
            {
                // With no departure time yet, the picker starts at the later of the event date and
                // now.
                dateTime = DateTime.Parse(evt.Date) < DateTime.Now ? DateTime.Now : DateTime.Parse(evt.Date);
            }
            else
            {
                // An existing departure text is parsed back, so it must stay in a DateTime.Parse
                // format.
                dateTime = DateTime.Parse(leaveTV.Text);
            }

            dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);

            DatePickerFragment frag = new DatePickerFragment(
                (DateTime date) => {
                    leaveTV.Text = date.ToShortDateString() + " " + date.ToShortTimeString();
                    hasSaved = false;
                    saveBtn.Visibility = ViewStates.Visible;
                },
                this,
                dateTime);

            frag.Show(this.SupportFragmentManager, "leave");
        }

        /// <summary>
        /// Services holds a JSON object of service name to bool; an empty or null field hides the
        /// services row and its divider.
        /// </summary>
        void InitServices()
        {
            if (string.IsNullOrEmpty(evtPoint.Services))
            {
                servicesLL.Visibility = ViewStates.Gone;
                servicesDivider.Visibility = ViewStates.Gone;
            }
            else
            {
                var services = JObject.Parse(evtPoint.Services);
                int visibleServiceCount = 0;
                foreach (var s in services)
                {
                    // Only services set to true get an icon.
                    if ((bool)s.Value)
                    {
                        Bitmap bm;
                        switch (s.Key)
                        {
                            case "ravito_solide":
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ravitoSolide);
                                break;
                            case "ravito_liquide":
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ravitoLiquide);
                                break;
                            case "point_bus":
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.busStop);
                                break;
                            case "poste_medical":
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ravitoMedical);
                                break;
                            case "base_vie":
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.bvBloc);
                                break;
                            default:
                                // Unknown service names fall back to the solid-food icon rather
                                // than being skipped.
                                bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ravitoSolide);
                                break;
                        }
                        var iv = new ImageView(this);
                        iv.SetImageBitmap(bm);

                        // Icons are 35 units wide and as tall as the row.
                        var param = new LinearLayout.LayoutParams((int)(35 * this.Resources.DisplayMetrics.Density), LinearLayout.LayoutParams.MatchParent);
                        param.SetMargins(4, 2, 4, 0);
                        iv.LayoutParameters = param;

                        servicesLL.AddView(iv);
                        visibleServiceCount++;
                    }
                }
                // A non-empty object whose values are all false, such as {"point_bus":false}, also
                // hides the row and divider.
                if (visibleServiceCount == 0)
                {
                    servicesLL.Visibility = ViewStates.Gone;
                    servicesDivider.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Redraws the favorites card from favs, estimates and filteredBibs; it touches views, so
        /// callers off the UI thread post it with RunOnUiThread.
        /// </summary>
        void UpdateUI()
        {
            favsLL.Visibility = ViewStates.Gone;
            pgbar.Visibility = ViewStates.Visible;

            noFavsLL.Visibility = ViewStates.Gone;
            // Clearing first keeps each redraw from appending to the previous list.
            favsLL.RemoveAllViews();

            //if there are favs
            if (favs.Any())
            {
                var count = 0;
                foreach (var fav in favs)
                {
                    // Only runners whose bib maps to true in the filter are drawn; count numbers
                    // the shown rows.
                    if (filteredBibs[fav.Doss])
                    {
                        var favView = CreateFavView(fav, count);
                        favView.Tag = fav.Doss;
                        favsLL.AddView(favView);
                        count++;
                    }
                }
                try
                {
                    // The label shows the oldest update time among estimates, so it reflects the
                    // least fresh one; no estimates makes First throw and hides the label, keeping
                    // its space.
                    var oldestEstimate = estimates.OrderBy(e => e.UpdateTime).First();
                    lastUpdateTV.Text = this.Resources.GetString(Resource.String.roadbook_presence_last_favs_updatetime) + " " + oldestEstimate.UpdateTime.ToShortDateString() + " " + oldestEstimate.UpdateTime.ToShortTimeString();
                    lastUpdateTV.Visibility = ViewStates.Visible;
                }
                catch (Exception)
                {
                    lastUpdateTV.Visibility = ViewStates.Invisible;
                }

                presenceCardview.Visibility = ViewStates.Visible;
                // The presence switch is usable only when there is at least one favorite.
                presenceSwitch.Enabled = true;

                filterBtn.Visibility = ViewStates.Visible;
                // UpdateUI runs several times, so the handler is removed before it is added again.
                presenceSwitch.CheckedChange -= PresenceSwitch_CheckedChange;
                presenceSwitch.CheckedChange += PresenceSwitch_CheckedChange;
                favsLL.Visibility = ViewStates.Visible;
            }
            else
            {
                noFavsLL.Visibility = ViewStates.Visible;
                favsLL.Visibility = ViewStates.Gone;
                filterBtn.Visibility = ViewStates.Gone;

                presenceCardview.Visibility = ViewStates.Visible;
                // With no favorites the card is still shown, but the switch and update button are
                // disabled.
                presenceSwitch.Enabled = false;
                updateBtn.Enabled = false;
            }

            pgbar.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Any toggle marks the card unsaved and shows the save button.
        /// </summary>
        private void PresenceSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            hasSaved = false;
            saveBtn.Visibility = ViewStates.Visible;

            if (e.IsChecked)
            {
                presenceDataLL.Visibility = ViewStates.Visible;
                // Times are parsed with DateTime.Parse for sorting, after which runners who are
                // out are dropped.
                var sortedList = estimates.OrderBy(t => DateTime.Parse(t.Time));
                var newList = RemoveDNFandDNS(sortedList);
                try
                {
                    // Arrival is 15 minutes before the earliest remaining estimate and departure
                    // 15 minutes after the latest; estimates at 10:20 and 11:05 give 10:05 and
                    // 11:20.
                    DateTime arrive = DateTime.Parse(newList.First().Time).AddMinutes(-15);
                    DateTime leave = DateTime.Parse(newList.Last().Time).AddMinutes(15);
                    arriveTV.Text = arrive.ToShortDateString() + " " + arrive.ToShortTimeString();
                    leaveTV.Text = leave.ToShortDateString() + " " + leave.ToShortTimeString();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // No remaining estimates makes First throw, and both times show the empty
                    // legend until picked.
                    arriveTV.Text = this.Resources.GetString(Resource.String.legend_empty);
                    leaveTV.Text = this.Resources.GetString(Resource.String.legend_empty);
                }
            }
            else
            {
                // Switching off only hides the times; their texts stay until changed.
                presenceDataLL.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Keeps estimates for favorites whose state is one of the four listed codes; estimates for
        /// favorites in any other state are dropped, and bibs not among favs are kept.
        /// </summary>
        List<RunnerEstimate> RemoveDNFandDNS(IOrderedEnumerable<RunnerEstimate> sortedList)
        {
            List<string> matchList = new List<string>() { "r", "c", "nl", "fe" };
            var toClear = favs.Where(f => !matchList.Contains(f.state)).Select(f => f.Doss);
            // Where keeps the incoming time order; each Bib is parsed as an int to match Doss.
            return sortedList.Where(e => !toClear.Contains(int.Parse(e.Bib))).ToList();
        }

        /// <summary>
        /// Inflates one favorite row labelled "bib - first last" with its estimated time at this
        /// point.
        /// </summary>
        private View CreateFavView(Runner fav, int count)
        {
            var favView = this.LayoutInflater.Inflate(Resource.Layout.roadbook_checkpoint_favorite_runner, null, false);
            var favNameTV = favView.FindViewById<TextView>(Resource.Id.favTV);
            var etaTV = favView.FindViewById<TextView>(Resource.Id.etaTV);
            favNameTV.Text = fav.Doss.ToString() + " - " + fav.firstName + " " + fav.LastName;

            try
            {
                // Only the four listed states look up an estimate; other states show the empty
                // legend.
                var estimate = fav.State switch
                {
                    "r" => estimates.First(p => Int32.Parse(p.Bib) == fav.Doss),
                    "c" => estimates.First(p => Int32.Parse(p.Bib) == fav.Doss),
                    "nl" => estimates.First(p => Int32.Parse(p.Bib) == fav.Doss),
                    "fe" => estimates.First(p => Int32.Parse(p.Bib) == fav.Doss),
                    _ => null,
                };
                etaTV.Text = estimate == null ? this.Resources.GetString(Resource.String.legend_empty) : estimate.Time;
            }
            catch (Exception e)
            {
                // A listed state with no estimate for its bib makes First throw; the error is
                // logged and the time keeps its layout text.
                Console.WriteLine(e);
            }

            return favView;
        }

        void InitFavs()
        {
            // Estimates are read synchronously before the thread starts, so they exist when
            // UpdateUI first runs.
            estimates = DroidServiceProvider.Instance.Database.GetRunnerEstimates(evt.EvtId, evtPoint.RaceId, evtPoint.IdPt);

            new System.Threading.Thread(new System.Threading.ThreadStart(async () =>
            {
                await LoadFavs();
            })).Start();
        }

        /// <summary>
        /// Loads favorites in two passes, cached then live, drawing after each so the list appears
        /// before the network answers.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> LoadFavs()
        {
            // Get from cache
            favs = await FavoritesHelper.GetMyFavorites(evt, user, this, true);
            favs = favs.Where(r => r.RaceId == evtPoint.RaceId).ToList();

            // The filter is built only once, with every runner visible.
            if (filteredBibs == null)
            {
                filteredBibs = new Dictionary<int, bool>();
                foreach (Runner r in favs)
                {
                    filteredBibs.Add(r.Doss, true);
                }
            }

            RunOnUiThread(UpdateUI);

            // Get live
            favs = await FavoritesHelper.GetMyFavorites(evt, user, this, false);
            favs = favs.Where(r => r.RaceId == evtPoint.RaceId).ToList();

            // After the live load the filter is rebuilt only when the runner count changed, so the
            // user's choices survive a same-size refresh.
            if (filteredBibs.Count != favs.Count)
            {
                filteredBibs = new Dictionary<int, bool>();
                foreach (Runner r in favs)
                {
                    filteredBibs.Add(r.Doss, true);
                }
            }

            RunOnUiThread(UpdateUI);

            // Always returns true.
            return true;
        }

        /// <summary>
        /// Fetches live favorites, refreshes estimates remotely only when a connection exists, then
        /// reads estimates back from the database, so offline it shows the stored ones.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> UpdateFavsAndEstimates()
        {
            var updatedFavs = await FavoritesHelper.GetMyFavorites(evt, user, this, false);

            if (CrossConnectivity.Current.IsConnected)
            {
                await GetEstimationForFavs(updatedFavs);
            }

            // The remote request covers favorites of every race; only this race's are kept for
            // display.
            favs = updatedFavs.Where(f => f.RaceId == evtPoint.RaceId).ToList();
            estimates = DroidServiceProvider.Instance.Database.GetRunnerEstimates(evt.evtId, evtPoint.RaceId, evtPoint.IdPt);

            // As in LoadFavs, a list of another size rebuilds the filter with every runner shown.
            if (filteredBibs == null || filteredBibs.Count != favs.Count)
            {
                filteredBibs = new Dictionary<int, bool>();
                foreach (Runner r in favs)
                {
                    filteredBibs.Add(r.Doss, true);
                }
            }

            RunOnUiThread(UpdateUI);
            return true;
        }

        /// <summary>
        /// Requests estimates for all given favorites across the event's races; nothing is returned
        /// here, and the caller reads estimates from the database afterwards.
        /// </summary>
        private async Task GetEstimationForFavs(List<Runner> updatedFavs)
        {
            var manager = new RunnerPrevisionManager();
            var races = DroidServiceProvider.Instance.Database.GetRaces(evt.EvtId);
            await manager.GetRunnerEstimate(evt, updatedFavs, races);
        }

        /// <summary>
        /// Turns the transport section on for every event; it checks no data.
        /// </summary>
        private void GetEvtHasBuses()
        {
            showTransports = true;
        }

        /// <summary>
        /// Lists each favorite as "bib - first last" with a check per runner; checked states come
        /// by position from filteredBibs.Values, built in favs order.
        /// </summary>
        private void ShowFilterDialog()
        {
            var data = favs.Select(f => f.Doss.ToString() + " - " + f.firstName + " " + f.lastName).ToArray();
            var toCheck = filteredBibs.Values.ToArray();
            new AlertDialog.Builder(this).SetMultiChoiceItems(data, toCheck, (sdr, arg) =>
            {
                // The bib is read back from the label text before " - "; "123 - Ann Lee" gives
                // 123.
                int bibVal = int.Parse(data[arg.Which].Split(" - ")[0]);

                // Toggles update filteredBibs at once; OK only redraws, and Exit does not undo
                // toggles already made.
                if (arg.IsChecked)
                {
                    filteredBibs[bibVal] = true;
                }
                else
                {
                    filteredBibs[bibVal] = false;
                }
            })
                .SetPositiveButton(Resource.String.ok, (senderAlert, args) =>
                {
                    //apply filter
                    UpdateUI();
                })
                .SetNegativeButton(Resource.String.exit, (senderAlert, args) =>
                {
                    // Do nothing
                    return;
                }).Create().Show();
        }
    }
}
