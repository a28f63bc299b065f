/*
 * Fills a tile summarising one runner: status, ranking, name, race, running time, last and next
 * timing points and average speed. Init must be called with the runner; it keeps the bib, inflates
 * the item layout into this view, binds the child views and fills them. The runner's state code
 * picks the status text and the sections to hide. The timing details come from the runner's
 * points, read through DroidServiceProvider's database. The more button opens the runner's detail
 * screen using the kept bib.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class RunnerTileView : LinearLayout
    {
		Context context;

		LinearLayout loadingLinearLayout;
        LinearLayout runnerLinearLayout;
		LinearLayout nextTimingPointLinearLayout;
		LinearLayout lastTimingPointLinearLayout;

		Header runnerStatusHeader;
		InfoWithTitleView rankingInfoWithTitleView;
		TextView runnerNameTextView;
		TextView raceTextView;
		InfoWithTitleView runningTimeInfoWithTitleView;
		TextView lastPointTextView;
		TextView lastTimeTextView;
		TextView nextPointTextView;
		TextView nextTimeTextView;
		InfoWithTitleView speedInfoWithTitleView;
		Button moreRunnerButton;

        /// <summary>
        /// Bib kept as text from runner.Doss; MoreRunner parses it back to an int.
        /// </summary>
        string bib;

		public RunnerTileView(Context pContext, IAttributeSet attrs) : base(pContext, attrs)
		{
			context = pContext;
		}

		public RunnerTileView(Context pContext) : base(pContext)
		{
			context = pContext;
		}

		public void Init(Runner runner)
        {
            bib = runner.Doss.ToString();

			Inflate(this.context, Resource.Layout.Item_Runner, this);
			InitComponents();

            // A runner without a City is shown as loading, with the runner layout hidden; the
            // fields below are still filled.
            if (runner.City == null)
			{
				this.loadingLinearLayout.Visibility = ViewStates.Visible;
				this.runnerLinearLayout.Visibility = ViewStates.Gone;
			}
			else
			{
				this.loadingLinearLayout.Visibility = ViewStates.Gone;
				this.runnerLinearLayout.Visibility = ViewStates.Visible;
			}

			// A null state falls to the default case. Codes nl and np hide ranking, running time,
			// last point, speed and next point; f2 also retitles the running time as the finish
			// time.
			switch (runner.State)
			{
				case "f":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerFinished);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					// The second assignment wins, so in state f the next-point section is
					// invisible but keeps its space.
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Invisible;
					break;
				case "f2":
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					runningTimeInfoWithTitleView.Title = Context.GetString(Resource.String.finishTime);
					runnerStatusHeader.Text = Context.GetString(Resource.String.runnerFinishes);
					break;
				case "a":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerLate);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "s":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerStop);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "hd":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerDisqualified);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "d":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerAbandon);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "u":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerNoInfos);
					break;
				case "nl":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerNotStarted);
					this.rankingInfoWithTitleView.Visibility = ViewStates.Gone;
					this.runningTimeInfoWithTitleView.Visibility = ViewStates.Gone;
					this.lastTimingPointLinearLayout.Visibility = ViewStates.Gone;
					this.speedInfoWithTitleView.Visibility = ViewStates.Gone;
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "np":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerNotPass);
					this.rankingInfoWithTitleView.Visibility = ViewStates.Gone;
					this.runningTimeInfoWithTitleView.Visibility = ViewStates.Gone;
					this.lastTimingPointLinearLayout.Visibility = ViewStates.Gone;
					this.speedInfoWithTitleView.Visibility = ViewStates.Gone;
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					break;
				case "fe":
					runnerStatusHeader.Text = context.GetString(Resource.String.runnerWhitoutInformations);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Gone;
					// The second assignment wins, so in state fe the next-point section stays
					// visible.
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Visible;
					break;
                case "r":
					runnerStatusHeader.Text = context.GetString(Resource.String.startreached);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Visible;
					break;
                case "c":
					runnerStatusHeader.Text = context.GetString(Resource.String.startreached);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Visible;
					break;
				default:
					runnerStatusHeader.Text = context.GetString(Resource.String.noteasyproblem);
					this.nextTimingPointLinearLayout.Visibility = ViewStates.Visible;
					break;
			}

            // A null state stops here, after the default text, leaving name, race and timing
            // fields as inflated.
            if (runner.State == null)
                return;
            List<SeldeTor.Point> points = DroidServiceProvider.Instance.Database.GetPoints(runner.evt, runner.Doss).ToList();

            // last is the final point not flagged isPrev that has a Tps value; start is the first
            // point with km equal to 0.
            Point last = points.LastOrDefault(el => !el.isPrev && el.Tps != null);
            Point start = points.FirstOrDefault(el => el.km == 0);

			// ?? binds looser than +, so a non-null TeamName is shown alone; otherwise the first
			// and last names are joined by a space.
			runnerNameTextView.Text = runner.TeamName ?? runner.FirstName + " " + runner.LastName;
			raceTextView.Text = runner.Race;

			// A runner Clt of 12 shows "12°". When it is 0, the rank comes from the last point's
			// Clt instead, and a "-" there, a null Clt or no last point hides the ranking.
			if (runner.Clt == 0)
            {
				if (last != null && last.Clt != null)
				{
					if (last.Clt == "-")
					{
						this.rankingInfoWithTitleView.Visibility = ViewStates.Gone;
					}
					else
					{
						rankingInfoWithTitleView.Info = last.Clt + "°";
					}
				}
				else
				{
					this.rankingInfoWithTitleView.Visibility = ViewStates.Gone;
				}
            }
            else
            {
				rankingInfoWithTitleView.Info = runner.Clt.ToString() + "°";
            }

			// Index 0 is Monday and point Day values are used 1-based, so Day 1 shows Monday and
			// Day 7 Sunday; a Day outside 1 to 7 throws.
			string[] days = new string[] { context.GetString(Resource.String.monday), context.GetString(Resource.String.tuesday), context.GetString(Resource.String.wednesday), context.GetString(Resource.String.thursday), context.GetString(Resource.String.friday), context.GetString(Resource.String.saturday), context.GetString(Resource.String.sunday) };

            // Running time, last point and speed need both a timed last point and a km 0 start
            // point.
            if (points.Any() && last != null && start != null)
            {
				// States r and c get a live running time measured from the start pass to now;
				// other states show the last point's Tps as it is.
				if (runner.state == "r" || runner.state == "c")
                {
					// First throws when no race of the event has the runner's RaceId.
					Race race = DroidServiceProvider.Instance.Database.GetRaces(runner.evt).First(r => r.Id == runner.RaceId);

                    DateTimeOffset raceStartTimeOffset = new DateTimeOffset(race.StartTime, TimeSpan.FromHours(race.TimeZone));
                    DateTimeOffset pass = DateTimeOffset.Parse(start.pass);
					// The date comes from the race start and the clock time from the start pass, both
					// at the race's offset. Hours greater than 24 are folded in below, for example
					// 1 d 2 h gives "26".
					DateTimeOffset startDateTime = new DateTimeOffset(raceStartTimeOffset.Year, raceStartTimeOffset.Month, raceStartTimeOffset.Day, pass.Hour, pass.Minute, pass.Second, raceStartTimeOffset.Offset);
                    TimeSpan inRace = DateTime.UtcNow - startDateTime.UtcDateTime;
                    runningTimeInfoWithTitleView.Info = (inRace.Days > 0 ? DateUtil.FormatTime(inRace.Days * 24 + inRace.Hours) : DateUtil.FormatTime(inRace.Hours)) + ":" + DateUtil.FormatTime(inRace.Minutes) + ":" + DateUtil.FormatTime(inRace.Seconds);
                }
                else
                {
                    runningTimeInfoWithTitleView.Info = last.Tps;
                }
                lastPointTextView.Text = last.Name;
                // Only the first two colon-separated fields of Pass are kept: a Pass of "14:32:10"
                // on Day 3 shows the wednesday string, then 14:32.
                lastTimeTextView.Text = days[last.Day - 1] + " " + last.Pass.Split(':')[0] + ":" + last.Pass.Split(':')[1];

				// Speed is Km over PassNumGlobal rounded to two places, e.g. 42.2 over 4 gives
				// 10.55 Km/h; a NaN result hides the speed field instead.
				if (!Double.IsNaN(Math.Round((last.Km / last.PassNumGlobal), 2)))
                {
                    speedInfoWithTitleView.Info = Math.Round((last.Km / last.PassNumGlobal), 2) + " Km/h";
                }
                else 
                {
					this.speedInfoWithTitleView.Visibility = ViewStates.Gone;
                }

            }

            // The next point is the first one flagged isPrev with a Tps value; Tps gives the hour
            // and minute shown after its weekday. Without one, only the two text views are hidden,
            // not their enclosing layout.
            Point next = points.FirstOrDefault(el => el.isPrev && el.Tps != null);
            if (next != null && next.Tps != null)
            {
                char[] separators = new char[] { ':' };
                string[] nextTab = next.Tps.Split(separators);
                nextPointTextView.Text = next.Name;
                nextTimeTextView.Text = days[next.Day - 1] + " " + nextTab[0] + ":" + nextTab[1];
            }
            else
            {
                nextPointTextView.Visibility = ViewStates.Gone;
                nextTimeTextView.Visibility = ViewStates.Gone;
            }
		}

        /// <summary>
        /// Binds the child views of the inflated layout, so it must run after Inflate in Init.
        /// </summary>
        void InitComponents()
        {
			loadingLinearLayout = FindViewById<LinearLayout>(Resource.Id.loadingLinearLayout);
			runnerLinearLayout = FindViewById<LinearLayout>(Resource.Id.runnerLinearLayout);
			nextTimingPointLinearLayout = FindViewById<LinearLayout>(Resource.Id.nextTimingPointLinearLayout);
			lastTimingPointLinearLayout = FindViewById<LinearLayout>(Resource.Id.lastTimingPointLinearLayout);
			runnerStatusHeader = FindViewById<Header>(Resource.Id.runnerStatusHeader);
			rankingInfoWithTitleView = FindViewById<InfoWithTitleView>(Resource.Id.rankingInfoWithTitleView);
			runnerNameTextView = FindViewById<TextView>(Resource.Id.runnerNameTextView);
			raceTextView = FindViewById<TextView>(Resource.Id.raceTextView);
			runningTimeInfoWithTitleView = FindViewById<InfoWithTitleView>(Resource.Id.runningTimeInfoWithTitleView);
			lastPointTextView = FindViewById<TextView>(Resource.Id.lastPointTextView);
			lastTimeTextView = FindViewById<TextView>(Resource.Id.lastTimeTextView);
			nextPointTextView = FindViewById<TextView>(Resource.Id.nextPointTextView);
			nextTimeTextView = FindViewById<TextView>(Resource.Id.nextTimeTextView);
			speedInfoWithTitleView = FindViewById<InfoWithTitleView>(Resource.Id.speedInfoWithTitleView);
			moreRunnerButton = FindViewById<Button>(Resource.Id.moreRunnerButton);

			moreRunnerButton.Click += MoreRunnerButton_Click;
        }

        private void MoreRunnerButton_Click(object sender, EventArgs e)
		{
			MoreRunner();
		}

		/// <summary>
		/// Sends the bib as the int extra "doss", the same key SearchableActivity uses to open
		/// RunnerInfos.
		/// </summary>
		private void MoreRunner()
        {
			Intent intent = new Intent(context, typeof(RunnerInfos));
			intent.PutExtra("doss", int.Parse(bib));
			context.StartActivity(intent);
        }
    }
}
