/*
 * Calls the core's web-service managers directly against the fixture's server and checks both what
 * each call returns and what it wrote to the local database. Each test gets a fresh class
 * instance, and the constructor resets the shared test store, so every test starts with an empty
 * database. Edition turns one of the server's events into the core's Evt, Year derives the year
 * key the database uses from it, and NewAccount registers a fresh user so account tests never
 * clash. Tests that touch process-wide statics, the connectivity flag and the default HTTP proxy,
 * set them explicitly and restore the proxy afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity;
using SeldeTor;
using Xunit;

namespace SeldeTor.Tests
{
    // The core's web-service managers against the stand-in (stubs/Server, data in stubs/Server/data).
    [Collection("Server")]
    public class ManagerTests
    {
        /// <summary>
        /// Urls of the server's events used to pick an edition: the live one, an older edition of
        /// the same event, and a demo event.
        /// </summary>
        const string Live = "live.alpitrail.example", Past = "live.alpitrail.example/2025", Demo = "demo.alpitrail.example";
        const string BenMail = "ben.okoro@example.org", BenPassword = "d2c8f38a3783967c186f0ebc86d2d1f2f91ac80b"; // the SHA-1 hex the app sends for "Ridge-42"
        static SeldeTorDatabase Db => TestStore.Database;
        /// <summary>
        /// Gives access to the server's event data, so tests can read the expected values rather
        /// than repeat them.
        /// </summary>
        readonly ServerFixture fixture;

        public ManagerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance per test, so this clears the store before each test.
            TestStore.Reset();
        }

        Evt Edition(string url)
        {
            // First throws if no server event has this url; the Evt copies its id, name, url and
            // date.
            SeldeTor.Server.Event e = fixture.Server.Data.Events.First(x => x.Url == url);
            return new Evt(e.Id, e.Name, e.Url, e.Date);
        }

        /// <summary>
        /// Takes the part of the date before the first dash as the year; a date with no dash is
        /// parsed whole.
        /// </summary>
        static int Year(Evt evt) => int.Parse(evt.Date.Split('-')[0]);

        // A new account: its id, e-mail and password.
        static async Task<(string id, string mail, string password)> NewAccount(string first = "Zoe", string last = "Ray")
        {
            // A fresh mail from ten characters of a new Guid, so no run hits the already-exists
            // reply for an earlier account.
            string mail = "user" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";
            string json = await new LoginManager().Register(mail, "Secret-1", first, last, "1990-05-06", "en", "+33600000000");
            // Register answers with JSON text; the new account's id is read from its idUser field.
            return ((string)Newtonsoft.Json.Linq.JObject.Parse(json)["idUser"], mail, "Secret-1");
        }

        // EvtManager

        [Fact]
        public async Task EventPointsAreStoredWithServicesAndAccess()
        {
            Evt live = Edition(Live);
            List<EvtPoint> points = await new EvtManager().GetEvtPoints(live);

            List<EvtPoint> stored = Db.GetEvtPoints("alpitrail", Year(live));
            Assert.Equal(11, points.Count);
            // The returned points and the stored ones hold the same race and point pairs in the
            // same order.
            Assert.Equal(points.Select(p => (p.RaceId, p.IdPt)), stored.Select(p => (p.RaceId, p.IdPt)));
            EvtPoint lake = stored.Single(p => p.RaceId == "ULTRA" && p.IdPt == 3);
            Assert.Equal(("Refuge du Lac", 41.2, 1, 1, "16:30"), (lake.Name, lake.DistTot, lake.MeetPoint, lake.Assistance, lake.Barriere));
            // Services and access are kept as JSON text, so they are checked by substring.
            Assert.Contains("\"ravito_solide\": true", lake.Services);
            Assert.Contains("\"voiture&marche\": true", lake.Access);
            EvtPoint ridge = stored.Single(p => p.RaceId == "ULTRA" && p.IdPt == 5);
            // A point without access data stores the text "NULL", an assistance of -1 and no
            // barrier time.
            Assert.Equal(("NULL", -1, null), (ridge.Access, ridge.Assistance, ridge.Barriere));
        }

        [Fact]
        public async Task APointWithoutItsPlaceStoresNoPoint()
        {
            Evt demo = Edition(Demo);
            List<EvtPoint> points = await new EvtManager().GetEvtPoints(demo);

            // The call still returns the point, but nothing is stored for that edition.
            Assert.Equal("Départ", Assert.Single(points).Name);
            Assert.Empty(Db.GetEvtPoints("demo", Year(demo)));
        }

        [Fact]
        public async Task LiveVideosAndWebTvKeepTheStreamsOnAir()
        {
            EvtManager manager = new EvtManager();
            Evt live = Edition(Live);

            // x8cam05 is off air; point 6 shows the same stream as point 3.
            Assert.Equal(new Dictionary<string, string> { ["3"] = "x8cam03", ["4"] = "x8cam04" }, await manager.GetLiveVideos(live));
            Dictionary<string, string> tv = await manager.GetWebTVURL(live);
            Assert.Equal(new[] { "de", "fr" }, tv.Keys.OrderBy(k => k));
            Assert.Equal("https://www.dailymotion.com/embed/video/x8tvfr", tv["fr"]);
        }

        [Fact]
        public async Task AnEditionWithoutStreamsGivesNone()
        {
            Evt past = Edition(Past);

            // An edition without streams gives empty dictionaries, not null.
            Assert.Empty(await new EvtManager().GetLiveVideos(past));
            Assert.Empty(await new EvtManager().GetWebTVURL(past));
        }

        [Fact]
        public async Task AnEventHasWebcamsWhenItsServiceListsLiveVideos()
        {
            // Decided from the event id alone, with no edition or year.
            Assert.True(await new EvtManager().GetEvtWebcams("alpitrail"));
            Assert.False(await new EvtManager().GetEvtWebcams("demo"));
        }

        [Fact]
        public async Task GeneralInformationWidgetsAreRead()
        {
            List<GeneralInformation> widgets = await new EvtManager().GetGeneralInformationWidgets(Edition(Live), "fr");

            // Widgets of every language come back at once, whatever language is passed.
            Assert.Equal(new[] { ("Bienvenue", "fr"), ("Welcome", "en") }, widgets.Select(w => (w.Title, w.Lg)));
            Assert.Equal("<p>Follow the runners live.</p>", widgets[1].Content);
        }

        [Theory]
        [InlineData(Live, "Webcams", false)]
        [InlineData(Past, "BackToEvt", true)]
        public async Task EventMenuComesFromTheServiceOrElseItsFile(string url, string destination, bool storedFromFile)
        {
            Evt evt = Edition(url);
            // The menu id joins the event id and the year, for example an event id of alpitrail
            // with year 2025 gives alpitrail_2025.
            string menuId = evt.EvtId + "_" + Year(evt);

            Menu menu = await new EvtManager().GetCustomEvtMenuJSON(evt, menuId);

            Assert.Equal(menuId, menu.MenuId);
            Assert.Contains("\"Destination\": \"" + destination + "\"", Newtonsoft.Json.Linq.JToken.Parse(menu.Json).ToString());
            // Only a menu taken from the file is stored under that id; one read from the service
            // leaves no stored row.
            Assert.Equal(storedFromFile, Db.GetMenu(menuId) != null);
        }

        [Fact]
        public async Task MenuAndTransportPlanLastUpdatesAreRead()
        {
            // CrossConnectivity.Current is shared by all tests, so the flag is set here rather
            // than left to an earlier test.
            CrossConnectivity.Current.IsConnected = true;
            EvtManager manager = new EvtManager();

            Assert.Equal(new DateTime(2026, 11, 20, 10, 0, 0), await manager.DoUpdateMenu(Edition(Live)));
            Assert.Equal("2026-11-28 18:00:00", await manager.DoUpdatePlanTransport(Edition(Live)));
            // An event with no update dates gives DateTime.MinValue for the menu and null for the
            // transport plan.
            Assert.Equal(DateTime.MinValue, await manager.DoUpdateMenu(Edition(Demo)));
            Assert.Null(await manager.DoUpdatePlanTransport(Edition(Demo)));
        }

        [Fact]
        public async Task TransportPlanGivesItinerariesBetweenTowns()
        {
            Evt live = Edition(Live);
            TransportManager transport = new TransportManager("alpitrail_" + Year(live), live);
            // Init loads the plan's segments for the edition before any search.
            await transport.Init(null);
            DateTime day = DateTime.Parse(live.Date);

            Assert.Equal(new[] { "Lac Vert", "Refuge du Lac", "Saint-Roc", "Valmont" }, transport.GetBusStops());
            // The search fills transport.itineraires instead of returning them; each itinerary is
            // a list of segments, read here as trip id and departure and arrival stop ids.
            await transport.GetItisInInterval("Valmont", "Refuge du Lac", day, day.AddDays(1));
            // T2 then T3 is missed: T3 leaves Saint-Roc before T2 gets there.
            Assert.Equal(new[] { "T1 S1>S2, T3 S2>S4", "T1 S1>S2, T4 S2>S4", "T2 S1>S2, T4 S2>S4" },
                         transport.itineraires.Select(i => string.Join(", ", i.Select(s => s.IdTrajet + " " + s.DepId + ">" + s.ArrId))).OrderBy(s => s));
            // The earliest arrival is the smallest DateArr among the last segments of all
            // itineraries.
            Assert.Equal(day.AddHours(7).AddMinutes(45), transport.itineraires.Min(i => i.Last().DateArr));
            // Line L2 serves the ultra only.
            await transport.GetItisInInterval("Valmont", "Refuge du Lac", day, day.AddDays(1), "trail");
            Assert.Empty(transport.itineraires);
        }

        // Changing vehicle needs 5 minutes: a bus leaving as the first one arrives is missed, one 5 minutes later is not.
        [Fact]
        public async Task AChangeOfVehicleLeavesFiveMinutes()
        {
            DateTime day = new DateTime(2026, 6, 1);
            // Three segments on one day: T1 from A to B, arriving at 10:00; T2 leaving B at 10:00;
            // T3 leaving B at 10:05.
            Db.InsertSegments("p_2026", new List<Segment> {
                new Segment("p_2026", "L1", "T1", "A", "B", "Ay", "Bee", day.AddHours(9), day.AddHours(10), "ULTRA", 0),
                new Segment("p_2026", "L2", "T2", "B", "C", "Bee", "Cee", day.AddHours(10), day.AddHours(10.5), "ULTRA", 0),
                new Segment("p_2026", "L2", "T3", "B", "C", "Bee", "Cee", day.AddHours(10).AddMinutes(5), day.AddHours(10.75), "ULTRA", 0) });
            // Built with no event and never given Init, it searches only the segments inserted
            // just above.
            TransportManager transport = new TransportManager("p_2026", null);

            // Stops are looked up by their names, Ay and Cee, not by their ids.
            await transport.GetItisInInterval("Ay", "Cee", day, day.AddDays(1));

            // T2 leaves 0 minutes after T1 arrives and is dropped; T3 leaves 5 minutes after and
            // makes the only itinerary.
            Assert.Equal(new[] { "T1, T3" }, transport.itineraires.Select(i => string.Join(", ", i.Select(s => s.IdTrajet))));
        }

        [Fact]
        public async Task RaceLeadersAreReadFromTheEventPage()
        {
            List<Leader> leaders = await new EvtManager().GetRaceLeaders(Edition(Live), new Race { id = "ULTRA" });

            // Leaders come flat in one list with a category field: three in the overall category,
            // three more among the women.
            Assert.Equal(new[] { (101, 1, "Bernard", "Lucas"), (102, 2, "Rossi", "Marco"), (103, 3, "Laurent", "Emma") },
                         leaders.Where(l => l.cat == "ALL").Select(l => (l.doss, l.clt, l.lastName, l.firstName)));
            Assert.Equal(new[] { 103, 104, 107 }, leaders.Where(l => l.cat == "F").Select(l => l.doss));
        }

        // RunnersManager

        [Fact]
        public async Task RunnerSheetStoresItsPointsAndPalmares()
        {
            Runner runner = await new RunnersManager().GetRunner(Edition(Live), 101);

            // The State of a runner still racing reads "r", and the sheet flags that videos exist.
            Assert.Equal(("Bernard", "Lucas", "Ultra 110 km", "ULTRA", "r", 1, true), (runner.LastName, runner.FirstName, runner.Race, runner.RaceId, runner.State, runner.Clt, runner.hasVideos));
            Point[] points = Db.GetPoints("alpitrail", 101);
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, points.Select(p => p.IdPt));
            // The fifth stored point, id 5, has a real passage, so isPrev is false.
            Assert.Equal(("Crête Blanche", 85.3, "09:20:12", false), (points[4].Name, points[4].Km, points[4].Tps, points[4].isPrev));
            // The last point is a prediction, yet it still carries a time.
            Assert.True(points[5].isPrev);
            Assert.NotNull(points[5].Tps);
            Palmares[] palmares = Db.GetPalmares("alpitrail", 101);
            // A palmares line can have no rating, which reads as null.
            Assert.Equal(new[] { ("Ultra des cimes", "France", 2025, "780"), ("Marathon du lac", "Suisse", 2024, null) },
                         palmares.Select(p => (p.EvtPalm, p.Race, p.Year, p.Cote)));
        }

        [Fact]
        public async Task RelayTeamSheetNamesTheTeamAndItsMembers()
        {
            Runner team = await new RunnersManager().GetRunner(Edition(Past), 31);

            // A team's member names are joined with a trailing comma each, and its State reads
            // "f".
            Assert.Equal(("Les Chamois", "Roux,Faure,", "Julie,Marc,", "f"), (team.TeamName, team.LastName, team.FirstName, team.State));
            // The team stores a single palmares line, tied to one member by name.
            Assert.Equal(("Julie", "Roux", 2024), Db.GetPalmares("alpitrail", 31).Select(p => (p.FirstName, p.LastName, p.Year)).Single());
        }

        [Fact]
        public async Task UnknownBibGivesAnEmptyRunner()
        {
            Runner runner = await new RunnersManager().GetRunner(Edition(Live), 999);

            // An unknown bib still gives a Runner object, with no state and no stored points.
            Assert.Null(runner.State);
            Assert.Empty(Db.GetPoints("alpitrail", 999));
        }

        [Theory]
        [InlineData(105, 620)]
        [InlineData(202, -1)]
        public async Task GpsPredictionIsTheDistanceOfTheNextPoint(int bib, int tenthsOfKm)
        {
            // The distance is in tenths of a kilometre, 620 being 62.0 km; -1 means no prediction
            // for that bib.
            Assert.Equal(tenthsOfKm, await new RunnersManager().GetGPSPredictionDistance(Edition(Live), bib));
        }

        [Fact]
        public async Task FavouritesAreAddedListedAndRemoved()
        {
            RunnersManager manager = new RunnersManager();
            Evt live = Edition(Live);
            string id = (await NewAccount()).id;

            Assert.True(await manager.AddFav(id, live, "101"));
            Assert.True(await manager.AddFavs(id, live, new List<string> { "102", "103" }));
            // This overload is not awaited, so the loop below polls up to 50 times at 100 ms,
            // about 5 s, until the fourth favourite shows up.
            manager.AddFavs(id, new List<Favorite> { new Favorite(id, "alpitrail", live.Date.Split('-')[0], 201) });
            for (int i = 0; i < 50 && (await manager.GetFavs(id, live)).Count < 4; i++)
                await Task.Delay(100);
            Assert.Equal(new[] { 101, 102, 103, 201 }, (await manager.GetFavs(id, live)).Select(f => f.Bib).OrderBy(b => b));
            Assert.True(await manager.RemoveFav(id, live, "102"));

            // Removing a bib that is no longer a favourite returns false, as does adding a bib the
            // event does not have.
            Assert.False(await manager.RemoveFav(id, live, "102"));
            Assert.False(await manager.AddFav(id, live, "999"));
            Assert.Equal(new[] { 101, 103, 201 }, (await manager.GetFavs(id, live)).Select(f => f.Bib).OrderBy(b => b));
        }

        [Fact]
        public async Task RunnerVideosComeAfterTheBillboard()
        {
            Evt live = Edition(Live);
            List<Dictionary<string, string>> videos = await new RunnersManager().GetRunnerVideos(live, "101", "ULTRA");

            // The first entry is the advertisement with its billboard video, before the runner's
            // own videos.
            Assert.Equal(("true", "videos/ad.mp4"), (videos[0]["ad"], videos[0]["billboard"]));
            Assert.Equal(new[] { "Col des Aiguilles", "Refuge du Lac" }, videos.Skip(1).Select(v => v["ptname"]));
            Assert.EndsWith(".mp4", videos[1]["vid"]);
            // A runner without videos still gets the billboard entry alone.
            Assert.Single(await new RunnersManager().GetRunnerVideos(live, "102", "ULTRA"));
        }

        // LoginManager

        [Fact]
        public async Task LoginStoresTheUser()
        {
            // The last three arguments are the device token, platform and model sent with the
            // login.
            User user = await new LoginManager().Login(BenMail, BenPassword, "token-1", "Android", "Pixel");

            Assert.Equal(("2", "Ben", "Okoro", new DateTime(1979, 11, 2)), (user.IdUser, user.FirstName, user.LastName, user.BirthDate));
            // A successful login also writes the user to the local database.
            Assert.Equal("2", Db.GetUser().IdUser);
            Assert.False(Db.GetUser().IsPremium());
        }

        [Fact]
        public async Task LoginRefusedGivesNoUser()
        {
            Assert.Null(await new LoginManager().Login(BenMail, "wrong", "token-1", "Android", "Pixel"));
            // A refused login stores nothing, and the store was emptied before the test.
            Assert.Null(Db.GetUser());
        }

        [Fact]
        public async Task RegisteredAccountCanLogInAndItsMailIsTaken()
        {
            LoginManager manager = new LoginManager();
            var (id, mail, password) = await NewAccount();

            Assert.Equal("Zoe", (await manager.Login(mail, password, "t", "Android", "Pixel")).FirstName);
            // CheckEmail returns true only for a mail that is still free.
            Assert.False(await manager.CheckEmail(mail));
            Assert.True(await manager.CheckEmail("free." + mail));
            // Refusals come back as JSON text naming the reason, for a taken mail and for a
            // malformed one.
            Assert.Contains("\"already exists\"", await manager.Register(mail, "x", "A", "B", "1990-01-01", "en", ""));
            Assert.Contains("\"mail\"", await manager.Register("not-a-mail", "x", "A", "B", "1990-01-01", "en", ""));
        }

        [Fact]
        public async Task ResetPasswordIsAcceptedForKnownMails()
        {
            Assert.True(await new LoginManager().ResetPassword(BenMail));
        }

        [Fact]
        public async Task AccountInfosAreEditedUnlessAnotherHasThatIdentity()
        {
            LoginManager manager = new LoginManager();
            var (id, mail, password) = await NewAccount();

            Assert.Contains("\"ok\":true", await manager.EditAccountInfos(id, password, "Zoé", "Rey", "1991-02-03", "+33611111111"));
            User user = await manager.Login(mail, password, "t", "Android", "Pixel");
            Assert.Equal(("Zoé", "Rey", new DateTime(1991, 2, 3)), (user.FirstName, user.LastName, user.BirthDate));
            // Taking another account's identity is refused, and the reply names that account's
            // mail.
            Assert.Contains("\"mail\":\"" + BenMail + "\"", await manager.EditAccountInfos(id, password, "Ben", "Okoro", "1979-11-02", ""));
        }

        [Fact]
        public async Task PasswordIsChangedOnlyWithTheOldOne()
        {
            LoginManager manager = new LoginManager();
            var (id, mail, password) = await NewAccount();

            Assert.Contains("\"error\":\"password\"", await manager.EditPassword(id, "wrong", "New-2"));
            Assert.Contains("\"ok\":true", await manager.EditPassword(id, password, "New-2"));
            // Once changed, the old password no longer logs in and the new one does.
            Assert.Null(await manager.Login(mail, password, "t", "Android", "Pixel"));
            Assert.NotNull(await manager.Login(mail, "New-2", "t", "Android", "Pixel"));
        }

        [Fact]
        public async Task AccountIsDeletedWithItsPassword()
        {
            LoginManager manager = new LoginManager();
            var (id, mail, password) = await NewAccount();

            // Deleting needs the account's password; a wrong one returns false and keeps the
            // account.
            Assert.False(await manager.DeleteAccount(id, "wrong"));
            Assert.True(await manager.DeleteAccount(id, password));
            Assert.Null(await manager.Login(mail, password, "t", "Android", "Pixel"));
        }

        [Fact]
        public async Task SubscriptionBoughtMakesTheUserPremium()
        {
            LoginManager manager = new LoginManager();
            var (id, mail, password) = await NewAccount();
            User user = await manager.Login(mail, password, "t", "Android", "Pixel");
            Assert.False(user.IsPremium());

            // An unknown product id is refused and leaves the user not premium.
            Assert.False(await manager.SubscriptionBought(user, null, "tok-0", "unknown_product", DateTime.Now, "Android"));
            Assert.True(await manager.SubscriptionBought(user, "GPA.1", "tok-1", "premium_alpitrail", DateTime.Now, "Android"));

            Assert.True(Db.GetUser().IsPremium());
            // A bought subscription sets the premium end about 30 days ahead, checked within one
            // day either way.
            Assert.InRange(Db.GetUser().Premium, DateTime.Now.AddDays(29), DateTime.Now.AddDays(31));
            // The premium state is kept on the server too, since a new login reads it back.
            Assert.True((await manager.Login(mail, password, "t", "Android", "Pixel")).IsPremium());
        }

        // NotifsManager

        [Fact]
        public async Task NotificationsFollowTheFavouritesWithAlertsOn()
        {
            Evt live = Edition(Live);
            NotifsManager notifs = new NotifsManager();
            string id = (await NewAccount()).id;
            await new RunnersManager().AddFav(id, live, "205");
            await new RunnersManager().AddFav(id, live, "201");

            // Favourites added are notified by default, listed in the order they were added.
            Assert.Equal(new[] { "205", "201" }, await notifs.GetNotifiedFavs(id, live));
            // The first list turns alerts on and the second turns them off, so only 205 stays
            // notified.
            Assert.True(await notifs.UpdateNotifiedFavs(id, live, new List<Runner> { new Runner("alpitrail", 205) }, new List<Runner> { new Runner("alpitrail", 201) }));
            Assert.Equal(new[] { "205" }, await notifs.GetNotifiedFavs(id, live));

            List<Notif> list = await notifs.GetUserNotifs(id, live);
            // Each notification carries its type and the point's id and name.
            Assert.Equal(new[] { (1, 1, "Saint-Roc"), (2, 2, "Lac Vert") }, list.Select(n => (n.Type, n.PointId, n.PointName)));
            Assert.Equal(("Anna Schmid", "TRAIL", "F", "01:40:00"), (list[1].FriendName, list[1].RaceId, list[1].Gender, list[1].RunningTime));
            Assert.Equal(6.6, list[1].Speed);
        }

        // RunnerPrevisionManager

        [Fact]
        public async Task RunnerEstimatesAreStored()
        {
            Evt live = Edition(Live);
            DateTime start = fixture.Server.Data.Events.First(e => e.Url == Live).Races[0].StartTime;
            // Bib 999 is not in the race, so no estimate is expected for it.
            List<Runner> runners = new[] { 105, 108, 999 }.Select(b => new Runner("alpitrail", b) { raceId = "ULTRA" }).ToList();

            Assert.True(await new RunnerPrevisionManager().GetRunnerEstimate(live, runners, new List<Race> { new Race { id = "ULTRA", startTime = start } }));

            List<RunnerEstimate> atSaintRoc = Db.GetRunnerEstimates("alpitrail", "ULTRA", 4);
            // Runner 105 gets an estimate from its real passages, source RT; runner 108, with no
            // passage, gets one from the plan.
            Assert.Equal(new[] { ("105", "RT"), ("108", "plan") }, atSaintRoc.Select(e => (e.Bib, e.Src)).OrderBy(e => e.Item1));
            // Before any passage, minutes per leg at the planned 9 min/km add up from the start: 62 km in 9 h 18.
            Assert.Equal(start.AddMinutes(558), DateTime.Parse(atSaintRoc.Single(e => e.Bib == "108").Time));
            // Runner 105's estimate follows its recorded passages, so it lands more than five and
            // a half hours after the start.
            Assert.True(DateTime.Parse(atSaintRoc.Single(e => e.Bib == "105").Time) > start.AddHours(5.5));
            // A request that fails on the network skips its runner.
            System.Net.IWebProxy proxy = System.Net.Http.HttpClient.DefaultProxy;
            // DefaultProxy is process-wide, so pointing it at a local port nothing listens on
            // makes every request fail until the finally block restores it.
            System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:1");
            try
            {
                // With every request failing, the call still returns true.
                Assert.True(await new RunnerPrevisionManager().GetRunnerEstimate(live, runners, new List<Race> { new Race { id = "ULTRA", startTime = start } }));
            }
            finally
            {
                System.Net.Http.HttpClient.DefaultProxy = proxy;
            }
        }
    }
}
