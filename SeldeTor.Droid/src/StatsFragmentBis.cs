/*
 * Builds one statistics tab. NewInstance stores a Stats object in the fragment's arguments.
 * OnCreateView inflates the tab layout into the view field. OnActivityCreated then reads the Stats
 * back, derives percentages, fills the text views and feeds three bar charts from detail rows.
 * OnActivityCreated looks up every widget through the view field, so it depends on OnCreateView
 * having run first, as the fragment lifecycle orders them.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using BarChart;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SeldeTor.Droid
{
    /// <summary>
    /// One statistics tab; the Stats object is passed as JSON in the arguments so the fragment can
    /// be recreated from its bundle.
    /// </summary>
    public class StatsFragmentBis : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Set in OnCreateView; read in OnActivityCreated and later inside the layout listener.
        /// </summary>
        View view;
        /// <summary>
        /// Stays null until OnActivityCreated deserializes it from the arguments.
        /// </summary>
        Stats stats;

        /// <summary>
        /// This is the only shown place that fills the "stats" argument. A fragment created any
        /// other way has nothing for OnActivityCreated to read.
        /// </summary>
        public static StatsFragmentBis NewInstance(Stats pStats)
        {
            var fragment = new StatsFragmentBis { Arguments = new Bundle() };
            fragment.Arguments.PutString("stats", JsonConvert.SerializeObject(pStats));
            return fragment;
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            // attachToRoot is false because the pager adds the returned view itself; container
            // only supplies layout parameters for the inflated root.
            view = inflater.Inflate(Resource.Layout.statsTabContent, container, false);
            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // This re-reads the JSON on every activity creation, so a fragment restored from its
            // bundle rebuilds the same figures.
            stats = JsonConvert.DeserializeObject<Stats>(Arguments.GetString("stats"));

            // Detail rows per category ("catP", "catA") and per country ("ptA") come from the
            // local database, not from the fetched Stats.
            StatsDetails[] sdcP = DroidServiceProvider.Instance.Database.GetStatsDetails(stats.Evt, stats.Race, "catP");
            StatsDetails[] sdcA = DroidServiceProvider.Instance.Database.GetStatsDetails(stats.Evt, stats.Race, "catA");
            StatsDetails[] sdpA = DroidServiceProvider.Instance.Database.GetStatsDetails(stats.Evt, stats.Race, "ptA");
            // These casts require BarChartView widgets at these ids in statsTabContent; any other
            // view type there throws InvalidCastException.
            BarChartView barChartViewCategoriesP = (BarChartView)view.FindViewById(Resource.Id.barChartCategoriesP);
            BarChartView barChartViewCountry = (BarChartView)view.FindViewById(Resource.Id.barChartCountry);
            BarChartView barChartViewCategoriesA = (BarChartView)view.FindViewById(Resource.Id.barChartCategoriesA);

            // These divide as doubles, so a zero total gives NaN rather than an exception; for
            // example Nba 12 of Nbp 400 gives 3. A zero total with a non-zero count gives
            // Infinity, not NaN.
            var pga_abs = Math.Round((double)stats.Nba * 100 / stats.Nbp, 2);
            // Nbp minus Nbpf is the non-female count; with 400 starters and 100 female it shows
            // 75%, the female share 25%.
            var pgNb = Math.Round(((double)stats.Nbp - stats.Nbpf) * 100 / stats.Nbp, 2);
            var pgNbf = Math.Round((double)stats.Nbpf * 100 / stats.Nbp, 2);
            // This is the same split as the pair above, but over Nbf and Nbff. For example, Nbf
            // 200 with Nbff 50 gives 75 and 25.
            var pa_nb = Math.Round(((double)stats.Nbf - stats.Nbff) * 100 / stats.Nbf, 2);
            var pa_nb_female = Math.Round((double)stats.Nbff * 100 / stats.Nbf, 2);

            TextView tvStatsBnbp = view.FindViewById<TextView>(Resource.Id.tvStatsBnbp);
            TextView tvStatsPga_abs = view.FindViewById<TextView>(Resource.Id.tvStatsPga_abs);
            TextView tvStatsBnb = view.FindViewById<TextView>(Resource.Id.tvStatsBnb);
            TextView tvStatsBnbf = view.FindViewById<TextView>(Resource.Id.tvStatsBnbf);
            TextView tvStatsPgNb = view.FindViewById<TextView>(Resource.Id.tvStatsPgNb);
            TextView tvStatsPgNbf = view.FindViewById<TextView>(Resource.Id.tvStatsPgNbf);
            TextView tvStatsBnba = view.FindViewById<TextView>(Resource.Id.tvStatsBnba);
            TextView tvStatsPa_abs = view.FindViewById<TextView>(Resource.Id.tvStatsPa_abs);
            TextView tvStatsBa_nb = view.FindViewById<TextView>(Resource.Id.tvStatsBa_nb);
            TextView tvStatsBa_nbf = view.FindViewById<TextView>(Resource.Id.tvStatsBa_nbf);
            TextView tvStatsPa_nb = view.FindViewById<TextView>(Resource.Id.tvStatsPa_nb);
            TextView tvStatsPa_nbf = view.FindViewById<TextView>(Resource.Id.tvStatsPa_nbf);
            // Appending an empty string turns each integer into its plain decimal text with no
            // formatting.
            tvStatsBnba.Text = stats.Nba + "";
            // NaN from a zero total is shown as "0%".
            tvStatsPga_abs.Text = (Double.IsNaN(pga_abs) ? "0" : pga_abs + "") + "%";
            tvStatsBnbp.Text = stats.Nbp + "";
            // This shows the same Nbp minus Nbpf difference that pgNb takes its percentage from.
            tvStatsBnb.Text = (stats.Nbp - stats.Nbpf) + "";
            tvStatsBnbf.Text = stats.Nbpf + "";
            tvStatsPgNb.Text = (Double.IsNaN(pgNb) ? "0" : pgNb + "") + "%";
            tvStatsPgNbf.Text = (Double.IsNaN(pgNbf) ? "0" : pgNbf + "") + "%";
            tvStatsBa_nb.Text = (stats.Nbf - stats.Nbff) + "";
            tvStatsBa_nbf.Text = stats.Nbff + "";
            // The Pa_abs field receives the Nbf total as a bare count with no percent sign, unlike
            // the Pga_abs percentage above.
            tvStatsPa_abs.Text = stats.Nbf + "";
            // The IsNaN checks do not catch an Infinity result, so it is printed as the runtime
            // formats infinity, followed by "%".
            tvStatsPa_nb.Text = (Double.IsNaN(pa_nb) ? "0" : pa_nb + "") + "%";
            tvStatsPa_nbf.Text = (Double.IsNaN(pa_nb_female) ? "0" : pa_nb_female + "") + "%";
            // The unknown card appears only when Nbi is positive.
            if (stats.Nbi > 0)
            {
                // The Nbi value is written only inside this branch; when Nbi is zero or negative
                // the card is hidden without being filled.
                TextView tvStatsBgdosssardSurcharge = (TextView)view.FindViewById(Resource.Id.tvStatsBgdosssardSurcharge);
                tvStatsBgdosssardSurcharge.Text = stats.Nbi + "";
                CardView cvUnknown = (CardView)view.FindViewById(Resource.Id.cvUnknown);
                // Each layout pass matches the unknown card's height to the results card so the
                // two sit evenly; the check prevents relayout once heights match.
                cvUnknown.ViewTreeObserver.GlobalLayout += delegate
                {
                    if (view.FindViewById<CardView>(Resource.Id.cvResults).Height != cvUnknown.Height)
                    {
                        // The height is copied in pixels from the measured results card. Changing
                        // LayoutParameters alone does not re-measure, so RequestLayout is needed
                        // for the new height to take effect.
                        cvUnknown.LayoutParameters.Height = view.FindViewById<CardView>(Resource.Id.cvResults).Height;
                        cvUnknown.RequestLayout();
                    }
                };
            }
            else
            {
                // The card is looked up again here because the cvUnknown in the other branch is
                // scoped to that branch.
                CardView cvUnknown = (CardView)view.FindViewById(Resource.Id.cvUnknown);
                cvUnknown.Visibility = ViewStates.Gone;
            }
            // A chart with no detail rows hides its whole card instead of drawing an empty chart.
            if (sdcP.Length > 0)
            {
                // Each detail row becomes one bar, in the order the database returned them, with
                // Nb as the bar value and Name as its legend.
                List<BarModel> lbc = new List<BarModel>();
                foreach (StatsDetails sd in sdcP)
                {
                    lbc.Add(new BarModel { Value = sd.Nb, Legend = sd.Name });
                }
                BarModel[] bc = lbc.ToArray();
                barChartViewCategoriesP.GridHidden = true;
                barChartViewCategoriesP.LegendHidden = false;
                barChartViewCategoriesP.LegendColor = Color.Black;
                // Both category charts use legend size 30, while the country chart below uses 25.
                barChartViewCategoriesP.LegendFontSize = 30;
                barChartViewCategoriesP.ItemsSource = bc;
            }
            else
            {
                CardView cvProgressionByCategory = (CardView)view.FindViewById(Resource.Id.cvProgressionByCategory);
                cvProgressionByCategory.Visibility = ViewStates.Gone;
            }
            if (sdcA.Length > 0)
            {
                // The age chart is built exactly like the category chart above, but from the
                // "catA" rows.
                List<BarModel> lbca = new List<BarModel>();
                foreach (StatsDetails sd in sdcA)
                {
                    lbca.Add(new BarModel { Value = sd.Nb, Legend = sd.Name });
                }
                BarModel[] bca = lbca.ToArray();
                barChartViewCategoriesA.GridHidden = true;
                barChartViewCategoriesA.LegendHidden = false;
                barChartViewCategoriesA.LegendColor = Color.Black;
                barChartViewCategoriesA.LegendFontSize = 30;
                barChartViewCategoriesA.ItemsSource = bca;
            }
            else
            {
                CardView cvResultsByAge = (CardView)view.FindViewById(Resource.Id.cvResultsByAge);
                cvResultsByAge.Visibility = ViewStates.Gone;
            }
            if (sdpA.Length > 0)
            {
                // The country chart is built from the "ptA" rows in the same way.
                List<BarModel> lbpa = new List<BarModel>();
                foreach (StatsDetails sd in sdpA)
                {
                    lbpa.Add(new BarModel { Value = sd.Nb, Legend = sd.Name });
                }
                BarModel[] bpa = lbpa.ToArray();
                AppCompatActivity activity = (AppCompatActivity)this.Activity;
                barChartViewCountry.GridHidden = true;
                barChartViewCountry.LegendHidden = false;
                barChartViewCountry.LegendColor = Color.Black;
                barChartViewCountry.LegendFontSize = 25;
                barChartViewCountry.ItemsSource = bpa;
            }
            else
            {
                // Each of the three chart cards is hidden independently, so a tab may show any mix
                // of them.
                CardView cvResultsByCountry = (CardView)view.FindViewById(Resource.Id.cvResultsByCountry);
                cvResultsByCountry.Visibility = ViewStates.Gone;
            }
        }
    }
}
