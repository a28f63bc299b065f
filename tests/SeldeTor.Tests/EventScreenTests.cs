using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Host;
using Android.Views;
using Android.Widget;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The event screen (MainEvtActivity): its home tiles, the race summary, the sliding-panel menu and the way back to
    // the event list, through the app's own screens on the Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class EventScreenTests : AppTest
    {
        public EventScreenTests(ServerFixture fixture) : base(fixture)
        {
        }

        // The live event's home, chosen in the event list.
        void OpenLive()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Assert.IsType<MainEvtActivity>(Device.Current);
        }

        // Runs the steps with a third race on the live event, starting three and a half hours from now.
        void WithRaceStartingLater(Action steps)
        {
            Server.Race later = new Server.Race { Id = "MINI", Title = "Mini 15 km", Infos = "15 km / 600 m D+", Color = "#2E7D32", StartCity = "Valmont",
                TimeZone = "Europe/Paris", Pace = 7, Pts = new List<Pt>(), Evt = Live, StartAfter = (Live.Now - Live.StartTime).TotalHours + 3.5 };
            lock (Data.Lock)
                Live.Races.Add(later);
            try
            {
                steps();
            }
            finally
            {
                lock (Data.Lock)
                    Live.Races.Remove(later);
            }
        }

        // A registered user the next start logs in again; with a purchase the start restores it and the user is premium.
        async Task<Account> SignedIn(bool premium)
        {
            string mail = await Registered("Secret-1");
            OpenLive();
            Device.Stop();
            SaveLogin(mail, "Secret-1");
            if (premium)
                InAppBillingImplementation.AddPurchase(new InAppBillingPurchase { Id = "GPA.1", ProductId = "premium_alpitrail", PurchaseToken = Guid.NewGuid().ToString("N"), TransactionDateUtc = DateTime.UtcNow });
            return Data.AccountByMail(mail);
        }

        // The destinations of the panel's entries, in order.
        static List<string> Entries()
        {
            LinearLayout panel = Device.Current.FindViewById<LinearLayout>(Resource.Id.elements_ll);
            List<string> entries = new List<string>();
            for (int i = 0; i < panel.ChildCount; i++)
                foreach (int id in new[] { Resource.Id.menu_leftItem, Resource.Id.menu_rightItem })
                    if (panel.GetChildAt(i).FindViewById(id) is RelativeLayout tile && tile.Visibility == ViewStates.Visible)
                        entries.Add(tile.FindViewById<TextView>(Resource.Id.menu_item_destination).Text);
            return entries;
        }

        // Taps the tile of the race with this title.
        static void TapRaceTile(string title)
        {
            ViewGroup tiles = Device.Current.FindViewById<ViewGroup>(Resource.Id.home_fragment_tile_container);
            Device.Item("home_fragment_tile_container", Enumerable.Range(0, tiles.ChildCount)
                .First(i => tiles.GetChildAt(i) is RaceTileView tile && tile.FindViewById<TextView>(Resource.Id.raceTextView).Text == title));
        }

        // Users who are not premium get the banner after the third race tile: it asks them to log in, or to subscribe.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task TheHomeShowsEachRaceWithItsStateThenThePremiumBannerTheFavouritesAndThePartner(bool signedIn)
        {
            if (signedIn)
                await SignedIn(false);
            WithRaceStartingLater(() =>
            {
                if (signedIn)
                    app.Start();
                else
                    OpenLive();
                string screen = Device.Screen();

                Assert.Matches("title_textview TextView \"Race running : 1\\d hours.*\"\n        raceTextView TextView \"Ultra 110 km\"\n.*\n        raceStartTextView TextView \"Valmont at ", screen);
                Assert.Contains("title_textview TextView \"Race starts in : 3 hours and ", screen);
                Assert.Contains("rankButton Button \"See ranking\"", screen);
                Assert.Equal("No favourite runners", Text("favsOverviewInfos_TextView"));
                Assert.NotNull(Device.Find("eventImg"));

                Device.Tap("show_all_race_btn");
                Assert.IsType(signedIn ? typeof(PremiumSubscriptionActivity) : typeof(LoginActivity), Device.Current);
                Device.Back();

                Device.Tap("rankButton");
                Assert.IsType<Leaders>(Device.Current);
                Assert.Equal("ULTRA", Device.Current.Intent.GetStringExtra("race"));
            });
        }

        [Fact]
        public async Task APremiumHomeShowsItsRankingAndRunnerTilesNoBannerAndTheEditAndAccountButtons()
        {
            Account account = await SignedIn(true);
            account.FavsOf(Live).Add(103);
            SaveHomeLayout(account, "[{\"Type\":\"ranking\",\"Race\":\"ULTRA\",\"Category\":\"scratchF\",\"Position\":0},{\"Type\":\"fav\",\"Bib\":\"103\",\"Position\":1},{\"Type\":\"race\",\"RaceId\":\"all\",\"Position\":2}]");

            WithRaceStartingLater(() =>
            {
                app.Start();
                string screen = Device.Screen();

                Assert.Contains("rankingCategoryTextView TextView \"Women\"\n        rankingContentLinearLayout LinearLayout\n          - TextView \"1°\"\n          - TextView \"Emma Laurent - 103\"", screen);
                Assert.Contains("runnerNameTextView TextView \"Emma Laurent\"", screen);
                Assert.Contains("lastPointTextView TextView \"Saint-Roc\"", screen);
                // On course, her running time is counted from the start up to now, on the event's clock.
                int[] shown = ((InfoWithTitleView)Device.Find("runningTimeInfoWithTitleView")).Info.Split(':').Select(int.Parse).ToArray();
                Assert.InRange((new TimeSpan(shown[0], shown[1], shown[2]) - (Live.Now - Live.Runner(103).RaceData.StartTime)).TotalSeconds, -60, 60);
                Assert.Equal(3, Regex.Matches(screen, "raceStartTextView").Count);
                Assert.Null(Device.Find("show_all_race_btn"));
            });
            Device.Tap("moreRankingButton");
            Assert.Equal(("ULTRA", "scratchF"), (Device.Current.Intent.GetStringExtra("race"), Device.Current.Intent.GetStringExtra("category")));
            Assert.IsType<Leaders>(Device.Current);
            Device.Back();
            Device.Tap("edit_iv");
            Assert.IsType<EditHomeActivity>(Device.Current);
            Device.Back();
            Device.Tap("account_iv");
            Assert.IsType<AccountManagementActivity>(Device.Current);
        }

        // A saved layout may keep tiles of a race the event no longer has: its ranking tile has no leaders, and that
        // tile's button opens the leaders on their filters; its race tile is left out.
        [Fact]
        public async Task ARankingTileOfARaceTheEventNoLongerHasShowsNoLeadersAndOpensTheLeadersFilters()
        {
            Account account = await SignedIn(true);
            SaveHomeLayout(account, TilesOfARaceGone);

            app.Start();
            string screen = Device.Screen();

            Assert.DoesNotContain("crash ", screen);
            Assert.DoesNotContain("raceTextView", screen);
            Assert.Contains("rankingCategoryTextView TextView \"Women\"\n        rankingContentLinearLayout LinearLayout\n          - TextView \"1°\"\n          - TextView \"Emma Laurent - 103\"", screen);
            Assert.Contains("rankingCategoryTextView TextView \"SCRATCH\"\n        rankingContentLinearLayout LinearLayout\n          - TextView \"Started\"\n          - TextView \"Live\"", screen);
            Device.Item("home_fragment_tile_container", 2, "moreRankingButton");
            Assert.IsType<Leaders>(Device.Current);
            Assert.Null(Device.Current.Intent.GetStringExtra("race"));
        }

        // A refresh on a network that is up but reaches no server gets no leaders: the ranking tile keeps the stored ones.
        [Fact]
        public async Task ARefreshThatGetsNoLeadersShowsTheStoredRanking()
        {
            Account account = await SignedIn(true);
            SaveHomeLayout(account, "[{\"Type\":\"ranking\",\"Race\":\"ULTRA\",\"Category\":\"scratchF\",\"Position\":0}]");
            app.Start();
            Device.Online = false;
            Plugin.Connectivity.CrossConnectivity.Current.IsConnected = true;

            Device.Pull("home_fragment_swipe_refresh");

            Assert.Contains("rankingContentLinearLayout LinearLayout\n          - TextView \"1°\"\n          - TextView \"Emma Laurent - 103\"", Device.Screen());
        }

        [Fact]
        public void ARaceTileOpensItsSummaryWithTheLeadersOrTheCountdownBeforeTheStart()
        {
            WithRaceStartingLater(() =>
            {
                OpenLive();

                TapRaceTile("Ultra 110 km");

                string sheet = Device.Screen();
                Assert.Contains("dialog BottomSheetDialog\n  raceTitle TextView \"Ultra 110 km\"", sheet);
                Assert.Contains("overallDataLL LinearLayout\n      - TextView \"1°  \"\n      - TextView \"Lucas Bernard - 101\"", sheet);
                Assert.Contains("womenDataLL LinearLayout\n      - TextView \"1°  \"\n      - TextView \"Emma Laurent - 103\"", sheet);
                Assert.Null(Device.Find("timerLL"));
                Device.Back();

                TapRaceTile("Mini 15 km");

                Assert.Equal("Mini 15 km", Text("raceTitle"));
                Assert.Matches("^0Days 03:(29|30):\\d\\d$", Text("timerTV"));
                Assert.Null(Device.Find("overallLeadersLL"));
                Assert.Null(Device.Find("womenLeadersLL"));
            });
        }

        // The first visit builds the event's menu before its races and points are stored, so Results and Roadbook come
        // on the next visit; My roadbook needs premium and Settings a reload when logged in.
        [Fact]
        public void OpeningThePanelShowsTheEventsMenuAndAnEntryOpensItsScreen()
        {
            List<string> menu = Live.Menu.Select(e => e["Destination"]).Where(d => d != "MyRoadbook" && d != "Settings").ToList();
            OpenLive();
            Assert.Null(Device.Find("elements_ll"));

            Device.Tap("sliding_layout");

            Assert.Contains("menu_item_title TextView \"Home\"", Device.Screen());
            Assert.Equal(menu.Where(d => d != "Results" && d != "Roadbook"), Entries());
            Device.Menu("Search");
            Assert.IsType<SearchRunnerFragment>(((MainEvtActivity)Device.Current).presentedFragment);
            Assert.Null(Device.Find("elements_ll"));
            Device.Tap("signin_iv");
            Assert.IsType<LoginActivity>(Device.Current);

            Device.Stop();
            app.Start();
            Device.Tap("sliding_layout");
            Assert.Equal(menu, Entries());
        }

        // Reopened off line, the event has no stored menu and gets the bundled one, which leads back to the list too.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackToTheEventListForgetsTheEventAndOpensTheList(bool offline)
        {
            OpenLive();
            Device.Stop();
            Device.Online = !offline;
            app.Start();
            Assert.Equal("Ultra 110 km", Text("raceTextView"));

            if (offline)
                Device.Menu("BackToEvt");
            else
            {
                Device.Tap("sliding_layout");
                Device.Tap("back_to_list_btn");
            }

            Assert.IsType<EvtChoice>(Device.Current);
            Assert.Equal(("", false), (app.Prefs.GetString("evt", "?"), app.Prefs.GetBoolean("rememberEvt", true)));
            Device.Back();
            Assert.Null(Device.Current);
        }
    }
}
