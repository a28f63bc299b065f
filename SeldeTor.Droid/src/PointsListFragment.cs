/*
 * Lists the points of the current event's races, grouped under race headers, and lets the user
 * narrow the list to meet points and to chosen unfinished races. Points and races are read from
 * the database when the view is created. Filter turns the fields meetPointsOnly and filteredRaces
 * into a point list, and PointsListAdapter.UpdateData flattens that list into header and point
 * rows. Tapping a point row opens its details screen. In the background, favourites are fetched
 * first with localDb set and then, when connected, with localDb false, and GetRunnerEstimate is
 * then called for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.InputMethodServices;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public class PointsListFragment : Android.Support.V4.App.Fragment
    {
        private RecyclerView recyclerView;
        private ImageView filterIB;
        private ImageView filterMeetPointsIB;
        private RelativeLayout filterToolbar;
        private MainEvtActivity activity;
        private LinearLayout filterView;
        private PointsListAdapter mAdapter;
        private LinearLayout introducingLL;
        private LinearLayout loadingLL;

        private List<EvtPoint> evtPoints;
        private List<Race> races;
        /// <summary>
        /// Maps a race id to whether its points are shown. It holds one entry per unfinished race,
        /// all true at start.
        /// </summary>
        private Dictionary<string, bool> filteredRaces;
        private List<Runner> favs;
        private ISharedPreferences prefs;

        /// <summary>
        /// True shows only points with MeetPoint == 1. The meet-point dialog writes it on OK.
        /// </summary>
        private bool meetPointsOnly = true;

        public PointsListFragment()
        {
        }

        public PointsListFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_points_list, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // A fragment the system recreated takes its host from the activity it is attached to.
            activity = activity ?? (MainEvtActivity)Activity;

            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerview);
            filterIB = view.FindViewById<ImageView>(Resource.Id.filterIB);
            filterToolbar = view.FindViewById<RelativeLayout>(Resource.Id.filterToolbar);
            filterView = view.FindViewById<LinearLayout>(Resource.Id.filterView);
            introducingLL = view.FindViewById<LinearLayout>(Resource.Id.introducingLL);
            loadingLL = view.FindViewById<LinearLayout>(Resource.Id.loadingLL);
            filterMeetPointsIB = view.FindViewById<ImageView>(Resource.Id.filterMeetpointsIB);

            InitIntroducingView();

            // The event's date string is parsed only for its year, which selects the points. A
            // date string that Parse cannot read throws here.
            evtPoints = DroidServiceProvider.Instance.Database.GetEvtPoints(activity.Evt.EvtId, DateTime.Parse(activity.Evt.date).Year);
            races = DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);

            // Hides the meet-point filter when every point is a meet point, including when there
            // are no points at all (0 == 0). Both filter choices would then give the same list.
            if (evtPoints.Count == evtPoints.Count(p => p.MeetPoint == 1)) {
                filterMeetPointsIB.Visibility = ViewStates.Gone;
            }

            InitRecyclerView();
            InitFavs();
            InitMeetPointsFilter();

            filterIB.Click += FilterIB_Click;
        }

        public override void OnResume()
        {
            base.OnResume();

            activity.MenuHelper?.ReloadMenu();
        }

        private void InitIntroducingView()
        {
            prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(activity);
            var button = introducingLL.FindViewById<LTButton>(Resource.Id.discoverBtn);

            bool isLogged = prefs.GetBoolean("isLogged", false);
            if (!isLogged)
            {
                button.Text = Resources.GetString(Resource.String.signup);
            }

            // The panel shows until the user is logged in and the introduction is marked done.
            // Removing the handler before adding it keeps a single subscription if this runs
            // again.
            if (!prefs.GetBoolean("roadbook_feature_introduce_done", false) || !isLogged)
            {
                introducingLL.Visibility = ViewStates.Visible;
                button.Click -= DiscoverBtn_click;
                button.Click += DiscoverBtn_click;
            }
        }

        void DiscoverBtn_click(object sender, EventArgs e)
        {
            var isLogged = prefs.GetBoolean("isLogged", false);
            // activity.User is refreshed from the database on every tap, whether the user is
            // logged in or not.
            activity.User = DroidServiceProvider.Instance.Database.GetUser();

            if (isLogged)
            {
                introducingLL.Visibility = ViewStates.Gone;
                prefs.Edit().PutBoolean("roadbook_feature_introduce_done", true).Apply();
            }
            else
            {
                var intent = new Intent(activity, typeof(LoginActivity));
                // A tap while logged out opens the login screen with SIGN_IN_AND_SUBSCRIBE set;
                // the panel stays until a later tap while logged in.
                intent.PutExtra("SIGN_IN_AND_SUBSCRIBE", true);
                this.StartActivity(intent);
            }
        }

        private void InitRecyclerView()
        {
            filteredRaces = new Dictionary<string, bool>();
            // Add throws if two unfinished races share an Id, since each id is a key.
            foreach (Race rc in races.Where(r => !r.Finished))
            {
                filteredRaces.Add(rc.Id, true);
            }
                
            // The adapter gets the full point list, which it uses to resolve taps, and only the
            // unfinished races, whose order sets the group order.
            mAdapter = new PointsListAdapter(evtPoints, races.Where(rc => !rc.Finished).ToList());
            mAdapter.ItemClick += Adapter_ItemClick;

            recyclerView.HasFixedSize = true;
            recyclerView.SetLayoutManager(new LinearLayoutManager(this.Context));

            recyclerView.SetAdapter(mAdapter);
            // The first fill goes through Filter, so meetPointsOnly (true at start) already
            // applies.
            mAdapter.UpdateData(Filter(evtPoints));

            var divider = new DividerItemDecoration(this.Context, LinearLayoutManager.Vertical);
            recyclerView.AddItemDecoration(divider);
        }

        private void InitMeetPointsFilter()
        {
            filterMeetPointsIB.Click += FilterMeetPointsIB_Click;
        }

        private void FilterMeetPointsIB_Click(object sender, EventArgs e)
        {
            string[] items = Resources.GetStringArray(Resource.Array.meetpoints_filter);
            // In the meetpoints_filter array, index 0 means meet points only and index 1 means all
            // points; the current choice starts checked.
            int selectedItem = meetPointsOnly ? 0 : 1;

            new Android.Support.V7.App.AlertDialog.Builder(this.activity)
                 .SetSingleChoiceItems(items, selectedItem, (s, arg) => {
                     // Taps change only the local selectedItem, so Cancel leaves the filter as it
                     // was.
                     selectedItem = arg.Which;
                 })
                 .SetPositiveButton(Resource.String.confirm_ok, (senderAlert, args) => {
                     this.meetPointsOnly = selectedItem == 0;
                     if (meetPointsOnly)
                     {
                         filterMeetPointsIB.SetImageResource(Resource.Drawable.point_meetpoint);
                     } else
                     {
                         filterMeetPointsIB.SetImageResource(Resource.Drawable.point_others);
                     }

                     var filteredPt = this.Filter(evtPoints);
                     mAdapter.UpdateData(filteredPt);
                     mAdapter.NotifyDataSetChanged();
                 })
                 .SetNegativeButton(Resource.String.cancel, (senderAlert, args) => { })
                 .Create()
                 .Show();
        }

        private void FilterIB_Click(object sender, EventArgs e)
        {
            // The dialog lists the titles of the unfinished races, with the flags of filteredRaces
            // as their checked states.
            string[] data = races.Where(rc => !rc.Finished).Select(rc => rc.Title).ToArray();
            bool[] selection = filteredRaces.Values.ToArray();
            
            new Android.Support.V7.App.AlertDialog.Builder(this.activity)
                .SetMultiChoiceItems(data, selection, (sdr, arg) =>
                {
                    // The race is found by title in the full races list, so with duplicate titles
                    // the first match is toggled. Each toggle is written into filteredRaces at
                    // once and is kept even if the dialog is cancelled; only OK rebuilds the list.
                    var raceId = races.First(r => r.Title == data[arg.Which]).Id;
                    if (arg.IsChecked)
                    {
                        this.filteredRaces[raceId] = true;
                    }
                    else
                    {
                        this.filteredRaces[raceId] = false;
                    }
                })
                .SetPositiveButton(Resource.String.confirm_ok, (senderAlert, args) => {
                    var filteredPt = this.Filter(evtPoints);
                    mAdapter.UpdateData(filteredPt);
                    mAdapter.NotifyDataSetChanged();
                })
                .SetNegativeButton(Resource.String.cancel, (senderAlert, args) => { })
                .Create()
                .Show();
        }

        /// <summary>
        /// Applies three narrowings in turn: meet points when meetPointsOnly is set, then points of
        /// unfinished races, then races flagged true in filteredRaces. Every point left after the
        /// second step has a RaceId that is a key of filteredRaces, because both come from the
        /// unfinished races. Example: with meetPointsOnly true and race B unticked, a meet point of
        /// race B and a non-meet point of race A are both dropped.
        /// </summary>
        private List<EvtPoint> Filter(List<EvtPoint> points)
        {
            List<string> runningRaces = races.Where(r => !r.Finished).Select(r => r.Id).ToList();

            var result = !this.meetPointsOnly ? points : points.Where(p => p.MeetPoint == 1);
            result = result.Where(p => runningRaces.Contains(p.RaceId));
            if (this.filteredRaces.Count > 0)
            {
                result = result.Where(p => this.filteredRaces[p.RaceId]);
            }

            // Sort
            result = result.OrderBy(p => p.IdPt);

            return result.ToList();
        }

        private async Task<bool> LoadFavs()
        {
            // The localDb read comes first, so favs is set even offline; when connected, the
            // second call replaces it.
            favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, localDb: true);

            if (CrossConnectivity.Current.IsConnected)
            {
                favs = await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, localDb: false);
            }

            return true;
        }

        private void InitFavs()
        {
            loadingLL.Visibility = ViewStates.Visible;

            // The Task wraps an async lambda, so Start returns at once; the loader is hidden on
            // the UI thread once the load finishes or fails.
            new Task(async () =>
            {
                try
                {
                    await LoadFavs();
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await GetEstimationForFavs();
                    }
                }
                catch (Exception e)
                {
                    // Any failure in loading or estimating is only logged, and favs keeps whatever
                    // value it had before.
                    Console.WriteLine(e);
                }

                activity.RunOnUiThread(() => { loadingLL.Visibility = ViewStates.Gone; });

            }).Start();
        }

        private async Task GetEstimationForFavs()
        {
            RunnerPrevisionManager manager = new RunnerPrevisionManager();
            await manager.GetRunnerEstimate(activity.Evt, favs, races);
        }

        private void Adapter_ItemClick(object sender, EvtPoint pt)
        {
            Intent intent = new Intent(this.Context, typeof(RoadbookPointDetailsActivity));
            intent.PutExtra("EVT_ID", pt.EvtId);
            intent.PutExtra("RACE_ID", pt.RaceId);
            intent.PutExtra("PT_ID", pt.IdPt);
            // Started from the host activity with request code 1, so the result goes to the
            // activity, not to this fragment.
            activity.StartActivityForResult(intent, 1);
        }

        /// <summary>
        /// Keeps the races and the unfiltered points from its constructor. UpdateData replaces only
        /// dataList, which row counts, binding and taps all read.
        /// </summary>
        class PointsListAdapter : RecyclerView.Adapter
        {
            public event EventHandler<EvtPoint> ItemClick;

            private List<Race> races;
            private List<EvtPoint> points;

            private List<RecyclerViewData> dataList;

            public PointsListAdapter(List<EvtPoint> pPoints, List<Race> pRaces)
            {
                this.points = pPoints;
                this.races = pRaces;
            }

            public void UpdateData(List<EvtPoint> points)
            {
                // Example: races [A, B] with points A1 (5 km) and A2 (0 km) and none for B give
                // the rows header A, A2, A1, empty header: four rows. A race with no points gets
                // no header.
                var data = new List<RecyclerViewData>();
                foreach (Race rc in races)
                {
                    var pts = points.Where(p => p.RaceId == rc.Id).OrderBy(p => p.DistTot);
                    if (pts != null && pts.Count() > 0)
                    {
                        // header
                        RecyclerViewData header = new RecyclerViewData(true, null, null, rc.Title, 0, null);
                        data.Add(header);

                        foreach (EvtPoint pt in pts)
                        {
                            RecyclerViewData item = new RecyclerViewData(false, pt.Name, pt.DistTot.ToString(), null, pt.IdPt, pt.RaceId);
                            data.Add(item);
                        }
                    }
                }

                // A header row with an empty title is always appended, so the list has at least
                // one row even when no point passes the filter.
                RecyclerViewData dummy = new RecyclerViewData(true, null, null, "", 0, null);
                data.Add(dummy);

                this.dataList = data;
            }

            public override int ItemCount
            {
                get
                {
                    return dataList.Count;
                }
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                // Every row uses the same holder type. Header rows hide the point layout and point
                // rows hide the header layout, because holders are reused for both.
                var vh = holder as EvtPointViewHolder;
                RecyclerViewData item = dataList[position];

                if (item.IsHeader)
                {
                    vh.PointLL.Visibility = ViewStates.Gone;
                    vh.HeaderLL.Visibility = ViewStates.Visible;
                    vh.HeaderTV.Text = item.Title;
                    return;
                }

                vh.PointLL.Visibility = ViewStates.Visible;
                vh.HeaderLL.Visibility = ViewStates.Gone;
                vh.PointNameTV.Text = item.PointName;
                // Dist is the text of DistTot, parsed back with the same culture. A distance of 0
                // or less shows no text, while 12.5 shows as 12.5km.
                vh.DistTV.Text = double.Parse(item.Dist) > 0 ? item.Dist + "km" : "";
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                return new EvtPointViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.points_list_item, parent, false), OnItemClick);
            }

            private void OnItemClick(int position)
            {
                var item = dataList[position];
                // Header rows, including the trailing empty one, ignore taps.
                if (item.IsHeader) return;

                // The point is looked up by both IdPt and RaceId in the constructor's point list,
                // so the same IdPt in two races resolves to the right point.
                EvtPoint point = points.First(p => p.IdPt == item.PointId && item.RaceId == p.RaceId);
                this.ItemClick?.Invoke(this, point);

            }
        }

        class EvtPointViewHolder : RecyclerView.ViewHolder
        {
            public LinearLayout PointLL;
            public LinearLayout HeaderLL;
            public TextView PointNameTV;
            public TextView DistTV;
            public TextView HeaderTV;

            public EvtPointViewHolder(View itemView, Action<int> clickListener) : base(itemView)
            {
                PointLL = itemView.FindViewById<LinearLayout>(Resource.Id.pointLL);
                HeaderLL = itemView.FindViewById<LinearLayout>(Resource.Id.headerLL);
                PointNameTV = itemView.FindViewById<TextView>(Resource.Id.pointNameTV);
                DistTV = itemView.FindViewById<TextView>(Resource.Id.distTV);
                HeaderTV = itemView.FindViewById<TextView>(Resource.Id.headerTV);

                // LayoutPosition is read at tap time, so a reused holder reports the row it shows
                // now.
                itemView.Click += (sender, e) => clickListener(base.LayoutPosition);
            }
        }

        /// <summary>
        /// One list row. Header rows use only Title; point rows use PointName, Dist, PointId and
        /// RaceId.
        /// </summary>
        class RecyclerViewData
        {
            public bool IsHeader;
            public string PointName;
            public string Dist;
            public string Title;
            public int PointId;
            public string RaceId;

            public RecyclerViewData(bool pIsHeader, string pPointName, string pDist, string pTitle, int pPtId, string pRaceId)
            {
                this.IsHeader = pIsHeader;
                this.PointName = pPointName;
                this.Dist = pDist;
                this.Title = pTitle;
                this.PointId = pPtId;
                this.RaceId = pRaceId;
            }
        }
    }
}
