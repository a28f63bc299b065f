using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The user's own roadbook: the checkpoints where a presence is saved, in order of arrival,
    /// each with the planned arrival and departure and the estimated passage of the favourites of
    /// that race. Tapping a checkpoint opens its details, where the presence can be changed.
    /// </summary>
    public class MyRoadbookDetailsFragment : Android.Support.V4.App.Fragment
    {
        private MainEvtActivity activity;

        private LinearLayout presencesLL;
        private ProgressBar progressBar;
        private ErrorView errorView;

        public MyRoadbookDetailsFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_my_roadbook, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            presencesLL = view.FindViewById<LinearLayout>(Resource.Id.my_roadbook_LL);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.my_roadbook_PB);
            errorView = view.FindViewById<ErrorView>(Resource.Id.my_roadbook_errorView);

            errorView.Error = ErrorView.ErrorType.NoContent;
            errorView.Title = GetString(Resource.String.my_roadbook_empty_title);
            errorView.Subtitle = GetString(Resource.String.my_roadbook_empty_subtitle);
            errorView.Update();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs again on the way back from a checkpoint, whose presence may have changed.
            LoadRoadbook();
        }

        /// <summary>
        /// Draws from the stored favourites and estimates first. When online, the favourites and
        /// their estimates are fetched again, as the checkpoint screen does, and it draws again.
        /// </summary>
        private void LoadRoadbook()
        {
            progressBar.Visibility = ViewStates.Visible;

            new Thread(async () =>
            {
                var database = DroidServiceProvider.Instance.Database;
                var presences = database.GetRoadbookPresences(activity.Evt.EvtId, DateTime.Parse(activity.Evt.Date).Year).OrderBy(p => p.ArrivalTime).ToList();
                var storedFavs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, true);
                activity.RunOnUiThread(() => ShowPresences(presences, storedFavs));

                if (presences.Any() && CrossConnectivity.Current.IsConnected)
                {
                    var favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, false);
                    await new RunnerPrevisionManager().GetRunnerEstimate(activity.Evt, favs, database.GetRaces(activity.Evt.EvtId));
                    activity.RunOnUiThread(() => ShowPresences(presences, favs));
                }

                activity.RunOnUiThread(() => progressBar.Visibility = ViewStates.Gone);
            }).Start();
        }

        private void ShowPresences(List<RoadbookPresence> presences, List<Runner> favs)
        {
            presencesLL.RemoveAllViews();

            foreach (RoadbookPresence presence in presences)
            {
                EvtPoint point = DroidServiceProvider.Instance.Database.GetEvtPoint(presence.EvtId, presence.PtId, presence.RaceId);
                List<RunnerEstimate> estimates = DroidServiceProvider.Instance.Database.GetRunnerEstimates(presence.EvtId, presence.RaceId, presence.PtId);

                View v = activity.LayoutInflater.Inflate(Resource.Layout.item_my_roadbook_presence, null, false);
                v.FindViewById<TextView>(Resource.Id.my_roadbook_point_TV).Text = point?.Name;
                v.FindViewById<TextView>(Resource.Id.my_roadbook_race_TV).Text = point?.RaceTitle;
                v.FindViewById<TextView>(Resource.Id.my_roadbook_times_TV).Text = FormatTime(presence.ArrivalTime) + " - " + FormatTime(presence.DepartureTime);

                LinearLayout favsLL = v.FindViewById<LinearLayout>(Resource.Id.my_roadbook_favs_LL);
                foreach (Runner fav in favs.Where(f => f.RaceId == presence.RaceId))
                {
                    // The checkpoint screen's row and rule: only runners still expected there (states
                    // r, c, nl and fe) get an estimate.
                    View favView = activity.LayoutInflater.Inflate(Resource.Layout.roadbook_checkpoint_favorite_runner, null, false);
                    favView.FindViewById<TextView>(Resource.Id.favTV).Text = fav.Doss.ToString() + " - " + fav.FirstName + " " + fav.LastName;
                    RunnerEstimate estimate = new[] { "r", "c", "nl", "fe" }.Contains(fav.State) ? estimates.FirstOrDefault(e => e.Bib == fav.Doss.ToString()) : null;
                    favView.FindViewById<TextView>(Resource.Id.etaTV).Text = estimate?.Time ?? GetString(Resource.String.legend_empty);
                    favsLL.AddView(favView);
                }

                v.Click += (sender, e) => OpenPoint(presence);
                presencesLL.AddView(v);
            }

            errorView.Visibility = presences.Any() ? ViewStates.Gone : ViewStates.Visible;
        }

        private static string FormatTime(DateTime time)
        {
            return time.ToShortDateString() + " " + time.ToShortTimeString();
        }

        private void OpenPoint(RoadbookPresence presence)
        {
            Intent intent = new Intent(activity, typeof(RoadbookPointDetailsActivity));
            intent.PutExtra("EVT_ID", presence.EvtId);
            intent.PutExtra("RACE_ID", presence.RaceId);
            intent.PutExtra("PT_ID", presence.PtId);
            // Request code 1 as from the roadbook list, so the checkpoint's transport button opens
            // transports in the activity.
            activity.StartActivityForResult(intent, 1);
        }
    }
}
