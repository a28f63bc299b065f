using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The event's favourite runners with their last passage. Both Main and MainEvtActivity host
    /// it, so the event and the user come from the preferences and the database, not from the
    /// activity. A row opens the runner's sheet; the add button opens AddFavsActivity.
    /// </summary>
    public class FavFragment : Android.Support.V4.App.Fragment
    {
        private Evt evt;
        private User user;

        private RecyclerView favsRecyclerView;
        private ProgressBar progressBar;
        private ErrorView errorView;

        public static FavFragment NewInstance() => new FavFragment { };

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_favs_list, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Context);
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            favsRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.favs_list_RV);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.favs_list_PB);
            errorView = view.FindViewById<ErrorView>(Resource.Id.favs_list_errorView);

            errorView.Error = ErrorView.ErrorType.NoContent;
            errorView.Title = GetString(Resource.String.noFavoriteText);
            errorView.Subtitle = GetString(Resource.String.fav_screen_empty_subtitle);
            errorView.Update();

            favsRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            view.FindViewById<Button>(Resource.Id.favs_list_add_BTN).Click += AddFavs_Click;
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs again on the way back from AddFavsActivity, so added or removed favourites show.
            user = DroidServiceProvider.Instance.Database.GetUser();
            LoadFavs();
        }

        /// <summary>
        /// Shows the stored favourites first, then, when online, the same favourites fetched again
        /// with their latest passages.
        /// </summary>
        private void LoadFavs()
        {
            var act = Activity;
            progressBar.Visibility = ViewStates.Visible;

            new Thread(async () =>
            {
                var storedFavs = await FavoritesHelper.GetMyFavorites(evt, user, act, true);
                act.RunOnUiThread(() => ShowFavs(storedFavs));

                if (CrossConnectivity.Current.IsConnected)
                {
                    var favs = await FavoritesHelper.GetMyFavorites(evt, user, act, false);
                    act.RunOnUiThread(() => ShowFavs(favs));
                }

                act.RunOnUiThread(() => progressBar.Visibility = ViewStates.Gone);
            }).Start();
        }

        private void ShowFavs(List<Runner> favs)
        {
            var adapter = new FavsPassageAdapter(Context, favs, evt.EvtId);
            adapter.ItemClick += (sender, runner) =>
            {
                Intent intent = new Intent(Context, typeof(RunnerInfos));
                intent.PutExtra("doss", runner.Doss);
                StartActivity(intent);
            };
            favsRecyclerView.SetAdapter(adapter);

            favsRecyclerView.Visibility = favs.Any() ? ViewStates.Visible : ViewStates.Gone;
            errorView.Visibility = favs.Any() ? ViewStates.Gone : ViewStates.Visible;
        }

        private void AddFavs_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(Context, typeof(AddFavsActivity));
            intent.PutExtra("EVT_ID", evt.EvtId);
            intent.PutExtra("EVT_DATE", evt.Date);
            StartActivity(intent);
        }

        /// <summary>
        /// The rows of FavsAdapterSimple, with the runner's last passage after the race name.
        /// </summary>
        class FavsPassageAdapter : FavsAdapterSimple
        {
            private List<Runner> runners;
            private string evtId;

            public FavsPassageAdapter(Context pContext, List<Runner> pRunners, string pEvtId) : base(pContext, pRunners)
            {
                runners = pRunners;
                evtId = pEvtId;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                base.OnBindViewHolder(holder, position);

                // As on the home favourites tile, the last passage is the last point that is not a
                // forecast and has a time.
                var last = DroidServiceProvider.Instance.Database.GetPoints(evtId, runners[position].Doss).LastOrDefault(p => !p.isPrev && p.Tps != null);
                if (last != null)
                {
                    (holder as FavsViewHolderSimple).race.Text = runners[position].Race + " - " + last.Name + " " + last.Pass;
                }
            }
        }
    }
}
