using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Host;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Leaders (live ranking) and results of a race: from a race tile (Leaders, Results) and from the event menu
    // (ResultsFragment), filtered by category and country, on line and from the store.
    [Collection("Server")]
    public class RankingTests : AppTest
    {
        public RankingTests(ServerFixture fixture) : base(fixture)
        {
        }

        Event Past => app.Server.Data.Events.Single(e => e.Id == "alpitrail" && e.Histo);

        // The texts shown by the visible views with this id, in screen order.
        static List<string> Shown(string id)
        {
            return Regex.Matches(Device.Screen(), "^ *" + id + " \\S+ \"(.*)\"$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        }

        // Selects the spinner's choice showing this text.
        static void Choose(string spinnerId, string text)
        {
            ISpinnerAdapter choices = ((Spinner)Device.Find(spinnerId)).Adapter;
            Device.Item(spinnerId, Enumerable.Range(0, choices.Count).Single(i => choices.GetItem(i).ToString() == text));
        }

        static List<string> Names(IEnumerable<Server.Runner> runners)
        {
            return runners.Select(r => r.First + " " + r.Last + " - " + r.Bib).ToList();
        }

        // A race's results: its finishers in order, then those who withdrew.
        static List<Server.Runner> Results(Server.Race race, Func<Server.Runner, bool> filter)
        {
            return race.Ranking(filter).Concat(race.Runners.Where(r => r.State == "s" && filter(r))).ToList();
        }

        static int Doss()
        {
            return Assert.IsType<RunnerInfos>(Device.Current).Intent.GetIntExtra("doss", 0);
        }

        void OpenPastEdition()
        {
            Device.Tap("evtChoiceHistoButton");
            Device.Item("rvEvts", 0);
            Device.Dialog("positive");
        }

        // Starts the app on the past edition or on the live one.
        void StartOn(bool past)
        {
            app.Start();
            if (past)
                OpenPastEdition();
            else
                Device.Item("rvEvts", 0);
        }

        [Fact]
        public void LeadersOfARaceByCategoryAndCountryOpenTheRunner()
        {
            app.Start();
            Device.Item("rvEvts", 0);

            Device.Tap("rankButton");

            Assert.IsType<Leaders>(Device.Current);
            Assert.Equal(Names(Live.Races[0].Ranking()), Shown("nameRun"));
            Device.Menu("filtre");
            Choose("RaceSpinner", Live.Races[1].Title);
            Choose("CatsSpinner", "Scratch women");
            Choose("CountrySpinner", "France");
            Device.Tap("btnSubmit");
            List<Server.Runner> shown = Live.Races[1].Ranking(r => r.Sex == "F" && r.Country == "FRA");
            Assert.Equal(Names(shown), Shown("nameRun"));
            Device.Item("rvLeaders", 0); // a group's header
            Assert.IsType<Leaders>(Device.Current);
            Device.Item("rvLeaders", 1);
            Assert.Equal(shown[0].Bib, Doss());
        }

        [Fact]
        public void WithoutCountriesLeadersAreFilteredByCategoryOnly()
        {
            WithoutCountries(() =>
            {
                app.Start();
                Device.Item("rvEvts", 0);
                Device.Tap("rankButton");
                Device.Menu("filtre");

                Assert.Null(Device.Find("CountrySpinner"));
                Choose("CatsSpinner", "Scratch women");
                Device.Tap("btnSubmit");
                Assert.Equal(Names(Live.Races[0].Ranking(r => r.Sex == "F")), Shown("nameRun"));
            });
        }

        // Without countries the results' filters show once every list has loaded, the country list last.
        [Theory]
        [InlineData(false, "ll_filters")]
        [InlineData(true, "llFilters")]
        public void WithoutCountriesTheResultsFiltersShowWhenTheCountriesComeLast(bool fragment, string filters)
        {
            WithoutCountries(() =>
            {
                app.Start();
                Device.Item("rvEvts", 0);
                Device.Stop();
                app.Start(); // the menu offers results once a stored race has a finisher
                Device.Menu(fragment ? "Results" : "Main");
                if (!fragment)
                    Device.Menu("nav_results");

                Assert.NotNull(Device.Find(filters));
                Assert.Null(Device.Find("progressBarResults"));
            }, last: true);
        }

        [Fact]
        public void ResultsOfARaceByCategoryAndCountryOpenTheRunner()
        {
            app.Start();
            OpenPastEdition();

            Device.Tap("rankButton");

            Assert.IsType<Results>(Device.Current);
            Assert.Equal(Names(Results(Past.Races[0], r => true)), Shown("tvRunnerNameResultsListItem"));
            Device.Menu("action_filters_results");
            Choose("spCatResults", "Scratch women");
            Choose("spCountryResults", "France");
            Device.Tap("button_update_results");
            List<Server.Runner> shown = Results(Past.Races[0], r => r.Sex == "F" && r.Country == "FRA");
            Assert.Equal(Names(shown), Shown("tvRunnerNameResultsListItem"));
            Device.Item("rvResults", 0);
            Assert.Equal(shown[0].Bib, Doss());
        }

        [Fact]
        public void ResultsFromTheMenuShowTheChosenRaceAndGoBackToTheFilters()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Stop();
            app.Start(); // the menu offers results once a stored race has a finisher

            Device.Menu("Results");
            Choose("raceSpinner", Live.Races[1].Title);
            Choose("countrySpinner", "France");
            Device.Tap("buttonSearchResults");

            Assert.IsType<ResultsFragment>(((MainEvtActivity)Device.Current).presentedFragment);
            List<Server.Runner> shown = Results(Live.Races[1], r => r.Country == "FRA");
            Assert.Equal(Names(shown), Shown("tvRunnerNameResultsListItem"));
            Assert.Null(Device.Find("llFilters"));
            Device.Item("rvResults", 0);
            Assert.Equal(shown[0].Bib, Doss());
            Device.Back();
            Device.Tap("backToResultsLL");
            Assert.Null(Device.Find("llResults"));
            Assert.NotNull(Device.Find("buttonSearchResults"));
        }

        // Off line with no category stored the filters cannot load; their button, shown through the menu, does nothing.
        [Theory]
        [InlineData(false, "filtre", "btnSubmit", "llLoadingError")]
        [InlineData(true, "action_filters_results", "button_update_results", "ll_loading_failed")]
        public void OffLineFiltersThatCouldNotLoadLeaveTheScreenAsItIs(bool past, string menu, string button, string error)
        {
            StartOn(past);
            Device.Online = false;
            Device.Tap("rankButton");

            Device.Menu(menu);
            Device.Tap(button);

            Assert.DoesNotMatch("(?m)^crash ", Device.Screen());
            Assert.NotNull(Device.Find(error));
        }

        // A race tile opens the leaders of a running race or the results of a finished one; off line it shows the last
        // ranking stored for it, with the time of that update.
        [Theory]
        [InlineData(false, "nameRun", "tvLastUpdate", "lastUpdateLeadersscratchULTRAalpitrail")]
        [InlineData(true, "tvRunnerNameResultsListItem", "tv_last_update_results", "lastUpdateResultsscratchULTRAallalpitrail")]
        public void OffLineARaceTileShowsTheLastStoredRankingWithItsTime(bool past, string names, string banner, string key)
        {
            StartOn(past);
            Device.Tap("rankButton");
            List<string> online = Shown(names);
            Assert.Null(Device.Find(banner));
            Device.Back();
            Device.Online = false;

            Device.Tap("rankButton");

            Assert.Equal(online, Shown(names));
            Assert.Equal("Last update : " + app.Prefs.GetString(key, "none"), ((TextView)Device.Find(banner)).Text);
        }

        // On line a choice with no runner has no result; off line with nothing stored the ranking cannot load.
        [Theory]
        [InlineData(true, "llErrorNoResults")]
        [InlineData(false, "llLoadingError")]
        public void ARankingWithNoRowSaysWhy(bool online, string shown)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Tap("rankButton");
            Device.Menu("filtre");
            Device.Online = online;

            Choose("CatsSpinner", Live.Cats.First(c => !Live.Races[0].Runners.Any(r => r.Cat == c.Id)).Name);
            Device.Tap("btnSubmit");

            Assert.NotNull(Device.Find(shown));
            Assert.Null(Device.Find("llLeaders"));
        }
    }
}
