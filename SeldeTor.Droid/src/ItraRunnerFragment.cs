/*
 * Lists the participant's results history on a RunnerInfos tab, or shows an empty-state panel when
 * there is none. OnActivityCreated reads the results from the local database and then starts a
 * background thread. That thread posts the visibility changes to the UI thread, builds the
 * PalmAdapter itself, and posts a second UI-thread block that attaches the adapter and a linear
 * layout manager to the RecyclerView.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Widget;
using Android.Views;
using Android.Util;
using Fragment = Android.Support.V4.App.Fragment;

namespace SeldeTor.Droid
{
    public class ItraRunnerFragment : Fragment
    {
        private RunnerInfos activity;

        private Palmares[] palmares;

        private View view;

        private PalmAdapter palmAdapter;

        private RecyclerView rvPalm;

        private RecyclerView.LayoutManager lmPalm;

        readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        public static ItraRunnerFragment NewInstance()
        {
            return new ItraRunnerFragment();
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this.view = inflater.Inflate(Resource.Layout.runner_palm, container, false);

            return this.view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            activity = this.Activity as RunnerInfos;
            // The database read runs on the UI thread, before the worker thread starts.
            palmares = DroidServiceProvider.Instance.Database.GetPalmares(activity.Evt.EvtId, activity.Doss);
            var llErrorNoPalm = view.FindViewById<LinearLayout>(Resource.Id.llErrorNoPalm);
            var llPalm = view.FindViewById<LinearLayout>(Resource.Id.llPalm);
            new System.Threading.Thread(() =>
            {
                // Empty results show the error panel and stop before any adapter is built.
                if (palmares.Length == 0)
                {
                    this.Activity.RunOnUiThread(() =>
                    {
                        llErrorNoPalm.Visibility = ViewStates.Visible;
                        llPalm.Visibility = ViewStates.Gone;
                    });
                    return;
                }
                this.Activity.RunOnUiThread(() =>
                {
                    llErrorNoPalm.Visibility = ViewStates.Gone;
                    llPalm.Visibility = ViewStates.Visible;
                });
                // Built on the worker thread; only the RecyclerView calls happen on the UI thread,
                // and rvPalm and lmPalm are set there.
                palmAdapter = new PalmAdapter(this.palmares, this.Context);
                this.Activity.RunOnUiThread(() => {
                    this.rvPalm = view.FindViewById<RecyclerView>(Resource.Id.recyclerViewPalm);
                    rvPalm.SetAdapter(palmAdapter);
                    this.lmPalm = new LinearLayoutManager(this.Context);
                    this.rvPalm.SetLayoutManager(lmPalm);
                });
            }).Start();
        }
    }
}
