using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Host;
using Android.Views;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The drawer screen (Main), opened from the event menu, and the screens only its drawer opens: participants, the
    // ITRA ranking of favourites and the race progress, through the app's own screens on the Android stand-in, against
    // the web services' stand-in.
    [Collection("Server")]
    public class DrawerTests : AppTest
    {
        public DrawerTests(ServerFixture fixture) : base(fixture)
        {
        }

        Server.Race Ultra => Live.Races.Single(r => r.Id == "ULTRA");

        // The texts of the views with this id on the screen (one per item of a list), in order.
        static List<string> Column(string id)
        {
            return Regex.Matches(Device.Screen(), id + " TextView \"(.*)\"").Select(m => m.Groups[1].Value).ToList();
        }

        // The live event's drawer screen, from the event menu.
        void OpenDrawer(string item = null)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Main");
            Assert.IsType<Main>(Device.Current);
            if (item != null)
                Device.Menu(item);
        }

        [Fact]
        public void TheDrawersItemsOpenTheirScreensAndChangeEventReturnsToTheEventList()
        {
            OpenDrawer();
            Main main = (Main)Device.Current;
            Assert.IsType<HomeFragment>(main.SelectedFragment);
            Assert.Equal((Live.Name, Live.Url), (Text("textViewTite"), Text("textViewUrl")));
            Assert.NotNull(Device.Find("loginButton"));
            Assert.Null(Device.Find("textViewUserName"));
            Assert.Contains("raceTextView TextView \"" + Ultra.Title + "\"", Device.Screen());

            foreach ((string item, Type screen) in new[] { ("nav_participants", typeof(ListRunners)), ("nav_ranking", typeof(ItraFavs)),
                ("nav_race_progress", typeof(Progress)), ("nav_results", typeof(Results)), ("nav_leaderboard", typeof(Leaders)),
                ("nav_stats", typeof(StatsActivity)), ("nav_routes", typeof(Routes)) })
            {
                Device.Menu(item);
                Assert.IsType(screen, Device.Current);
                Device.Back();
            }
            foreach ((string item, Type screen) in new[] { ("nav_notif", typeof(NotifsFragment)), ("nav_favorites", typeof(FavFragment)),
                ("nav_home", typeof(HomeFragment)) })
            {
                Device.Menu(item);
                Assert.Same(main, Device.Current);
                Assert.IsType(screen, main.SelectedFragment);
            }
            Assert.NotNull(Device.Find("homeRecyclerView"));

            Device.Menu("nav_changeEvent");

            Assert.IsType<EvtChoice>(Device.Current);
            Assert.Equal(("", false), (app.Prefs.GetString("evt", "?"), app.Prefs.GetBoolean("rememberEvt", true)));
        }

        [Fact]
        public async Task SignedInTheDrawerShowsTheUserInsteadOfTheLogin()
        {
            string mail = await Registered("Secret-1");
            OpenDrawer();
            Device.Stop();
            SaveLogin(mail, "Secret-1");
            app.Start();

            Device.Menu("Main");

            Assert.Equal("Zoe Ray", Text("textViewUserName"));
            Assert.Null(Device.Find("loginButton"));
            Device.Menu("nav_notif");
            Assert.IsType<NotifsFragment>(((Main)Device.Current).SelectedFragment);
            Assert.Equal(Device.Current.GetString(Resource.String.text_card_prompt_registration_notif), Text("error_view_title"));
        }

        // A saved layout may keep tiles of a race the event no longer has: the drawer's home shows its ranking tile with
        // no result, and that tile's button opens the live leaders of that race; its race tile is left out. A refresh
        // that gets no leaders shows the stored ones.
        [Fact]
        public async Task TheDrawersHomeShowsARankingTileOfARaceTheEventNoLongerHas()
        {
            Account account = await LogIn(premium: true);
            SaveHomeLayout(account, TilesOfARaceGone);

            OpenDrawer();
            string screen = Device.Screen();

            Assert.DoesNotContain("crash ", screen);
            Assert.DoesNotContain("raceTextView", screen);
            Assert.Contains("RankingTitleTextView TextView \" provisional results\"", screen);
            Assert.Contains("TextView \"No results available\"", screen);
            Device.Item("homeRecyclerView", 2, "MoreRankingButton");
            Assert.IsType<Leaders>(Device.Current);
            Assert.Equal("GONE", Device.Current.Intent.GetStringExtra("race"));

            // Back on a network that is up but reaches no server, the refresh gets no leaders: the stored ones stay.
            Device.Online = false;
            Plugin.Connectivity.CrossConnectivity.Current.IsConnected = true;
            Device.Back();
            Assert.Contains("TextView \"Emma Laurent - 103\"", Device.Screen());
        }

        // The home's search bar opens the runner search, whose own field searches again; a single match opens the runner.
        [Fact]
        public void TheDrawerHomesSearchListsTheMatchingRunnersAndASingleMatchOpensIt()
        {
            OpenDrawer();
            Device.Type("SearchEditText", "ar");

            Device.Enter("SearchEditText");

            Assert.IsType<SearchableActivity>(Device.Current);
            Assert.Equal(Live.Runners.Where(r => (r.First + " " + r.Last).Contains("ar", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.First + " " + r.Last + " - " + r.Bib), Column("runnerNameTextView"));
            Device.Type("search", "Laurent");
            Assert.IsType<RunnerInfos>(Device.Current);
            Assert.Equal(Live.Runners.Single(r => r.Last == "Laurent").Bib, Device.Current.Intent.GetIntExtra("doss", 0));
        }

        [Fact]
        public void ParticipantsListARacesRunnersOfACategoryAndARowOpensTheRunner()
        {
            List<Server.Runner> women = Ultra.Runners.Where(r => r.Sex == "F").OrderBy(r => r.Bib).ToList();
            OpenDrawer("nav_participants");

            Device.Item("raceSpinner", 1 + Live.Races.IndexOf(Ultra));
            Device.Item("catSpinner", 2);
            Assert.Contains("catSpinner Spinner \"Women\"", Device.Screen());
            Device.Tap("btnListRunners");

            Assert.Equal(women.Select(r => r.First + " " + r.Last + " - " + r.Bib), Column("runnerNameTextView"));
            Assert.Equal(women.Count + " runners", Text("tvNbRunners"));
            Assert.Null(Device.Find("llFilters"));
            Device.Item("rvListRunners", 0);
            Assert.IsType<RunnerInfos>(Device.Current);
            Assert.Equal(women[0].Bib, Device.Current.Intent.GetIntExtra("doss", 0));
        }

        // Without countries the filters show once every list has loaded, the country list last.
        [Fact]
        public void WithoutCountriesTheParticipantsFiltersShowWhenTheCountriesComeLast()
        {
            WithoutCountries(() =>
            {
                OpenDrawer("nav_participants");

                Assert.NotNull(Device.Find("llFilters"));
                Assert.Null(Device.Find("progressBarListRunners"));
            }, last: true);
        }

        // Off line with no category stored the filters cannot load; their button, shown through the menu, does nothing.
        [Fact]
        public void OffLineParticipantsFiltersThatCouldNotLoadLeaveTheScreenAsItIs()
        {
            OpenDrawer();
            Device.Online = false;
            Device.Menu("nav_participants");

            Device.Menu("buttonFilter");
            Device.Tap("btnListRunners");

            Assert.DoesNotMatch("(?m)^crash ", Device.Screen());
            Assert.NotNull(Device.Find("llLoadingError"));
        }

        [Fact]
        public void APrivateListOfParticipantsIsShownAsSuch()
        {
            app.Start();
            Device.Tap("evtChoiceHistoButton");
            Device.Item("rvEvts", 0);
            Device.Dialog("positive");
            Device.Menu("Main");
            Device.Menu("nav_participants");
            Device.Item("catSpinner", 3); // after the mixed scratch the list does not offer

            Device.Tap("btnListRunners");

            Assert.Equal("Scratch Senior Hommes", ((ListRunners)Device.Current).SupportActionBar.Subtitle);
            Assert.NotNull(Device.Find("llPrivateList"));
            Assert.Null(Device.Find("llListRunners"));
            Assert.Null(Device.Find("llFilters"));
        }

        [Fact]
        public void TheItraRankingListsARacesFavouritesOfACategoryByRatingAndARowOpensTheRunner()
        {
            List<Server.Runner> women = Ultra.Runners.Where(r => r.Sex == "F" && r.Palm?.Cote != null).OrderByDescending(r => r.Palm.Cote).ToList();
            OpenDrawer("nav_ranking");

            Device.Item("raceSpinner", Live.Races.IndexOf(Ultra));
            Device.Item("catSpinner", 2);
            Device.Tap("btnConfirmation");

            Assert.Equal(women.Select(r => r.First + " " + r.Last + " - " + r.Bib), Column("runnerNameTextView"));
            Assert.Equal(women.Select(r => r.Palm.Cote + ""), Column("itraCotationTextView"));
            Device.Item("rvItraFavs", 0);
            Assert.IsType<RunnerInfos>(Device.Current);
            Assert.Equal(women[0].Bib, Device.Current.Intent.GetIntExtra("doss", 0));
        }

        // A race without rated runners, chosen after one with, says so and no longer lists the first one's.
        [Fact]
        public void TheItraRankingOfARaceWithoutRatedRunnersHidesThePreviousList()
        {
            OpenDrawer("nav_ranking");
            Device.Item("raceSpinner", Live.Races.IndexOf(Ultra));
            Device.Tap("btnConfirmation");
            Assert.NotEmpty(Column("runnerNameTextView"));

            Device.Menu("tbSetFilters");
            Device.Item("raceSpinner", Live.Races.FindIndex(r => r.Id == "TRAIL"));
            Device.Tap("btnConfirmation");

            Assert.NotNull(Device.Find("llErrorNoResults"));
            Assert.Empty(Column("runnerNameTextView"));
        }

        // Each point's passage as the table shows it: day and time, or "-".
        static string Cell(Server.Runner runner, Pt pt)
        {
            return runner.PassTime(pt) is DateTime t ? t.ToString("ddd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "-";
        }

        // The table of the runners of the race and category with bibs in the range, one row of passages each; off line the
        // one the last online load stored.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RaceProgressShowsTheRunnersOfTheRangeByPointAndABibOpensTheRunner(bool online)
        {
            List<Server.Runner> runners = Ultra.Runners.Where(r => r.Bib >= 102 && r.Bib <= 104).OrderBy(r => r.Bib).ToList();
            OpenDrawer("nav_race_progress");
            if (!online)
            {
                Device.Type("tvFrom", "102");
                Device.Type("tvTo", "104");
                Device.Tap("btnShowProgress");
                Device.Dialog("positive");
                Device.Back();
                Device.Online = false;
                Device.Menu("nav_race_progress");
            }

            Device.Item("raceSpinner", Live.Races.IndexOf(Ultra));
            Device.Type("tvFrom", "102");
            Device.Type("tvTo", "104");
            Device.Tap("btnShowProgress");
            if (online)
                Device.Dialog("positive");

            Assert.Equal(runners.Select(r => r.Bib + ""), Column("tvCLT"));
            Assert.Equal(runners.Select(r => r.Last), Column("tvLastName"));
            ViewGroup rows = (ViewGroup)Device.Find("rvProgress");
            Assert.Equal(runners.Select(r => string.Join(" | ", Ultra.Pts.Select(p => Cell(r, p)))),
                Enumerable.Range(0, rows.ChildCount).Select(i => (ViewGroup)rows.GetChildAt(i).FindViewById(Resource.Id.llPts))
                    .Select(cells => string.Join(" | ", Enumerable.Range(0, cells.ChildCount).Select(c => ((TextView)cells.GetChildAt(c)).Text))));
            // Shown again from the filters, the header keeps one label per point.
            Device.Menu("filtersToggle");
            Device.Tap("btnShowProgress");
            Assert.Equal(Ultra.Pts.Count, ((ViewGroup)Device.Find("llPtsLabel")).ChildCount);
            Device.Tap("tvCLT");
            Assert.IsType<RunnerInfos>(Device.Current);
            Assert.Equal(runners[0].Bib, Device.Current.Intent.GetIntExtra("doss", 0));

            // A range without runners says so: no such progress on line, the loading error off line.
            Device.Back();
            Device.Menu("filtersToggle");
            Device.Type("tvFrom", "9000");
            Device.Type("tvTo", "9001");
            Device.Tap("btnShowProgress");
            Assert.NotNull(Device.Find(online ? "llErrorNoProgress" : "llLoadingError"));
            Assert.Null(Device.Find("pbrProgress"));
        }
    }
}
