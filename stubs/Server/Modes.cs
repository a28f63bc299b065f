// Stand-in for the web services the code calls: answers each request from the data and what the run has stored.
//
// Request (StandInServer.cs): Method, Host, Path (after the host, no leading '/'), Query and Form (decoded),
// Param(name) (form, then query), Mode (= Param("mode")), Evt and EvtPath (the event edition whose Url prefixes
// host/path, and the path after that Url, e.g. "ws_api.php"; null on other hosts).
// Data (Data.cs), loaded by Data.Load from data/: app.json (Versions per platform, Accounts) and data/events/*.json,
// one file per event edition: Id, Name, Url, Histo (past edition), Start ("yyyy-MM-dd HH:mm", or hours before now
// for a live one), Languages, Products (id -> days of premium), menu, widgets, WebTv and Webcams, Transport,
// Cats and Countries ({id, name}), Races (Id, Title, ..., StartAfter hours, Pace, Pts: course points with km,
// altitude, climb, profile x/y, services, access) and Runners (Bib, First, Last, Sex, Cat, Country, Club, Town,
// Race, Team/Members for relays, Out = "s" when out, Pass: point id -> elapsed "H:mm:ss", Palm, Videos).
// Computed: Event.Date (Data.DateText), Race.StartTime/Launched/Finished, Race.Ranking(filter) and PassedAt(pt),
// Runner.State (f, r, s, np), Rank(filter), RankAt(pt), LastPt, Elapsed(pt), PassTime(pt), Expected().
// Answer tries the modes below, then RestModes.Answer (null: not its mode; 404 if no one answers), holding data.Lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;

namespace SeldeTor.Server
{
    public static class Modes
    {
        static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Json(object o) => JsonSerializer.Serialize(o, jsonOptions);

        static string Ok(bool ok) => Json(new { ok });

        static string Error(string error) => Json(new { ok = false, error });

        public static string Answer(Request req, Data data)
        {
            lock (data.Lock)
            {
                string res = req.Host == "api.dailymotion.com" ? Dailymotion(req, data)
                    : req.Host == "seldetor.example" ? (req.Path == "ws_api.php" ? Backend(req, data) : null)
                    : req.Host.EndsWith(".seldetor.example") ? RunnerVideos(req, data)
                    : req.Host == "race-tracking.example" ? RaceTracking(req, data)
                    : req.Evt != null ? EventSite(req, req.Evt, data)
                    : null;
                return res ?? RestModes.Answer(req, data) ?? Pages.Answer(req, data);
            }
        }

        // images/*.png|jpg on any host: a blank placeholder.
        public static byte[] Image(Request req, out string type)
        {
            string ext = Path.GetExtension(req.Path).ToLowerInvariant();
            type = ext == ".png" ? "image/png" : "image/jpeg";
            if (!(req.Path.StartsWith("images/") || req.Path.Contains("/images/")) || (ext != ".png" && ext != ".jpg"))
                return null;
            return BlankPng();
        }

        // A 1x1 white PNG.
        static byte[] BlankPng()
        {
            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true))
                z.Write(new byte[] { 0, 255, 255, 255 });
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] body)
        {
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian((uint)body.Length));
            png.Write(typed);
            png.Write(BigEndian(~crc));
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        // video/{id}?fields=onair for the webcams and web TV streams of the data.
        static string Dailymotion(Request req, Data data)
        {
            string id = req.Path.StartsWith("video/") ? req.Path.Substring(6) : null;
            Live live = data.Events.SelectMany(e => e.Webcams.Concat(e.WebTv)).FirstOrDefault(l => l.VideoId == id);
            return live == null ? null : Json(new { onair = live.OnAir });
        }

        // {evtId}.seldetor.example/api/AjaxGetRunnerVideos/{bib}?race=
        static string RunnerVideos(Request req, Data data)
        {
            string evtId = req.Host.Substring(0, req.Host.IndexOf('.'));
            if (!req.Path.StartsWith("api/AjaxGetRunnerVideos/") || !int.TryParse(req.Path.Split('/').Last(), out int bib))
                return null;
            Runner runner = data.Events.Where(e => e.Id == evtId).OrderByDescending(e => e.StartTime)
                                .Select(e => e.Runner(bib)).FirstOrDefault(r => r != null && r.Race == req.Param("race"));
            if (runner == null)
                return Json(new { json = new object[0] });
            string videoBase = "https://" + req.Host + "/videos/" + runner.Evt.Year + "/";
            var json = runner.Videos.Select(id => runner.RaceData.Pt(id)).Select(pt => new Dictionary<string, string>
            {
                ["vid"] = videoBase + bib + "_" + pt.Id + ".mp4",
                ["img"] = videoBase + bib + "_" + pt.Id + ".jpg",
                ["ptname"] = pt.N,
                ["time"] = Data.TimeText(runner.PassTime(pt) ?? runner.RaceData.StartTime),
            });
            return runner.Evt.VideoAd != null ? Json(new { ad = runner.Evt.VideoAd, json }) : Json(new { json });
        }

        static string EventSite(Request req, Event evt, Data data)
        {
            switch (req.EvtPath)
            {
                case "" when req.Param("app") == "true":
                    return Leaders(evt);
                case "coureur.php" when int.TryParse(req.Param("rech"), out int bib):
                    return RunnerSheet(evt, evt.Runner(bib));
                case "data/custom_evt_menu.json":
                    return evt.Menu == null ? null : Json(evt.Menu);
                case "ws_api.php":
                case "ws_api_livegene2_dev.php":
                    return EventMode(req, evt, data);
            }
            if (req.EvtPath.StartsWith("data/kmData_") && req.EvtPath.EndsWith(".json"))
                return KmData(evt.Races.FirstOrDefault(r => "data/kmData_" + r.Id + ".json" == req.EvtPath));
            return null;
        }

        static string EventMode(Request req, Event evt, Data data)
        {
            Account account = data.AccountById(req.Param("idUser") ?? "");
            switch (req.Mode)
            {
                case "LTFFGetLiveVideos":
                    return LiveVideos(evt);
                case "LTFFGetEvtPoints":
                    return Json(new { pts = evt.Races.SelectMany(r => r.Pts).Select(EvtPoint) });
                case "LTFFGetWebTVStreams":
                    return evt.WebTv.Count == 0 ? Json(new { error = "no stream" }) : Json(evt.WebTv.ToDictionary(l => l.Lg, l => l.Url));
                case "LTFFGetWidgetHome":
                    return Json(evt.Widgets);
                case "LTFFGetMenu":
                    return evt.MenuService && evt.Menu != null ? Json(new { ok = true, menu = evt.Menu }) : Ok(false);
                case "LTFFGetMenuLastUpdate":
                    return evt.MenuLastUpdate == null ? Ok(false) : Json(new { ok = true, lastUpdate = evt.MenuLastUpdate });
                case "LTFFGetPlanTransportLastUpdate":
                    return evt.Transport == null ? Ok(false) : Json(new { ok = true, lastUpdate = evt.Transport.LastUpdate });
                case "LTFFGetTransportData":
                    return Json(Segments(evt));
                case "LTFFGetBusStops":
                    return Json(evt.Transport?.Stops ?? new List<Dictionary<string, object>>());
                case "LTFFGetFavs":
                    return Json(account == null ? new List<int>() : account.FavsOf(evt));
                case "LTFRGetUserNotifs":
                    return Json(account == null ? new List<object>() : Notifs(evt, account));
                case "LTFFGetRunnerPrevision":
                    return Prevision(evt, req.Param("bib"), req.Param("race"));
            }
            return null;
        }

        static string LiveVideos(Event evt) => Json(new { ok = evt.Webcams.Count > 0, values = evt.Webcams.Select(w => new { stream = w.Id, idpt = w.Pt }) });

        // race-tracking.example/live/{evtId}/ws_api.php?mode=LTFFGetLiveVideos: the live videos of the current edition.
        static string RaceTracking(Request req, Data data)
        {
            string[] path = req.Path.Split('/');
            Event evt = path.Length == 3 && path[0] == "live" && path[2] == "ws_api.php" ? data.Events.FirstOrDefault(e => e.Id == path[1] && !e.Histo) : null;
            return evt != null && req.Mode == "LTFFGetLiveVideos" ? LiveVideos(evt) : null;
        }

        static object EvtPoint(Pt p)
        {
            Dictionary<string, object> res = new Dictionary<string, object>
            {
                ["id"] = p.Id, ["nom"] = p.N, ["idcourse"] = p.Race.Id, ["title"] = p.Race.Title,
                ["meet"] = p.Meet, ["dist_tot"] = p.Km, ["deniv_tot"] = p.Dp,
            };
            if (p.Lat != null)
            {
                res["lat"] = p.Lat;
                res["lon"] = p.Lon;
            }
            if (p.Services != null)
                res["services"] = p.Services;
            if (p.Barriere != null)
                res["barriere"] = p.Barriere;
            if (p.Assistance != null)
                res["assistance"] = p.Assistance;
            res["access"] = p.Access != null ? p.Access : "NULL";
            return res;
        }

        // Each trip gives one segment per pair of consecutive stops.
        static List<object> Segments(Event evt)
        {
            List<object> res = new List<object>();
            if (evt.Transport == null)
                return res;
            Dictionary<string, string> towns = evt.Transport.Stops.ToDictionary(s => s["id"].ToString(), s => s["ville"].ToString());
            foreach (Line line in evt.Transport.Lines)
                foreach (Trip trip in line.Trips)
                    for (int i = 0; i + 1 < trip.Stops.Count; i++)
                    {
                        string[] dep = trip.Stops[i], arr = trip.Stops[i + 1];
                        res.Add(new
                        {
                            idLigne = line.Id, idTrajet = trip.Id, depId = dep[0], arrId = arr[0], villeDep = towns[dep[0]], villeArr = towns[arr[0]],
                            dateDep = Data.TimeText(TripTime(evt, dep[1])), dateArr = Data.TimeText(TripTime(evt, arr[1])), courses = line.Races, resa = line.Resa,
                        });
                    }
            return res;
        }

        // "d HH:mm": d days after the event's start day.
        static DateTime TripTime(Event evt, string at)
        {
            string[] p = at.Split(' ');
            return evt.StartTime.Date.AddDays(int.Parse(p[0])).Add(TimeSpan.Parse(p[1], CultureInfo.InvariantCulture));
        }

        // Site root ?app=true: per launched race, the first three overall (identite) and women (identitef).
        static string Leaders(Event evt)
        {
            XElement root = new XElement("root");
            foreach (Race race in evt.Races)
            {
                XElement e = new XElement("e", new XAttribute("id", race.Id), new XAttribute("n", race.Title));
                if (race.Launched)
                {
                    e.Add(new XElement("info"));
                    foreach (var (name, list) in new[] { ("identite", race.Ranking()), ("identitef", race.Ranking(r => r.Sex == "F")) })
                        e.Add(list.Take(3).Select((r, i) => new XElement(name, new XAttribute("doss", r.Bib), new XAttribute("rk", i + 1),
                            new XAttribute("prenom", r.Team ?? r.First), new XAttribute("nom", r.Team != null ? "" : r.Last))));
                }
                root.Add(e);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        // coureur.php?app=true&rech={bib}: the runner's sheet; an unknown bib gives the races only (no fiche).
        static string RunnerSheet(Event evt, Runner r)
        {
            XElement root = new XElement("root", new XElement("courses", evt.Races.Select(c => new XElement("c", new XAttribute("id", c.Id), new XAttribute("n", c.Title)))));
            if (r == null)
                return root.ToString(SaveOptions.DisableFormatting);
            Race race = r.RaceData;
            XElement identite = new XElement("identite", new XAttribute("nom", r.Team ?? r.Last), new XAttribute("prenom", r.Team != null ? "" : r.First),
                new XAttribute("cat", r.Cat), new XAttribute("descat", evt.Cats.FirstOrDefault(c => c.Id == r.Cat)?.Name ?? r.Cat),
                new XAttribute("club", r.Club ?? ""), new XAttribute("cio", r.Country), new XAttribute("ville", r.Town ?? ""));
            XElement fiche = new XElement("fiche", new XAttribute("doss", r.Bib), new XAttribute("c", race.Id), identite);
            if (r.Team != null)
            {
                identite.Add(new XAttribute("relai", "1"));
                fiche.Add(new XElement("relai", r.Members.Select(m => new XElement("c", new XAttribute("nom", m.Last), new XAttribute("prenom", m.First), Palm(m.Palm)))));
            }
            int rank = r.Rank();
            fiche.Add(new XElement("state", rank > 0 ? new object[] { new XAttribute("clt", rank), new XAttribute("cltcat", r.Rank(o => o.Cat == r.Cat)),
                new XAttribute("cltsex", r.Rank(o => o.Sex == r.Sex)) } : null, new XAttribute("code", r.State)));
            fiche.Add(new XElement("infopub", new XAttribute("pena", r.Pena)));
            fiche.Add(new XElement("pts", race.Pts.Select(p => new XElement("pt", new XAttribute("idpt", p.Id), new XAttribute("n", p.N), new XAttribute("x", p.X),
                new XAttribute("y", p.Y), new XAttribute("km", p.Km), new XAttribute("a", p.A)))));
            // tn: hours from the start to the passage; tnp: hours since the previous passage (the first: since the start).
            List<Pt> passed = race.Pts.Where(p => r.Elapsed(p) != null).ToList();
            fiche.Add(new XElement("pass", passed.Select((p, i) => new XElement("e", new XAttribute("idpt", p.Id),
                new XAttribute("hd", r.PassTime(p).Value.ToString("HH:mm:ss")), new XAttribute("tn", r.Elapsed(p).Value.TotalHours),
                new XAttribute("tnp", (r.Elapsed(p).Value - (i > 0 ? r.Elapsed(passed[i - 1]).Value : TimeSpan.Zero)).TotalHours),
                new XAttribute("jd", Weekday(r.PassTime(p).Value)), new XAttribute("tps", Runner.ElapsedText(r.Elapsed(p).Value)), new XAttribute("clt", r.RankAt(p))))));
            fiche.Add(new XElement("prev", r.Expected().Select(kv => new XElement("e", new XAttribute("idpt", kv.Key.Id),
                new XAttribute("j", Weekday(race.StartTime + kv.Value)), new XAttribute("h", (race.StartTime + kv.Value).ToString("HH:mm")), new XAttribute("km", kv.Key.Km)))));
            if (r.Palm != null)
                fiche.Add(Palm(r.Palm));
            fiche.Add(new XElement("videos", r.Videos.Select(v => new XElement("e", new XAttribute("idpt", v)))));
            root.Add(fiche);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        // Monday 1 .. Sunday 7.
        static int Weekday(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1;

        static XElement Palm(Palm palm) => palm == null ? null : new XElement("palm", palm.Cote != null ? new XAttribute("cote", palm.Cote) : null,
            palm.Res.Select(p => new XElement("e", new XAttribute("race", p.Race), new XAttribute("pos", p.Pos?.ToString() ?? ""),
                p.Cltsx != null ? new XAttribute("cltsx", p.Cltsx) : null, new XAttribute("tps", p.Tps), new XAttribute("year", p.Year), new XAttribute("dist", p.Dist))));

        // data/kmData_{race}.json: profile position (x, y percent) for every tenth of a km, between the course points.
        static string KmData(Race race)
        {
            if (race == null)
                return null;
            Dictionary<string, object> res = new Dictionary<string, object>();
            for (int i = 0; i + 1 < race.Pts.Count; i++)
            {
                Pt a = race.Pts[i], b = race.Pts[i + 1];
                for (int k = (int)Math.Round(a.Km * 10); k <= (int)Math.Round(b.Km * 10); k++)
                {
                    double f = b.Km > a.Km ? (k / 10.0 - a.Km) / (b.Km - a.Km) : 0;
                    res[k.ToString()] = new { x = Math.Round(a.X + f * (b.X - a.X), 2), y = Math.Round(a.Y + f * (b.Y - a.Y), 2) };
                }
            }
            return Json(res);
        }

        // The passages of the user's favourites with alerts on, and a withdrawal for those out of the race.
        static List<object> Notifs(Event evt, Account account)
        {
            List<object> res = new List<object>();
            foreach (Runner r in account.NotifiedOf(evt).Select(evt.Runner).Where(r => r != null))
            {
                Dictionary<string, string> points = new Dictionary<string, string>();
                Dictionary<string, string> previs = r.Expected().ToDictionary(kv => kv.Key.Id.ToString(), kv => Data.TimeText(r.RaceData.StartTime + kv.Value));
                foreach (Pt pt in r.RaceData.Pts.Where(p => r.Elapsed(p) != null))
                {
                    TimeSpan elapsed = r.Elapsed(pt).Value;
                    points[pt.Id.ToString()] = Runner.ElapsedText(elapsed);
                    bool withdraw = r.State == "s" && pt == r.LastPt;
                    res.Add(new
                    {
                        withdraw, bib = r.Bib, name = r.Team ?? r.First + " " + r.Last, evt = evt.Id, race = r.Race, pointId = pt.Id, pointName = pt.N,
                        checkedTime = Data.TimeText(r.PassTime(pt).Value), rank = r.RankAt(pt), genderRank = r.RankAt(pt, o => o.Sex == r.Sex), gender = r.Sex,
                        runningTime = Runner.ElapsedText(elapsed),
                        speed = elapsed.TotalHours > 0 ? Math.Round(pt.Km / elapsed.TotalHours, 2).ToString(CultureInfo.InvariantCulture) : "0",
                        points = new Dictionary<string, string>(points), previs = withdraw ? new Dictionary<string, string>() : previs,
                    });
                }
            }
            return res;
        }

        // Estimates at the points not passed yet: clock times once the runner is timed ("RT"), else minutes per leg
        // at the race's planned pace ("plan").
        static string Prevision(Event evt, string bibText, string raceId)
        {
            Runner r = int.TryParse(bibText, out int bib) ? evt.Runner(bib) : null;
            if (r == null || r.Race != raceId)
                return Ok(false);
            Dictionary<Pt, TimeSpan> expected = r.Expected();
            if (r.LastPt != null)
                return Json(new { ok = true, src = "RT", estimations = expected.ToDictionary(kv => kv.Key.Id.ToString(), kv => Data.TimeText(r.RaceData.StartTime + kv.Value)) });
            Dictionary<string, double> legs = new Dictionary<string, double>();
            double before = 0;
            foreach (KeyValuePair<Pt, TimeSpan> kv in expected)
            {
                legs[kv.Key.Id.ToString()] = kv.Value.TotalMinutes - before;
                before = kv.Value.TotalMinutes;
            }
            return Json(new { ok = true, src = "plan", estimations = legs });
        }

        // seldetor.example/ws_api.php: accounts, favourites, alerts, purchases.
        static string Backend(Request req, Data data)
        {
            Account account = data.AccountById(req.Param("idUser") ?? "");
            Event evt = data.Events.FirstOrDefault(e => e.Id == req.Param("evt") && e.Year == req.Param("year"));
            switch (req.Mode)
            {
                case "LTFRLogin":
                    return Login(data.AccountByMail(req.Param("email")), req);
                case "LTFRRegister":
                    return Register(req, data);
                case "LTFRResetPassword":
                    return Ok(data.AccountByMail(req.Param("email")) != null);
                case "LTFRTestEmail":
                    return Ok(data.AccountByMail(req.Param("email")) == null);
                case "LTFREditAccountInfos":
                    return EditAccount(account, req, data);
                case "LTFREditPassword":
                    if (account == null || account.Password != req.Param("oldPassword"))
                        return Error("password");
                    account.Password = req.Param("newPassword");
                    return Ok(true);
                case "LTFRDeleteAccount":
                    return Ok(account != null && account.Password == req.Param("password") && data.Accounts.Remove(account));
                case "LTFFSubscriptionBought":
                    return Purchase(account, req, data);
                case "LTFFAddFav":
                case "LTFFAddFavs":
                    List<int> bibs = (req.Param("bib") ?? req.Param("bibsString") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                                         .Select(b => int.TryParse(b, out int n) ? n : 0).ToList();
                    if (account == null || evt == null || bibs.Any(b => evt.Runner(b) == null))
                        return Ok(false);
                    foreach (int b in bibs.Where(b => !account.FavsOf(evt).Contains(b)))
                    {
                        account.FavsOf(evt).Add(b);
                        account.NotifiedOf(evt).Add(b);
                    }
                    return Ok(true);
                case "LTFRRemoveFriend":
                    int bib = int.TryParse(req.Param("bib"), out int n2) ? n2 : 0;
                    if (account == null || evt == null)
                        return Ok(false);
                    account.NotifiedOf(evt).Remove(bib);
                    return Ok(account.FavsOf(evt).Remove(bib));
                case "LTFFGetNotifiedFavs":
                    return Json(account == null || evt == null ? new List<int>() : account.NotifiedOf(evt));
                case "LTFFUpdateNotifiedFavs":
                    if (account == null || evt == null)
                        return Ok(false);
                    List<int> on = account.NotifiedOf(evt);
                    foreach (string b in (req.Param("nonNotifiedBibs") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                        on.Remove(int.Parse(b));
                    foreach (int b in (req.Param("notifiedBibs") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
                        if (!on.Contains(b) && account.FavsOf(evt).Contains(b))
                            on.Add(b);
                    return Ok(true);
            }
            return null;
        }

        static bool IsMail(string mail) => mail != null && System.Text.RegularExpressions.Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        static string Login(Account a, Request req)
        {
            if (a == null || a.Password != req.Param("password"))
                return Ok(false);
            if (!string.IsNullOrEmpty(req.Param("token")) && !a.Tokens.Contains(req.Param("token")))
                a.Tokens.Add(req.Param("token"));
            return Json(new
            {
                ok = true, idUser = a.Id, email = a.Email, birthdate = a.Birthdate, firstName = a.FirstName, lastName = a.LastName, telNum = a.TelNum,
                language = a.Language, premiumLT4F = Data.TimeText(a.Premium ?? new DateTime(2000, 1, 1)),
            });
        }

        static string Register(Request req, Data data)
        {
            string mail = req.Param("email");
            if (!IsMail(mail))
                return Error("mail");
            if (data.AccountByMail(mail) != null)
                return Error("already exists");
            Account a = new Account
            {
                Id = (data.Accounts.Select(x => int.TryParse(x.Id, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(),
                Email = mail, Password = req.Param("password"), FirstName = req.Param("firstName"), LastName = req.Param("lastName"),
                Birthdate = req.Param("birthDate"), Language = req.Param("language"), TelNum = req.Param("telNum"),
            };
            data.Accounts.Add(a);
            return Json(new { ok = true, idUser = a.Id });
        }

        // Another account with the same names and birth date is the same person.
        static string EditAccount(Account a, Request req, Data data)
        {
            if (a == null || a.Password != req.Param("password"))
                return Error("password");
            Account same = data.Accounts.FirstOrDefault(o => o != a && string.Equals(o.FirstName, req.Param("firstName"), StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.LastName, req.Param("lastName"), StringComparison.OrdinalIgnoreCase) && o.Birthdate == req.Param("birthdate"));
            if (same != null)
                return Json(new { ok = false, error = "same identity", mail = same.Email });
            a.FirstName = req.Param("firstName");
            a.LastName = req.Param("lastName");
            a.Birthdate = req.Param("birthdate");
            a.TelNum = req.Param("telNum");
            return Ok(true);
        }

        // A product of an event gives its days of premium from the purchase (or the current end date if later);
        // the same purchase token reported again changes nothing.
        static string Purchase(Account a, Request req, Data data)
        {
            int days = data.Events.Select(e => e.Products.TryGetValue(req.Param("productId") ?? "", out int d) ? d : 0).Max();
            if (a == null || days == 0 || !DateTime.TryParseExact(req.Param("transactionDate"), "yyyy-M-d H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime at))
                return Ok(false);
            if (!a.Purchases.Any(p => p["purchaseToken"] == req.Param("purchaseToken")))
            {
                a.Purchases.Add(new[] { "purchaseId", "purchaseToken", "productId", "transactionDate", "platform" }.ToDictionary(k => k, k => req.Param(k)));
                a.Premium = (a.Premium > at ? a.Premium.Value : at).AddDays(days);
            }
            return Json(new { ok = true, endDate = Data.TimeText(a.Premium.Value) });
        }
    }
}
