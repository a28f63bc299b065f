/*
 * Binds an array of Point records to a RecyclerView list, with one inflated pointItem row per
 * entry. Each bind looks up the matching EvtPoint in the shared database to get the total climb.
 * It then either fills in distance, speed or pace, ranking, weekday and time, or hides those views
 * for points flagged isPrev. A row's speed uses the km gained since the previous array entry, so
 * the array order matters.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7;
using Android.Support.V7.Widget;
using Android.Support.V7.Preferences;
using Android.Animation;
using Android.Graphics;

namespace SeldeTor.Droid
{
    [Activity(Label = "PtsAdapter")]
    public class PtsAdapter : RecyclerView.Adapter
    {
        Point[] mPoints;
        Context context;
        /// <summary>
        /// When true, the distance text omits the climb figure.
        /// </summary>
        bool mDist;
        /// <summary>
        /// When true, speed is shown as a min/km pace and the km/h label is hidden.
        /// </summary>
        bool mPace;
        /// <summary>
        /// Passed to the EvtPoint database lookup; the two-argument constructor leaves it null and
        /// both flags false.
        /// </summary>
        string raceId;

        public PtsAdapter(Point[] pPoints, Context pContext)
        {
            mPoints = pPoints;
            context = pContext;
        }

        public PtsAdapter(Point[] pPoints, Context pContext, bool pDist, bool pPace, string pRaceId)
        {
            mPoints = pPoints;
            context = pContext;
            mDist = pDist;
            mPace = pPace;
            raceId = pRaceId;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.pointItem, parent, false);

            return new PtViewHolder(itemView);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            string[] week = {
                context.GetString(Resource.String.Monday),
                context.GetString(Resource.String.Tuesday),
                context.GetString(Resource.String.Wednesday),
                context.GetString(Resource.String.Thursday),
                context.GetString(Resource.String.Friday),
                context.GetString(Resource.String.Saturday),
                context.GetString(Resource.String.Sunday)
            };

            // The holders come from OnCreateViewHolder, so the cast yields a PtViewHolder.
            PtViewHolder vh = holder as PtViewHolder;

            vh.ptPass.Text = mPoints[position].Name;

            Point pt = mPoints[position];
            // The lookup runs on every bind, even when mDist means its climb value is not shown.
            EvtPoint evtPoint = DroidServiceProvider.Instance.Database.GetEvtPoint(pt.Evt, Int32.Parse(pt.IdPt), raceId);


            // Km goes through its string form into a decimal and is rounded to one place with
            // decimal's default banker's rounding, so 12.25 gives 12.2 and 12.36 gives 12.4.
            var km = Math.Round(decimal.Parse(pt.Km.ToString()), 1);

            vh.alt.Text = (mDist ? km.ToString() + "km" : km.ToString() + "km / " + evtPoint.DenivTot.ToString() + "m+");

            if (!mPoints[position].isPrev)
            {
                // Rows are recycled, so every view hidden by the other branch, or by the pace and
                // NaN cases below, must be made visible again here.
                vh.kmh.Visibility = ViewStates.Visible;
                vh.ivTps.Visibility = ViewStates.Visible;
                vh.ivPtPass.Visibility = ViewStates.Visible;
                vh.speed.Visibility = ViewStates.Visible;
                vh.clt.Visibility = ViewStates.Visible;
                vh.tps.Visibility = ViewStates.Visible;
                vh.pass.Visibility = ViewStates.Visible;

                double speed;
                // The first row measures from 0 km; later rows use only the segment since the
                // previous point.
                if (position == 0)
                    speed = Math.Round((mPoints[position].Km / mPoints[position].PassNum), 2);
                else
                    speed = Math.Round(((mPoints[position].Km - mPoints[position - 1].Km) / mPoints[position].PassNum), 2);

                if (mPace)
                {
                    string pace = GetPaceFromSpeed(speed);
                    vh.speed.Text = Double.IsNaN(speed) ? "" : pace;
                    vh.kmh.Visibility = ViewStates.Gone;
                }
                else
                {
                    vh.speed.Text = Double.IsNaN(speed) ? "" : speed.ToString();
                }
                if (Double.IsNaN(speed))
                {
                    vh.kmh.Visibility = ViewStates.Gone;
                }

                // A "-" ranking shows blank. The degree mark is added only when speed is a number.
                if (mPoints[position].Clt != "-")
                    vh.clt.Text = mPoints[position].Clt + (Double.IsNaN(speed) ? "" : "°");
                else
                    vh.clt.Text = "";

                // Day must be 1 to 7, with 1 mapping to Monday; any other value throws an index
                // error.
                vh.pass.Text = week[mPoints[position].Day - 1] + " " + mPoints[position].Pass;
                vh.tps.Text = mPoints[position].Tps;
            }
            else
            {
                // Hiding these views keeps only the name and distance on a row.
                vh.kmh.Visibility = ViewStates.Gone;
                vh.ivTps.Visibility = ViewStates.Gone;
                vh.ivPtPass.Visibility = ViewStates.Gone;
                vh.speed.Visibility = ViewStates.Gone;
                vh.clt.Visibility = ViewStates.Gone;
                vh.tps.Visibility = ViewStates.Gone;
                vh.pass.Visibility = ViewStates.Gone;

            }
        }

        public override int ItemCount
        {
            get { return mPoints.Length; }
        }

        string GetPaceFromSpeed(double speed)
        {
            // For 10.5 km/h, 60/10.5 is 5.714…, giving 5 minutes; 5.71 − 5 = 0.71 and 0.71 × 60
            // truncates to 42 seconds, so the result is 05'42"/km.
            double decMin = Double.IsNaN(speed) ? 0 : 60.0 / speed;

            int minutes = 0;
            double seconds = 0;
            if (!Double.IsNaN(speed))
            {
                minutes = (int)Math.Truncate(decMin);
                seconds = Math.Truncate((Math.Round(decMin, 2) - minutes) * 60);
            }
            var minuteStr = minutes < 10 ? "0" + minutes : minutes.ToString();
            var secondsStr = seconds < 10 ? "0" + seconds : seconds.ToString();
            return minuteStr + "'" + secondsStr + "\"" + "/km";
        }
    }
}
