// Stand-in for the web services' data: events, races, runners and accounts read from data/*.json, plus what a run stores.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeTor.Server
{
    public class Data
    {
        // The one place an event's date text is made ("Date" of the event lists, year = its part before '-').
        public static string DateText(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Dates and times in answers, as the code parses them with DateTime.Parse.
        public static string TimeText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        public Dictionary<string, string> Versions { get; set; }
        public List<Account> Accounts { get; set; }
        [JsonIgnore] public List<Event> Events = new List<Event>();
        // Taken by every answer that reads or changes what the run stores.
        [JsonIgnore] public readonly object Lock = new object();

        static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // dir holds app.json (versions, accounts) and one file per event edition in dir/events.
        public static Data Load(string dir)
        {
            Data data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(dir, "app.json")), options);
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "events"), "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                Event evt = JsonSerializer.Deserialize<Event>(File.ReadAllText(file), options);
                // "start": "yyyy-MM-dd HH:mm" or a number of hours before the current hour (a live edition).
                DateTime hour = evt.Now.Date.AddHours(evt.Now.Hour);
                evt.StartTime = double.TryParse(evt.Start, NumberStyles.Float, CultureInfo.InvariantCulture, out double ago)
                    ? hour.AddHours(-ago) : DateTime.Parse(evt.Start, CultureInfo.InvariantCulture);
                foreach (Race race in evt.Races)
                {
                    race.Evt = evt;
                    race.Pts.ForEach(p => p.Race = race);
                }
                foreach (Runner runner in evt.Runners)
                {
                    runner.Evt = evt;
                    runner.RaceData = evt.Races.First(r => r.Id == runner.Race);
                }
                data.Events.Add(evt);
            }
            return data;
        }

        // The edition whose Url is the longest prefix of host/path.
        public Event EventAt(string host, string path)
        {
            string at = host + "/" + path;
            return Events.Where(e => at == e.Url || at.StartsWith(e.Url + "/", StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(e => e.Url.Length).FirstOrDefault();
        }

        public Account AccountById(string id) => Accounts.FirstOrDefault(a => a.Id == id);

        public Account AccountByMail(string mail) => Accounts.FirstOrDefault(a => string.Equals(a.Email, mail, StringComparison.OrdinalIgnoreCase));
    }

    public class Account
    {
        public string Id { get; set; }
        public string Email { get; set; }
        // As the app sends it: the SHA-1 hex of the password typed.
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Birthdate { get; set; }
        public string TelNum { get; set; }
        public string Language { get; set; }
        // Premium end date; none until a purchase sets it.
        public DateTime? Premium { get; set; }
        // Favourite bibs and those with alerts on, keyed by Event.Key ("evtId_year").
        public Dictionary<string, List<int>> Favs { get; set; } = new Dictionary<string, List<int>>();
        public Dictionary<string, List<int>> Notified { get; set; } = new Dictionary<string, List<int>>();
        public List<Dictionary<string, string>> Purchases { get; set; } = new List<Dictionary<string, string>>();
        // Device tokens given at login.
        public List<string> Tokens { get; set; } = new List<string>();

        public List<int> FavsOf(Event evt) => Favs.TryGetValue(evt.Key, out List<int> l) ? l : Favs[evt.Key] = new List<int>();
        public List<int> NotifiedOf(Event evt) => Notified.TryGetValue(evt.Key, out List<int> l) ? l : Notified[evt.Key] = new List<int>();
    }

    public class Event
    {
        public string Id { get; set; }
        public string Name { get; set; }
        // Host plus optional path, no scheme.
        public string Url { get; set; }
        // A past edition (history list) rather than a current event.
        public bool Histo { get; set; }
        public string Start { get; set; }
        public List<string> Languages { get; set; } = new List<string>();
        // In-app product id -> days of premium it gives.
        public Dictionary<string, int> Products { get; set; } = new Dictionary<string, int>();
        // false: the menu service answers ok false, only data/custom_evt_menu.json gives the menu.
        public bool MenuService { get; set; } = true;
        public string MenuLastUpdate { get; set; }
        public List<Dictionary<string, string>> Menu { get; set; }
        public List<Dictionary<string, object>> Widgets { get; set; } = new List<Dictionary<string, object>>();
        public List<Live> WebTv { get; set; } = new List<Live>();
        public List<Live> Webcams { get; set; } = new List<Live>();
        // Billboard shown before runner videos, relative to Url.
        public string VideoAd { get; set; }
        public Transport Transport { get; set; }
        public List<Race> Races { get; set; } = new List<Race>();
        public List<Named> Cats { get; set; } = new List<Named>();
        public List<Named> Countries { get; set; } = new List<Named>();
        public List<Runner> Runners { get; set; } = new List<Runner>();

        [JsonIgnore] public DateTime StartTime;
        // Now in the time zone of the event's races, in which all its times are given.
        [JsonIgnore] public DateTime Now => Races.FirstOrDefault()?.TimeZone is string tz ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, tz) : DateTime.Now;
        [JsonIgnore] public string Date => Data.DateText(StartTime);
        [JsonIgnore] public string Year => Date.Split('-')[0];
        // Menu id, transport plan id and favourites key, as the app builds them.
        [JsonIgnore] public string Key => Id + "_" + Year;

        public Runner Runner(int bib) => Runners.FirstOrDefault(r => r.Bib == bib);
    }

    public class Named
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    // A webcam (Pt, Dailymotion Id) or a web TV stream (Lg, Url; a Dailymotion embed URL names its id last).
    public class Live
    {
        public string Lg { get; set; }
        public int Pt { get; set; }
        public string Id { get; set; }
        public string Url { get; set; }
        public bool OnAir { get; set; }

        [JsonIgnore] public string VideoId => Id ?? (Url.Contains("dailymotion") ? Url.Split('/').Last() : null);
    }

    public class Transport
    {
        public string LastUpdate { get; set; }
        public List<Dictionary<string, object>> Stops { get; set; }
        public List<Line> Lines { get; set; }
    }

    public class Line
    {
        public string Id { get; set; }
        public string Races { get; set; }
        public int Resa { get; set; }
        // Each trip: its id, then stops as [stopId, "d HH:mm"] with d the day after the event's start day.
        public List<Trip> Trips { get; set; }
    }

    public class Trip
    {
        public string Id { get; set; }
        public List<string[]> Stops { get; set; }
    }

    public class Race
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Infos { get; set; }
        public string Color { get; set; }
        public string StartCity { get; set; }
        // IANA time zone id, e.g. "Europe/Paris".
        public string TimeZone { get; set; }
        // Hours after the event's start.
        public double StartAfter { get; set; }
        public bool HasProfile { get; set; }
        public bool DisplayDist { get; set; }
        public bool DisplayPace { get; set; }
        // Minutes per km the organisers plan for, used for estimates before a runner has passed anything.
        public double Pace { get; set; }
        // Course points in course order.
        public List<Pt> Pts { get; set; }

        [JsonIgnore] public Event Evt;
        [JsonIgnore] public DateTime StartTime => Evt.StartTime.AddHours(StartAfter);
        [JsonIgnore] public List<Runner> Runners => Evt.Runners.Where(r => r.RaceData == this).ToList();
        [JsonIgnore] public bool Launched => StartTime <= Evt.Now;
        [JsonIgnore] public bool Finished => Evt.Histo || (Launched && Runners.All(r => r.State != "r" && r.State != "np"));
        [JsonIgnore] public bool HasFinisher => Runners.Any(r => r.State == "f");

        public Pt Pt(int id) => Pts.FirstOrDefault(p => p.Id == id);

        // Runners who passed point, fastest first (optionally filtered).
        public List<Runner> PassedAt(Pt pt, Func<Runner, bool> filter = null) =>
            Runners.Where(r => r.Elapsed(pt) != null && (filter == null || filter(r))).OrderBy(r => r.Elapsed(pt).Value).ThenBy(r => r.Bib).ToList();

        // Ranking of the race: classified runners (not out, at least one passage) by furthest point, then time there.
        public List<Runner> Ranking(Func<Runner, bool> filter = null) =>
            Runners.Where(r => r.LastPt != null && r.State != "s" && (filter == null || filter(r)))
                   .OrderByDescending(r => Pts.IndexOf(r.LastPt)).ThenBy(r => r.Elapsed(r.LastPt).Value).ThenBy(r => r.Bib).ToList();
    }

    public class Pt
    {
        public int Id { get; set; }
        public string N { get; set; }
        public double Km { get; set; }
        // Altitude and cumulated climb, metres.
        public int A { get; set; }
        public int Dp { get; set; }
        // Position on the profile image, percent.
        public double X { get; set; }
        public double Y { get; set; }
        // Missing while a point is not surveyed yet.
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public JsonElement? Services { get; set; }
        public string Barriere { get; set; }
        public int Meet { get; set; }
        public int? Assistance { get; set; }
        public JsonElement? Access { get; set; }

        [JsonIgnore] public Race Race;
    }

    public class Runner
    {
        public int Bib { get; set; }
        public string First { get; set; }
        public string Last { get; set; }
        public string Sex { get; set; }
        public string Cat { get; set; }
        public string Country { get; set; }
        public string Club { get; set; }
        public string Town { get; set; }
        public string Race { get; set; }
        // Relay: the team name and its members (First, Last, Palm).
        public string Team { get; set; }
        public List<Runner> Members { get; set; }
        // Set only for a runner out of the race ("s"); otherwise computed, see State.
        public string Out { get; set; }
        public int Pena { get; set; }
        // Point id -> elapsed time since the race start, "H:mm:ss".
        public Dictionary<string, string> Pass { get; set; } = new Dictionary<string, string>();
        public Palm Palm { get; set; }
        // Point ids where a video of the runner was filmed.
        public List<int> Videos { get; set; } = new List<int>();

        [JsonIgnore] public Event Evt;
        [JsonIgnore] public Race RaceData;

        public TimeSpan? Elapsed(Pt pt) => Pass.TryGetValue(pt.Id.ToString(), out string t) ? ParseElapsed(t) : (TimeSpan?)null;

        public DateTime? PassTime(Pt pt) => Elapsed(pt) is TimeSpan e ? RaceData.StartTime + e : (DateTime?)null;

        // The last point passed, or null.
        [JsonIgnore] public Pt LastPt => RaceData.Pts.LastOrDefault(p => Elapsed(p) != null);

        // f finished, r running, s out, np not started.
        [JsonIgnore] public string State => Out ?? (LastPt == null ? "np" : LastPt == RaceData.Pts.Last() ? "f" : RaceData.Evt.Histo ? "s" : "r");

        public int Rank(Func<Runner, bool> filter = null) => RaceData.Ranking(filter).IndexOf(this) + 1;
        public int RankAt(Pt pt, Func<Runner, bool> filter = null) => RaceData.PassedAt(pt, filter).IndexOf(this) + 1;

        // Expected elapsed times at the points not passed yet while running or before the start: the runner's own pace
        // so far, or the race's planned pace.
        public Dictionary<Pt, TimeSpan> Expected()
        {
            Dictionary<Pt, TimeSpan> res = new Dictionary<Pt, TimeSpan>();
            if (State != "r" && State != "np")
                return res;
            Pt last = LastPt;
            double minPerKm = last != null && last.Km > 0 ? Elapsed(last).Value.TotalMinutes / last.Km : RaceData.Pace;
            foreach (Pt pt in RaceData.Pts.Skip(last == null ? 0 : RaceData.Pts.IndexOf(last) + 1))
                res[pt] = TimeSpan.FromMinutes(Math.Round(pt.Km * minPerKm));
            return res;
        }

        public static TimeSpan ParseElapsed(string t)
        {
            string[] p = t.Split(':');
            return new TimeSpan(int.Parse(p[0]), int.Parse(p[1]), p.Length > 2 ? int.Parse(p[2]) : 0);
        }

        public static string ElapsedText(TimeSpan t) => ((int)t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss");
    }

    public class Palm
    {
        public int? Cote { get; set; }
        public List<PalmResult> Res { get; set; }
    }

    public class PalmResult
    {
        // "name - country"
        public string Race { get; set; }
        public int? Pos { get; set; }
        public int? Cltsx { get; set; }
        public string Tps { get; set; }
        public int Year { get; set; }
        public int Dist { get; set; }
    }
}
