using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Support.V4.View;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The course map and profiles, the supporters' roadbook and the transport search, through the app's own screens on
    // the Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class RoadbookTests : AppTest
    {
        public RoadbookTests(ServerFixture fixture) : base(fixture)
        {
        }

        static MainEvtActivity Main => Assert.IsType<MainEvtActivity>(Device.Current);

        // The live event chosen in the list; the second visit finds the races and points the roadbook entry needs.
        void OpenLive(Action beforeSecondStart = null, params int[] favourites)
        {
            foreach (int bib in favourites)
                TestStore.Database.InsertFav(new Favorite(null, Live.Id, Live.Year, bib));
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Stop();
            beforeSecondStart?.Invoke();
            app.Start();
        }

        // The menu is built while the event's points are stored again and may read them half written, which hides the
        // roadbook entry: the app is started again then.
        void OpenRoadbook()
        {
            for (int i = 0; ; i++)
                try
                {
                    Device.Menu("Roadbook");
                    return;
                }
                catch (ArgumentException) when (i < 2)
                {
                    Device.Stop();
                    app.Start();
                }
        }

        static List<string> Texts(string id) => Device.Screen().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(id + " TextView \""))
            .Select(l => l.Substring(id.Length + 11).TrimEnd('"')).ToList();

        // The roadbook point of the race whose name is shown at that row of the list.
        static void OpenPoint(string race, string name)
        {
            List<string> rows = Device.Screen().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("headerTV ") || l.StartsWith("pointNameTV ")).ToList();
            int header = rows.IndexOf("headerTV TextView \"" + race + "\"");
            Device.Item("recyclerview", rows.FindIndex(header, r => r == "pointNameTV TextView \"" + name + "\""));
        }

        // Picks a day and a time in the pickers the button opens.
        static void Pick(string button, DateTime at)
        {
            Device.Tap(button);
            Device.Type("dialog", at.ToString("yyyy-MM-dd"));
            Device.Dialog("positive");
            Device.Type("dialog", at.ToString("HH:mm"));
            Device.Dialog("positive");
        }

        static string Shown(DateTime at) => at.ToShortDateString() + " " + at.ToShortTimeString();

        DateTime DayAfterStart(int hour) => Live.StartTime.Date.AddDays(1).AddHours(hour);

        [Fact]
        public void ARaceTilesRoutesShowTheEventsMapWithAProfileTabPerRace()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Assert.Equal("https://race-tracking.example/live/alpitrail/app_profile_graph.php?race=ULTRA", ((WebView)Device.Find("profileWebView")).Url);
            Assert.Null(Device.Find("profileProgressBar"));
            Assert.Null(Device.Find("errorLoadProfileLinearLayout"));

            Device.Tap("routesButton");

            RoutesFragment routes = Assert.IsType<RoutesFragment>(Main.presentedFragment);
            Assert.Equal("https://maps.example/app_maps_droid_v2.php?evt=alpitrail&year=" + Live.Year + "&lg=en", routes.Browser.Url);
            ViewGroup tabs = (ViewGroup)Device.Find("tab_layout");
            Assert.Equal(Live.Races.Select(r => r.Title), Enumerable.Range(0, tabs.ChildCount).Select(i => ((TextView)tabs.GetChildAt(i)).Text));
            Assert.Equal(0, routes.TabLayout.SelectedTabPosition);
            Assert.NotNull(Device.Find("ivProfil"));
            Assert.Null(Device.Find("ll_error"));

            Device.Item("tab_layout", 1);

            Assert.Equal(1, ((ViewPager)Device.Find("vp_profils")).CurrentItem);
            Assert.Equal("zoomToPoly('TRAIL')", routes.Browser.LastScript);
        }

        // A runner's sheet opens the map on the race and point the runner passed last.
        [Fact]
        public void TheRunnersRoutesSelectTheLastPointPassedOnTheMap()
        {
            Server.Runner r = Live.Runner(105);
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Search");
            Device.Type("searchView_searchBar", r.Bib.ToString());
            Device.Tap("searchView_validSearchButton");

            Device.Tap("routesButton");

            RoutesFragment routes = Assert.IsType<RoutesFragment>(Main.presentedFragment);
            Assert.Equal("setTimeout(selectPt('ULTRA', '" + r.LastPt.Id + "'), 30000);", routes.Browser.LastScript);
            // On course, the profile marks the runner's predicted km (in tenths).
            Assert.EndsWith("&km=" + (int)((float)r.Expected().Keys.First().Km * 10) + "&rc=ULTRA", routes.Browser.Url);
        }

        // The drawer's course map, an activity of its own, gets the same profile tabs from its page.
        [Fact]
        public void TheDrawersCourseMapShowsAProfileTabPerRaceToo()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Main");

            Device.Menu("nav_routes");

            Assert.Equal("https://trailmaps.example/app_maps_droid.php?evt=alpitrail&year=" + Live.Year + "&lg=en", Assert.IsType<Routes>(Device.Current).Browser.Url);
            Assert.Equal(Live.Races.Count, ((ViewGroup)Device.Find("tabs")).ChildCount);
            Assert.NotNull(Device.Find("ivProfil"));
        }

        // Off line neither the profile nor the map page loads: each shows its error layout instead.
        [Fact]
        public void OffLineTheProfileAndTheMapShowTheirErrorLayouts()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Stop();
            Device.Online = false;
            app.Start();
            Assert.NotNull(Device.Find("errorLoadProfileLinearLayout"));
            Assert.Null(Device.Find("profileWebView"));

            Device.Tap("routesButton");

            Assert.NotNull(Device.Find("ll_error"));
            Assert.Null(Device.Find("ll_routes"));
            Assert.Null(Device.Find("ll_profils"));
        }

        // The meeting points of the races under way, by race and distance; the filters show every point, or some races.
        [Fact]
        public void TheRoadbookListsTheMeetingPointsByRaceAndItsFiltersWidenOrNarrowIt()
        {
            OpenLive();

            OpenRoadbook();

            Assert.Equal(Live.Races.Select(r => r.Title), Texts("headerTV"));
            Assert.Equal(Live.Races.SelectMany(r => r.Pts.Where(p => p.Meet == 1).Select(p => p.N)), Texts("pointNameTV"));
            Assert.Contains("distTV TextView \"41.2km\"", Device.Screen());

            Device.Tap("filterMeetpointsIB");
            Device.Item("dialog", 1);
            Device.Dialog("positive");
            Assert.Equal(Live.Races.SelectMany(r => r.Pts.Select(p => p.N)), Texts("pointNameTV"));

            Device.Tap("filterIB");
            Device.Item("dialog", 0);
            Device.Dialog("positive");
            Assert.Equal(new[] { "Trail 42 km" }, Texts("headerTV"));
        }

        // A point's details: distance, climb, assistance, services, access, the favourites of its race and their
        // estimates.
        [Fact]
        public void APointShowsItsServicesAccessAndTheFavouritesOfItsRaceWithTheirEstimates()
        {
            Pt pt = Live.Races[0].Pts.Single(p => p.N == "Saint-Roc");
            Server.Runner r = Live.Runner(105);
            OpenLive(null, 105, 201);
            OpenRoadbook();

            OpenPoint("Ultra 110 km", "Saint-Roc");

            Assert.IsType<RoadbookPointDetailsActivity>(Device.Current);
            Assert.Equal(("Ultra 110 km", "Saint-Roc", "62 km 3700m+", "Assistance allowed"), (Text("tvRaceSelected"), Text("roadbook_point_name_TV"), Text("roadbook_params_distdeniv_TV"), Text("authorized_assitance")));
            Assert.Equal(5, ((ViewGroup)Device.Find("roadbook_point_services_LL")).ChildCount);
            Assert.Equal(4, ((ViewGroup)Device.Find("accesspictos_LL")).ChildCount);
            Assert.Equal(new[] { "105 - " + r.First + " " + r.Last }, Texts("favTV"));
            RunnerEstimate estimate = TestStore.Database.GetRunnerEstimates(Live.Id, "ULTRA", pt.Id).Single(e => e.Bib == "105");
            Assert.Equal(Data.TimeText(r.RaceData.StartTime + r.Expected()[pt]), estimate.Time);
            Assert.Equal(new[] { estimate.Time }, Texts("etaTV"));
            // The presence window is proposed around the estimates of the favourites on course.
            Device.Tap("presence_SW");
            DateTime eta = DateTime.Parse(estimate.Time);
            Assert.Equal((Shown(eta.AddMinutes(-15)), Shown(eta.AddMinutes(15))), (Text("arrive_TV"), Text("leave_TV")));

            Device.Tap("see_on_map_BTN");
            Assert.StartsWith("opened android.intent.action.VIEW geo:45.874,6.951", Device.Screen());
        }

        // A favourite of the race added since the point was opened is listed by the refresh.
        [Fact]
        public void RefreshingAPointListsAFavouriteAddedSince()
        {
            OpenLive(null, 105);
            OpenRoadbook();
            OpenPoint("Ultra 110 km", "Saint-Roc");
            TestStore.Database.InsertFav(new Favorite(null, Live.Id, Live.Year, 108));

            Device.Tap("roadbook_point_favs_update_BTN");

            Assert.DoesNotContain("crash ", Device.Screen());
            Assert.Equal(new[] { "105 - Jonas Weber", "108 - Hugo Martin" }, Texts("favTV").OrderBy(t => t));
        }

        // With no estimate of a favourite still on course the window shows the empty legend: a presence is saved once
        // both times are picked.
        [Fact]
        public void APresenceWithoutEstimatesIsSavedOnceItsTimesArePicked()
        {
            DateTime arrive = DayAfterStart(18), leave = DayAfterStart(19);
            OpenLive(null, 106);
            OpenRoadbook();
            OpenPoint("Ultra 110 km", "Saint-Roc");
            Device.Tap("presence_SW");
            Assert.Equal(("--:--", "--:--"), (Text("arrive_TV"), Text("leave_TV")));

            Device.Tap("presence_save_BTN");

            Assert.DoesNotContain("crash ", Device.Screen());
            Assert.Null(TestStore.Database.GetRoadbookPresence("alpitrail_ULTRA_4_" + Live.Year));
            Pick("setArriveTime_BTN", arrive);
            Pick("setLeaveTime_BTN", leave);
            Device.Tap("presence_save_BTN");
            RoadbookPresence presence = TestStore.Database.GetRoadbookPresence("alpitrail_ULTRA_4_" + Live.Year);
            Assert.Equal((arrive, leave), (presence.ArrivalTime, presence.DepartureTime));
        }

        // Presence marked at a point is kept and shown again; a premium user's own roadbook then lists it with the
        // favourites of its race, and opens the point.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task APresenceMarkedAtAPointIsKeptAndAPremiumUsersRoadbookListsIt(bool premium)
        {
            DateTime arrive = DayAfterStart(18).AddMinutes(30), leave = DayAfterStart(20);
            string mail = await Registered("Secret-1");
            lock (Data.Lock)
                Data.AccountByMail(mail).FavsOf(Live).Add(105);
            OpenLive(() =>
            {
                SaveLogin(mail, "Secret-1");
                if (premium)
                    InAppBillingImplementation.AddPurchase(new InAppBillingPurchase { Id = "GPA.1", ProductId = "premium_alpitrail", PurchaseToken = Guid.NewGuid().ToString("N"), TransactionDateUtc = DateTime.UtcNow });
            });
            OpenRoadbook();
            OpenPoint("Ultra 110 km", "Saint-Roc");

            Device.Tap("presence_SW");
            Pick("setArriveTime_BTN", arrive);
            Pick("setLeaveTime_BTN", leave);
            Device.Tap("presence_save_BTN");

            RoadbookPresence presence = TestStore.Database.GetRoadbookPresence("alpitrail_ULTRA_4_" + Live.Year);
            Assert.Equal((arrive, leave), (presence.ArrivalTime, presence.DepartureTime));
            Assert.Null(Device.Find("presence_save_BTN"));
            Device.Back();
            if (!premium)
            {
                Assert.Throws<ArgumentException>(() => Device.Menu("MyRoadbook"));
                return;
            }

            Device.Menu("MyRoadbook");

            Assert.IsType<MyRoadbookDetailsFragment>(Main.presentedFragment);
            Assert.Equal(("Saint-Roc", "Ultra 110 km", Shown(arrive) + " - " + Shown(leave)), (Text("my_roadbook_point_TV"), Text("my_roadbook_race_TV"), Text("my_roadbook_times_TV")));
            Assert.Equal(new[] { "105 - Jonas Weber" }, Texts("favTV"));
            Device.Item("my_roadbook_LL", 0);
            Assert.Contains("presence_SW Switch [x]", Device.Screen());
            Assert.Equal((Shown(arrive), Shown(leave)), (Text("arrive_TV"), Text("leave_TV")));
        }

        // The itineraries of the stored plan between two towns, arriving before the time chosen.
        [Fact]
        public void ChoosingTwoStopsAndAnArrivalTimeGivesTheItinerariesOfThePlan()
        {
            DateTime day = DayAfterStart(0);
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Transports");

            Device.Tap("StartET");
            Assert.Equal(new[] { "Lac Vert", "Refuge du Lac", "Saint-Roc", "Valmont" }, Device.Screen().Split('\n').Where(l => l.StartsWith("  [")).Select(l => l.Split('"')[1]));
            Device.Item("dialog", 3);
            Device.Dialog("positive");
            Device.Tap("StopET");
            Device.Item("dialog", 1);
            Device.Dialog("positive");
            Pick("ArriveBeforeET", day.AddHours(20));
            Device.Tap("CalculBtn");

            Assert.Equal(new[] { Shown(day.AddHours(18)) }, Texts("itemTransDebut"));
            Assert.Equal("105 min", Text("travelTime"));
            Device.Tap("ExpandLess");
            Assert.Equal(new[] { "Gare", "Place de l'Église" }, Texts("itemLine"));
            Assert.Equal(new[] { "Place de l'Église", "Parking du refuge" }, Texts("itemLineArrived"));
            Assert.Equal(new[] { day.AddHours(18).ToShortTimeString(), day.AddHours(19).ToShortTimeString() }, Texts("itemStart"));
            Assert.Equal(new[] { day.AddHours(18).AddMinutes(50).ToShortTimeString(), day.AddHours(19).AddMinutes(45).ToShortTimeString() }, Texts("itemArrived"));
            Assert.Single(Texts("resaTransport"));
        }

        // A search needs both stops, finds nothing where no trip joins them, and off line needs the plan stored before.
        [Theory]
        [InlineData(true, -1, -1, "EmptyStop")]
        [InlineData(true, 1, 3, "NoResultsLL")]
        [InlineData(false, -1, -1, "NoInternetLL")]
        public void ASearchWithoutBothStopsOrATripJoiningThemOrThePlanSaysSo(bool online, int from, int to, string shown)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Online = online;
            Device.Menu("Transports");

            foreach (var (field, stop) in new[] { ("StartET", from), ("StopET", to) }.Where(f => f.Item2 >= 0))
            {
                Device.Tap(field);
                Device.Item("dialog", stop);
                Device.Dialog("positive");
            }
            if (online)
                Device.Tap("CalculBtn");

            Assert.NotNull(Device.Find(shown));
            Assert.Null(Device.Find("resultsLL"));
        }

        // From a point where the user will be, the transport screen opens on the point's stop (known once the transport
        // screen has loaded the plan) and arrival time.
        [Fact]
        public void APointsTransportButtonOpensTransportsOnItsStopAndArrivalTime()
        {
            DateTime arrive = DayAfterStart(18).AddMinutes(30);
            OpenLive(null, 105);
            Device.Menu("Transports");
            OpenRoadbook();
            OpenPoint("Ultra 110 km", "Saint-Roc");
            Device.Tap("presence_SW");
            Pick("setArriveTime_BTN", arrive);
            Pick("setLeaveTime_BTN", arrive.AddHours(1));

            Device.Tap("transport_BTN");
            Device.Dialog("positive");

            Assert.IsType<TransportFragment>(Main.presentedFragment);
            Assert.Equal((Shown(arrive), "Saint-Roc", ""), (Text("ArriveBeforeET"), Text("StopET"), Text("StartET")));
        }
    }
}
