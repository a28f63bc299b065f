/*
 * Builds the live-follow tab of MainEvtActivity, taking the event, the user and the host activity
 * from the MainEvtActivity passed to the constructor. Each OnResume and each pull-to-refresh run
 * LoadTiles. LoadTiles draws the favourites from the local store, then, when the device is online,
 * draws them again from a fresh fetch. ShowTiles clears and rebuilds the tile list each time, so
 * the second pass replaces the first. The refresh spinner stays on until both passes end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Follows the favourite runners live: one runner tile each, with status, rank, running time,
    /// last and next passage. Pulling down fetches them again.
    /// </summary>
    public class FollowingFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Host activity: it supplies Evt and User for every fetch and runs the view work posted
        /// from the worker thread.
        /// </summary>
        private MainEvtActivity activity;

        private SwipeRefreshLayout swipeRefreshLayout;
        private LinearLayout tilesLL;
        private ErrorView errorView;

        public FollowingFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_following, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.following_SRL);
            tilesLL = view.FindViewById<LinearLayout>(Resource.Id.following_tiles_LL);
            errorView = view.FindViewById<ErrorView>(Resource.Id.following_errorView);

            // With no favourite, the button leads to the favourites screen, where they are added.
            errorView.Error = ErrorView.ErrorType.NoContent;
            errorView.Title = GetString(Resource.String.noFavoriteText);
            errorView.Subtitle = GetString(Resource.String.fav_screen_empty_subtitle);
            errorView.ButtonTitle = GetString(Resource.String.fav_screen_add);
            errorView.ButtonClick += (sender, e) => activity.StartFavsFragment();
            errorView.Update();

            // A pull-down runs the same two-pass load as OnResume.
            swipeRefreshLayout.Refresh += delegate
            {
                LoadTiles();
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            LoadTiles();
        }

        /// <summary>
        /// The stored favourites are shown first; when online they are fetched again, with their
        /// points, and the tiles rebuilt.
        /// </summary>
        private void LoadTiles()
        {
            // Set here as well because OnResume calls this without a swipe gesture.
            swipeRefreshLayout.Refreshing = true;

            new Thread(async () =>
            {
                // The true flag reads the stored favourites, so this first pass draws even when
                // offline.
                ShowTiles(await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, true));

                if (CrossConnectivity.Current.IsConnected)
                {
                    ShowTiles(await FavoritesHelper.GetMyFavorites(activity.Evt, activity.User, activity, false));
                }

                // Cleared only after the online pass, or right after the stored pass when offline.
                activity.RunOnUiThread(() => swipeRefreshLayout.Refreshing = false);
            }).Start();
        }

        private void ShowTiles(List<Runner> favs)
        {
            // Called from the worker thread, so every view change is posted to the UI thread.
            activity.RunOnUiThread(() =>
            {
                // Clearing first keeps the second pass from adding its tiles next to the first
                // pass's tiles.
                tilesLL.RemoveAllViews();
                foreach (Runner fav in favs)
                {
                    var tile = new RunnerTileView(activity);
                    tile.Init(fav);
                    tilesLL.AddView(tile);
                }
                errorView.Visibility = favs.Any() ? ViewStates.Gone : ViewStates.Visible;
            });
        }
    }
}
