/*
 * Opens the event's statistics from the event menu and from the drawer, and compares the shown
 * counts and bar charts with figures computed from the Live runners. Tabs reads the tab titles,
 * and Chart writes a chart's bars as text. Bars builds the same text from runners grouped by a
 * key, so equality also checks that the app orders the bars by ordinal key. For the stored case,
 * the tests go off line, then leave and reopen the statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using Android.Views;
using Android.Widget;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The event's statistics per race, from the event menu (StatsFragment) and from the drawer (StatsActivity), on line
    // and from the store.
    [Collection("Server")]
    public class StatsTests : AppTest
    {
        public StatsTests(ServerFixture fixture) : base(fixture)
        {
        }

        static List<string> Tabs(string id)
        {
            ViewGroup tabs = (ViewGroup)Device.Find(id);
            // Each child of the tab strip is read as a TextView, so every tab's title can be
            // compared in order.
            return Enumerable.Range(0, tabs.ChildCount).Select(i => ((TextView)tabs.GetChildAt(i)).Text).ToList();
        }

        // The bars a shown chart was given ("legend value, ..."), or "" when its card is hidden.
        static string Chart(string id)
        {
            BarChart.BarChartView chart = (BarChart.BarChartView)Device.Find(id);
            return chart == null ? "" : string.Join(", ", chart.ItemsSource.Select(b => b.Legend + " " + b.Value));
        }

        static string Bars<T>(IEnumerable<T> runners, Func<T, string> key)
        {
            // Groups by key and sorts by ordinal order. For example, categories SE, V1, SE give
            // "SE 2, V1 1".
            return string.Join(", ", runners.GroupBy(key).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + " " + g.Count()));
        }

        // The shown tab's figures and charts are those of these runners: starters, women, withdrawals, finishers; starters
        // by category, finishers by category and by country.
        static void AssertShows(IEnumerable<Server.Runner> runners)
        {
            // Starters are runners whose state is not "np", and finishers those whose state is
            // "f". Withdrawals are counted below from all runners with state "s".
            List<Server.Runner> started = runners.Where(r => r.State != "np").ToList(), finished = runners.Where(r => r.State == "f").ToList();
            // The counts are turned into strings so all four can be compared with the shown texts
            // at once.
            Assert.Equal((started.Count + "", started.Count(r => r.Sex == "F") + "", runners.Count(r => r.State == "s") + "", finished.Count + ""),
                         (Text("tvStatsBnbp"), Text("tvStatsBnbf"), Text("tvStatsBnba"), Text("tvStatsPa_abs")));
            Assert.Equal(Bars(started, r => r.Cat), Chart("barChartCategoriesP"));
            Assert.Equal(Bars(finished, r => r.Cat), Chart("barChartCategoriesA"));
            Assert.Equal(Bars(finished, r => r.Country), Chart("barChartCountry"));
        }

        [Fact]
        public void StatisticsShowEachRaceWithItsChartsAndOffLineTheStoredOnes()
        {
            app.Start();
            Device.Item("rvEvts", 0);

            Device.Menu("Stats");

            // The menu's first tab is "Team battle" and shows all runners; the races follow, so
            // tab 2 is the second race.
            Assert.Equal(new[] { "Team battle" }.Concat(Live.Races.Select(r => r.Title)), Tabs("tab_layout"));
            AssertShows(Live.Runners);
            Assert.Null(Device.Find("ll_offline"));
            Device.Item("tab_layout", 2);
            AssertShows(Live.Races[1].Runners);

            Device.Online = false;
            // Leaving for Home and coming back makes Stats load again, now off line and from what
            // was stored.
            Device.Menu("Home");
            Device.Menu("Stats");

            Assert.Equal("Last update : " + app.Prefs.GetString("lastUpdateStatsalpitrail", ""), Text("tv_last_update"));
            AssertShows(Live.Runners);
        }

        [Fact]
        public void TheDrawerShowsTheSameStatistics()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Main");

            Device.Menu("nav_stats");

            Assert.IsType<SeldeTor.Droid.StatsActivity>(Device.Current);
            // The drawer's screen starts with an "All" tab in place of the team battle tab.
            Assert.Equal(new[] { "All" }.Concat(Live.Races.Select(r => r.Title)), Tabs("tabLayout"));
            AssertShows(Live.Runners);
        }

        // Each chart without stored details hides its own card, not another's.
        [Fact]
        public void AChartWithNothingStoredHidesItsOwnCard()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Stats");
            // Keeps the country chart as shown on line, to compare once it comes from the store.
            string byCountry = Chart("barChartCountry");
            // Removes only the stored detail rows of type "catA" from the app's SQLite database.
            ServiceProvider.SQLiteInstance.GetConnection().Execute("DELETE FROM StatsDetails WHERE type = ?", "catA");
            Device.Online = false;
            Device.Menu("Home");

            Device.Menu("Stats");

            Assert.Null(Device.Find("cvResultsByAge"));
            Assert.NotNull(Device.Find("cvResultsByCountry"));
            Assert.Equal(byCountry, Chart("barChartCountry"));
        }

        [Fact]
        public void StatisticsThatCannotLoadShowTheErrorAndRetryLoadsThem()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            // Going off line before Stats is first opened leaves nothing stored to fall back on.
            Device.Online = false;

            Device.Menu("Stats");

            Assert.NotNull(Device.Find("ll_loading_error"));
            Assert.Null(Device.Find("vp_stats"));
            Device.Online = true;
            // The retry runs on line and must replace the error with the statistics.
            Device.Tap("btn_loading_error");
            Assert.Null(Device.Find("ll_loading_error"));
            AssertShows(Live.Runners);
        }
    }
}
