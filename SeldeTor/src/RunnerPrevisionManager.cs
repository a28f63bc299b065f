/*
 * Fetches predicted passage times for a list of runners with one POST per runner and turns them
 * into RunnerEstimate rows that are saved together at the end. Each race's start time is looked up
 * from the races list so that cumulative minute offsets can become clock times. A runner whose
 * request or parsing fails is skipped without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SeldeTor
{
    public class RunnerPrevisionManager
    {
        public RunnerPrevisionManager()
        {
        }

        /// <summary>
        /// Returns true whenever it finishes, so whether anything was stored shows only in the
        /// database.
        /// </summary>
        public async Task<bool> GetRunnerEstimate(Evt evt, List<Runner> runners, List<Race> races)
        {


            var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };

            Dictionary<string, DateTime> racesStartTimes = new Dictionary<string, DateTime>();

            foreach (Race race in races)
            {
                // Dictionary.Add throws on a duplicate race Id before any request is made.
                racesStartTimes.Add(race.Id, race.StartTime);
            }

            List<RunnerEstimate> estimations = new List<RunnerEstimate>();

            foreach (Runner runner in runners)
            {
                FormUrlEncodedContent postData = new FormUrlEncodedContent(new[]
                {
                        new KeyValuePair<string, string>("bib", runner.Doss.ToString()),
                        new KeyValuePair<string, string>("race", runner.RaceId)
                    });

                try
                {
                    var result = await client.PostAsync("ws_api.php?mode=LTFFGetRunnerPrevision", postData);
                    String json = result.Content.ReadAsStringAsync().Result;

                    JObject jsonObj = JObject.Parse(json);

                    if (!(bool)jsonObj["ok"])
                    {
                        continue;
                    }

                    String src = jsonObj["src"].ToString();

                    // A runner whose RaceId is not in races throws KeyNotFoundException here and
                    // is skipped by the catch.
                    DateTime currentTime = racesStartTimes[runner.RaceId];

                    if (src.Equals("RT"))
                    {
                        // RT values are already times and are stored unchanged. Keys sort as text,
                        // so 10 precedes 9, which affects only insertion order.
                        var sortedDict = JsonConvert.DeserializeObject<Dictionary<String, String>>(jsonObj["estimations"].ToString()).OrderBy(v => v.Key);

                        foreach (KeyValuePair<String, String> kvp in sortedDict)
                        {
                            String time = kvp.Value;


                            // A non-numeric key throws here, but points already added for this
                            // runner stay in the list.
                            RunnerEstimate estimation = new RunnerEstimate(runner.Doss.ToString(), evt.EvtId, runner.RaceId, int.Parse(kvp.Key), src, time);

                            estimations.Add(estimation);
                        }
                    }
                    else
                    {
                        // Other sources give minutes per point, added cumulatively from race
                        // start in point order: 30 then 45 from 08:00 gives 08:30 then 09:15.
                        var sortedDict = JsonConvert.DeserializeObject<Dictionary<String, Double>>(jsonObj["estimations"].ToString()).OrderBy(v => int.Parse(v.Key));

                        foreach (KeyValuePair<String, Double> kvp in sortedDict)
                        {
                            String time = kvp.Value.ToString();

                            // Fractional minutes truncate to whole seconds: 1.255 minutes is 75.3
                            // seconds, added as 75.
                            int timeSec = (int)(kvp.Value * 60.0);
                            currentTime = currentTime.AddSeconds(timeSec);
                            time = currentTime.ToString();

                            RunnerEstimate estimation = new RunnerEstimate(runner.Doss.ToString(), evt.EvtId, runner.RaceId, int.Parse(kvp.Key), src, time);

                            estimations.Add(estimation);
                        }
                    }



                }
                catch (Exception)
                {
                    //we could not retrieve runner's data...
                }
            }

            // The combined list is written once, after all runners are processed, and only if it
            // is not empty.
            if (estimations.Count > 0)
            {
                ServiceProvider.Instance.Database.InsertRunnerEstimates(estimations);
            }
            return true;
        }


    }
}
