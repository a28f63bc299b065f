/*
 * Lets the user pick a departure stop, an arrival stop, an arrive-before time and, for two
 * hard-coded events, a race. It then searches bus itineraries through a TransportManager and lists
 * them sorted by duration. OnViewCreated wires the views, loads races and stored bus stops from
 * the local database, and starts InitPlanTransport, which builds the TransportManager on a
 * background task and, when online, refreshes the transport plan. SearchItis checks the form,
 * works out a time window and runs the search off the UI thread. ShowItis and InitResultsView then
 * show the manager's itineraires list in pages of five, switching between the search form (initRL)
 * and the result list (resultsLL).
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Net;
using System.IO;
using Android.Support.Design.Widget;
using System.Collections.Generic;
using Android.Content.PM;
using Plugin.CurrentActivity;
using Android.Locations;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace SeldeTor.Droid
{
    public class TransportFragment : Android.Support.V4.App.Fragment
    {
        MainEvtActivity activity;
		TransportManager transportManager;
		/// <summary>
		/// Set in OnViewCreated only for the two event ids listed there. It shows the race field,
		/// makes it required in SearchItis, and has the chosen title turned into a race id for the
		/// search.
		/// </summary>
		bool raceSelectionRequired;

		ISharedPreferences prefs;
        TextView startET, stopET, arriveBeforeET, emptyStart, emptyStop, resStartCityTV, resStopCityTV, emptyRaceTV;
        Button calculBtn;
        LinearLayout resDataLL, noResultsLL, noInternetLL, resultsLL;
		CardView racesCV;
		TextView racesET;
        RelativeLayout initRL;
        ImageButton resEditBtn;
        ProgressBar pgbar;

		List<BusStop> busStops;
		List<Segment> segments;
		List<Race> races;
		/// <summary>
		/// True only through the second constructor, whose arrival time, race id and optional city
		/// fill in the form in OnViewCreated.
		/// </summary>
		bool fromRoadbook;
		string planId;
		DateTime toTime;
		string raceId;
		string toCity;
		/// <summary>
		/// Page counter for the result list: InitResultsView shows count * 5 itineraries, so one,
		/// two or three pages of five.
		/// </summary>
		int count = 1;

        public TransportFragment(MainEvtActivity act)
        {
            this.activity = act;
			this.fromRoadbook = false;
        }

		/// <summary>
		/// Used when coming from a roadbook entry. pToTime fills the arrive-before field, and
		/// pRaceId must match the Id of one of the event's races when the race field is required,
		/// because OnViewCreated looks up its title with First.
		/// </summary>
		public TransportFragment(MainEvtActivity act, DateTime pToTime, string pRaceId, string arrivalCity = null)
		{
			this.activity = act;
			this.toTime = pToTime;
			this.raceId = pRaceId;
			this.toCity = arrivalCity;
			this.fromRoadbook = true;
		}

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.TransportLayout, container, false);
        }

        public override void OnViewCreated(Android.Views.View view, Android.OS.Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            startET = view.FindViewById<TextView>(Resource.Id.StartET);
            stopET = view.FindViewById<TextView>(Resource.Id.StopET);
            arriveBeforeET = view.FindViewById<TextView>(Resource.Id.ArriveBeforeET);
            calculBtn = view.FindViewById<Button>(Resource.Id.CalculBtn);

            emptyStart = view.FindViewById<TextView>(Resource.Id.EmptyStart);
            emptyStop = view.FindViewById<TextView>(Resource.Id.EmptyStop);

            pgbar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            noResultsLL = view.FindViewById<LinearLayout>(Resource.Id.NoResultsLL);
            noInternetLL = view.FindViewById<LinearLayout>(Resource.Id.NoInternetLL);

            racesCV = view.FindViewById<CardView>(Resource.Id.racesCV);
            racesET = view.FindViewById<TextView>(Resource.Id.rcSspin);


            initRL = view.FindViewById<RelativeLayout>(Resource.Id.initRL);
            resultsLL = view.FindViewById<LinearLayout>(Resource.Id.resultsLL);
            resDataLL = resultsLL.FindViewById<LinearLayout>(Resource.Id.resDataLL);
            resEditBtn = resultsLL.FindViewById<ImageButton>(Resource.Id.resEditBtn);

			emptyRaceTV = view.FindViewById<TextView>(Resource.Id.emptyRace);

            // prefs must be ready before InitPlanTransport runs, because its task reads and writes
            // the plan's last-update value there.
            prefs = PreferenceManager.GetDefaultSharedPreferences(activity);

			races = DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);

			this.resultsLL.Visibility = ViewStates.Gone;

			this.InitControls();
			if (activity.Evt.EvtId == "zenrorel" || activity.Evt.EvtId == "benchmarkutmb")
			{
				this.racesCV.Visibility = ViewStates.Visible;
				this.raceSelectionRequired = true;
				ShowZENRORELBusInfosALert();
			}

            // Transport plans are keyed by event id and the year of the event date, e.g.
            // "zenrorel_2019".
            this.planId = activity.Evt.EvtId + "_" + DateTime.Parse(activity.Evt.Date).Year;
			// Starts building the transport manager in the background; transportManager is
			// assigned on that task, not before this call returns.
			InitPlanTransport();

			// The bus stops already stored for this plan decide whether the screen can work
			// offline.
			this.busStops = DroidServiceProvider.Instance.Database.GetBusStops(this.planId);

			//If there is no internet connection, and just in case, if no bus stops have been downloaded on device, display message to connect
			if (!CrossConnectivity.Current.IsConnected)
            {
				if (busStops == null || busStops.Count == 0)
				{
					this.initRL.Visibility = ViewStates.Gone;
					this.noInternetLL.Visibility = ViewStates.Visible;
					return;
				}
            }

			// Reached when online, or when offline with at least one stored stop.
			this.noInternetLL.Visibility = ViewStates.Gone;
			this.calculBtn.Enabled = true;

			if (fromRoadbook)
			{
				// Uses the same date-then-time format that ShowStopDatePicker writes, so
				// DateTime.Parse can read it back in SearchItis.
				arriveBeforeET.Text = toTime.ToShortDateString() + " " + toTime.ToShortTimeString();
				if (raceSelectionRequired)
				{
					this.racesET.Text = races.First(rc => rc.Id == raceId).Title;
				}
				if (!string.IsNullOrEmpty(toCity))
				{
					this.stopET.Text = toCity;
				}
			}
        }


        /// <summary>
        /// Each handler is removed before it is added, so it stays attached once even if this runs
        /// again on the same views; without the removal a click would fire the handler twice.
        /// </summary>
        private void InitControls()
        {
            arriveBeforeET.Click -= ShowStopDatePicker;
            arriveBeforeET.Click += ShowStopDatePicker;
            calculBtn.Click -= SearchItis;
            calculBtn.Click += SearchItis;
			startET.Click -= SelectStartPoint;
            startET.Click += SelectStartPoint;
			stopET.Click -= SelectStopPoint;
            stopET.Click += SelectStopPoint;
			racesET.Click -= RacesET_Click;
			racesET.Click += RacesET_Click;
			resEditBtn.Click -= ResEditBtn_Click;
			resEditBtn.Click += ResEditBtn_Click;
        }

		private void ShowZENRORELBusInfosALert()
		{
			var alert = new AlertDialog.Builder(activity);
			alert.SetTitle(Resources.GetString(Resource.String.zenrorel_specificities_proposes));
			alert.SetMessage(Resources.GetString(Resource.String.zenrorel_specificities_bus_msg));
			alert.SetPositiveButton(Resources.GetString(Resource.String.zenrorel_specificities_ok), (senderAlert, args) =>
				{
				});
			alert.Create().Show();
		}

		void RacesET_Click(object sender, EventArgs e)
		{
			// selectedRace starts at 0 to match the item checked at first, so pressing OK without
			// touching the list picks the first race; the choice is passed on as a title, not an
			// index.
			int selectedRace = 0;
			new AlertDialog.Builder(activity)
				.SetSingleChoiceItems(races.Select(rc => rc.Title).ToArray(), 0, (s,arg) => 
				{
					selectedRace = arg.Which;
				})
				.SetPositiveButton(Resources.GetString(Resource.String.ok), (senderAlert, args) =>
				{
					this.SelectRaceDialog_ItemClick(this, races[selectedRace].Title);
				})
				.SetNegativeButton(Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
				{

				})
				.Create()
				.Show();
		}

		/// <summary>
		/// Only the title is kept in racesET; SearchItis later maps it back to a race id by a
		/// case-insensitive title match.
		/// </summary>
		void SelectRaceDialog_ItemClick(object sender, string title)
		{
			var race = races.First(r => r.Title == title);
			this.racesET.Text = title;
		}

		private void SelectStartPoint(object sender, EventArgs e)
        {
			// Stop names come from the transport manager built in InitPlanTransport; as with
			// races, pressing OK on an untouched list gives its first entry.
			List<string> stopListDep = this.transportManager.GetBusStops();
			int selectedPt = 0;

            new AlertDialog.Builder(activity)
                .SetSingleChoiceItems(stopListDep.ToArray(), 0, (s, arg) =>
                {
                    selectedPt = arg.Which;
                })
                .SetPositiveButton(Resources.GetString(Resource.String.ok), (senderAlert, args) =>
                {
					this.SelectStartDialog_ItemClick(this, stopListDep[selectedPt]);                })
                .SetNegativeButton(Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
				{
				})
				.Create()
                .Show();
        }

		private void SelectStopPoint(object sender, EventArgs e)
        {
			// Mirrors SelectStartPoint for the arrival field and reads the same stop list.
			List<string> stopListArr = this.transportManager.GetBusStops();
			int selectedPt = 0;
			new AlertDialog.Builder(activity)
			    .SetSingleChoiceItems(stopListArr.ToArray(), 0, (s, arg) =>
			    {
			        selectedPt = arg.Which;
			    })
			    .SetPositiveButton(Resources.GetString(Resource.String.ok), (senderAlert, args) =>
			    {
					this.SelectStopDialog_ItemClick(this, stopListArr[selectedPt]);
				})
			    .SetNegativeButton(Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
			    {
			    })
			    .Create()
			    .Show();
        }

        private void SelectStartDialog_ItemClick(object sender, string stopName)
        {
            startET.Text = stopName;
        }

        private void SelectStopDialog_ItemClick(object sender, string stopName)
        {
            stopET.Text = stopName;
        }

        private void SearchItis(object sender, EventArgs e)
        {
            this.pgbar.Visibility = ViewStates.Visible;
            this.calculBtn.Enabled = false;
            this.noResultsLL.Visibility = ViewStates.Gone;

			string startPt = this.startET.Text;
			string stopPt = this.stopET.Text;
			bool emptyFields = false;

			// Each empty required field shows its own warning label before the method returns, so
			// all missing fields are flagged at once; the labels are hidden again only once every
			// field is filled.
			if (string.IsNullOrEmpty(startPt))
			{
				emptyStart.Visibility = ViewStates.Visible;
				emptyFields = true;
			}
			if (string.IsNullOrEmpty(stopPt))
			{
				emptyStop.Visibility = ViewStates.Visible;
				emptyFields = true;
			}
			if (this.raceSelectionRequired && string.IsNullOrEmpty(this.racesET.Text))
			{
				emptyRaceTV.Visibility = ViewStates.Visible;
				emptyFields = true;
			}

			if (emptyFields)
			{
				this.pgbar.Visibility = ViewStates.Gone;
				this.calculBtn.Enabled = true;
				return;
			}

			emptyStart.Visibility = ViewStates.Gone;
			emptyStop.Visibility = ViewStates.Gone;
			emptyRaceTV.Visibility = ViewStates.Gone;

			// Without an arrive-before time, the deadline defaults to 24 hours from now. The
			// window opens 10 hours before the deadline but never in the past: with the deadline
			// at 18:00 tomorrow and now at 10:00 today, it starts at 08:00 tomorrow; with the
			// deadline at 15:00 today, it starts now, at 10:00.
			DateTime arriveDateTime = string.IsNullOrEmpty(this.arriveBeforeET.Text) ? 
				DateTime.Now.AddDays(1) : DateTime.Parse(arriveBeforeET.Text);
			DateTime fromDate = DateTime.Now > arriveDateTime.AddHours(-10) ? DateTime.Now : arriveDateTime.AddHours(-10);

			this.pgbar.Visibility = ViewStates.Gone;
			this.calculBtn.Enabled = true;

					// The async lambda becomes a void ThreadStart, so the thread ends at the first
					// await and the rest continues elsewhere; that is why RunOnUiThread is needed
					// before ShowItis touches the views.
					new Thread(new ThreadStart(async () =>
				   {
					   if (this.raceSelectionRequired)
					   {
						   // Maps the shown race title back to its id, ignoring case; First needs
						   // the title to belong to a loaded race.
						   var raceId = this.races.First(rc => rc.Title.ToLower() == this.racesET.Text.ToLower()).Id;
						   await this.transportManager.GetItisInInterval(startPt, stopPt, fromDate, arriveDateTime, raceId);
					   }
					   else
					   {
						   await this.transportManager.GetItisInInterval(startPt, stopPt, fromDate, arriveDateTime, null);
					   }

					   this.activity.RunOnUiThread(() =>
					   {
						   this.ShowItis();
					   });

				   })).Start();
        }

        /// <summary>
        /// Runs on the UI thread once the search has filled transportManager.itineraires; an empty
        /// list shows the no-results panel instead of the list.
        /// </summary>
        private void ShowItis()
        {
            this.pgbar.Visibility = ViewStates.Gone;
            this.calculBtn.Enabled = true;            

            if (this.transportManager.itineraires.Count == 0)
            {
                this.noResultsLL.Visibility = ViewStates.Visible;
            }
            else
            {
                // A new search starts paging again at five itineraries.
                this.count = 1;
                this.InitResultsView();
            }

        }

        private void ShowStopDatePicker(object sender, EventArgs e)
        {
			DateTime date;
			// The picker opens on the event date, or on now when the event date has passed; a
			// value already in the field takes precedence.
			if (string.IsNullOrEmpty(arriveBeforeET.Text))
			{
				date = DateTime.Parse(activity.Evt.Date) < DateTime.Now ? DateTime.Now : DateTime.Parse(activity.Evt.Date);
			}
			else
			{
				date = DateTime.Parse(arriveBeforeET.Text);
			}
            date = DateTime.SpecifyKind(date, DateTimeKind.Local);

            new DatePickerFragment((dateinner) =>
            { 
                // Written as short date plus short time, the format that DateTime.Parse reads back
                // in SearchItis and here.
                arriveBeforeET.Text = dateinner.ToShortDateString() + " " + dateinner.ToShortTimeString();
            }, activity, date).Show(activity.SupportFragmentManager, "ArriveBeforeDate");
        }

        private void InitPlanTransport()
        {
            // The async lambda is taken as an Action, so the task counts as finished at its first
            // await. Errors from Init are caught inside and only logged, and when offline the
            // manager is created without calling Init.
            var task = new Task(async () =>
            {
                this.planId = activity.Evt.evtId + "_" + DateTime.Parse(activity.Evt.Date).Year;
                transportManager = new TransportManager(planId, activity.Evt);
				if (CrossConnectivity.Current.IsConnected)
				{
					// The last-update value is stored per event id and passed to Init; Init
					// returns a new value to store, or null, in which case the stored value is
					// kept.
					string lastUpdateDate = prefs.GetString(activity.Evt.EvtId + "_plan_transport_last_update", null);
					try
					{
						string newLastUpdateDate = await transportManager.Init(lastUpdateDate);
						if (newLastUpdateDate != null)
						{
							prefs.Edit().PutString(activity.Evt.EvtId + "_plan_transport_last_update", newLastUpdateDate).Apply();
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex);
					}
				}
            });
            task.Start();
        }

		/// <summary>
		/// Goes back to the search form and removes the drawn rows; the itineraries themselves stay
		/// in the transport manager.
		/// </summary>
		private void ResEditBtn_Click(object sender, EventArgs e)
		{
			this.initRL.Visibility = ViewStates.Visible;
			this.resultsLL.Visibility = ViewStates.Gone;
			this.resDataLL.RemoveAllViews();
		}

		private void InitResultsView(bool more = false)
		{
			// With count at 3 the list already shows 15 itineraries, the cap, so a further "load
			// more" is ignored; count only grows through this call with more set, from 1 to at
			// most 3, and each new search starts again at 1.
			if (count * 5 == 15)
			{
				return;
			}
				
			if (more)
			{
				this.count++;
			}
			this.initRL.Visibility = ViewStates.Gone;
			this.resultsLL.Visibility = ViewStates.Visible;
			this.resDataLL.RemoveAllViews();

			// Itineraries are ordered by total duration, last arrival minus first departure,
			// shortest first. The first count * 5 are drawn, and the whole list is rebuilt on each
			// call.
			var itineraries = this.transportManager.itineraires.OrderBy(s => s.Last().DateArr - s.First().DateDep).Take(count * 5);
			foreach (var itinerary in itineraries)
			{
				var v = this.LayoutInflater.Inflate(Resource.Layout.TransportResultItem, null);
				v = this.InitResultItem(v, itinerary);
				this.resDataLL.AddView(v);
			}

			// A full page (5 or 10 rows) below the cap gets a load-more row; otherwise a 60-pixel
			// spacer ends the list. For example, with 7 itineraries and count 2, only 7 rows come
			// back, 7 % 5 is 2, so the spacer is added.
			if (itineraries.Count() % 5 == 0 && itineraries.Count() < 15)
			{
				var v = this.LayoutInflater.Inflate(Resource.Layout.TransportResultItem, null);
				v = this.InitResultItem(v, null);
				v.Click += (sender, e) => 
				{
					InitResultsView(more: true);
				};
				this.resDataLL.AddView(v);
			}
			else
			{
				var v = new View(activity);
				v.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, 60);
				this.resDataLL.AddView(v);
			}
		}

        /// <summary>
        /// A null itinerary turns the row into the load-more entry by hiding the card and showing
        /// its text; otherwise the card gets the start time, the travel time and a per-line
        /// breakdown that can be expanded.
        /// </summary>
        private View InitResultItem(View v, List<Segment> itinerary)
        {
			var resultItemCV = v.FindViewById<CardView>(Resource.Id.ResultItemCV);
			if (itinerary == null)
			{
				var loadMoreTV = v.FindViewById<TextView>(Resource.Id.LoadMoreTV);
				loadMoreTV.Visibility = ViewStates.Visible;
				resultItemCV.Visibility = ViewStates.Gone;
			}
			else
			{
				var startDateTV = v.FindViewById<TextView>(Resource.Id.itemTransDebut);
				var travelTimeTV = v.FindViewById<TextView>(Resource.Id.travelTime);
				var expandIV = v.FindViewById<ImageView>(Resource.Id.ExpandLess);
				var infoLL = v.FindViewById<LinearLayout>(Resource.Id.TransportInfoLL);

				this.InitTravelInfo(infoLL, itinerary);

				startDateTV.Text = itinerary.First().DateDep.ToShortDateString() + " " + itinerary.First().DateDep.ToShortTimeString();
				// Travel time in minutes from first departure to last arrival; for example, 09:10
				// to 10:25 gives 75.
				travelTimeTV.Text = (itinerary.Last().DateArr - itinerary.First().DateDep).TotalMinutes.ToString() + " " + Resources.GetString(Resource.String.minutesSmall);

				// Shows or hides the breakdown and swaps the arrow icon to match.
				expandIV.Click += (sender, e) =>
				{
					if (infoLL.Visibility == ViewStates.Gone)
					{
						infoLL.Visibility = ViewStates.Visible;
						expandIV.SetImageResource(Resource.Mipmap.up);
					}
					else
					{
						infoLL.Visibility = ViewStates.Gone;
						expandIV.SetImageResource(Resource.Mipmap.down);
					}
				};
			}

			return v;             
        }

		private void InitTravelInfo(LinearLayout v, List<Segment> itinerary)
		{
			foreach (var id in itinerary.Select(s => s.IdLigne).Distinct())
			{
				var corresp = itinerary.Where(s => s.IdLigne == id);
				var line = this.LayoutInflater.Inflate(Resource.Layout.TransportResultTravelInfoItem, null);
				var busIV = line.FindViewById<ImageView>(Resource.Id.TransportLine);
				var arrIV = line.FindViewById<ImageView>(Resource.Id.TransportLineArrived);

				// Both stops must be in the manager's BusStops, because First throws when no id
				// matches.
				var depBusStop = this.transportManager.BusStops.First(b => b.Id == corresp.First().DepId);
				var arrBusStop = this.transportManager.BusStops.First(b => b.Id == corresp.Last().ArrId);

				busIV.Click += (sender, e) =>
				{
					this.OpenMap(depBusStop.Lat, depBusStop.Lng);
				};
				arrIV.Click += (sender, e) =>
				{
					this.OpenMap(arrBusStop.Lat, arrBusStop.Lng);
				};

				line.FindViewById<TextView>(Resource.Id.itemLine).Text = depBusStop.Name;
				line.FindViewById<TextView>(Resource.Id.itemStart).Text = corresp.First().DateDep.ToShortTimeString();

				line.FindViewById<TextView>(Resource.Id.itemLineArrived).Text = arrBusStop.Name;
				line.FindViewById<TextView>(Resource.Id.itemArrived).Text = corresp.Last().DateArr.ToShortTimeString();

				// Invisible rather than Gone keeps the label's space, so rows with and without it
				// line up; it shows only when the line's first segment has Resa equal to 1.
				line.FindViewById<TextView>(Resource.Id.resaTransport).Visibility = corresp.First().Resa == 1 ? ViewStates.Visible : ViewStates.Invisible;

				v.AddView(line);
			}
		}

		private void OpenMap(double lat, double lng)
		{
			// Opens the coordinates in a map app through a geo: URI whose query puts a marker at
			// the same point; failures, such as no app handling the intent, are only logged.
			try
			{
				// Commas are swapped for dots so that cultures using a comma as the decimal
				// separator still give a valid URI.
				string latstr = lat.ToString().Replace(',', '.');
				string lngstr = lng.ToString().Replace(',', '.');
				Android.Net.Uri gmmIntentUri = Android.Net.Uri.Parse("geo:" + latstr + "," + lngstr + "?q=" + latstr + "," + lngstr);

				Intent mapIntent = new Intent(Intent.ActionView, gmmIntentUri);
				this.StartActivity(mapIntent);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
		}
    }
}
