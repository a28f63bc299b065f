/*
 * Checks Rest's paired online and offline reads against the fixture's shared Data. Each test
 * fetches with online set to true and compares the answer with Data. It then writes that answer
 * into the SeldeTorDatabase through the matching Update or Insert method, reads again with online
 * set to false, and expects the same keys back. The constructor resets TestStore first, so offline
 * reads see only what the running test stored. The last theory drives each member through Call
 * with an unknown event, swapping HttpClient.DefaultProxy for some members, and checks the online
 * failure and the empty offline retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SeldeTor.Classes;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Rest as the screens use it: the online answer from the stand-in's data, then the offline read after the
    // screen's own store step, and the throw that sends every caller to its offline retry.
    [Collection("Server")]
    public class RestTests
    {
        /// <summary>
        /// The fixture's server model, shared by every test in the "Server" collection; these tests
        /// only read it.
        /// </summary>
        readonly Data data;

        public RestTests(ServerFixture fixture)
        {
            data = fixture.Server.Data;
            // xUnit builds a new instance for each test, so the store is emptied before each one;
            // otherwise rows from an earlier test would reach the offline reads and break the
            // empty-result checks of the failure theory.
            TestStore.Reset();
        }

        /// <summary>
        /// Tests store through this database and then expect the offline Rest calls to return what
        /// they stored.
        /// </summary>
        static SeldeTorDatabase Database => TestStore.Database;

        /// <summary>
        /// The live alpitrail edition; the archived one with the same id has Histo set and is
        /// excluded here.
        /// </summary>
        Event LiveData => data.Events.First(e => e.Id == "alpitrail" && !e.Histo);

        /// <summary>
        /// A new Evt is built on each access from the live event's id, name, url and date.
        /// </summary>
        Evt Live => new Evt(LiveData.Id, LiveData.Name, LiveData.Url, LiveData.Date);

        [Fact]
        public async Task EventListsComeOnlineAndStayApartOffline()
        {
            Evt[] evts = await Rest.RetrieveEvts(true);
            Evt[] histo = await Rest.RetrieveHisto(true);
            Assert.Equal(data.Events.Where(e => !e.Histo).Select(e => e.Url + " " + e.Date), evts.Select(e => e.Url + " " + e.Date));
            // Archived events carry only a year, so the expected date is that year followed by
            // "-00-00".
            Assert.Equal(data.Events.Where(e => e.Histo).Select(e => e.Url + " " + e.Year + "-00-00"), histo.Select(e => e.Url + " " + e.Date));

            Database.UpdateEvts(evts);
            Database.UpdateHisto(histo);
            // Both lists are stored before either offline read, so each read must return its own
            // list, in order, by EvtId and Url, without the other's rows.
            Assert.Equal(evts.Select(e => e.EvtId + e.Url), (await Rest.RetrieveEvts(false)).Select(e => e.EvtId + e.Url));
            Assert.Equal(histo.Select(e => e.EvtId + e.Url), (await Rest.RetrieveHisto(false)).Select(e => e.EvtId + e.Url));
        }

        [Fact]
        public async Task RacesCategoriesAndCountriesFillTheFilters()
        {
            List<Race> races = await Rest.RetrieveRaces(true, Live);
            List<Cat> cats = await Rest.RetrieveCats(true, Live, "full");
            List<Country> countries = await Rest.RetrieveCountries(true, Live, "full");
            // The "g" format drops seconds, so start times only need to match to the minute.
            Assert.Equal(LiveData.Races.Select(r => r.Id + r.Title + r.StartTime.ToString("g")), races.Select(r => r.Id + r.Title + r.StartTime.ToString("g")));
            // Race order follows LiveData.Races; of the two races, only the second has a finisher.
            Assert.Equal(new[] { false, true }, races.Select(r => r.HasFinisher));
            Assert.Equal("scratch", cats[0].IdCat);
            // Only "scratch" is pinned to a position; the other categories are compared as sets,
            // so their order is not checked.
            Assert.Subset(cats.Select(c => c.IdCat).ToHashSet(), LiveData.Cats.Select(c => c.Id).ToHashSet());
            // The country list gets a leading "all" entry, followed by the event's countries in
            // their data order.
            Assert.Equal(new[] { "all" }.Concat(LiveData.Countries.Select(c => c.Id)), countries.Select(c => c.IdCountry));

            // Only UpdateRaces takes the event; the category and country updates are given just
            // the lists.
            Database.UpdateRaces(races, Live);
            Database.UpdateCats(cats);
            Database.UpdateCountries(countries);
            Assert.Equal(races.Select(r => r.Id), (await Rest.RetrieveRaces(false, Live)).Select(r => r.Id));
            Assert.Equal(cats.Select(c => c.IdCat), (await Rest.RetrieveCats(false, Live, "full")).Select(c => c.IdCat));
            Assert.Equal(countries.Select(c => c.IdCountry), (await Rest.RetrieveCountries(false, Live, "full")).Select(c => c.IdCountry));

            // An event without countries answers an empty list: the screens then hide that filter.
            Event demo = data.Events.First(e => e.Id == "demo");
            Assert.Empty(await Rest.RetrieveCountries(true, new Evt(demo.Id, demo.Name, demo.Url, demo.Date), "full"));
        }

        // Offline, every country or one of them.
        [Theory]
        [InlineData("scratch", "all", new[] { 101, 102, 103, 104, 105, 107 })]
        [InlineData("SEH", "FRA", new[] { 101 })]
        public async Task LeadersAreTheRunnersStillInTheRaceRankedWithinTheFilter(string cat, string country, int[] bibs)
        {
            Leader[] online = await Rest.RetrieveLeaders(true, cat, "ULTRA", country, Live);
            // Each case fixes the expected bibs in rank order, and Clt must count 1 to n along
            // them; the first case's six bibs give Clt 1 to 6.
            Assert.Equal(bibs, online.Select(l => l.Doss));
            Assert.Equal(Enumerable.Range(1, bibs.Length), online.Select(l => l.Clt));

            // The store is given only the category key and the list, so the offline read with the
            // same race and country must still return these bibs in order.
            Database.UpdateLeaders(cat, online);
            Assert.Equal(online.Select(l => l.Doss), (await Rest.RetrieveLeaders(false, cat, "ULTRA", country, Live)).Select(l => l.Doss));
        }

        [Fact]
        public async Task ResultsRankTheFinishersThenListThoseOut()
        {
            ResultLt[] online = await Rest.RetrieveResults(true, "scratchF", "TRAIL", "all", Live);
            // Finishers get ranks 1 and 2, and the runner who is out comes last with Clt -1, so
            // bib 205 is listed but unranked.
            Assert.Equal(new[] { (201, 1), (203, 2), (205, -1) }, online.Select(r => (r.Doss, r.Clt)));

            Database.UpdateResults("scratchF", online);
            Assert.Equal(online.Select(r => r.Doss), (await Rest.RetrieveResults(false, "scratchF", "TRAIL", "all", Live)).Select(r => r.Doss));
        }

        [Fact]
        public async Task ItraFavouritesAreTheRatedRunnersByRating()
        {
            ItraFav[] online = await Rest.RetrieveItraFavs(true, "onlyH", "ULTRA", Live);
            // Favourites come by falling rating: 780 before 745.
            Assert.Equal(new[] { "101 780", "102 745" }, online.Select(f => f.Doss + " " + f.Cote));

            Database.UpdateItraFavs(online);
            Assert.Equal(online.Select(f => f.Doss), (await Rest.RetrieveItraFavs(false, "onlyH", "ULTRA", Live)).Select(f => f.Doss));
        }

        [Fact]
        public async Task SearchFindsRunnersByBibOrNameAndAgainOffline()
        {
            List<Runner> online = await Rest.RetrieveRunners(true, Live, "martin");
            // The search returns exactly one runner, and Race carries the race title rather than
            // its id.
            Assert.Equal((108, "Ultra 110 km"), (Assert.Single(online).Doss, online[0].Race));

            Database.UpdateRunners(online, Live);
            Assert.Equal(108, Assert.Single(await Rest.RetrieveRunners(false, Live, "martin")).Doss);
        }

        [Fact]
        public async Task SearchGivesARelayTeamWithItsMembers()
        {
            Event edition = data.Events.First(e => e.Histo);
            Server.Runner team = edition.Runners.First(r => r.Team != null);
            // An archived event has no full date, so the Evt gets its year followed by "-00-00",
            // as RetrieveHisto produces.
            Runner found = Assert.Single(await Rest.RetrieveRunners(true, new Evt(edition.Id, edition.Name, edition.Url, edition.Year + "-00-00"), team.Team));
            Assert.Equal(team.Team, found.TeamName);
            // FirstName holds every member's first name with a comma after each, the last
            // included; two members A and B give "A,B,".
            Assert.Equal(string.Concat(team.Members.Select(m => m.First + ",")), found.FirstName);
        }

        [Fact]
        public async Task ListOfRunnersFollowsRaceCategoryAndCountry()
        {
            // The query string is passed as it stands: race T, category scratch, country FRA.
            const string filterQuery = "&course=T&cat=scratch&pays=FRA";
            List<Runner> online = await Rest.RetrieveListRunners(true, Live, filterQuery);
            Assert.Equal(new[] { 101, 103, 106, 108, 201, 202, 203 }, online.Select(r => r.Doss));

            Database.UpdateRunners(online, Live);
            // Only the offline bibs are sorted before comparing, so the offline order need not
            // match; the online list must already be in ascending bib order.
            Assert.Equal(online.Select(r => r.Doss), (await Rest.RetrieveListRunners(false, Live, filterQuery)).Select(r => r.Doss).OrderBy(b => b));
        }

        [Fact]
        public async Task APrivateListAnswersTheErrorRunner()
        {
            Event edition = data.Events.First(e => e.Histo);
            List<Runner> list = await Rest.RetrieveListRunners(true, new Evt(edition.Id, edition.Name, edition.Url, edition.Year + "-00-00"), "&course=T&cat=scratch");
            // An archived edition's list comes back as a list whose first runner has the last name
            // "error", not as an exception.
            Assert.Equal("error", list[0].LastName);
        }

        [Fact]
        public async Task RunnerSheetComesOnlineWithItsPointsAndAgainOffline()
        {
            // The sheet fetched online for bib 201 is stored as a one-runner list for the live
            // event.
            Database.UpdateRunners(new List<Runner> { await Rest.RetrieveRunner(true, Live, 201) }, Live);

            Assert.Equal("f", (await Rest.RetrieveRunner(false, Live, 201)).State);
            // An unknown bib offline still returns a runner object, with a null State.
            Assert.Null((await Rest.RetrieveRunner(false, Live, 999)).State);
        }

        [Fact]
        public async Task StatsComeOnePerRaceAfterTheWholeEventAndStoreTheirDetails()
        {
            Stats[] online = await Rest.RetrieveStats(true, Live);
            // A leading "T" entry for the whole event comes before one entry per race.
            Assert.Equal(new[] { "T" }.Concat(LiveData.Races.Select(r => r.Id)), online.Select(s => s.Race));
            Stats trail = online.First(s => s.Race == "TRAIL");
            Assert.Equal(1, trail.Nba);
            // These detail sums are read before InsertStats, so the online RetrieveStats call must
            // already have stored the details: catA adds up to Nbf, catP to Nbp, and the
            // event-wide ptA to the "T" entry's Nbf.
            Assert.Equal(trail.Nbf, Database.GetStatsDetails(Live.EvtId, "TRAIL", "catA").Sum(d => d.Nb));
            Assert.Equal(trail.Nbp, Database.GetStatsDetails(Live.EvtId, "TRAIL", "catP").Sum(d => d.Nb));
            Assert.Equal(online.First().Nbf, Database.GetStatsDetails(Live.EvtId, "T", "ptA").Sum(d => d.Nb));

            Database.InsertStats(online);
            Assert.Equal(online.Select(s => s.Race + s.Nbp), (await Rest.RetrieveStats(false, Live)).Select(s => s.Race + s.Nbp));
        }

        [Fact]
        public async Task EventSettingsComeFromTheService()
        {
            // The videos flag comes as text, parsed here and compared with whether any runner has
            // a video.
            Assert.Equal(LiveData.Runners.Any(r => r.Videos.Count > 0), bool.Parse(await Rest.GetEvtHasVideos(Live)));
            Assert.Equal(LiveData.Languages, await Rest.GetSupportedLanguages(Live));
            Assert.Equal(LiveData.Products.Keys, await Rest.GetProductsId(Live.EvtId));
            string version = await Rest.GetAppLatestVersion("DROID");
            Assert.Equal(data.Versions["DROID"], version);
        }

        // The app's flow: online fails (a host the service does not serve, or the proxy refusing for the backend), the
        // caller retries offline and gets an empty result from an empty store, never null. The three members without an
        // offline side answer "no videos", "no newer version" and no language instead of throwing into their callers.
        [Theory]
        [InlineData("RetrieveEvts")]
        [InlineData("RetrieveHisto")]
        [InlineData("RetrieveRaces")]
        [InlineData("RetrieveCats")]
        [InlineData("RetrieveCountries")]
        [InlineData("RetrieveLeaders")]
        [InlineData("RetrieveResults")]
        [InlineData("RetrieveItraFavs")]
        [InlineData("RetrieveRunners")]
        [InlineData("RetrieveListRunners")]
        [InlineData("RetrieveStats")]
        [InlineData("GetEvtHasVideos")]
        [InlineData("GetSupportedLanguages")]
        [InlineData("GetAppLatestVersion")]
        [InlineData("GetProductsId")]
        public async Task AFailingServiceThrowsAndTheOfflineRetryGivesAnEmptyResult(string member)
        {
            Evt unknown = new Evt("nowhere", "Nowhere", "nowhere.example", "2026-06-01");
            // DefaultProxy is process-wide, so it is saved here and restored in finally for the
            // tests that follow.
            IWebProxy proxy = HttpClient.DefaultProxy;
            // Two of these members take no event, and GetProductsId uses only its id, so the
            // default proxy is replaced to make their online call fail.
            if (member is "RetrieveEvts" or "RetrieveHisto" or "GetAppLatestVersion" or "GetProductsId")
                HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                if (member is "GetEvtHasVideos" or "GetAppLatestVersion")
                    Assert.Equal(member == "GetEvtHasVideos" ? "false" : "0.0", await Call(member, true, unknown));
                else if (member == "GetSupportedLanguages")
                    Assert.Empty((IEnumerable)await Call(member, true, unknown));
                else
                    await Assert.ThrowsAnyAsync<Exception>(() => Call(member, true, unknown));
            }
            finally
            {
                // Restored before the offline retry, so that read runs with the usual proxy.
                HttpClient.DefaultProxy = proxy;
            }
            // Only the Retrieve members take an online flag, so only they get the offline retry,
            // which reads the store emptied in the constructor.
            if (member.StartsWith("Retrieve"))
                Assert.Empty((IEnumerable)await Call(member, false, unknown));
        }

        /// <summary>
        /// Maps each member name to one call with fixed arguments; the Get members ignore the
        /// online flag, and the default arm calls GetProductsId for any other name.
        /// </summary>
        static async Task<object> Call(string member, bool online, Evt evt) => member switch
        {
            "RetrieveEvts" => await Rest.RetrieveEvts(online),
            "RetrieveHisto" => await Rest.RetrieveHisto(online),
            "RetrieveRaces" => await Rest.RetrieveRaces(online, evt),
            "RetrieveCats" => await Rest.RetrieveCats(online, evt, "full"),
            "RetrieveCountries" => await Rest.RetrieveCountries(online, evt, "full"),
            "RetrieveLeaders" => await Rest.RetrieveLeaders(online, "scratch", "ULTRA", "all", evt),
            "RetrieveResults" => await Rest.RetrieveResults(online, "scratch", "ULTRA", "all", evt),
            "RetrieveItraFavs" => await Rest.RetrieveItraFavs(online, "all", "ULTRA", evt),
            "RetrieveRunners" => await Rest.RetrieveRunners(online, evt, "12"),
            "RetrieveListRunners" => await Rest.RetrieveListRunners(online, evt, "&course=T&cat=scratch"),
            "RetrieveStats" => await Rest.RetrieveStats(online, evt),
            "GetEvtHasVideos" => await Rest.GetEvtHasVideos(evt),
            "GetSupportedLanguages" => await Rest.GetSupportedLanguages(evt),
            "GetAppLatestVersion" => await Rest.GetAppLatestVersion("DROID"),
            _ => await Rest.GetProductsId(evt.EvtId),
        };
    }
}
