/*
 * Lets the user search the runners of the event named in the "evt" and "evtDate" preferences and
 * shows the matches in a list. A query comes from the launching intent's "query" extra or from the
 * toolbar search view, and each search runs DisplayRunners off the UI thread. DisplayRunners shows
 * a progress bar and fetches runners according to the current connectivity. Then, on the UI
 * thread, it shows the list, opens the detail screen for a single match, or shows a not-found or
 * loading-error panel. Online results are timestamped per query in preferences and saved to the
 * local database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Org.Json;

namespace SeldeTor.Droid
{
	/// <summary>
	/// NoHistory drops this screen from the back stack once the user leaves it, and SingleTop
	/// reuses the instance already on top instead of creating another.
	/// </summary>
	[Activity(Name = "net.seldetor.seldetor.SearchableActivity", LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, NoHistory = true)]
    public class SearchableActivity : AppCompatActivity
    {
		readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        string query;
        Evt selectedEvt;

        RecyclerView rvRunners;
        RecyclerView.LayoutManager lmRunners;
        RunnersAdapter runnersAdapter;
		Android.Support.V7.Widget.SearchView searchView;
		ISharedPreferences prefs;

		Android.Support.V7.Widget.Toolbar toolbar;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.Main_Runners);

			toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarDefault);
			toolbar.Visibility = ViewStates.Visible;
			SetSupportActionBar(toolbar);

			FindViewById<LinearLayout>(Resource.Id.llNoRunners).Visibility = ViewStates.Gone;
			FindViewById<LinearLayout>(Resource.Id.llLoadingError).Visibility = ViewStates.Gone;

			prefs = PreferenceManager.GetDefaultSharedPreferences(this);

			selectedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

			//Get the query
			if (!string.IsNullOrEmpty(Intent.GetStringExtra("query"))) {
				query = Intent.GetStringExtra("query");
				// Each search runs DisplayRunners on a new thread, which routes its view changes
				// through RunOnUiThread.
				new System.Threading.Thread(() => DisplayRunners()).Start();
			}

			//Retry loading runners
			FindViewById<Button>(Resource.Id.btnRetry).Click += (object a, EventArgs b) => {
				// Retry reruns the search with the current value of query.
				new System.Threading.Thread(() => DisplayRunners()).Start();
			};
		}

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            toolbar.Title = GetString(Resource.String.search_runners);

			MenuInflater.Inflate(Resource.Menu.searchable, menu);

			var inputManager = (InputMethodManager)GetSystemService(Context.InputMethodService);

			IMenuItem searchItem = menu.FindItem(Resource.Id.search);
			// Expanded at once, so the search field is open as soon as the menu appears.
			searchItem.ExpandActionView();
			searchView = (Android.Support.V7.Widget.SearchView)searchItem.ActionView;

			searchView.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;

			searchView.QueryHint = GetString(Resource.String.search_runners);

			searchView.QueryTextSubmit += (object sender, Android.Support.V7.Widget.SearchView.QueryTextSubmitEventArgs e) => {
				query = searchView.Query;

				// Blank or whitespace-only text is ignored; Handled is set either way, so the
				// view's default submit handling does not run.
				if (query != null && query.Trim() != "") {
					inputManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);

					new System.Threading.Thread(() => DisplayRunners()).Start();
				}

				e.Handled = true;
			};

			searchItem.SetOnActionExpandListener(new ExpandListener(this));

			return base.OnCreateOptionsMenu(menu);
		}

		void OnItemClick(object sender, Runner mRunner)
        {
			Intent intent = new Intent(this, typeof(RunnerInfos));
			intent.PutExtra("doss", mRunner.Doss);

			StartActivity(intent);
		}

		async void DisplayRunners()
		{
			List<Runner> runnersTab;

			string itemVisible = "rv"; //"rv" or "llFindError" or "llLoadingError"
			rvRunners = FindViewById<RecyclerView>(Resource.Id.rv);
			ProgressBar progressBarRunners = FindViewById<ProgressBar>(Resource.Id.progressBarRunners);
			LinearLayout llLoadingError = FindViewById<LinearLayout>(Resource.Id.llLoadingError);
			LinearLayout llFindError = FindViewById<LinearLayout>(Resource.Id.llNoRunners);

			RunOnUiThread(() => {
				progressBarRunners.Visibility = ViewStates.Visible;
				rvRunners.Visibility = ViewStates.Gone;
				llLoadingError.Visibility = ViewStates.Gone;
				llFindError.Visibility = ViewStates.Gone;
			});

			var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
			var activeConnection = connectivityManager.ActiveNetworkInfo;
			// Online only with an active network that reports itself connected; the flag is passed
			// to Rest.RetrieveRunners and also decides whether results are saved later.
			bool isOnline = activeConnection != null && activeConnection.IsConnected;

			try
			{
				runnersTab = await Rest.RetrieveRunners(isOnline, selectedEvt, query);
			}
			catch (System.Exception e)
			{
				// On failure the search is repeated with isOnline false, so the result is treated
				// as offline from here on, with no timestamp and no database write. An exception
				// from this second call is not caught.
				Console.WriteLine(e);
				isOnline = false;
				runnersTab = await Rest.RetrieveRunners(isOnline, selectedEvt, query);
			}

			RunOnUiThread(() => {
				// Example: three matches fill the list, one opens RunnerInfos directly, and none
				// shows the not-found panel when online or the loading-error panel when offline.
				if (runnersTab.Count != 0 && runnersTab.Count != 1)
				{
					itemVisible = "rv";
					rvRunners.HasFixedSize = true;

					runnersAdapter = new RunnersAdapter(runnersTab.ToArray(), this);
					runnersAdapter.ItemClick += OnItemClick;
					rvRunners.SetAdapter(runnersAdapter);

					lmRunners = new LinearLayoutManager(this);
					rvRunners.SetLayoutManager(lmRunners);

					Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);

					if (isOnline)
					{
						DateTime date = DateTime.Now.ToLocalTime();

						ISharedPreferencesEditor editor = prefs.Edit();
						// The key includes the query, so each search text keeps its own last
						// update time.
						editor.PutString("lastUpdateRunners" + query, date.ToString());
						editor.Commit();
					}
					else
					{
						// When offline with results, the stored time for this query is shown in a
						// snackbar whose action runs the search again; nothing is shown if no time
						// was stored.
						String lastUpdate = prefs.GetString("lastUpdateRunners"+ query, "");

						if (!lastUpdate.Equals(""))
						{
							Snackbar snackbar;
							snackbar = Snackbar
								.Make(rvRunners, this.GetString(Resource.String.lastupdate) + " : " + lastUpdate, Snackbar.LengthLong)
								.SetAction(Resource.String.retry, obj =>
								{
									new System.Threading.Thread(() => DisplayRunners()).Start();
								});
							snackbar.Show();
						}
					}
				}
				else if (runnersTab.Count == 1)
				{
					//Only one runner => Go to runner infos
					Intent intent = new Intent(this, typeof(RunnerInfos));
					intent.PutExtra("doss", runnersTab[0].Doss);
					this.StartActivity(intent);
				}
				else
				{
					if (isOnline && runnersTab.Count == 0)
						itemVisible = "llFindError";
					else
						itemVisible = "llLoadingError";
				}

				progressBarRunners.Visibility = ViewStates.Gone;
				if (itemVisible.Equals("llLoadingError"))
					llLoadingError.Visibility = ViewStates.Visible;
				else if (itemVisible.Equals("llFindError"))
					llFindError.Visibility = ViewStates.Visible;
				else
					rvRunners.Visibility = ViewStates.Visible;
				// CurrentFocus can be null, in which case the exception is caught and only logged.
				try
				{
					InputMethodManager manager = (InputMethodManager)GetSystemService(Context.InputMethodService);
					manager.HideSoftInputFromWindow(this.CurrentFocus.WindowToken, HideSoftInputFlags.None);
				}
				catch (System.Exception e)
				{
					System.Console.WriteLine("Keyboard dismmiss action failed " + e.Message);
				}
			});

			// Only online, non-empty results reach the local database, so a fallback result is
			// never written back.
			if (isOnline && runnersTab.Any())
				DroidServiceProvider.Instance.Database.UpdateRunners(runnersTab, selectedEvt);
        }
    }
}
