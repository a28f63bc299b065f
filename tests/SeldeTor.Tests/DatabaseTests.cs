/*
 * Checks the app's local SQLite store through TestStore.Database and LogManager: each test writes
 * rows with the store's update or insert calls, then reads them back with its getters. The tests
 * rely on a few rules: an update replaces only the rows of its own event, category or runner, and
 * reads filter by event, country and category. Favourites also pass from guest to user, and
 * current events are kept apart from past editions. The constructor empties the store, so no test
 * depends on another's rows or their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldeTor;
using Xunit;

namespace SeldeTor.Tests
{
    public class DatabaseTests
    {
        static SeldeTorDatabase Db => TestStore.Database;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public DatabaseTests()
        {
            TestStore.Reset();
        }

        /// <summary>
        /// A minimal event whose name and URL come from its id; for example, "trail" gets the URL
        /// "trail.example".
        /// </summary>
        static Evt Evt(string id, string date) => new Evt(id, id + " name", id + ".example", date);

        // Jobs

        [Fact]
        public void LogIsWrittenReadFromADateAndDeleted()
        {
            // One second back, so the log written on the next line is dated after this bound even
            // when both calls fall within the same clock tick.
            DateTime before = DateTime.Now.AddSeconds(-1);
            LogManager.InsertLog("started");

            Assert.Equal("started", Assert.Single(LogManager.ReadLogs(before)).Message);
            // A bound a minute ahead is past every log, so nothing is read.
            Assert.Empty(LogManager.ReadLogs(DateTime.Now.AddMinutes(1)));
            LogManager.DeleteLogs();
            Assert.Empty(LogManager.ReadLogs(DateTime.MinValue));
        }

        [Fact]
        public void SignedInUserIsKeptAsTheOneStoredUser()
        {
            Assert.Null(Db.GetUser());
            // A premium date of DateTime.MinValue is in the past, so the user is not premium;
            // thirty days ahead, it is.
            Db.UpdateUser(new User("u1", "a@b.c", new DateTime(1990, 1, 2), "Ann", "Lee", "1", "en", DateTime.MinValue));
            Assert.False(Db.GetUser().IsPremium());

            Db.UpdateUser(new User("u1", "a@b.c", new DateTime(1990, 1, 2), "Ann", "Lee", "1", "en", DateTime.Now.AddDays(30)));
            Assert.True(Db.GetUser().IsPremium());

            // A second user replaces the first instead of being stored beside it.
            Db.UpdateUser(new User("u2", "d@e.f", new DateTime(1980, 3, 4), "Bob", "Ray", "2", "fr", DateTime.MinValue));
            User user = Db.GetUser();
            Assert.Equal(("u2", "Bob", new DateTime(1980, 3, 4)), (user.IdUser, user.FirstName, user.BirthDate));
        }

        [Fact]
        public void EventDataIsReadBackOfflineForItsEvent()
        {
            Evt evt = Evt("trail", "2024-08-30"), other = Evt("other", "2024-09-10");
            // Two events get the same kind of rows, so each later read shows it returns only its
            // own event's rows.
            Db.UpdateEvts(new[] { evt, other });
            foreach (Evt e in new[] { evt, other })
            {
                Db.UpdateRaces(new List<Race> { new Race { id = e.EvtId + "-long", title = "Long" }, new Race { id = e.EvtId + "-short", title = "Short" } }, e);
                Db.UpdateLeaders("scratch", new[] { new Leader { race = "long", evt = e.EvtId, doss = 7, clt = 1 } });
                Db.InsertFav(new Favorite(null, e.EvtId, "2024", 7));
            }

            Assert.Equal("trail.example", Db.GetEvt("trail", "2024-08-30").Url);
            Assert.Equal(new[] { "trail-long", "trail-short" }, Db.GetRaces("trail").Select(r => r.Id));
            Assert.Equal("trail", Assert.Single(Db.GetLeaders("scratch", "long", "all", "trail")).Evt);
            Assert.Equal(7, Assert.Single(Db.GetFavs("trail", "2024", null)).Bib);

            // Updating races for one event drops its old races (two become one) but leaves the
            // other event's two.
            Db.UpdateRaces(new List<Race> { new Race { id = "trail-mini", title = "Mini" } }, evt);
            Db.UpdateLeaders("scratch", new[] { new Leader { race = "long", evt = "trail", doss = 9, clt = 1 } });
            Assert.Equal("trail-mini", Assert.Single(Db.GetRaces("trail")).Id);
            Assert.Equal(9, Assert.Single(Db.GetLeaders("scratch", "long", "all", "trail")).Doss);
            Assert.Equal(2, Db.GetRaces("other").Count);
        }

        // Rules

        [Fact]
        public void GuestFavouritesPassToTheUserWhoSignsIn()
        {
            DateTime lastLogin = DateTime.Now.AddDays(-1);
            // Bib 1 was added before the last login, so it stays with the guest.
            Db.InsertFav(new Favorite(null, "trail", "2024", 1) { AddingDate = lastLogin.AddDays(-1) });
            Db.InsertFav(new Favorite(null, "trail", "2024", 2));
            // The duplicate bib 2 is stored once, as the read below shows ([1, 2]).
            Db.InsertFav(new Favorite(null, "trail", "2024", 2));
            Db.InsertFav(new Favorite("u1", "trail", "2024", 3));

            Assert.Equal(new[] { 1, 2 }, Db.GetFavs("trail", "2024", null).Select(f => f.Bib));
            // Only guest favourites added after the last login move; here that is bib 2 alone, so
            // u1 ends with bibs 2 and 3.
            List<Favorite> moved = Db.UpdateFavsWithUserId("u1", lastLogin);

            Assert.Equal(2, Assert.Single(moved).Bib);
            Assert.Equal(new[] { 2, 3 }, Db.GetFavs("trail", "2024", "u1").Select(f => f.Bib).OrderBy(b => b));
            Db.DeleteFav("trail", "2024", null, 1);
            Assert.Empty(Db.GetFavs("trail", "2024", null));
            Assert.Equal(2, Db.GetFavs("trail", "2024", "u1").Count);
        }

        [Theory]
        [InlineData("cats")]
        [InlineData("countries")]
        [InlineData("leaders")]
        [InlineData("results")]
        [InlineData("itraFavs")]
        [InlineData("stats")]
        [InlineData("statsDetails")]
        [InlineData("points")]
        [InlineData("palmares")]
        [InlineData("favs")]
        public void UpdateReplacesTheRowsOfItsKeyOnly(string table)
        {
            // Each case stores two rows under key e and counts what the getter returns for that
            // key.
            Func<string, int> storeTwoAndCount = table switch
            {
                "cats" => e => { Db.UpdateCats(new List<Cat> { new Cat("a", "A", "full", e), new Cat("b", "B", "full", e) }); return Db.GetCats(e, "full").Count; },
                "countries" => e => { Db.UpdateCountries(new List<Country> { new Country("FR", "F", "full", e), new Country("IT", "I", "full", e) }); return Db.GetCountries(e, "full").Count; },
                "leaders" => e => { Db.UpdateLeaders("scratch", new[] { new Leader { race = "r", evt = e, clt = 1 }, new Leader { race = "r", evt = e, clt = 2 } }); return Db.GetLeaders("scratch", "r", "all", e).Length; },
                "results" => e => { Db.UpdateResults("scratch", new[] { new ResultLt { race = "r", evt = e, clt = 1 }, new ResultLt { race = "r", evt = e, clt = 2 } }); return Db.GetResults("scratch", "r", "all", e).Length; },
                "itraFavs" => e => { Db.UpdateItraFavs(new[] { new ItraFav { race = "r", evt = e, type = "scratch" }, new ItraFav { race = "r", evt = e, type = "scratch" } }); return Db.GetItraFavs("scratch", "r", e).Length; },
                "stats" => e => { Db.InsertStats(new[] { new Stats { race = "r", evt = e }, new Stats { race = "T", evt = e } }); return Db.GetStats(e).Length; },
                "statsDetails" => e => { Db.InsertStatsDetails(new[] { new StatsDetails(e, "r", "catP", "SE", 3), new StatsDetails(e, "r", "catP", "V1", 4) }); return Db.GetStatsDetails(e, "r", "catP").Length; },
                "points" => e => { Db.InsertPoints(new[] { new Point { idPt = "1", evt = e, doss = 5 }, new Point { idPt = "2", evt = e, doss = 5 } }); return Db.GetPoints(e, 5).Length; },
                "palmares" => e => { Db.InsertPalmares(new[] { new Palmares { evt = e, doss = 5 }, new Palmares { evt = e, doss = 5 } }); return Db.GetPalmares(e, 5).Length; },
                _ => e => { Db.InsertFavs(new List<Favorite> { new Favorite("u1", e, "2024", 1), new Favorite("u1", e, "2024", 2) }, e, "2024"); return Db.GetFavs(e, "2024", "u1").Count; },
            };

            // Trail is stored twice. A count of 2 the second time, not 4, means the update
            // replaced trail's rows, and other's count staying 2 means only trail's rows went.
            storeTwoAndCount("trail");
            storeTwoAndCount("other");
            Assert.Equal(2, storeTwoAndCount("trail"));
            Assert.Equal(2, storeTwoAndCount("other"));
        }

        [Fact]
        public void RankingsFilterOnCountryAndFollowTheRank()
        {
            // The results are inserted in the order 3, 1, 2.
            Db.UpdateResults("scratch", new[] {
                new ResultLt { race = "r", evt = "trail", doss = 3, clt = 3, country = "FR" },
                new ResultLt { race = "r", evt = "trail", doss = 1, clt = 1, country = "IT" },
                new ResultLt { race = "r", evt = "trail", doss = 2, clt = 2, country = "FR" } });

            // Read back, the results come sorted by rank. The FR filter keeps bibs 2 and 3, and
            // another category ("scratchF") has none.
            Assert.Equal(new[] { 1, 2, 3 }, Db.GetResults("scratch", "r", "all", "trail").Select(r => r.Doss));
            Assert.Equal(new[] { 2, 3 }, Db.GetResults("scratch", "r", "FR", "trail").Select(r => r.Doss));
            Assert.Empty(Db.GetResults("scratchF", "r", "all", "trail"));
        }

        [Fact]
        public void PointsComeBackInCourseOrder()
        {
            // "10" before "2" is neither string nor numeric order, so the read must keep the
            // insertion order.
            string[] course = { "start", "10", "2", "finish" };
            Db.InsertPoints(course.Select(id => new Point { idPt = id, evt = "trail", doss = 5 }).ToArray());
            Assert.Equal(course, Db.GetPoints("trail", 5).Select(p => p.IdPt));

            // A shorter insert for the same runner replaces that runner's points, leaving two.
            Db.InsertPoints(course.Take(2).Select(id => new Point { idPt = id, evt = "trail", doss = 5 }).ToArray());
            Assert.Equal(course.Take(2), Db.GetPoints("trail", 5).Select(p => p.IdPt));
        }

        [Fact]
        public void CurrentEventsAndPastEditionsAreKeptApart()
        {
            Db.UpdateEvts(new[] { Evt("trail", "2024-08-30"), Evt("ultra", "2024-07-01") });
            Db.UpdateHisto(new[] { Evt("trail", "2019-00-00"), Evt("trail", "2021-00-00") });
            // Updating current events again without "ultra" removes it, while the past editions
            // stored by UpdateHisto stay.
            Db.UpdateEvts(new[] { Evt("trail", "2024-08-30") });

            Assert.Equal(new[] { "2024-08-30" }, Db.GetEvts().Select(e => e.Date));
            Assert.Equal(new[] { "2019-00-00", "2021-00-00" }, Db.GetHisto().Select(e => e.Date));
            Assert.NotNull(Db.GetEvt("trail", "2024-08-30"));
            // GetEvt looks up past editions as well as current events, but no longer finds the
            // dropped "ultra".
            Assert.NotNull(Db.GetEvt("trail", "2019-00-00"));
            Assert.Null(Db.GetEvt("ultra", "2024-07-01"));
            // The last date of "trail" is the current 2024 event, later than both stored past
            // editions.
            Assert.Equal("2024-08-30", Db.GetLastDateEvt("trail").Date);
        }

        [Fact]
        public void RunnersAreFoundByTheirSearchAndBibs()
        {
            Evt evt = Evt("trail", "2024-08-30");
            Db.UpdateRunners(new List<Runner> {
                new Runner("dup", null, 12, "Long", "r", "Dupont", "Jo", "SE", "", "FR"),
                new Runner("dup", null, 21, "Long", "r", "Dupuis", "Al", "SE", "", "FR") }, evt);
            // A runner added alone by event and bib, which the bib lookup below returns along with
            // bib 21.
            Db.InsertRunner(new Runner("trail", 30));
            // Another event's runner with the same bib is kept beside it.
            Db.UpdateRunners(new List<Runner> { new Runner("dur", null, 12, "Ultra", "u", "Durand", "Tom", "SE", "", "FR") }, Evt("ultra", "2024-07-01"));

            // The query returns only this event's two matches; Durand, a runner of "ultra", is not
            // among them.
            Assert.Equal(new[] { 12, 21 }, Db.GetRunnersByQuery("trail", "dup").Select(r => r.Doss).OrderBy(d => d));
            // Bib 99 has no runner and is left out rather than failing.
            Assert.Equal(new[] { 21, 30 }, Db.GetRunnersFromDoss(new List<int> { 21, 30, 99 }, "trail").Select(r => r.Doss).OrderBy(d => d));
            Assert.Equal("Dupont", Db.GetRunner(12, "trail").LastName);
            Assert.Equal("Durand", Db.GetRunner(12, "ultra").LastName);
        }

        [Fact]
        public void BusStopIsFoundByAWholePointId()
        {
            // The stop's point ids are kept as a JSON array text, newlines included.
            Db.InsertBusStops("trail_2024", new List<BusStop> { new BusStop("trail_2024", "s1", "Stop", "Town", 0, 0, "[\n  12,\n  13\n]") });

            // "1" occurs inside 12 and 13 but is no whole id, so no stop matches it; "13" does.
            Assert.Null(Db.GetBusStopFromPointId("trail_2024", "1"));
            Assert.Equal("Town", Db.GetBusStopFromPointId("trail_2024", "13").City);
        }
    }
}
