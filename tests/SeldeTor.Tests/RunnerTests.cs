/*
 * Drives the runner search, the runner's sheet and its favourite menu through Device calls, then
 * checks what is shown against the server-side data of the Live event. Most tests go through
 * Search, which leaves the app on either a result list or, for a single match, that runner's
 * sheet. Views are then read by id, or taken from the text dump that Device.Screen returns. Tests
 * that change the server's shared runner data do it under Data.Lock and put it back in a finally
 * block, so later tests in the "Server" collection see the usual data. Favourite tests compare the
 * phone's stored favourites (LocalFavs) with the account's favourites on the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Views;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Searching a runner, the runner's sheet and its favourite menu, through the app's own screens on the Android
    // stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class RunnerTests : AppTest
    {
        /// <summary>
        /// xUnit passes in the collection's shared ServerFixture because of the
        /// [Collection("Server")] attribute; the constructor only forwards it to the base.
        /// </summary>
        public RunnerTests(ServerFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// A missing id or a view of another type makes this throw and fail the test, rather than
        /// return an empty text.
        /// </summary>
        static string Info(string id) => ((InfoWithTitleView)Device.Find(id)).Info;

        // Starts the app on the live event and searches from the menu's search screen.
        void Search(string query)
        {
            app.Start();
            // Choosing an event has to come first, because the Search entry is in that event's
            // menu.
            Device.Item("rvEvts", 0);
            Device.Menu("Search");
            Device.Type("searchView_searchBar", query);
            Device.Tap("searchView_validSearchButton");
        }

        /// <summary>
        /// Reads the favourites stored on the phone for the live event and year, and keeps only
        /// their bibs in stored order. A guest passes a null account id.
        /// </summary>
        List<int> LocalFavs(Account account) => TestStore.Database.GetFavs(Live.Id, Live.Year, account?.Id).Select(f => f.Bib).ToList();

        [Fact]
        public void SearchingByNameListsTheRunnersAndARowOpensItsSheet()
        {
            Search("ar");

            // Computes the expected matches independently: each runner whose "First Last" contains
            // "ar", ignoring case, kept in Live.Runners order. The test takes the app's rows to be
            // in that same order, so found[1] is the second row; with fewer than two matches this
            // throws.
            List<Server.Runner> found = Live.Runners.Where(r => (r.First + " " + r.Last).Contains("ar", StringComparison.OrdinalIgnoreCase)).ToList();
            Assert.Equal(found.Count, ((ViewGroup)Device.Find("searchRview")).ChildCount);
            // Each row reads "First Last - Bib", taken here from the second match.
            Assert.Contains("runnerNameTextView TextView \"" + found[1].First + " " + found[1].Last + " - " + found[1].Bib + "\"", Device.Screen());

            Device.Item("searchRview", 1);

            // Tapping row 1 must open the sheet of that same runner, whose Doss holds the bib.
            Assert.Equal(found[1].Bib, Assert.IsType<RunnerInfos>(Device.Current).Doss);
            // The race code "ULTRA" maps to the 110 km title, and any other code to the 42 km one.
            Assert.Equal(found[1].Race == "ULTRA" ? "Ultra 110 km" : "Trail 42 km", Text("raceTextView"));
        }

        // A bib finds one runner and opens the sheet; no match shows "not found" on line and the loading error off line.
        [Theory]
        [InlineData("101", true, null)]
        [InlineData("Zzz", true, "searchView_ll_findError")]
        [InlineData("Bernard", false, "searchView_ll_loadingError")]
        public void ASearchOpensTheOnlyRunnerOrShowsItsEmptyState(string query, bool online, string state)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Search");
            // Going off line only after the start and the event choice lets those load normally,
            // so only the search itself runs without a connection.
            Device.Online = online;
            Device.Type("searchView_searchBar", query);

            Device.Tap("searchView_validSearchButton");

            // A null state stands for the single-match case: the app skips the list and opens bib
            // 101's sheet directly.
            if (state == null)
                Assert.Equal(101, Assert.IsType<RunnerInfos>(Device.Current).Doss);
            else
            {
                // In an empty state the state view takes the place of the result list, so the list
                // must be absent.
                Assert.NotNull(Device.Find(state));
                Assert.Null(Device.Find("searchRview"));
            }
        }

        [Fact]
        public void TheSheetShowsStateRankPassagesPredictionsItraVideosAndShareLink()
        {
            Server.Runner r = Live.Runner(101);
            // next is the point after the last one passed. If the runner had already passed the
            // final point, IndexOf + 1 would run off the list and throw, so runner 101 has to be
            // mid-race.
            Pt last = r.LastPt, next = r.RaceData.Pts[r.RaceData.Pts.IndexOf(last) + 1];

            // The search relies on this last name matching runner 101 alone, so the sheet opens
            // directly.
            Search(r.Last);

            Assert.Contains("toolbar Toolbar \"" + r.First + " " + r.Last + "\"", Device.Screen());
            Assert.Equal("Racing", Text("runnerStatusTextView"));
            Assert.Equal(r.Rank() + "°", Info("rankingInfoWithTitleView"));
            // A runner on course: the running time is counted from the start up to now, on the event's clock whatever
            // the phone's time zone.
            int[] shown = Info("runningTimeInfoWithTitleView").Split(':').Select(int.Parse).ToArray();
            // Allows a minute either way. For example, with a 06:00:00 start and Live.Now at
            // 15:20:30, the expected time is 9:20:30; a shown 9:20:12 is 18 s off and passes.
            Assert.InRange((new TimeSpan(shown[0], shown[1], shown[2]) - (Live.Now - r.RaceData.StartTime)).TotalSeconds, -60, 60);
            // The race shows paces: the last point's km over the time there (85.3 km in 9:20:12, about 6'34"/km).
            string[] pace = Info("speedInfoWithTitleView").Split('\'', '"');
            // A pace of 6'34" splits on the quote marks into "6", "34" and "", giving 6*60+34 =
            // 394 s/km. 9:20:12 is 33612 s, and 33612 / 85.3 ≈ 394.05, so the difference of about
            // -0.05 lies within ±2.
            Assert.InRange(int.Parse(pace[0]) * 60 + int.Parse(pace[1]) - r.Elapsed(last).Value.TotalSeconds / last.Km, -2, 2);
            // The tuples check point name and time together. The invariant culture keeps the day
            // abbreviation the same whatever the culture of the test machine.
            Assert.Equal((last.N, r.PassTime(last).Value.ToString("ddd HH:mm:ss", CultureInfo.InvariantCulture)), (Text("lastPointTextView"), Text("lastTimeTextView")));
            // The predicted time at the next point is the start plus that point's offset from
            // Expected(), shown to the minute.
            Assert.Equal((next.N, (r.RaceData.StartTime + r.Expected()[next]).ToString("ddd HH:mm", CultureInfo.InvariantCulture)), (Text("nextPointTextView"), Text("nextTimeTextView")));

            // On the passages tab, each course point gets one grid child, and the elapsed time at
            // the last point appears in ElapsedText's format.
            Device.Item("tabLayout", 1);
            Assert.Equal(r.RaceData.Pts.Count, ((ViewGroup)Device.Find("gvPoints")).ChildCount);
            Assert.Contains("tps TextView \"" + Server.Runner.ElapsedText(r.Elapsed(last).Value) + "\"", Device.Screen());

            Device.Item("tabLayout", 3);
            // On the ITRA tab the last name is followed by the ITRA score in brackets, with one
            // list row per ITRA result.
            Assert.Contains("lastName TextView \"" + r.Last + " (" + r.Palm.Cote + ")\"", Device.Screen());
            Assert.Equal(r.Palm.Res.Count, ((ViewGroup)Device.Find("recyclerViewPalm")).ChildCount);

            Device.Item("tabLayout", 4);
            // Maps each video's point id to its point name, in r.Videos order, and compares the
            // list with the title_textview lines in screen order. A line's text is what lies
            // between its first pair of double quotes.
            Assert.Equal(r.Videos.Select(id => r.RaceData.Pt(id).N), Device.Screen().Split('\n').Where(l => l.Contains("title_textview")).Select(l => l.Split('"')[1]));

            Device.Menu("menu_share");
            // Sharing opens a SEND intent whose text links to the event site with the bib as the
            // search term.
            Assert.StartsWith("opened android.intent.action.SEND \"Follow this runner live: https://" + Live.Url + "/coureur.php?rech=101\"\n", Device.Screen());
        }

        // Off line the videos tab asks to try again; back on line the retry lists the videos.
        [Fact]
        public void TheVideosTabOpenedOffLineListsTheVideosOnRetry()
        {
            Server.Runner r = Live.Runner(101);
            Search(r.Last);
            // The sheet is already loaded on line; only the videos tab is then opened without a
            // connection.
            Device.Online = false;

            Device.Item("tabLayout", 4);
            Assert.NotNull(Device.Find("errorView"));
            Assert.Null(Device.Find("videosSV"));
            Device.Online = true;
            // The retry only works once the device is back on line.
            Device.Tap("error_view_button_action");

            Assert.Null(Device.Find("errorView"));
            Assert.Equal(r.Videos.Select(id => r.RaceData.Pt(id).N), Device.Screen().Split('\n').Where(l => l.Contains("title_textview")).Select(l => l.Split('"')[1]));
        }

        [Fact]
        public void ARelaySheetNamesTheTeamAndListsItsMembersAndTheirItraRecords()
        {
            // Single throws unless exactly one past event exists; the relay runner is the first
            // one with a team name.
            Event past = Data.Events.Single(e => e.Histo);
            Server.Runner team = past.Runners.First(r => r.Team != null);
            app.Start();
            Device.Tap("evtChoiceHistoButton");
            Device.Item("rvEvts", 0);
            // Confirms the year dialog that opens when a past event is chosen.
            Device.Dialog("positive");
            Device.Menu("Search");
            Device.Type("searchView_searchBar", team.Team);
            Device.Tap("searchView_validSearchButton");

            // On a relay sheet, tab 2 shows the team.
            Device.Item("tabLayout", 2);

            string screen = Device.Screen();
            Assert.Contains("toolbar Toolbar \"" + team.Team + "\"", screen);
            Assert.Contains("- TextView \"" + team.Team + "\"", screen);
            // Takes the TextView lines that follow the teamMembersLinearLayout line, up to the
            // first other line. Their quoted texts must equal the members' names, in order.
            Assert.Equal(team.Members.Select(m => m.First + " " + m.Last), screen.Split('\n').SkipWhile(l => !l.Contains("teamMembersLinearLayout")).Skip(1).TakeWhile(l => l.Contains("- TextView")).Select(l => l.Split('"')[1]));
            Device.Item("tabLayout", 3);
            Assert.Contains("firstName TextView \"" + team.Members[0].First + "\"", Device.Screen());
        }

        [Fact]
        public void WithoutVideosInTheEventTheSheetHasNoVideosTab()
        {
            // Keeps each runner's own list by runner. The change below assigns new lists instead
            // of clearing the old ones, so these saved lists stay intact and can be put back.
            Dictionary<Server.Runner, List<int>> videos = Live.Runners.ToDictionary(r => r, r => r.Videos);
            lock (Data.Lock)
                Live.Runners.ForEach(r => r.Videos = new List<int>());
            try
            {
                // "Bernard" is the query that opens bib 101's sheet.
                Search("Bernard");

                string screen = Device.Screen();
                Assert.Contains("TextView \"ITRA\"", screen);
                // With no videos anywhere in the event, the ITRA tab stays while the Videos tab is
                // left out.
                Assert.DoesNotContain("TextView \"Videos\"", screen);
            }
            finally
            {
                lock (Data.Lock)
                    Live.Runners.ForEach(r => r.Videos = videos[r]);
            }
        }

        // A bib the event no longer knows leaves the sheet on its not-found state, whose retry loads it again.
        [Fact]
        public void ABibTheEventDoesNotKnowShowsTheNotFoundStateAndRetryLoadsIt()
        {
            // The sheet is opened while the runner still exists; only the later refresh finds it
            // missing.
            Search("Bernard");
            Server.Runner r = Live.Runner(101);
            // Reinserting at the same index keeps the runner order that other tests rely on.
            int index = Live.Runners.IndexOf(r);
            lock (Data.Lock)
                Live.Runners.Remove(r);
            try
            {
                Device.Menu("menu_refresh");

                Assert.NotNull(Device.Find("btnLoadError"));
                Assert.Null(Device.Find("tabLayout"));
                Assert.Null(Device.Find("vpRunner"));
            }
            finally
            {
                lock (Data.Lock)
                    Live.Runners.Insert(index, r);
            }

            // The retry runs after the finally block, so the runner is back on the server.
            Device.Tap("btnLoadError");

            Assert.Null(Device.Find("btnLoadError"));
            Assert.Equal("Racing", Text("runnerStatusTextView"));
        }

        // A guest's favourite is kept on the phone only; a logged-in user's also on the server.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task TheSheetsMenuAddsAndRemovesAFavourite(bool logged)
        {
            // A guest has no account, so the server-side checks below run only when logged in.
            Account account = logged ? await LogIn() : null;
            Search("Bernard");

            Device.Menu("menu_addFav");

            Assert.Contains("menu menu_rmFav", Device.Screen());
            // Adding the favourite must store it on the phone in every case.
            Assert.Equal(new[] { 101 }, LocalFavs(account));
            if (logged)
                Assert.Equal(new[] { 101 }, account.FavsOf(Live));

            Device.Menu("menu_rmFav");

            Assert.Contains("menu menu_addFav", Device.Screen());
            Assert.Empty(LocalFavs(account));
            if (logged)
                Assert.Empty(account.FavsOf(Live));
        }

        // Ten favourites are the most for a guest or a user without premium; a premium user may have thirty.
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public async Task TheFavouriteLimitRefusesAnEleventhUnlessPremium(bool logged, bool premium)
        {
            Account account = logged ? await LogIn(premium) : null;
            // Inserts ten other bibs straight into the phone's database, so the server knows none
            // of them. The limit therefore comes from the local count, and this needs at least ten
            // runners besides 101.
            foreach (int bib in Live.Runners.Select(r => r.Bib).Where(b => b != 101).Take(10))
                TestStore.Database.InsertFav(new Favorite(account?.Id, Live.Id, Live.Year, bib));
            Search("Bernard");

            Device.Menu("menu_addFav");

            string screen = Device.Screen();
            if (premium)
                Assert.Contains(101, LocalFavs(account));
            else
            {
                Assert.Contains("snackbar \"You have reached the maximum number of favourites\"", screen);
                Assert.Contains("menu menu_addFav", screen);
                Assert.DoesNotContain(101, LocalFavs(account));
            }
            // Only a premium user's eleventh favourite reaches the server. For a guest, the null
            // account gives false, which matches premium being false in that row.
            Assert.Equal(premium, account?.FavsOf(Live).Contains(101) ?? false);
        }
    }
}
