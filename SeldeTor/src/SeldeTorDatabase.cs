/*
 * Keeps the app's offline copy of web-service data in one SQLite table per stored type, and serves
 * the offline reads that Rest falls back to; Rest.RetrieveProgress also writes progress here and
 * reads it straight back. Most writers replace a slice rather than append. They take the distinct
 * keys (event, race, category, bib and so on) found in the incoming rows, delete the stored rows
 * with each key, then insert the new rows, all inside InTransaction. Readers filter by the same
 * keys and mostly sort by id, so rows come back in insertion order. Where the keys come from the
 * rows, an empty input deletes nothing; where a key is a parameter (races, segments, bus stops,
 * event lists), an empty input clears that slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace SeldeTor
{
    /// <summary>
    /// Local store on the device connection given by ServiceProvider.SQLiteInstance. Every
    /// instance shares that one connection, so replacements run in a transaction under a lock on
    /// it.
    /// </summary>
    public class SeldeTorDatabase
    {
        /// <summary>
        /// The single connection every query uses, and the lock object for InTransaction. Methods
        /// that skip InTransaction (logs, single runner, notifs, DeleteFav, menu, presence) write
        /// without taking the lock.
        /// </summary>
        private readonly SQLiteConnection database;

        /// <summary>
        /// Runs CreateTable for every stored type before any query, since sqlite-net creates a
        /// table only when it does not exist yet and a query on a missing table fails.
        /// </summary>
        public SeldeTorDatabase()
        {
            database = ServiceProvider.SQLiteInstance.GetConnection();
            database.CreateTable<LogMessage>();
            database.CreateTable<User>();
            database.CreateTable<Evt>();
            database.CreateTable<Race>();
            database.CreateTable<Runner>();
            database.CreateTable<Point>();
            database.CreateTable<Palmares>();
            database.CreateTable<Leader>();
            database.CreateTable<Cat>();
            database.CreateTable<Country>();
            database.CreateTable<ResultLt>();
            database.CreateTable<Stats>();
            database.CreateTable<StatsDetails>();
            database.CreateTable<ItraFav>();
            database.CreateTable<ProgressLine>();
            database.CreateTable<ProgressLinePt>();
            database.CreateTable<ProgressPts>();
            database.CreateTable<EvtPoint>();
            database.CreateTable<RoadbookPresence>();
            database.CreateTable<RunnerEstimate>();
            database.CreateTable<Favorite>();
            database.CreateTable<Menu>();
            database.CreateTable<Notif>();
            database.CreateTable<Segment>();
            database.CreateTable<BusStop>();
        }

        /// <summary>
        /// RunInTransaction commits when the action returns and rolls back and rethrows when it
        /// throws, so a failed replacement leaves the old rows in place. The lock keeps two threads
        /// from interleaving transactions on the shared connection.
        /// </summary>
        private void InTransaction(Action action)
        {
            lock (database)
            {
                database.RunInTransaction(action);
            }
        }

        // Logs

        public void InsertLog(LogMessage message)
        {
            database.Insert(message);
        }

        public List<LogMessage> ReadLogs(DateTime from)
        {
            // Sorted by Id, the insertion order, not by Date; the index on Date only speeds up the
            // filter.
            return database.Table<LogMessage>().Where(l => l.Date >= from).OrderBy(l => l.Id).ToList();
        }

        public void DeleteLogs()
        {
            database.DeleteAll<LogMessage>();
        }

        // User: one row, the signed-in user

        public User GetUser()
        {
            // Null when no user has been stored.
            return database.Table<User>().FirstOrDefault();
        }

        public void UpdateUser(User user)
        {
            InTransaction(() =>
            {
                // Deletes every row with another IdUser first, so the table keeps only the user
                // being written.
                database.Table<User>().Delete(u => u.IdUser != user.IdUser);
                database.InsertOrReplace(user);
            });
        }

        // Events: current events and past editions share the EvtUpdated table; a past edition has
        // "00" as the month part of its date (e.g. "2019-00-00").

        private static bool IsHisto(Evt evt)
        {
            // A null date becomes "", which splits into one part and so counts as a current event.
            // Example: "2019-00-00" splits into "2019", "00", "00" and is a past edition;
            // "2019-06-15" is current.
            string[] parts = (evt.date ?? "").Split('-');
            return parts.Length > 1 && parts[1] == "00";
        }

        private Evt[] GetEvts(bool histo)
        {
            // ToList loads every event before the Where, because IsHisto is plain C# that the
            // query cannot turn into SQL; the numId order is kept by the in-memory filter.
            return database.Table<Evt>().OrderBy(e => e.numId).ToList().Where(e => IsHisto(e) == histo).ToArray();
        }

        private void ReplaceEvts(Evt[] evts, bool histo)
        {
            InTransaction(() =>
            {
                // Deletes only rows of the same kind, so storing current events leaves past
                // editions untouched and the reverse.
                foreach (Evt old in GetEvts(histo))
                    database.Delete(old);
                database.InsertAll(evts);
            });
        }

        public Evt[] GetEvts()
        {
            return GetEvts(false);
        }

        public Evt[] GetHisto()
        {
            return GetEvts(true);
        }

        public void UpdateEvts(Evt[] evts)
        {
            ReplaceEvts(evts, false);
        }

        public void UpdateHisto(Evt[] evts)
        {
            ReplaceEvts(evts, true);
        }

        public Evt GetEvt(string evtId, string date)
        {
            // Null when that event has no row with that exact date.
            return database.Table<Evt>().Where(e => e.evtId == evtId && e.date == date).FirstOrDefault();
        }

        public Evt GetLastDateEvt(string evtId)
        {
            // The dates are compared as text, which works because they are fixed-width
            // "yyyy-mm-dd". For example, "2019-06-15" sorts after "2019-00-00", so the current
            // edition wins over the past one of the same year.
            return database.Table<Evt>().Where(e => e.evtId == evtId).OrderByDescending(e => e.date).FirstOrDefault();
        }

        // Races, categories, countries, rankings, stats

        public List<Race> GetRaces(string evtId)
        {
            return database.Table<Race>().Where(r => r.evt == evtId).ToList();
        }

        public void UpdateRaces(List<Race> races, Evt evt)
        {
            InTransaction(() =>
            {
                // Clears the event's races even when the new list is empty. Each race is then
                // stamped with the event id so GetRaces can find it.
                database.Table<Race>().Delete(r => r.evt == evt.evtId);
                foreach (Race race in races)
                {
                    race.evt = evt.evtId;
                    database.InsertOrReplace(race);
                }
            });
        }

        public List<Cat> GetCats(string evtId, string race)
        {
            return database.Table<Cat>().Where(c => c.evt == evtId && c.race == race).OrderBy(c => c.id).ToList();
        }

        public void UpdateCats(List<Cat> cats)
        {
            InTransaction(() =>
            {
                // The keys come from the rows themselves, so each Cat must already carry evt and
                // race. Distinct on the anonymous type compares by value, so each pair is deleted
                // once.
                foreach (var key in cats.Select(c => new { c.evt, c.race }).Distinct())
                    database.Table<Cat>().Delete(c => c.evt == key.evt && c.race == key.race);
                database.InsertAll(cats);
            });
        }

        public List<Country> GetCountries(string evtId, string race)
        {
            return database.Table<Country>().Where(c => c.evt == evtId && c.race == race).OrderBy(c => c.id).ToList();
        }

        public void UpdateCountries(List<Country> countries)
        {
            InTransaction(() =>
            {
                foreach (var key in countries.Select(c => new { c.evt, c.race }).Distinct())
                    database.Table<Country>().Delete(c => c.evt == key.evt && c.race == key.race);
                database.InsertAll(countries);
            });
        }

        /// <summary>
        /// Country "all" means every country.
        /// </summary>
        public Leader[] GetLeaders(string category, string race, string country, string evtId)
        {
            var query = database.Table<Leader>().Where(l => l.type == category && l.race == race && l.evt == evtId);
            // "all" skips the country filter; any other value must match exactly.
            if (country != "all")
                query = query.Where(l => l.country == country);
            // Ties on clt fall back to id, which is the insertion order.
            return query.OrderBy(l => l.clt).ThenBy(l => l.id).ToArray();
        }

        public void UpdateLeaders(string category, Leader[] leaders)
        {
            InTransaction(() =>
            {
                // The category comes from the parameter, but race and event come from the rows.
                // Each row is then stamped with the category so that GetLeaders finds it by type.
                foreach (var key in leaders.Select(l => new { l.race, l.evt }).Distinct())
                    database.Table<Leader>().Delete(l => l.type == category && l.race == key.race && l.evt == key.evt);
                foreach (Leader leader in leaders)
                    leader.type = category;
                database.InsertAll(leaders);
            });
        }

        /// <summary>
        /// Country "all" means every country.
        /// </summary>
        public ResultLt[] GetResults(string category, string race, string country, string evtId)
        {
            var query = database.Table<ResultLt>().Where(r => r.type == category && r.race == race && r.evt == evtId);
            if (country != "all")
                query = query.Where(r => r.country == country);
            // Sorted in memory. The key clt < 0 puts false first, so ranked lines come first in
            // ascending order and negative values go last; for example, clt 3, -1, 1 comes out as
            // 1, 3, -1.
            return query.ToArray().OrderBy(r => r.clt < 0).ThenBy(r => r.clt).ToArray();
        }

        public void UpdateResults(string category, ResultLt[] results)
        {
            InTransaction(() =>
            {
                foreach (var key in results.Select(r => new { r.race, r.evt }).Distinct())
                    database.Table<ResultLt>().Delete(r => r.type == category && r.race == key.race && r.evt == key.evt);
                foreach (ResultLt result in results)
                    result.type = category;
                database.InsertAll(results);
            });
        }

        public ItraFav[] GetItraFavs(string category, string race, string evtId)
        {
            return database.Table<ItraFav>().Where(f => f.type == category && f.race == race && f.evt == evtId).OrderBy(f => f.id).ToArray();
        }

        public void UpdateItraFavs(ItraFav[] favs)
        {
            InTransaction(() =>
            {
                // Unlike leaders, the type is taken from each row, so the favourites must already
                // carry it.
                foreach (var key in favs.Select(f => new { f.evt, f.race, f.type }).Distinct())
                    database.Table<ItraFav>().Delete(f => f.evt == key.evt && f.race == key.race && f.type == key.type);
                database.InsertAll(favs);
            });
        }

        public Stats[] GetStats(string evtId)
        {
            return database.Table<Stats>().Where(s => s.evt == evtId).OrderBy(s => s.id).ToArray();
        }

        public void InsertStats(Stats[] stats)
        {
            InTransaction(() =>
            {
                // Replaces the stats of each event present in the input.
                foreach (string evtId in stats.Select(s => s.evt).Distinct())
                    database.Table<Stats>().Delete(s => s.evt == evtId);
                database.InsertAll(stats);
            });
        }

        public StatsDetails[] GetStatsDetails(string evtId, string race, string type)
        {
            return database.Table<StatsDetails>().Where(d => d.evt == evtId && d.race == race && d.type == type).OrderBy(d => d.id).ToArray();
        }

        public void InsertStatsDetails(StatsDetails[] details)
        {
            InTransaction(() =>
            {
                // Rest.RetrieveStats calls this with the details of each race, keyed by event,
                // race and type.
                foreach (var key in details.Select(d => new { d.evt, d.race, d.type }).Distinct())
                    database.Table<StatsDetails>().Delete(d => d.evt == key.evt && d.race == key.race && d.type == key.type);
                database.InsertAll(details);
            });
        }

        // Runners, passages, past results, progress

        public Runner GetRunner(int doss, string evtId)
        {
            return database.Table<Runner>().Where(r => r.doss == doss && r.evt == evtId).FirstOrDefault();
        }

        public List<Runner> GetRunnersFromDoss(List<int> bibs, string evtId)
        {
            // Contains becomes a membership test on the list of bibs inside the query.
            return database.Table<Runner>().Where(r => r.evt == evtId && bibs.Contains(r.doss)).ToList();
        }

        /// <summary>
        /// Runners stored by UpdateRunners under that query.
        /// </summary>
        public List<Runner> GetRunnersByQuery(string evtId, string query)
        {
            // Matches the query text exactly as Rest stored it in each runner's query field.
            return database.Table<Runner>().Where(r => r.evt == evtId && r.query == query).ToList();
        }

        public void InsertRunner(Runner runner)
        {
            // Adds or replaces a single row, outside any transaction or lock.
            database.InsertOrReplace(runner);
        }

        public void InsertRunners(List<Runner> runners)
        {
            InTransaction(() =>
            {
                foreach (Runner runner in runners)
                    database.InsertOrReplace(runner);
            });
        }

        public void UpdateRunners(List<Runner> runners, Evt evt)
        {
            InTransaction(() =>
            {
                foreach (Runner runner in runners)
                {
                    // Nothing is deleted first: each runner gets the event id and is added or
                    // replaced one at a time.
                    runner.evt = evt.evtId;
                    database.InsertOrReplace(runner);
                }
            });
        }

        /// <summary>
        /// In course order, i.e. the order they were inserted.
        /// </summary>
        public Point[] GetPoints(string evtId, int doss)
        {
            // Sorting by id gives the insertion order, which the summary takes as course order.
            return database.Table<Point>().Where(p => p.evt == evtId && p.doss == doss).OrderBy(p => p.id).ToArray();
        }

        public void InsertPoints(Point[] points)
        {
            InTransaction(() =>
            {
                // Replaces all points of each runner (event and bib) present in the input.
                foreach (var key in points.Select(p => new { p.evt, p.doss }).Distinct())
                    database.Table<Point>().Delete(p => p.evt == key.evt && p.doss == key.doss);
                database.InsertAll(points);
            });
        }

        public Palmares[] GetPalmares(string evtId, int doss)
        {
            return database.Table<Palmares>().Where(p => p.evt == evtId && p.doss == doss).OrderBy(p => p.id).ToArray();
        }

        public void InsertPalmares(Palmares[] palmares)
        {
            InTransaction(() =>
            {
                // Same replacement per event and bib as for points.
                foreach (var key in palmares.Select(p => new { p.evt, p.doss }).Distinct())
                    database.Table<Palmares>().Delete(p => p.evt == key.evt && p.doss == key.doss);
                database.InsertAll(palmares);
            });
        }

        /// <summary>
        /// The race comes by its title and the category by its name; bibs that are not numbers
        /// leave that end of the range open.
        /// </summary>
        public ProgressLine[] GetProgress(string evtId, string raceTitle, string catName, string fromBib, string toBib)
        {
            var query = database.Table<ProgressLine>().Where(l => l.evt == evtId && l.race == raceTitle && l.cat == catName);
            // A bib that fails to parse adds no bound. For example, "100" and "" give bibs 100 and
            // up, and "100" and "200" give 100 through 200.
            if (int.TryParse(fromBib, out int from))
                query = query.Where(l => l.doss >= from);
            if (int.TryParse(toBib, out int to))
                query = query.Where(l => l.doss <= to);
            ProgressLine[] lines = query.OrderBy(l => l.doss).ToArray();
            foreach (ProgressLine line in lines)
                line.PtList = GetProgressLinePt(line.evt, line.race, line.doss);
            return lines;
        }

        public ProgressLinePt[] GetProgressLinePt(string evt, string race, int doss)
        {
            return database.Table<ProgressLinePt>().Where(p => p.evt == evt && p.race == race && p.doss == doss).OrderBy(p => p.idPt).ToArray();
        }

        /// <summary>
        /// Replaces the lines of the same event, race and category, and the passages of their runners.
        /// </summary>
        public void UpdateProgress(ProgressLine[] lines)
        {
            InTransaction(() =>
            {
                // Lines are deleted per event, race and category. Passages are deleted only for
                // the bibs in the new lines, so the passages of a runner missing from the new set
                // stay stored.
                foreach (var key in lines.Select(l => new { l.evt, l.race, l.cat }).Distinct())
                    database.Table<ProgressLine>().Delete(l => l.evt == key.evt && l.race == key.race && l.cat == key.cat);
                foreach (ProgressLine line in lines)
                    database.Table<ProgressLinePt>().Delete(p => p.evt == line.evt && p.race == line.race && p.doss == line.doss);
                database.InsertAll(lines);
                // Every line needs a non-null PtList; SelectMany throws otherwise, and the
                // transaction rolls back.
                database.InsertAll(lines.SelectMany(l => l.PtList));
            });
        }

        // Favourites: a guest's rows have a null IdUser

        public List<Favorite> GetFavs(string evtId, string year, string idUser)
        {
            // A null idUser becomes an IS NULL test, which is what lets the guest's rows be read.
            return database.Table<Favorite>().Where(f => f.EvtId == evtId && f.Year == year && f.IdUser == idUser).OrderBy(f => f.Id).ToList();
        }

        public void InsertFav(Favorite fav)
        {
            InTransaction(() =>
            {
                // The check and the insert run under the lock in one transaction, so the same
                // user, event, year and bib are stored at most once.
                if (!database.Table<Favorite>().Where(f => f.IdUser == fav.IdUser && f.EvtId == fav.EvtId && f.Year == fav.Year && f.Bib == fav.Bib).Any())
                    database.Insert(fav);
            });
        }

        public void InsertFavs(List<Favorite> favs, string evtId, string year)
        {
            InTransaction(() =>
            {
                // The users come from the rows, but event and year come from the parameters, and
                // each listed user's favourites for that edition are replaced.
                foreach (string idUser in favs.Select(f => f.IdUser).Distinct())
                    database.Table<Favorite>().Delete(f => f.EvtId == evtId && f.Year == year && f.IdUser == idUser);
                database.InsertAll(favs);
            });
        }

        public void DeleteFav(string evtId, string year, string idUser, int bib)
        {
            // Deletes without a transaction; deleting a row that does not exist does nothing.
            database.Table<Favorite>().Delete(f => f.EvtId == evtId && f.Year == year && f.IdUser == idUser && f.Bib == bib);
        }

        /// <summary>
        /// Gives the guest favourites added after since to the user and returns them.
        /// </summary>
        public List<Favorite> UpdateFavsWithUserId(string idUser, DateTime since)
        {
            // Assigned inside the lambda, so that the rows changed in the transaction can be
            // returned.
            List<Favorite> favs = null;
            InTransaction(() =>
            {
                // Strictly after since: a favourite added exactly at since stays with the guest.
                favs = database.Table<Favorite>().Where(f => f.IdUser == null && f.AddingDate > since).ToList();
                foreach (Favorite fav in favs)
                {
                    fav.IdUser = idUser;
                    database.Update(fav);
                }
            });
            return favs;
        }

        // Notifications

        public List<Notif> GetNotifs(string evtId)
        {
            return database.Table<Notif>().Where(n => n.EvtId == evtId).ToList();
        }

        public void InsertNotif(Notif notif)
        {
            // Appends without any duplicate check.
            database.Insert(notif);
        }

        public void InsertNotifs(List<Notif> notifs)
        {
            database.InsertAll(notifs);
        }

        // Menu and roadbook

        public Menu GetMenu(string menuId)
        {
            return database.Table<Menu>().Where(m => m.MenuId == menuId).FirstOrDefault();
        }

        /// <summary>
        /// A null menu (both sources failed) stores nothing.
        /// </summary>
        public void InsertMenu(Menu menu)
        {
            if (menu != null)
                database.InsertOrReplace(menu);
        }

        public List<EvtPoint> GetEvtPoints(string evtId, int year)
        {
            // Sorted by Id, so points come back in insertion order.
            return database.Table<EvtPoint>().Where(p => p.EvtId == evtId && p.Year == year).OrderBy(p => p.Id).ToList();
        }

        public EvtPoint GetEvtPoint(string evtId, int idPt, string raceId)
        {
            return database.Table<EvtPoint>().Where(p => p.EvtId == evtId && p.IdPt == idPt && p.RaceId == raceId).FirstOrDefault();
        }

        public void UpdateEvtPoints(List<EvtPoint> points)
        {
            InTransaction(() =>
            {
                // Replaces the points of each event and year present in the input.
                foreach (var key in points.Select(p => new { p.EvtId, p.Year }).Distinct())
                    database.Table<EvtPoint>().Delete(p => p.EvtId == key.EvtId && p.Year == key.Year);
                database.InsertAll(points);
            });
        }

        public RoadbookPresence GetRoadbookPresence(string id)
        {
            return database.Table<RoadbookPresence>().Where(p => p.Id == id).FirstOrDefault();
        }

        public List<RoadbookPresence> GetRoadbookPresences(string evtId, int year)
        {
            return database.Table<RoadbookPresence>().Where(p => p.EvtId == evtId && p.Year == year).ToList();
        }

        public void UpdatePointPresence(RoadbookPresence presence, bool delete)
        {
            // delete removes by Id; otherwise the presence is added or replaced.
            if (delete)
                database.Table<RoadbookPresence>().Delete(p => p.Id == presence.Id);
            else
                database.InsertOrReplace(presence);
        }

        /// <summary>
        /// Newest first.
        /// </summary>
        public List<RunnerEstimate> GetRunnerEstimates(string evtId, string raceId, int idPt)
        {
            // Sorted by UpdateTime, newest first.
            return database.Table<RunnerEstimate>().Where(e => e.EvtId == evtId && e.IdCourse == raceId && e.IdPt == idPt).OrderByDescending(e => e.UpdateTime).ToList();
        }

        public void InsertRunnerEstimates(List<RunnerEstimate> estimates)
        {
            InTransaction(() =>
            {
                // Replaces the estimates of each runner, event and race present in the input.
                foreach (var key in estimates.Select(e => new { e.EvtId, e.Bib, e.IdCourse }).Distinct())
                    database.Table<RunnerEstimate>().Delete(e => e.EvtId == key.EvtId && e.Bib == key.Bib && e.IdCourse == key.IdCourse);
                database.InsertAll(estimates);
            });
        }

        // Transport: the plan id is evtId + "_" + year

        public void InsertSegments(string planId, List<Segment> segments)
        {
            InTransaction(() =>
            {
                // Clears the plan's segments even when the new list is empty.
                database.Table<Segment>().Delete(s => s.PlanTransportId == planId);
                database.InsertAll(segments);
            });
        }

        public List<Segment> GetSegmentsInInterval(string planId, DateTime from, DateTime to)
        {
            // Keeps only segments that lie wholly inside the interval: they leave at or after from
            // and arrive at or before to.
            return database.Table<Segment>().Where(s => s.PlanTransportId == planId && s.DateDep >= from && s.DateArr <= to).ToList();
        }

        public void InsertBusStops(string planId, List<BusStop> busStops)
        {
            InTransaction(() =>
            {
                // Clears the plan's stops even when the list is empty, then stores each stop with
                // InsertOrReplace.
                database.Table<BusStop>().Delete(b => b.PlanTransportId == planId);
                foreach (BusStop busStop in busStops)
                    database.InsertOrReplace(busStop);
            });
        }

        public List<BusStop> GetBusStops(string planId)
        {
            return database.Table<BusStop>().Where(b => b.PlanTransportId == planId).ToList();
        }

        /// <summary>
        /// PtIds is the JSON text of the stop's point ids, so whole ids are matched.
        /// </summary>
        public BusStop GetBusStopFromPointId(string planId, string ptId)
        {
            // The separators are JSON brackets, commas, quotes and whitespace, so splitting leaves
            // bare ids. For example, PtIds ["12","125"] gives 12 and 125, and ptId "12" matches
            // only the first, not as part of 125.
            char[] separators = { '[', ']', ',', '"', ' ', '\r', '\n', '\t' };
            // Loads all of the plan's stops and filters them in memory. Stops with null PtIds are
            // skipped, and null is returned when none matches.
            return GetBusStops(planId).FirstOrDefault(b => b.PtIds != null && b.PtIds.Split(separators, StringSplitOptions.RemoveEmptyEntries).Contains(ptId));
        }
    }
}
