// Stand-in for the web service modes the app's Rest class calls: lists, rankings and stats computed from the data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SeldeTor.Server
{
    // Event site, GET ws_api.php?mode=: LTFFGetRaces, LTFFGetCats, LTFFGetCountries, LTFFGetLeaders, LTFFGetResults,
    // LTFFGetItraFavs and LTFFGetProgress (&course=<race>&cat=<id>[&pays=<id>]), LTFFSearchRunners (&rech=<bib or name>),
    // LTFFGetListRunners (&course=<race or T>&cat=<id>[&pays=<id>]), LTFFGetStats, LTFFGetHasVideos, LTFFGetSupportedLanguages.
    // seldetor.example, POST ws_api.php?mode=: LTFFGetEvts, LTFFGetHisto, LTFFGetAppLatestVersion (platform),
    // LTFFGetProductsId (evt). Answers are JSON with the app's model field names.
    public static class RestModes
    {
        // Urls of the editions whose runner list is private (data/private-lists.json).
        static readonly List<string> privateLists = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "private-lists.json")));

        // The answer to req, or null when its mode is not one of Rest's.
        public static string Answer(Request req, Data data)
        {
            if (req.Host == "seldetor.example" && req.Path == "ws_api.php")
                return Backend(req, data);
            Event evt = req.Evt;
            if (evt == null || req.EvtPath != "ws_api.php")
                return null;
            Race race = evt.Races.FirstOrDefault(r => r.Id == req.Param("course"));
            Func<Runner, bool> filter = Filter(req.Param("cat") ?? "scratch", req.Param("pays") ?? "all");
            switch (req.Mode)
            {
                case "LTFFGetRaces":
                    return Modes.Json(evt.Races.Select(r => RaceJson(evt, r)));
                case "LTFFGetCats":
                    return Modes.Json(Cats(evt).Select(c => new { idCat = c.Id, name = c.Name, race = req.Param("course"), evt = evt.Id }));
                case "LTFFGetCountries":
                    IEnumerable<Named> countries = evt.Countries.Count == 0 ? evt.Countries : new[] { new Named { Id = "all", Name = "Tous les pays" } }.Concat(evt.Countries);
                    return Modes.Json(countries.Select(c => new { idCountry = c.Id, name = c.Name, race = req.Param("course"), evt = evt.Id }));
                case "LTFFGetLeaders":
                    return Modes.Json(race == null ? new object[0] : race.Ranking(filter).Select((r, i) => Leader(req.Param("cat"), r, i + 1)));
                case "LTFFGetResults":
                    return Modes.Json(race == null ? new object[0] : race.Ranking(filter).Where(r => r.State == "f")
                        .Concat(race.Runners.Where(r => r.State == "s" && filter(r))).Select((r, i) => Result(req.Param("cat"), r, r.State == "f" ? i + 1 : -1)));
                case "LTFFGetProgress":
                    return Modes.Json(race == null ? new object[0] : race.Runners.Where(filter).OrderBy(r => r.Bib).Select(Progress));
                case "LTFFGetItraFavs":
                    return Modes.Json(race == null ? new object[0] : race.Runners.Where(r => r.Palm?.Cote != null && filter(r)).OrderByDescending(r => r.Palm.Cote)
                        .Select(r => ItraFav(req.Param("cat"), r)));
                case "LTFFSearchRunners":
                    return Modes.Json(Search(evt, req.Param("rech") ?? "").Select(RunnerJson));
                case "LTFFGetListRunners":
                    if (privateLists.Contains(evt.Url))
                        return Modes.Json(new[] { new { lastName = "error" } });
                    return Modes.Json(evt.Runners.Where(r => (req.Param("course") == "T" || r.Race == req.Param("course")) && filter(r)).OrderBy(r => r.Bib).Select(RunnerJson));
                case "LTFFGetStats":
                    var groups = new[] { (id: "T", name: "Toutes les courses", runners: evt.Runners) }.Concat(evt.Races.Select(r => (id: r.Id, name: r.Title, runners: r.Runners)));
                    return Modes.Json(new { stats = groups.Select(g => Stats(evt, g.id, g.name, g.runners)), details = groups.SelectMany(g => Details(evt, g.id, g.runners)) });
                case "LTFFGetHasVideos":
                    return Modes.Json(evt.Runners.Any(r => r.Videos.Count > 0));
                case "LTFFGetSupportedLanguages":
                    return Modes.Json(evt.Languages);
            }
            return null;
        }

        static string Backend(Request req, Data data)
        {
            switch (req.Mode)
            {
                case "LTFFGetEvts":
                    return Modes.Json(data.Events.Where(e => !e.Histo).Select(e => new { evtId = e.Id, evtName = e.Name, url = e.Url, date = e.Date }));
                case "LTFFGetHisto":
                    // A past edition is dated "yyyy-00-00", which is how the app tells it from a current event.
                    return Modes.Json(data.Events.Where(e => e.Histo).Select(e => new { evtId = e.Id, evtName = e.Name, url = e.Url, date = e.Year + "-00-00" }));
                case "LTFFGetAppLatestVersion":
                    return data.Versions.TryGetValue(req.Param("platform") ?? "", out string version) ? Modes.Json(version) : null;
                case "LTFFGetProductsId":
                    Event evt = data.Events.Where(e => e.Id == req.Param("evt")).OrderBy(e => e.Histo).ThenByDescending(e => e.StartTime).FirstOrDefault();
                    return Modes.Json(evt == null ? new List<string>() : evt.Products.Keys.ToList());
            }
            return null;
        }

        // Category ids: scratch (all), scratchH, scratchF, scratchMx (by sex), all/onlyH/onlyF (ITRA lists), else a category.
        static Func<Runner, bool> Filter(string cat, string country) => r =>
            (cat == "scratch" || cat == "all" || (cat == "scratchH" || cat == "onlyH") && r.Sex == "M" || (cat == "scratchF" || cat == "onlyF") && r.Sex == "F"
             || cat == "scratchMx" && r.Sex == "X" || r.Cat == cat) && (country == "all" || r.Country == country);

        // The scratch entries for the sexes present, then the event's categories.
        static IEnumerable<Named> Cats(Event evt) =>
            new[] { ("scratch", "Scratch", (string)null), ("scratchH", "Scratch Hommes", "M"), ("scratchF", "Scratch Femmes", "F"), ("scratchMx", "Scratch Mixte", "X") }
                .Where(s => s.Item3 == null || evt.Runners.Any(r => r.Sex == s.Item3)).Select(s => new Named { Id = s.Item1, Name = s.Item2 }).Concat(evt.Cats);

        static object RaceJson(Event evt, Race r)
        {
            // Times in the data are the race's clock; timeZone is its offset from UTC in hours.
            return new
            {
                id = r.Id, evt = evt.Id, title = r.Title, infos = r.Infos, color = r.Color, startCity = r.StartCity,
                startTime = Data.TimeText(r.StartTime), launched = r.Launched, finished = r.Finished,
                timeZone = (int)TimeZoneInfo.FindSystemTimeZoneById(r.TimeZone).GetUtcOffset(r.StartTime).TotalHours, hasFinisher = r.HasFinisher, hasProfile = r.HasProfile,
                displayDist = r.DisplayDist, displayPace = r.DisplayPace,
            };
        }

        // A relay team's members as "A,B," lists, the team name apart.
        static string Names(Runner r, Func<Runner, string> name) => r.Team == null ? name(r) : string.Concat(r.Members.Select(m => name(m) + ","));

        static string Tps(Runner r) => r.LastPt == null ? "" : Runner.ElapsedText(r.Elapsed(r.LastPt).Value);

        // Monday 1 .. Sunday 7.
        static int Weekday(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1;

        static object Leader(string cat, Runner r, int clt)
        {
            DateTime last = r.PassTime(r.LastPt).Value;
            KeyValuePair<Pt, TimeSpan> next = r.Expected().FirstOrDefault();
            DateTime nextAt = r.RaceData.StartTime + next.Value;
            return new
            {
                type = cat, race = r.Race, evt = r.Evt.Id, doss = r.Bib, clt, lastName = Names(r, m => m.Last), firstName = Names(r, m => m.First),
                cat = r.Cat, country = r.Country, lastPt = r.LastPt.N, lastTime = last.ToString("HH:mm"), lastDay = Weekday(last),
                nextPt = next.Key?.N ?? "", nextTime = next.Key == null ? "" : nextAt.ToString("HH:mm"), nextDay = next.Key == null ? 0 : Weekday(nextAt),
                tps = Tps(r), finish = r.State == "f" ? 1 : 0, teamName = r.Team,
            };
        }

        // clt -1: did not finish.
        static object Result(string cat, Runner r, int clt) => new
        {
            type = cat, evt = r.Evt.Id, race = r.Race, doss = r.Bib, lastName = Names(r, m => m.Last), firstName = Names(r, m => m.First), teamName = r.Team,
            cat = r.Cat, tps = Tps(r), club = r.Club ?? "", country = r.Country, clt, cltCat = clt > 0 ? r.Rank(o => o.Cat == r.Cat) : 0,
        };

        static object ItraFav(string cat, Runner r) => new
        {
            evt = r.Evt.Id, race = r.Race, type = cat, doss = r.Bib, clt = r.Rank(), cote = r.Palm.Cote, state = ItraState(r.State), firstName = r.First,
            lastName = r.Last, country = r.Country, cat = r.Cat, tps = Tps(r), lastPt = r.LastPt?.N ?? "",
        };

        // The ITRA favourites' own codes: a still on course (shown with the last point), r out.
        static string ItraState(string state) => state == "r" ? "a" : state == "s" ? "r" : state;

        // Each point of the race in course order: the day (Saturday 1 .. Friday 7) and time of the passage, or day 0 and
        // no time.
        static object Progress(Runner r) => new
        {
            evt = r.Evt.Id, doss = r.Bib, firstName = r.First, lastName = r.Last,
            PtList = r.RaceData.Pts.Select(p => r.PassTime(p) is DateTime t ? new { idPt = p.Id, day = ((int)t.DayOfWeek + 1) % 7 + 1, time = t.ToString("HH:mm") }
                                                                              : new { idPt = p.Id, day = 0, time = "" }),
        };

        static object RunnerJson(Runner r) => new
        {
            evt = r.Evt.Id, doss = r.Bib, race = r.RaceData.Title, raceId = r.Race, lastName = Names(r, m => m.Last), firstName = Names(r, m => m.First),
            cat = r.Cat, desCat = r.Evt.Cats.FirstOrDefault(c => c.Id == r.Cat)?.Name ?? r.Cat, club = r.Club ?? "", country = r.Country ?? "",
            city = r.Town ?? "", clt = r.Rank(), cltCat = r.Rank(o => o.Cat == r.Cat), cltSex = r.Rank(o => o.Sex == r.Sex), state = r.State,
            teamName = r.Team, pena = r.Pena, hasVideos = r.Videos.Count > 0,
        };

        // A bib, or a part of a name (case and accents ignored): runner, team or team member.
        static IEnumerable<Runner> Search(Event evt, string query)
        {
            if (int.TryParse(query, out int bib))
                return evt.Runners.Where(r => r.Bib == bib);
            Func<string, bool> match = s => s != null && CultureInfo.InvariantCulture.CompareInfo.IndexOf(s, query.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
            return evt.Runners.Where(r => query.Trim().Length > 0 && (match(r.First) || match(r.Last) || match(r.First + " " + r.Last) || match(r.Team)
                || r.Members != null && r.Members.Any(m => match(m.First) || match(m.Last))));
        }

        // Started (nbp, women nbpf), finished (nbf, nbff), out of the race (nba), not started (nbi).
        static object Stats(Event evt, string race, string name, List<Runner> runners) => new
        {
            evt = evt.Id, race, raceName = name, nbp = runners.Count(r => r.State != "np"), nbpf = runners.Count(r => r.State != "np" && r.Sex == "F"),
            nbf = runners.Count(r => r.State == "f"), nbff = runners.Count(r => r.State == "f" && r.Sex == "F"), nba = runners.Count(r => r.State == "s"),
            nbi = runners.Count(r => r.State == "np"),
        };

        // Starters per category (catP), finishers per category (catA) and per country (ptA).
        static IEnumerable<object> Details(Event evt, string race, List<Runner> runners) =>
            new[] { ("catP", runners.Where(r => r.State != "np").GroupBy(r => r.Cat)), ("catA", runners.Where(r => r.State == "f").GroupBy(r => r.Cat)),
                    ("ptA", runners.Where(r => r.State == "f").GroupBy(r => r.Country)) }
                .SelectMany(t => t.Item2.OrderBy(g => g.Key).Select(g => (object)new { evt = evt.Id, race, type = t.Item1, name = g.Key, nb = g.Count() }));
    }
}
