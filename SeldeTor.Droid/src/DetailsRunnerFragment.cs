/*
 * Shows the list of timing points for one runner, taking the bib number and event from the host
 * RunnerInfos activity. OnCreateView inflates the layout and keeps it in a field, and
 * OnActivityCreated depends on that view already being set. OnActivityCreated reads the runner,
 * its points and the event's races from the local database. It picks the distance and pace flags
 * from the race that matches the runner's race id. A background thread then switches between the
 * "no points" layout and a RecyclerView bound to a PtsAdapter, posting every view change back to
 * the UI thread.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using System.Threading;

namespace SeldeTor.Droid
{
    public class DetailsRunnerFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Set in OnActivityCreated; its Doss and Evt are the keys for every database lookup in
        /// this fragment.
        /// </summary>
        private RunnerInfos activity = null;
        private Runner runner;
        private Point[] points = null;
        private List<Race> races = null;

        /// <summary>
        /// Kept from OnCreateView so that OnActivityCreated and the background thread can find
        /// child views in it.
        /// </summary>
        private View view = null;

        private TableLayout tableLayout;
        private PtsAdapter ptsAdapter;
        private RecyclerView rvPts;
        private RecyclerView.LayoutManager lmPts;

        /// <summary>
        /// Flags handed to PtsAdapter; both stay false unless a race in the event matches the
        /// runner's race id.
        /// </summary>
        private bool mDist, mPace;

        public static DetailsRunnerFragment NewInstance()
        {
            return new DetailsRunnerFragment();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.fragment_details_runner, container, false);

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            activity = Activity as RunnerInfos;

            runner = DroidServiceProvider.Instance.Database.GetRunner(activity.Doss, activity.Evt.EvtId);
            points = DroidServiceProvider.Instance.Database.GetPoints(activity.Evt.EvtId, activity.Doss);
            races = DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);
            
            mDist = false;
            mPace = false;
            string raceId = runner.raceId;

            // The loop does not stop at a match, so if several races share the id, the last one's
            // flags win.
            foreach (Race race in races)
            {
                if(race.Id == raceId)
                {
                    mDist = race.displayDist;
                    mPace = race.displayPace;
                }
            }

            LinearLayout llErrorNoPts = view.FindViewById<LinearLayout>(Resource.Id.llErrorNoPts);
            LinearLayout llPts = view.FindViewById<LinearLayout>(Resource.Id.llPts);

            // All data is already loaded here; the thread only builds the adapter, and every view
            // change is posted with RunOnUiThread.
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                if (points.Length == 0)
                {
                    Activity.RunOnUiThread(() =>
                    {
                        llErrorNoPts.Visibility = ViewStates.Visible;
                        llPts.Visibility = ViewStates.Gone;
                    });
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        llErrorNoPts.Visibility = ViewStates.Gone;
                        llPts.Visibility = ViewStates.Visible;
                    });

                    // Built off the UI thread, then attached in the next UI post.
                    ptsAdapter = new PtsAdapter(points, Context, mDist, mPace, raceId);

                    Activity.RunOnUiThread(() =>
                    {
                        rvPts = view.FindViewById<RecyclerView>(Resource.Id.gvPoints);
                        rvPts.SetAdapter(ptsAdapter);
                        
                        lmPts = new LinearLayoutManager(this.Context);
                        rvPts.SetLayoutManager(lmPts);
                    });
                }

                // Posted after the points branch's posts, so for a runner in state "np" the
                // empty-state layout is what ends up visible, even when points exist.
                if (runner.State == "np")
                {
                    Activity.RunOnUiThread(() =>
                    {
                        llErrorNoPts.Visibility = ViewStates.Visible;
                        llPts.Visibility = ViewStates.Gone;
                    });
                }
            })).Start();
        }
    }
}
