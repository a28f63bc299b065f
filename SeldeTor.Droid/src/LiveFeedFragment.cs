using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Plugin.Connectivity;
using SeldeTor.Classes;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The live feed of the races under way: for each race a header, then its overall leaders with
    /// the latest passage first. A leader row opens the runner's sheet. Pulling down fetches the
    /// feed again.
    /// </summary>
    public class LiveFeedFragment : Android.Support.V4.App.Fragment
    {
        private MainEvtActivity activity;

        private SwipeRefreshLayout swipeRefreshLayout;
        private RecyclerView feedRecyclerView;
        private ErrorView errorView;

        public LiveFeedFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_live_feed, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.live_feed_SRL);
            feedRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.live_feed_RV);
            errorView = view.FindViewById<ErrorView>(Resource.Id.live_feed_errorView);

            errorView.Error = ErrorView.ErrorType.NoContent;
            errorView.Title = GetString(Resource.String.live_feed_empty_title);
            errorView.Subtitle = "";
            errorView.Update();

            feedRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            swipeRefreshLayout.Refresh += delegate
            {
                LoadFeed();
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            LoadFeed();
        }

        /// <summary>
        /// Same calls as the home screen: races and "scratch" leaders from the server when online,
        /// else from the local store; a failed online call is retried offline.
        /// </summary>
        private void LoadFeed()
        {
            swipeRefreshLayout.Refreshing = true;

            new Thread(async () =>
            {
                bool isOnline = CrossConnectivity.Current.IsConnected;

                List<Race> races;
                try
                {
                    races = await Rest.RetrieveRaces(isOnline, activity.Evt);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    races = await Rest.RetrieveRaces(false, activity.Evt);
                }

                var feed = new List<Leader>();
                foreach (Race race in races.Where(r => r.Launched && !r.Finished))
                {
                    List<Leader> leaders;
                    try
                    {
                        leaders = (await Rest.RetrieveLeaders(isOnline, "scratch", race.Id, "all", activity.Evt)).ToList();
                        if (isOnline && leaders.Any())
                        {
                            DroidServiceProvider.Instance.Database.UpdateLeaders("scratch", leaders.ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        leaders = (await Rest.RetrieveLeaders(false, "scratch", race.Id, "all", activity.Evt)).ToList();
                    }

                    if (leaders.Any())
                    {
                        // LeadersAdapter shows a Leader of type "header" as a title holding FirstName.
                        feed.Add(new Leader("header", race.Title));
                        // LastDay is the weekday (1 = Monday), counted from the race's start day so
                        // that a race running past Sunday keeps its order; LastTime reads "HH:mm".
                        int startDay = ((int)race.StartTime.DayOfWeek + 6) % 7 + 1;
                        feed.AddRange(leaders.OrderByDescending(l => (l.LastDay - startDay + 7) % 7).ThenByDescending(l => l.LastTime));
                    }
                }

                activity.RunOnUiThread(() =>
                {
                    var adapter = new LeadersAdapter(feed.ToArray(), activity);
                    adapter.ItemClick += OpenRunner;
                    feedRecyclerView.SetAdapter(adapter);

                    errorView.Visibility = feed.Any() ? ViewStates.Gone : ViewStates.Visible;
                    swipeRefreshLayout.Refreshing = false;
                });
            }).Start();
        }

        private void OpenRunner(object sender, string doss)
        {
            // A header row has no runner and reports bib 0.
            if (doss == "0")
                return;

            Intent intent = new Intent(activity, typeof(RunnerInfos));
            intent.PutExtra("doss", int.Parse(doss));
            StartActivity(intent);
        }
    }
}
