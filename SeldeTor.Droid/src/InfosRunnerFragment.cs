using System;
using Android.App;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Content;
using Fragment = Android.Support.V4.App.Fragment;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Fragment window where user can view information relative to the selected participant. 
    /// This fragment displays information like
    /// - Category
    /// - Club
    /// - Country and city
    /// - Team members if the participant belongs to a team
    /// </summary>
    public class InfosRunnerFragment : Fragment
    {
        private RunnerInfos activity;
        private Runner runner;
        private View view;

        public static InfosRunnerFragment NewInstance()
        {
            return new InfosRunnerFragment();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this.view = inflater.Inflate(Resource.Layout.runner_infos_tab, container, false);
            return this.view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            this.activity = this.Activity as RunnerInfos;
            runner = DroidServiceProvider.Instance.Database.GetRunner(activity.Doss, activity.Evt.EvtId);

            view.FindViewById<TextView>(Resource.Id.categoryInfoTextView).Text = runner.Cat + " (" + runner.DesCat + ")";

            var clubTextView = view.FindViewById<TextView>(Resource.Id.eventInfoTextView);
            // Empty, " - " and "-" are all treated as no club. A null Club throws here.
            if (runner.Club.Equals("") || runner.Club.Equals(" - ") || runner.Club.Equals("-"))
            {
                clubTextView.Text = GetString(Resource.String.no_club);
            }
            else
            {
                clubTextView.Text = runner.Club;
            }

            view.FindViewById<TextView>(Resource.Id.countryInfoTextView).Text = runner.Country;

            view.FindViewById<TextView>(Resource.Id.cityInfoTextView).Text = runner.City;

            if (runner.TeamName != null)
            {
                // Team first and last names are comma-separated lists, matched by index.
                string[] firstNames = runner.FirstName.Split(',');
                string[] lastNames = runner.LastName.Split(',');

                view.FindViewById<RelativeLayout>(Resource.Id.teamRelativeLayout).Visibility = ViewStates.Visible;

                var teamMembersLayout = view.FindViewById<LinearLayout>(Resource.Id.teamMembersLinearLayout);
                teamMembersLayout.RemoveAllViews();

                // Each name is followed by a comma ("A,B,"), so the split ends with an empty entry
                // that the loop stops short of. lastNames must have at least as many entries.
                for (int i = firstNames.Length - 1, j = 0; j < i; j++)
                {
                    TextView textViewTeam = new TextView(this.activity);
                    textViewTeam.Text = firstNames[j] + " " + lastNames[j];
                    teamMembersLayout.AddView(textViewTeam);
                }
            }
        }
    }
}
