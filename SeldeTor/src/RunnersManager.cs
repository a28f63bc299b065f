/*
 * Fetches runner data and favorites from event web services over HTTP. GetRunner and
 * GetGPSPredictionDistance request the same per-bib XML page and read its fiche element. GetRunner
 * turns it into a Runner plus point and palmares rows, which it stores through ServiceProvider's
 * shared database; the GPS method reads only the first prev entry. The favorite methods post
 * form-encoded fields and, where they return a result, read an ok flag or a JSON array of bibs.
 * GetRunnerVideos reads a JSON payload into string dictionaries. Each method builds its own
 * HttpClient, and several turn failures into a fallback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;

namespace SeldeTor
{
    public class RunnersManager
    {
        /// <summary>
        /// Requests the runner page for bib doss on the event host and parses the XML into a
        /// Runner. Points and palmares are collected first and written to the database only after
        /// all parsing has succeeded, so any exception along the way stores nothing and returns a
        /// Runner from the parameterless constructor.
        /// </summary>
        public async Task<Runner> GetRunner(Evt evt, int doss)
        {
            //protégé par try catch
            try
            {

                //list of the point to be added in database
                List<Point> runnerPointsToDatabase = new List<Point>();

                //http request
                HttpClient httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri("https://" + evt.Url + "/coureur.php");

                // The base address already ends in coureur.php, so this query-only string resolves
                // against that page. For doss 42 the request becomes coureur.php with app=true and
                // rech=42.
                HttpResponseMessage response = await httpClient.GetAsync("?app=true&rech=" + doss.ToString());
                string res = response.Content.ReadAsStringAsync().Result;

                XDocument xDoc = XDocument.Parse(res);

                List<KeyValuePair<string, string>> raceList = new List<KeyValuePair<string, string>>();
                // Maps each c element under the first courses element from its id attribute to its
                // n attribute; the runner's race name is looked up in this list below.
                foreach (XElement courses in xDoc.Descendants("courses").First().Descendants("c"))
                {
                    raceList.Add(new KeyValuePair<string, string>(courses.Attribute("id").Value, courses.Attribute("n").Value));
                }

                // The bib echoed in the response, not the requested doss, is what every point and
                // palmares row carries.
                int responseDoss = int.Parse(xDoc.Descendants("fiche").First().Attribute("doss").Value);

                XElement fiche = xDoc.Descendants("fiche").First();
                string raceId = fiche.Attribute("c").Value;
                // First throws if the fiche's c attribute matches no listed race, which sends the
                // whole call to the catch.
                string raceName = raceList.First(s => s.Key.Equals(fiche.Attribute("c").Value)).Value;

                // A missing identity attribute falls back to a spaced dash placeholder rather than
                // null.
                string athCat = fiche.Element("identite").Attribute("cat") != null ? fiche.Element("identite").Attribute("cat").Value : " - ";
                string athCatDesc = fiche.Element("identite").Attribute("descat") != null ? fiche.Element("identite").Attribute("descat").Value : " - ";
                string athClub = fiche.Element("identite").Attribute("club") != null ? fiche.Element("identite").Attribute("club").Value : " - ";
                string athCountry = fiche.Element("identite").Attribute("cio") != null ? fiche.Element("identite").Attribute("cio").Value : " - ";
                string athTown = fiche.Element("identite").Attribute("ville") != null ? fiche.Element("identite").Attribute("ville").Value : " - ";

                // Missing ranking attributes default to 0 and a missing code becomes error, but a
                // present value that is not an integer throws.
                int status = fiche.Element("state").Attribute("clt") != null ? int.Parse(fiche.Element("state").Attribute("clt").Value) : 0;
                int statusCat = fiche.Element("state").Attribute("cltcat") != null ? int.Parse(fiche.Element("state").Attribute("cltcat").Value) : 0;
                int statusSex = fiche.Element("state").Attribute("cltsex") != null ? int.Parse(fiche.Element("state").Attribute("cltsex").Value) : 0;
                string athStatus = fiche.Element("state").Attribute("code") != null ? fiche.Element("state").Attribute("code").Value : "error";

                // Penalty defaults to 0 when infopub is absent or carries no attributes.
                int penalty = fiche.Element("infopub") != null && fiche.Element("infopub").HasAttributes ? int.Parse(fiche.Element("infopub").Attribute("pena").Value) : 0;

                string athFirstName = "";
                string athName = "";
                string athRelayNames = "";



                // A relai attribute marks a relay entry. The identity nom goes into athFirstName,
                // and each relay member's nom and prenom are appended to two comma-terminated
                // lists, so members with nom X and Y give "X,Y,".
                if (fiche.Element("identite").Attribute("relai") != null)
                {
                    athFirstName = fiche.Element("identite").Attribute("nom").Value;
                    foreach (XElement relaiRunner in fiche.Element("relai").Descendants("c"))
                    {
                        athName += relaiRunner.Attribute("nom").Value + ",";
                        athRelayNames += relaiRunner.Attribute("prenom").Value + ",";
                    }
                }
                else
                {
                    athName = fiche.Element("identite").Attribute("nom") != null ? fiche.Element("identite").Attribute("nom").Value : " - ";
                    athFirstName = fiche.Element("identite").Attribute("prenom") != null ? fiche.Element("identite").Attribute("prenom").Value : " - ";
                }


                ///////////////////////////////////////////////////////////////////////////////////////////////

                //parsing all the runner's points
                for (int i = 0; i < xDoc.Descendants("fiche").First().Element("pts").Descendants("pt").Count(); i++)
                {
                    XElement pt = xDoc.Descendants("fiche").First().Element("pts").Descendants("pt").ElementAt(i);

                    //we try to get the pass element corresponding to the pt
                    XElement pass;
                    // Looks for the pass e whose idpt equals this pt's idpt. No match, or a
                    // missing pass element, throws; the catch treats that as not yet passed.
                    try
                    {
                        pass = xDoc.Descendants("fiche").First().Element("pass").Descendants("e").Where(allPass => allPass.Attribute("idpt").Value == pt.Attribute("idpt").Value).First();
                    }
                    catch
                    {
                        pass = null;
                    }

                    string mIdPt = pt.Attribute("idpt").Value;
                    string mEvtId = evt.EvtId;
                    int mBib = responseDoss;
                    string mPtName = pt.Attribute("n").Value;
                    // Coordinates are kept as one bar-joined string, so x 6.8 and y 45.9 give
                    // "6.8|45.9".
                    string mCoords = pt.Attribute("x").Value + "|" + pt.Attribute("y").Value;
                    // InvariantCulture makes the dot the decimal separator on any device, so
                    // "12.5" reads as 12.5.
                    double mPtDistance = double.Parse(pt.Attribute("km").Value, CultureInfo.InvariantCulture);
                    string mPtAlias = pt.Attribute("a").Value;

                    string mTimeOfPass;
                    double mPtDplus;
                    double mPtDminus;
                    int mJDay;
                    string mTps;
                    string mPtClt;
                    bool mNoPass;

                    if (pass != null)
                    {
                        // Each value prefers one attribute and falls back to another: hd before
                        // ha, tnp before tn for mPtDplus, and jd before ja. The tps attribute has
                        // no fallback and must be present.
                        mTimeOfPass = pass.Attribute("hd") != null ? pass.Attribute("hd").Value : pass.Attribute("ha").Value;
                        mPtDplus = double.Parse(pass.Attribute("tnp") != null ? pass.Attribute("tnp").Value : pass.Attribute("tn").Value, CultureInfo.InvariantCulture);
                        mPtDminus = double.Parse(pass.Attribute("tn").Value, CultureInfo.InvariantCulture);
                        mJDay = int.Parse(pass.Attribute("jd") != null ? pass.Attribute("jd").Value : pass.Attribute("ja").Value);
                        mTps = pass.Attribute("tps").Value;
                        mPtClt = pass.Attribute("clt") != null ? pass.Attribute("clt").Value : "-";
                        mNoPass = false;
                    }
                    else
                    {
                        //Looking if an expected pass is available in prev element
                        XElement prev;
                        try
                        {
                            // With no pass, this finds the first prev e with the same idpt. A
                            // missing prev element makes First throw, which is handled as no
                            // expected pass.
                            prev = fiche.Descendants("prev").First().Descendants("e").FirstOrDefault(prevPt => prevPt.Attribute("idpt").Value.Equals(mIdPt));
                        }
                        catch (Exception)
                        {
                            prev = null;
                        }

                        // An unpassed point has no pass time, zero mPtDplus and mPtDminus, and a
                        // null mPtClt, whichever branch below supplies mTps.
                        mTimeOfPass = null;
                        mPtDplus = 0;
                        mPtDminus = 0;
                        mPtClt = null;

                        if (prev != null)
                        {
                            //use expected time if it exists
                            mJDay = prev.Attribute("j") != null?int.Parse(prev.Attribute("j").Value):0;
                            mTps = prev.Attribute("h").Value;
                        }
                        else
                        {
                            mJDay = 0;
                            mTps = null;
                        }
                        mNoPass = true;
                    }
                    runnerPointsToDatabase.Add(new Point(
                        mIdPt,
                        mEvtId,
                        mBib,
                        mPtName,
                        mCoords,
                        mPtDistance,
                        mPtAlias,
                        mTimeOfPass,
                        mTps,
                        mPtDplus,
                        mPtDminus,
                        mJDay,
                        mPtClt,
                        mNoPass));
                }

                //parsing palmares
                List<Palmares> palmares = new List<Palmares>();
                // Each palm element, whether it sits under the fiche or under a relay member's c
                // element, adds one Palmares row per e entry.
                foreach (XElement palm in xDoc.Descendants("palm"))
                {
                    bool isFirstEntry = true;
                    foreach (XElement entry in palm.Descendants("e"))
                    {
                        // The race attribute is split on " - ". For example, "mont blanc - france"
                        // becomes race "Mont blanc" and country "France", with only the first
                        // letter uppercased; without a second part the country is empty.
                        string[] raceInfos = Regex.Split(entry.Attribute("race").Value, " - ");
                        // An empty pos becomes position 0.
                        int position = entry.Attribute("pos").Value == "" ? 0 : int.Parse(entry.Attribute("pos").Value);
                        int sexPosition = entry.Attribute("cltsx") != null ? int.Parse(entry.Attribute("cltsx").Value) : 0;
                        string time = entry.Attribute("tps").Value;
                        string cote = palm.Attribute("cote") != null ? palm.Attribute("cote").Value : "";

                        char[] raceArray = null;
                        string palmRaceName = null;

                        raceArray = raceInfos[0].Trim().ToCharArray();
                        // An empty race name stays empty.
                        if (raceArray.Length > 0)
                            raceArray[0] = char.ToUpper(raceArray[0]);
                        palmRaceName = new string(raceArray);


                        string raceCountry;
                        if (raceInfos.Length > 1 && raceInfos[1].Trim() != "")
                        {

                            char[] countryArray = raceInfos[1].Trim().ToCharArray();
                            // Index 0 exists here because the trimmed country was checked to be
                            // non-empty above.
                            countryArray[0] = char.ToUpper(countryArray[0]);
                            raceCountry = new string(countryArray);
                        }
                        else
                        {
                            raceCountry = "";
                        }

                        int raceYear;
                        int raceKm;

                        // A year or distance that is missing or not an integer falls back to 0
                        // instead of failing the whole runner; dist "42.5" also gives 0 because
                        // int.Parse rejects decimals.
                        try
                        {
                            raceYear = int.Parse(entry.Attribute("year").Value);
                        }
                        catch (Exception)
                        {
                            raceYear = 0;
                        }

                        try
                        {
                            raceKm = int.Parse(entry.Attribute("dist").Value);
                        }
                        catch (Exception)
                        {

                            raceKm = 0;
                        }

                        // Only the first entry of each palm uses the longer constructor with the
                        // palm's cote and the runner's names; later entries of that palm leave
                        // them out.
                        if (isFirstEntry)
                        {
                            isFirstEntry = false;

                            String runnerFirstName;
                            String runnerName;
                            // A palm whose parent is a c element belongs to a relay member, so
                            // that member's prenom and nom are used; otherwise the names come from
                            // the fiche's first identite.
                            if (palm.Parent.Name == "c")
                            {

                                runnerFirstName = palm.Parent.Attribute("prenom").Value;
                                runnerName = palm.Parent.Attribute("nom").Value;

                            }
                            else
                            {
                                runnerFirstName = xDoc.Descendants("fiche").First().Descendants("identite").First().Attribute("prenom").Value;
                                runnerName = xDoc.Descendants("fiche").First().Descendants("identite").First().Attribute("nom").Value;

                            }

                            palmares.Add(new Palmares(evt.EvtId, responseDoss, palmRaceName, position, sexPosition, time, raceCountry, raceYear, raceKm, cote, runnerFirstName, runnerName));
                        }
                        else
                        {
                            palmares.Add(new Palmares(evt.EvtId, responseDoss, palmRaceName, position, sexPosition, time, raceCountry, raceYear, raceKm));

                        }
                    }
                }

                // This stays false when the videos element is absent or holds no e, and becomes
                // true when it has at least one.
                bool containsVideo = false;

                if (fiche.Element("videos") != null)
                {
                    if (fiche.Element("videos").Descendants("e").Any())
                    {
                        containsVideo = true;
                    }
                    else
                    {
                        containsVideo = false;
                    }
                }


                Runner result;

                // Relay entries go through a constructor call that also receives athRelayNames;
                // other entries pass athName and athFirstName without it.
                if (fiche.Element("identite").Attribute("relai") != null)
                {
                    result = new Runner(
                        doss.ToString(),
                        evt.EvtId,
                        responseDoss,
                        raceName,
                        raceId,
                        athName,
                        athRelayNames,
                        athCat,
                        athCatDesc,
                        athClub,
                        athCountry,
                        athFirstName,
                        athTown,
                        status,
                        statusCat,
                        statusSex,
                        athStatus,
                        penalty,
                        containsVideo);
                }
                else
                {
                    result = new Runner(
                        doss.ToString(),
                        evt.EvtId,
                        responseDoss,
                        raceName,
                        raceId,
                        athName,
                        athFirstName,
                        athCat,
                        athCatDesc,
                        athClub,
                        athCountry,
                        athTown,
                        status,
                        statusCat,
                        statusSex,
                        athStatus,
                        penalty,
                        containsVideo);
                }

                //insert all read point in to the database
                ServiceProvider.Instance.Database.InsertPoints(runnerPointsToDatabase.ToArray());
                ServiceProvider.Instance.Database.InsertPalmares(palmares.ToArray());

                return result;

            }
            catch (Exception e)
            {
                // Any network, XML or number-parsing exception ends here, so callers get a
                // parameterless Runner rather than an error.
                return new Runner();
            }

        }

        /// <summary>
        /// Posts idUser to the event host and reads back a JSON array. Each element is read as an
        /// int bib and wrapped in a Favorite with the event id and year. Nothing here catches
        /// exceptions, so a network or JSON failure faults the returned task.
        /// </summary>
        public async Task<List<Favorite>> GetFavs(string userId, Evt evt)
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri("https://" + evt.Url + "/");

            var values = new[]{                                          

                        new KeyValuePair<string, string>("idUser", userId),

                };

            FormUrlEncodedContent content = new FormUrlEncodedContent(values);

            HttpResponseMessage response = await client.PostAsync("ws_api.php?mode=LTFFGetFavs", content);
            String result = response.Content.ReadAsStringAsync().Result;
            JArray data = JArray.Parse(result);

            List<Favorite> favs = new List<Favorite>();


            // The year is the text before the first hyphen of evt.Date; a date with no hyphen
            // yields the whole string.
            String year = evt.Date.Split('-')[0];
            foreach (JToken obj in data.Children())
            {
                Favorite fav = new Favorite(userId, evt.EvtId, year, obj.Value<int>());
                favs.Add(fav);
            }
            return favs;

        }

        /// <summary>
        /// Posts one bib for the user and event to a fixed host and returns the reply's ok flag. A
        /// failed request, unparsable JSON or a missing ok all give false.
        /// </summary>
        public async Task<bool> AddFav(string idUser, Evt evt, string bib)
        {

            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri("https://seldetor.example/");

            var values = new[]{                                          

                        new KeyValuePair<string, string>("idUser", idUser),
                        new KeyValuePair<string, string>("evt", evt.EvtId),
                        new KeyValuePair<string, string>("year", evt.Date.Split('-')[0]),
                        new KeyValuePair<string, string>("bib", bib),
                        new KeyValuePair<string, string>("app", "info"),

                };

            FormUrlEncodedContent content = new FormUrlEncodedContent(values);

            try
            {
                HttpResponseMessage response = await client.PostAsync("ws_api.php?mode=LTFFAddFav", content);
                String result = response.Content.ReadAsStringAsync().Result;
                return (bool)JObject.Parse(result)["ok"];
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends all bibs in one request as a single semicolon-separated field: 12, 40 and 7 become
        /// "12;40;7", and an empty list sends an empty string. The post sits outside the try, so
        /// only reading the reply falls back to false.
        /// </summary>
        public async Task<bool> AddFavs(string idUser, Evt evt, List<string> bibs) {
			HttpClient client = new HttpClient();
			client.BaseAddress = new Uri("https://seldetor.example/");

			string bibsString = "";
			bool isFirst = true;
			foreach(string bib in bibs){
				if( !isFirst){
					bibsString += ";";
				}else{
					isFirst = false;
				}
				bibsString += bib;
			}

			var values = new[]{                                          

				new KeyValuePair<string,string>("idUser",idUser),
				new KeyValuePair<string,string>("evt",evt.EvtId),
				new KeyValuePair<string,string>("year",evt.Date.Split('-')[0]),
				new KeyValuePair<string,string>("bibsString",bibsString)

			};

			FormUrlEncodedContent content = new FormUrlEncodedContent (values);
			HttpResponseMessage response = await client.PostAsync ("ws_api.php?mode=LTFFAddFavs", content);
			String result = response.Content.ReadAsStringAsync ().Result;

			try {
				return (bool)JObject.Parse (result) ["ok"];
			} catch (Exception e) {
				return false;
			}
		}

		/// <summary>
		/// Posts each favorite separately with its own event and year, awaiting each in turn and
		/// ignoring every response and exception. Being async void, it gives the caller nothing to
		/// await, so completion cannot be observed.
		/// </summary>
		public async void AddFavs(string idUser, List<Favorite> favs){
			HttpClient client = new HttpClient();
			client.BaseAddress = new Uri("https://seldetor.example/");

			foreach(Favorite fav in favs){
				var values = new[] {            
					new KeyValuePair<string,string>("idUser",idUser),
					new KeyValuePair<string,string>("evt",fav.EvtId),
					new KeyValuePair<string,string>("year",fav.Year),
					new KeyValuePair<string,string>("bib",fav.Bib.ToString()),
					new KeyValuePair<string,string>("app","info"),
				};

				FormUrlEncodedContent content = new FormUrlEncodedContent (values);

				try {
					await client.PostAsync ("ws_api.php?mode=LTFFAddFav", content);
				} catch (Exception e) {
				}
			}
		}

		/// <summary>
		/// Posts the same fields as AddFav to a different mode and returns the ok flag, or false
		/// when the reply cannot be read; as in AddFavs, the post itself is not inside the try.
		/// </summary>
		public async Task<bool> RemoveFav(string idUser, Evt evt, string bib)
		{
			HttpClient client = new HttpClient();           
			client.BaseAddress = new Uri("https://seldetor.example/");
			var values = new[] {            
				new KeyValuePair<string,string>("idUser",idUser),
				new KeyValuePair<string,string>("evt",evt.EvtId),
				new KeyValuePair<string,string>("year",evt.Date.Split('-')[0]),
				new KeyValuePair<string,string>("bib",bib),
				new KeyValuePair<string,string>("app","info"),
			};

			FormUrlEncodedContent content = new FormUrlEncodedContent (values);

			HttpResponseMessage response = await client.PostAsync ("ws_api.php?mode=LTFRRemoveFriend", content);
			string result = response.Content.ReadAsStringAsync ().Result;

			try{
				return (bool)JObject.Parse(result)["ok"];
			}catch(Exception e){
				return false;
			}

		}

		/// <summary>
		/// Reads the runner's videos from a JSON object, and a non-success status returns an empty
		/// list. Otherwise the list starts with one entry marked ad true, holding the ad JSON text
		/// as billboard when present, followed by one string dictionary per item of the json array.
		/// </summary>
		public async Task<List<Dictionary<string,string>>> GetRunnerVideos(Evt evt, string bib, string raceId){
			HttpClient client = new HttpClient ();
			client.BaseAddress = new Uri ("https://" + evt.EvtId + ".seldetor.example/");

			HttpResponseMessage response = await client.GetAsync ("api/AjaxGetRunnerVideos/"+ bib + "?&lg=en&race=" + raceId);
            List<Dictionary<string,string>> videos = new List<Dictionary<string,string>>();
			if( response.IsSuccessStatusCode){
				var res = response.Content.ReadAsStreamAsync().Result;
				var sr = new StreamReader (res);            
				string data = sr.ReadToEnd ();			
                try
                {
                    var value = JObject.Parse(data);
                    var ad = value["ad"];
                    Dictionary<string, string> adEntry = new Dictionary<string, string>();
                    if (ad != null)
                    {
                        adEntry.Add("billboard", ad.ToString());
                    }
                    adEntry.Add("ad", "true");
                    videos.Add(adEntry);

                    var json = value["json"] as JArray;
                    // If json is absent or not an array, the foreach throws, and the catch leaves
                    // whatever was already added, here just the ad entry.
                    foreach (var item in json)
                    {
                        Dictionary<string, string> video = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.ToString());
                        videos.Add(video);
                    }
                }
                catch (Exception e)
                {

                }
			}

			return videos;
		}

        /// <summary>
        /// Returns -1 when the event is null or when any part of the request or XML is missing or
        /// fails. Otherwise it reads km from the first e under the fiche's prev element.
        /// </summary>
        public async Task<int> GetGPSPredictionDistance(Evt evt, int bib)
        {
            int res = -1;
            /* Do nothing and return error case when no event provided */
            if (evt == null)
            {
                return res;
            }

            try
            {
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("https://" + evt.Url + "/");
                HttpResponseMessage response = await client.GetAsync("coureur.php?app=true&rech=" + bib.ToString());

                if (response == null || response.Content == null)
                {
                    return res;
                }

                String stringResponse = await response.Content.ReadAsStringAsync();
                if (stringResponse == null)
                {
                    return res;
                }

                XDocument responseXml = XDocument.Parse(stringResponse);
                // First throws rather than returning null when no fiche exists, so that case
                // reaches the catch and yields -1.
                if (responseXml == null || responseXml.Descendants("fiche") == null || responseXml.Descendants("fiche").First() == null)
                {
                    return res;
                }

                XElement ficheElement = responseXml.Descendants("fiche")?.First();
                if (ficheElement == null || ficheElement.Element("prev") == null || ficheElement.Element("prev").Element("e") == null || ficheElement.Element("prev").Element("e").Attribute("km").Value == null)
                {
                    return res;
                }

                // The en-GB culture reads a dot as the decimal separator, and the value is scaled
                // by ten and truncated, so km "12.57" gives about 125.7 and then 125.
                float distance = (float)Convert.ToDouble(ficheElement.Element("prev").Element("e").Attribute("km").Value, new System.Globalization.CultureInfo("en-GB"));
                res = (int)(distance * 10);
            }
            catch (Exception e)
            {
                res = -1;
            }
            /* Return gps distance prediction in tens of kilometer format */
            return res;
        }
	}
}
