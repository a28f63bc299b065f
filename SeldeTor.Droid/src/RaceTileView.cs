/*
 * Fills a tile for one race: title, distance info, start city and time, a status line and two
 * optional buttons. Init must be called with the race after construction; it inflates the item
 * layout into this view, binds the child views and then writes into them. The status line depends
 * on the race's Finished and Launched flags, with elapsed or remaining time worked out from the
 * current UTC time shifted by the race's hour offset. A running race with a profile also loads a
 * profile graph page into a web view. The buttons open result or leader screens, or swap in a
 * routes fragment.
 */
using System;
using System.Text;
using Android.Views;
using Android.Content;
using Android.Util;
using Android.Widget;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Webkit;

namespace SeldeTor.Droid
{
    public class RaceTileView : LinearLayout
    {
		Context context;

		TextView raceTextView;
		TextView raceDistanceTextView;
		TextView raceStartTextView;
		Header raceStatusHeader;

		LinearLayout errorLoadProfileLinearLayout;
        WebView profileWebView;
        ProgressBar profileProgressBar;
		Button routesButton;
		Button rankButton;

		Race race;

		public RaceTileView(Context pContext, IAttributeSet attrs) : base(pContext, attrs)
		{
			context = pContext;
		}

		public RaceTileView(Context pContext) : base(pContext)
		{
			context = pContext;
		}

		public void Init(Race pRace)
		{
			race = pRace;

			// Attaches the Item_Race layout as children of this view, so InitComponents can then
			// find them by id.
			Inflate(this.context, Resource.Layout.Item_Race, this);
			InitComponents();

			rankButton.Text = race.Finished ? this.context.Resources.GetString(Resource.String.seeresults) : this.context.Resources.GetString(Resource.String.seeclassification);
			raceTextView.Text = race.Title;
			raceDistanceTextView.Text = race.Infos;
			raceStartTextView.Text = String.Format("{0} {1} {2}", race.StartCity , this.context.GetString(Resource.String.at), race.StartTime);

			// race.Color must be a colour string that Color.ParseColor accepts, such as "#RRGGBB",
			// or the call throws.
			raceTextView.SetTextColor(Color.ParseColor(race.Color));

			routesButton.Visibility = race.HasProfile ? ViewStates.Visible : ViewStates.Gone;
			rankButton.Visibility = race.Launched ? ViewStates.Visible : ViewStates.Gone;

			if (race.Finished)
				raceStatusHeader.Text = context.Resources.GetString(Resource.String.raceFinished);
			else if (race.Launched)
			{
				raceStatusHeader.Text = context.Resources.GetString(Resource.String.raceRunning);

				// Now in UTC is shifted by race.TimeZone hours so it can be compared with
				// race.StartTime at the race's offset. Example: 10:00 UTC, TimeZone 2 and a 09:30
				// start give 2 h 30 min elapsed.
				var now = DateTime.UtcNow;
				now = now.AddHours(race.TimeZone);

				TimeSpan elapsedSpan = now.Subtract(race.StartTime);
				String elapsedTime = "";

				// Only non-zero parts are written, each with its singular or plural unit, and
				// "and" joins hours to minutes only when both exist; minutes always use the single
				// minute string.
				if (elapsedSpan.Days != 0)
					elapsedTime += String.Format("{0} {1} ", elapsedSpan.Days, elapsedSpan.Days == 1 ? context.Resources.GetString(Resource.String.day) : context.Resources.GetString(Resource.String.days));
				if (elapsedSpan.Hours != 0)
					elapsedTime += String.Format("{0} {1} ", elapsedSpan.Hours, elapsedSpan.Hours == 1 ? context.Resources.GetString(Resource.String.hour) : context.Resources.GetString(Resource.String.hours));
				if (elapsedSpan.Hours != 0 && elapsedSpan.Minutes != 0)
					elapsedTime += " " + context.Resources.GetString(Resource.String.and) + " ";
				if (elapsedSpan.Minutes != 0)
					elapsedTime += String.Format("{0} {1}", elapsedSpan.Minutes, context.Resources.GetString(Resource.String.minute));

				// When under a minute has passed, all parts are zero, so the
				// runnersWillPassAtTheFinish text stands in for a duration.
				if (elapsedSpan.Days == 0 && elapsedSpan.Hours == 0 && elapsedSpan.Minutes == 0)
					elapsedTime += context.Resources.GetString(Resource.String.runnersWillPassAtTheFinish);

				raceStatusHeader.Text += " : " + elapsedTime;

                if (race.HasProfile)
                {
                    String url = "https://race-tracking.example/live/" + race.Evt + "/app_profile_graph.php?race=" + race.Id;
                    profileWebView.Settings.JavaScriptEnabled = true;
                    profileWebView.HorizontalScrollBarEnabled = false;
                    // Registers this view with the page's scripts under the name Android.
                    profileWebView.AddJavascriptInterface(this, "Android");
                    // The client is handed the progress bar, error layout and web view; the bar
                    // and view are made visible just before the load starts.
                    profileWebView.SetWebViewClient(new ProfileWebViewClient(profileProgressBar, errorLoadProfileLinearLayout, profileWebView));
                    profileWebView.Visibility = ViewStates.Visible;
                    profileProgressBar.Visibility = ViewStates.Visible;
                    profileWebView.LoadUrl(url);
                }
			}
			else
			{
				var preTime = race.StartTime;
				var now = DateTime.UtcNow;
				// Remaining time is the start minus now at the race's offset, e.g. a 14:00 start
				// seen at 12:15 local gives 1 h 45 min.
				var preTimeSpan = preTime.Subtract(now.AddHours(race.TimeZone));

				// TimeSpan parts share the span's sign, so any negative part means the start has
				// passed while the race is not marked launched; only the Startedat text is shown
				// then.
				if (preTimeSpan.Days < 0 || preTimeSpan.Hours < 0 || preTimeSpan.Minutes < 0)
				{
					raceStatusHeader.Text = context.GetString(Resource.String.Startedat);
					return;
				}
				raceStatusHeader.Text = context.Resources.GetString(Resource.String.raceWillStart);

				String preTimeString = "";

				if (preTimeSpan.Days != 0)
					preTimeString += String.Format("{0} {1} ", preTimeSpan.Days, preTimeSpan.Days == 1 ? context.Resources.GetString(Resource.String.day) : context.Resources.GetString(Resource.String.days));
				if (preTimeSpan.Hours != 0)
					preTimeString += String.Format("{0} {1} ", preTimeSpan.Hours, preTimeSpan.Hours == 1 ? context.Resources.GetString(Resource.String.hour) : context.Resources.GetString(Resource.String.hours));
				if (preTimeSpan.Hours != 0 && preTimeSpan.Minutes != 0)
					preTimeString += context.Resources.GetString(Resource.String.and) + " ";
				if (preTimeSpan.Minutes != 0)
					preTimeString += preTimeSpan.Minutes.ToString() + " " + context.Resources.GetString(Resource.String.minute);

				if (preTimeSpan.Days == 0 && preTimeSpan.Hours == 0 && preTimeSpan.Minutes == 0)
					preTimeString += context.Resources.GetString(Resource.String.runnersWillPassAtTheFinish);

				raceStatusHeader.Text += " : " + preTimeString;
			}
		}

		/// <summary>
		/// Must run after the layout is inflated. Handlers are removed before being added, so a
		/// repeated call still leaves one subscription per button.
		/// </summary>
		void InitComponents()
		{
			raceTextView = FindViewById<TextView>(Resource.Id.raceTextView);
			raceDistanceTextView = FindViewById<TextView>(Resource.Id.raceDistanceTextView);
			raceStartTextView = FindViewById<TextView>(Resource.Id.raceStartTextView);
			raceStatusHeader = FindViewById<Header>(Resource.Id.raceStatusHeader);
			errorLoadProfileLinearLayout = FindViewById<LinearLayout>(Resource.Id.errorLoadProfileLinearLayout);
			profileWebView = FindViewById<WebView>(Resource.Id.profileWebView);
			profileProgressBar = FindViewById<ProgressBar>(Resource.Id.profileProgressBar);
			routesButton = FindViewById<Button>(Resource.Id.routesButton);
			rankButton = FindViewById<Button>(Resource.Id.rankButton);

			routesButton.Click -= this.GoToRoutes;
			rankButton.Click -= this.MoreRanking;

			routesButton.Click += this.GoToRoutes;
			rankButton.Click += this.MoreRanking;
		}

		/// <summary>
		/// Opens Results when race.finished is set and Leaders otherwise, both for this race id
		/// with country "all" and category "scratch".
		/// </summary>
		void MoreRanking(object sender, EventArgs e)
        {
            Intent intent = null;
            if (race.finished)
            {
                intent = new Intent(this.context, typeof(Results));
            }
            else
            {
                intent = new Intent(this.context, typeof(Leaders));
            }
            intent.PutExtra("race", race.Id);
            intent.PutExtra("country", "all");
            intent.PutExtra("category", "scratch");

            this.context.StartActivity(intent);
        }

		void GoToRoutes(object sender, EventArgs e)
        {
			try
			{
                // With a context that is not a MainEvtActivity the cast gives null, and the
                // exception from the next line is caught and written to the console.
                MainEvtActivity mainEvtActivity = this.context as MainEvtActivity;
                FragmentTransaction fragmentTransaction = mainEvtActivity.SupportFragmentManager.BeginTransaction();
                RoutesFragment fragment = new RoutesFragment(mainEvtActivity, null, race.Id, -1);
                mainEvtActivity.presentedFragment = fragment;
                // Replaces the main_fl content with the routes fragment and adds the change to the
                // back stack under "Home", so Back returns to the previous content.
                fragmentTransaction.Replace(Resource.Id.main_fl, fragment).AddToBackStack("Home").Commit();
			}
            catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
        }
	}
}
