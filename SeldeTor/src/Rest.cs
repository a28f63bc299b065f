using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SeldeTor.Classes
{
    /// <summary>
    /// The app's data access. Online, each member asks the web service and throws on any failure
    /// (network, non-success status, unreadable answer); offline, it reads the local database.
    /// Results are never null. Callers store online results themselves, except StatsDetails.
    /// </summary>
    public static class Rest
    {
        static SeldeTorDatabase Database
        {
            get { return ServiceProvider.Instance.Database; }
        }

        // GET ws_api.php?mode=... on the event's site, e.g. mode "LTFFGetCats&course=full".
        static async Task<T> Get<T>(Evt evt, string mode)
        {
            using (var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") })
            {
                var result = await client.GetAsync("ws_api.php?mode=" + mode);
                result.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await result.Content.ReadAsStringAsync()) ?? throw new AppException("Empty answer to " + mode);
            }
        }

        // POST ws_api.php?mode=... on the SeldeTor backend, form-encoded like its other calls.
        static async Task<T> Post<T>(string mode, params KeyValuePair<string, string>[] form)
        {
            using (var client = new HttpClient() { BaseAddress = ServiceProvider.seldetorUri })
            {
                var result = await client.PostAsync("ws_api.php?mode=" + mode, new FormUrlEncodedContent(form));
                result.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await result.Content.ReadAsStringAsync()) ?? throw new AppException("Empty answer to " + mode);
            }
        }

        static string Filter(string race, string category, string country = "all")
        {
            return "&course=" + Uri.EscapeDataString(race) + "&cat=" + Uri.EscapeDataString(category) + "&pays=" + Uri.EscapeDataString(country);
        }

        /// <summary>
        /// Current events; offline, those UpdateEvts stored.
        /// </summary>
        public static async Task<Evt[]> RetrieveEvts(bool isOnline)
        {
            return isOnline ? await Post<Evt[]>("LTFFGetEvts") : Database.GetEvts();
        }

        /// <summary>
        /// Past editions, dated "yyyy-00-00"; offline, those UpdateHisto stored.
        /// </summary>
        public static async Task<Evt[]> RetrieveHisto(bool isOnline)
        {
            return isOnline ? await Post<Evt[]>("LTFFGetHisto") : Database.GetHisto();
        }

        public static async Task<List<Race>> RetrieveRaces(bool isOnline, Evt evt)
        {
            return isOnline ? await Get<List<Race>>(evt, "LTFFGetRaces") : Database.GetRaces(evt.EvtId);
        }

        public static async Task<List<Cat>> RetrieveCats(bool isOnline, Evt evt, string race)
        {
            return isOnline ? await Get<List<Cat>>(evt, "LTFFGetCats&course=" + Uri.EscapeDataString(race)) : Database.GetCats(evt.EvtId, race);
        }

        /// <summary>
        /// An empty list means the event has no country filter.
        /// </summary>
        public static async Task<List<Country>> RetrieveCountries(bool isOnline, Evt evt, string race)
        {
            return isOnline ? await Get<List<Country>>(evt, "LTFFGetCountries&course=" + Uri.EscapeDataString(race)) : Database.GetCountries(evt.EvtId, race);
        }

        /// <summary>
        /// Country "all" means every country.
        /// </summary>
        public static async Task<Leader[]> RetrieveLeaders(bool isOnline, string category, string race, string country, Evt evt)
        {
            return isOnline ? await Get<Leader[]>(evt, "LTFFGetLeaders" + Filter(race, category, country)) : Database.GetLeaders(category, race, country, evt.EvtId);
        }

        public static async Task<ResultLt[]> RetrieveResults(bool isOnline, string category, string race, string country, Evt evt)
        {
            return isOnline ? await Get<ResultLt[]>(evt, "LTFFGetResults" + Filter(race, category, country)) : Database.GetResults(category, race, country, evt.EvtId);
        }

        public static async Task<ItraFav[]> RetrieveItraFavs(bool isOnline, string category, string race, Evt evt)
        {
            return isOnline ? await Get<ItraFav[]>(evt, "LTFFGetItraFavs" + Filter(race, category)) : Database.GetItraFavs(category, race, evt.EvtId);
        }

        /// <summary>
        /// Runners matching a bib or a name. Online results carry the query, so that once the
        /// caller stores them (UpdateRunners) the same search finds them offline.
        /// </summary>
        public static async Task<List<Runner>> RetrieveRunners(bool isOnline, Evt evt, string query)
        {
            if (!isOnline)
                return Database.GetRunnersByQuery(evt.EvtId, query);
            List<Runner> runners = await Get<List<Runner>>(evt, "LTFFSearchRunners&rech=" + Uri.EscapeDataString(query));
            runners.ForEach(r => r.query = query);
            return runners;
        }

        /// <summary>
        /// filterQuery is "&course=&lt;race id or T&gt;&cat=&lt;id&gt;[&pays=&lt;id&gt;]". A first runner
        /// whose LastName is "error" means the event keeps its list private.
        /// </summary>
        public static async Task<List<Runner>> RetrieveListRunners(bool isOnline, Evt evt, string filterQuery)
        {
            if (!isOnline)
                return Database.GetRunnersByQuery(evt.EvtId, filterQuery);
            List<Runner> runners = await Get<List<Runner>>(evt, "LTFFGetListRunners" + filterQuery);
            runners.ForEach(r => r.query = filterQuery);
            return runners;
        }

        /// <summary>
        /// The progress table of a race in a category, bibs from..to. The screen reads it back from
        /// the database by race title and category name, and each line's passages row by row, so
        /// online the lines and their passages are stored here under those names.
        /// </summary>
        public static async Task<ProgressLine[]> RetrieveProgress(bool isOnline, Evt evt, Race race, Cat cat, string fromBib, string toBib)
        {
            if (isOnline)
            {
                ProgressLine[] lines = await Get<ProgressLine[]>(evt, "LTFFGetProgress" + Filter(race.Id, cat.IdCat));
                foreach (ProgressLine line in lines)
                {
                    line.race = race.Title;
                    line.cat = cat.Name;
                    foreach (ProgressLinePt pt in line.PtList)
                    {
                        pt.evt = line.evt;
                        pt.race = race.Title;
                        pt.doss = line.doss;
                    }
                }
                Database.UpdateProgress(lines);
            }
            return Database.GetProgress(evt.EvtId, race.Title, cat.Name, fromBib, toBib);
        }

        /// <summary>
        /// Online, RunnersManager.GetRunner also stores the runner's points and past results. A
        /// runner not found comes back empty (State null).
        /// </summary>
        public static async Task<Runner> RetrieveRunner(bool isOnline, Evt evt, int doss)
        {
            return isOnline ? await new RunnersManager().GetRunner(evt, doss) : Database.GetRunner(doss, evt.EvtId) ?? new Runner();
        }

        /// <summary>
        /// One Stats per race, "T" being the team battle. Online, the details of each race (types
        /// catP, catA, ptA) are stored here, since no caller does it.
        /// </summary>
        public static async Task<Stats[]> RetrieveStats(bool isOnline, Evt evt)
        {
            if (!isOnline)
                return Database.GetStats(evt.EvtId);
            JObject answer = await Get<JObject>(evt, "LTFFGetStats");
            Database.InsertStatsDetails(answer["details"].ToObject<StatsDetails[]>());
            return answer["stats"].ToObject<Stats[]>();
        }

        /// <summary>
        /// "true" or "false": whether runners of the event were filmed.
        /// </summary>
        public static async Task<string> GetEvtHasVideos(Evt evt)
        {
            try
            {
                return (await Get<bool>(evt, "LTFFGetHasVideos")) ? "true" : "false";
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// "major.minor[.x]" of the latest app on that platform ("DROID").
        /// </summary>
        public static async Task<string> GetAppLatestVersion(string platform)
        {
            try
            {
                return await Post<string>("LTFFGetAppLatestVersion", new KeyValuePair<string, string>("platform", platform));
            }
            catch (Exception)
            {
                // Unknown while off line: no newer version to offer.
                return "0.0";
            }
        }

        /// <summary>
        /// ISO-639-1 codes of the languages the event's notifications are sent in.
        /// </summary>
        public static async Task<List<string>> GetSupportedLanguages(Evt evt)
        {
            try
            {
                return await Get<List<string>>(evt, "LTFFGetSupportedLanguages");
            }
            catch (Exception)
            {
                // Unknown while off line: the callers fall back to English.
                return new List<string>();
            }
        }

        /// <summary>
        /// In-app product ids offered for the event.
        /// </summary>
        public static async Task<List<string>> GetProductsId(string evtId)
        {
            return await Post<List<string>>("LTFFGetProductsId", new KeyValuePair<string, string>("evt", evtId));
        }
    }
}
