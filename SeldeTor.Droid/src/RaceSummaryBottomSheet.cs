/*
 * Shows a bottom sheet that summarizes one race: its title, info, a finish or start line, and
 * overall and women's leader rankings fetched from the server. When no leaders come back and the
 * race has neither started nor finished, it shows a countdown to the start instead. The countdown
 * is driven by a RaceTimer that is stopped on pause and on dismissal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using SeldeTor.Droid;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public partial class RaceSummaryBottomSheet : BottomSheetDialogFragment
    {
        private MainEvtActivity activity;
        private Race race;
        private LinearLayout timerLL; 
        private TextView timerTV;
        private LinearLayout overallLeadersLL;
        private LinearLayout womenLeadersLL;
        private LinearLayout overallDataLL;
        private LinearLayout womenDataLL;
        /// <summary>
        /// Set only when the countdown runs and null otherwise, hence the null checks in OnPause
        /// and OnDismiss.
        /// </summary>
        private RaceTimer timer;
        public RaceSummaryBottomSheet(Race pRace, MainEvtActivity act)
        {
            race = pRace;
            activity = act;
        }

        public override void OnPause()
        {
            base.OnPause();
            if(timer!=null)
                timer.Stop();
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            if (timer != null)
                timer.Stop();
        }

        public override void SetupDialog(Dialog dialog, int style)
        {
            base.SetupDialog(dialog, style);

            dialog.SetContentView(Resource.Layout.bottom_sheet_race_summary_layout);

            TextView raceTitle = dialog.FindViewById<TextView>(Resource.Id.raceTitle);
            TextView infosPoint = dialog.FindViewById<TextView>(Resource.Id.infosPoint);
            TextView infosRace = dialog.FindViewById<TextView>(Resource.Id.infosRace);
            overallLeadersLL = dialog.FindViewById<LinearLayout>(Resource.Id.overallLeadersLL);
            TextView overallLeadersTitle = dialog.FindViewById<TextView>(Resource.Id.overallLeadersTitle);
            womenLeadersLL = dialog.FindViewById<LinearLayout>(Resource.Id.womenLeadersLL);
            TextView womenLeadersTitle = dialog.FindViewById<TextView>(Resource.Id.womenLeadersTitle);
            overallDataLL = dialog.FindViewById<LinearLayout>(Resource.Id.overallDataLL);
            womenDataLL = dialog.FindViewById<LinearLayout>(Resource.Id.womenDataLL);
            timerLL = dialog.FindViewById<LinearLayout>(Resource.Id.timerLL);
            timerTV = dialog.FindViewById<TextView>(Resource.Id.timerTV);

            raceTitle.Text = race.Title;
            infosPoint.Text = race.Infos;
            // A finished race shows the finish text. Otherwise the line reads start city, the
            // racestart_on text, then the start time.
            infosRace.Text = race.Finished ? Resources.GetString(Resource.String.finish) : String.Format("{0} {1} {2}", race.StartCity, activity.GetString(Resource.String.racestart_on), race.StartTime);
            overallLeadersTitle.Text = race.Finished ? Resources.GetString(Resource.String.race_top_ranking) : Resources.GetString(Resource.String.race_current_ranking);
            womenLeadersTitle.Text = race.Finished ? Resources.GetString(Resource.String.race_top_ranking_women) : Resources.GetString(Resource.String.race_current_ranking_women);
            InitLeaders();
        }

        private async void InitLeaders()
        {
            List<Leader> leaders = new List<Leader>();
            // When offline the list stays empty, so the code falls through to the hidden or
            // countdown branch.
            if (CrossConnectivity.Current.IsConnected)
            {
                leaders = await new EvtManager().GetRaceLeaders(activity.Evt, race);
            }
            if (leaders.Any())
            {
                // Leaders are split by Cat, "ALL" for overall and "F" for women, and each group is
                // sorted by Clt ascending. A category with no entries has its section hidden by
                // FillLeaders.
                var overallLeaders = leaders.Where(l => l.Cat == "ALL").OrderBy(l => l.Clt);
                InitOverallLeadersView(overallLeaders);
                var womenLeaders = leaders.Where(l => l.Cat == "F").OrderBy(l => l.Clt);
                InitWomenLeaders(womenLeaders);
            }
            else
            {
                // With no leaders, both ranking sections are hidden. The countdown appears only
                // for a race that is neither launched nor finished.
                if (race.Launched || race.Finished)
                {
                    overallLeadersLL.Visibility = ViewStates.Gone;
                    womenLeadersLL.Visibility = ViewStates.Gone;
                    timerLL.Visibility = ViewStates.Gone;
                }
                else
                {
                    overallLeadersLL.Visibility = ViewStates.Gone;
                    womenLeadersLL.Visibility = ViewStates.Gone;
                    InitTimer();
                }
            }
        }

        private void InitOverallLeadersView(IEnumerable<Leader> leaders)
        {
            FillLeaders(overallLeadersLL, overallDataLL, leaders);
        }

        private void InitWomenLeaders(IEnumerable<Leader> leaders)
        {
            FillLeaders(womenLeadersLL, womenDataLL, leaders);
        }

        /// <summary>
        /// One row per leader, rank then name and bib as on the ranking tile. A section with no
        /// leaders is hidden.
        /// </summary>
        private void FillLeaders(LinearLayout sectionLL, LinearLayout dataLL, IEnumerable<Leader> leaders)
        {
            // The list is cleared first so that refilling a section does not stack rows.
            dataLL.RemoveAllViews();
            foreach (var leader in leaders)
            {
                LinearLayout rowLL = new LinearLayout(activity) { Orientation = Orientation.Horizontal };
                TextView tvPosition = new TextView(activity) { Text = string.Format("{0}°  ", leader.Clt) };
                TextView tvName = new TextView(activity)
                {
                    Text = !string.IsNullOrEmpty(leader.TeamName)
                        ? string.Format("{0} - {1}", leader.TeamName, leader.Doss)
                        : string.Format("{0} {1} - {2}", leader.FirstName, leader.LastName, leader.Doss)
                };
                rowLL.AddView(tvPosition);
                rowLL.AddView(tvName);
                dataLL.AddView(rowLL);
            }
            sectionLL.Visibility = leaders.Any() ? ViewStates.Visible : ViewStates.Gone;
        }

        private void InitTimer()
        {
            // The start time is read at the race's UTC offset in hours. For example, 10:00 with
            // TimeZone 2 is 08:00 UTC, and at 07:30 UTC the difference is 0 days, 0 h, 30 min, 0
            // s. The DateTimeOffset constructor throws if the Kind of StartTime conflicts with
            // that offset.
            DateTimeOffset departure = new DateTimeOffset(race.StartTime, TimeSpan.FromHours(race.TimeZone));
            TimeSpan difference = departure.UtcDateTime - DateTime.UtcNow;
            timerTV.Text = difference.Days + Resources.GetString(Resource.String.days) + " " + DateUtil.FormatTime(difference.Hours) + ":" + DateUtil.FormatTime(difference.Minutes) + ":" + DateUtil.FormatTime((difference.Seconds));
            // The timer is seeded with the remaining components, and each tick counts down from
            // them rather than from the clock.
            this.timer = new RaceTimer(1000) { Days = difference.Days, Hours = difference.Hours, Minutes = difference.Minutes, Seconds = difference.Seconds };
            this.timer.Elapsed += Timer_Elapsed;
            this.timer.Start();
            timerLL.Visibility = ViewStates.Visible;
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // One second is taken off the stored components, and TimeSpan normalizes a
                // negative seconds value: 0 days, 1 h, 0 min, 0 s becomes 0:59:59.
                TimeSpan remaining = new TimeSpan(timer.Days, timer.Hours, timer.Minutes,  timer.Seconds - 1);
                // The label is set through RunOnUiThread so that the view is changed on the UI
                // thread.
                Activity.RunOnUiThread(() => timerTV.Text = remaining.Days + Resources.GetString(Resource.String.days) + " " + DateUtil.FormatTime(remaining.Hours) + ":" + DateUtil.FormatTime(remaining.Minutes) + ":" + DateUtil.FormatTime((remaining.Seconds)));
                timer.Update(remaining);
            }
            catch(Exception err)
            {
                // Any failure in a tick is written to the console instead of propagating out of
                // the handler.
                Console.WriteLine(err);
            }
        }
    }
}
