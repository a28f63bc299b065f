/*
 * Defines Notif, a row type stored in an SQLite table, and NotifsManager, which reads and updates
 * runner notification data through form-encoded POSTs to a web API. GetUserNotifs queries the
 * event's own host from evt.Url and maps each JSON object in the reply to a Notif. GetNotifiedFavs
 * and UpdateNotifiedFavs use a fixed base address and identify the event by its id plus a year cut
 * from its date text. Only UpdateNotifiedFavs catches errors, and only those raised while parsing
 * the reply; network errors and every error in the fetch methods reach the caller.
 */
using System;
using SQLite;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Globalization;
using Newtonsoft.Json;

namespace SeldeTor
{
    [Table("Notif")]
    public class Notif
    {
        /// <summary>
        /// SQLite assigns Id on insert. Neither constructor sets it, so new objects keep 0 until
        /// they are stored.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int Type { get; set; }           // 1 : arrivée, 2 : abandon
        public int Doss { get; set; }
        public string FriendName { get; set; }
        public string EvtId { get; set; }
        public string RaceId { get; set; }
        public int PointId { get; set; }
        public string PointName { get; set; }
        public DateTime CheckedTime { get; set; }
        public int Rank { get; set; }
        public int GenderRank { get; set; }
        public string Gender { get; set; }
        public int CatRank { get; set; }
        public string Cat { get; set; }
        public string RunningTime { get; set; }
        public double Speed { get; set; }
        public double KmsRan { get; set; }
        public double KmsLeft { get; set; }
        /// <summary>
        /// GetUserNotifs fills Points and Previs with the JSON text of the reply's "points" and
        /// "previs" objects.
        /// </summary>
        public string Points { get; set; }
        public string Previs { get; set; }

        /// <summary>
        /// sqlite-net needs a parameterless constructor to create objects when reading rows.
        /// </summary>
        public Notif()
        {

        }



        /// <summary>
        /// Sets the category and distance fields but leaves FriendName null.
        /// </summary>
        public Notif(int type, int doss, string evtId, string raceId, int pointId, string pointName, DateTime checkedTime, int rank, int genderRank,
            string gender, int catRank, string cat, string runningTime, double speed, double kmsRan, double kmsLeft, string points, string previs)
        {
            Type = type;
            Doss = doss;
            EvtId = evtId;
            RaceId = raceId;
            PointId = pointId;
            PointName = pointName;
            CheckedTime = checkedTime;
            Rank = rank;
            GenderRank = genderRank;
            Gender = gender;
            CatRank = catRank;
            Cat = cat;
            RunningTime = runningTime;
            Speed = speed;
            KmsRan = kmsRan;
            KmsLeft = kmsLeft;
            Points = points;
            Previs = previs;
        }



        /// <summary>
        /// Sets FriendName but leaves CatRank, Cat, KmsRan and KmsLeft at their defaults (0 or
        /// null). GetUserNotifs uses this overload.
        /// </summary>
        public Notif(int type, int doss, string friendName, string evtId, string raceId, int pointId, string pointName, DateTime checkedTime, int rank, int genderRank,
            string gender, string runningTime, double speed, string points, string previs)
        {
            Type = type;
            Doss = doss;
            FriendName = friendName;
            EvtId = evtId;
            RaceId = raceId;
            PointId = pointId;
            PointName = pointName;
            CheckedTime = checkedTime;
            Rank = rank;
            GenderRank = genderRank;
            Gender = gender;
            RunningTime = runningTime;
            Speed = speed;
            Points = points;
            Previs = previs;
        }
    }


    public class NotifsManager
    {
        public async Task<List<Notif>> GetUserNotifs(string idUser, Evt evt)
        {
            // Appending "/" to the event host lets the relative path "ws_api.php?..." resolve
            // under that host.
            HttpClient httpClient = new HttpClient { BaseAddress = new Uri("https://" + evt.Url + "/") };

            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("idUser", idUser),
                new KeyValuePair<string, string>("app", "info"),
            });

            HttpResponseMessage result = await httpClient.PostAsync("ws_api.php?mode=LTFRGetUserNotifs", content);

            string resultContent = result.Content.ReadAsStringAsync().Result;

            // The reply must be a JSON array. Any other shape throws, and the whole call fails.
            JArray resArray = JArray.Parse(resultContent);

            List<Notif> notifs = new List<Notif>();

            // Children<JObject>() yields only object elements, so any non-object items in the
            // array are skipped.
            foreach (JObject resProps in resArray.Children<JObject>())
            {
                Notif notif;

                // A true "withdraw" maps to Type 2, otherwise 1. Each int.Parse throws on a
                // missing or non-numeric field, which aborts the whole list.
                notif = new Notif(
                            (bool)resProps["withdraw"] ? 2 : 1,
                            int.Parse((string)resProps["bib"]),
                            (string)resProps["name"],
                            (string)resProps["evt"],
                            (string)resProps["race"],
                            int.Parse((string)resProps["pointId"]),
                            (string)resProps["pointName"],
                            DateTime.Parse((string)resProps["checkedTime"]),
                            int.Parse((string)resProps["rank"]),
                            int.Parse((string)resProps["genderRank"]),
                            (string)resProps["gender"],
                            (string)resProps["runningTime"],
                            double.TryParse((string)resProps["speed"], NumberStyles.Any, CultureInfo.InvariantCulture, out double speed) ? speed : 0,
                            ((JObject)resProps["points"]).ToString(),
                            ((JObject)resProps["previs"]).ToString()
                            );

                notifs.Add(notif);
            }

            return notifs;
        }


        public async Task<List<string>> GetNotifiedFavs(string userId, Evt evt)
        {
            HttpClient httpClient = new HttpClient { BaseAddress = new Uri("https://seldetor.example/") };

            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("idUser", userId),
                new KeyValuePair<string, string>("evt", evt.EvtId),
                new KeyValuePair<string, string>("year", evt.date.Split('-')[0]),
            });

            HttpResponseMessage result = await httpClient.PostAsync("ws_api.php?mode=LTFFGetNotifiedFavs", content);

            string resultContent = result.Content.ReadAsStringAsync().Result;

            JArray resArray = JArray.Parse(resultContent);

            List<string> notifiedFavs = new List<string>();

            foreach (JToken resProp in resArray.Children())
            {
                // Each element is converted to int and back to string, so 42 and "42" both give
                // "42". An element that can't be converted throws.
                notifiedFavs.Add(resProp.Value<int>().ToString());
            }

            return notifiedFavs;
        }

        /// <summary>
        /// Sends two ';'-separated bib lists for the event and returns true only when the reply's
        /// "ok" is true.
        /// </summary>
        public async Task<bool> UpdateNotifiedFavs(string idUser, Evt evt, List<Runner> notifiedFavs, List<Runner> nonNotifiedFavs)
        {
            HttpClient httpClient = new HttpClient { BaseAddress = new Uri("https://seldetor.example/") };

            string notifiedBibs = "";

            // The flag starts true and is cleared after the first bib, so separators go only
            // between bibs: bibs 12, 7 and 30 give "12;7;30", and an empty list gives "".
            bool notFirst = true;
            foreach (Runner runner in notifiedFavs)
            {
                if (!notFirst)
                    notifiedBibs += ";";
                else
                    notFirst = false;

                notifiedBibs += runner.Doss.ToString();
            }

            string nonNotifiedBibs = "";

            // The flag is reset so the second list also starts without a leading separator.
            notFirst = true;
            foreach (Runner runner in nonNotifiedFavs)
            {
                if (!notFirst)
                    nonNotifiedBibs += ";";
                else
                    notFirst = false;

                nonNotifiedBibs += runner.Doss.ToString();
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("idUser", idUser),
                new KeyValuePair<string, string>("evt", evt.EvtId),
                new KeyValuePair<string, string>("year", evt.Date.Split('-')[0]),
                new KeyValuePair<string, string>("notifiedBibs", notifiedBibs),
                new KeyValuePair<string, string>("nonNotifiedBibs", nonNotifiedBibs),
            });

            HttpResponseMessage result = await httpClient.PostAsync("ws_api.php?mode=LTFFUpdateNotifiedFavs", content);

            string resultContent = result.Content.ReadAsStringAsync().Result;

            // A non-JSON reply or a missing or non-boolean "ok" lands in the catch and gives
            // false.
            try
            {
                var res = JObject.Parse(resultContent);

                if ((bool)res["ok"])
                    return true;

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
