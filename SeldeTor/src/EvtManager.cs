/*
 * Fetches event data from the event's host, with each method building its own HttpClient and
 * making one request to a ws_api.php mode, then parsing the JSON or XML reply into model objects.
 * Several methods also write what they parsed to ServiceProvider.Instance.Database, so the caller
 * gets a returned collection and the local store is refreshed. In most methods, parse failures are
 * swallowed, and the method returns what was built so far, an empty collection, or null. Request
 * failures raised before a try block reach the caller. GetLiveVideos and GetWebTVURL check each
 * stream with a second call to the video API and keep only streams that are on air.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace SeldeTor
{
	public class EvtManager
	{
		public EvtManager()
		{
		}


        /// <summary>
        /// Builds the base URL from the event id rather than evt.Url. Returns true only when the
        /// reply has ok set to true and a non-empty values element; a parse error leaves false.
        /// </summary>
        public async Task<bool> GetEvtWebcams(String evtId)
        {
			bool res = false;
            var client  = new HttpClient(){BaseAddress = new Uri("https://race-tracking.example/live/" + evtId + "/")};
            var result = await client.GetAsync("ws_api.php?mode=LTFFGetLiveVideos");
            String json = result.Content.ReadAsStringAsync().Result;
            try
            {
                JObject jsonObj = JObject.Parse(json);
                if (!(bool)jsonObj["ok"])
                {
                    return res;
                }

                res = jsonObj["values"].HasValues;
            }
            catch (Exception)
            {

            }

            return res;
        }

		/// <summary>
		/// Maps each live entry's idpt to its stream id. It keeps only streams the video API does
		/// not answer with false, and skips a stream already mapped to another point.
		/// </summary>
		public async Task<Dictionary<String, String>> GetLiveVideos(Evt evt)
		{

			Dictionary<String, String> res = new Dictionary<string, string>();

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetLiveVideos");
			String json = result.Content.ReadAsStringAsync().Result;
			try
			{
				JObject jsonObj = JObject.Parse(json);
				if (!(bool)jsonObj["ok"])
				{
					return res;
				}

				var apiClient = new HttpClient();
				apiClient.BaseAddress = new System.Uri("https://api.dailymotion.com/");

				foreach (JToken live in jsonObj["values"])
				{
					String stream = live["stream"].ToString();
					String endpoint = "/video/" + stream + "?fields=onair";
					String apiResult = (await apiClient.GetAsync(endpoint)).Content.ReadAsStringAsync().Result;
					// Any occurrence of false in the reply body drops the stream, while a reply
					// without that word keeps it.
					if (!apiResult.Contains("false") && !res.ContainsValue(stream))
					{
						// When two entries share an idpt, the later stream overwrites the earlier
						// one. An exception midway returns the entries added so far.
						res[live["idpt"].ToString()] = stream;
					}

				}
			}
			catch (Exception)
			{

			}

			return res;
		}

		/// <summary>
		/// Parses each pts entry into an EvtPoint tagged with the event id and a year taken from
		/// evt.Date, then passes the full list to UpdateEvtPoints.
		/// </summary>
		public async Task<List<EvtPoint>> GetEvtPoints(Evt evt)
		{

			List<EvtPoint> res = new List<EvtPoint>();

			// Keeps the text before the first hyphen, which int.Parse later turns into the Year of
			// every point. This runs outside the try, so a null Date throws to the caller.
			String year = evt.Date.Split('-')[0];

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetEvtPoints");
			String json = result.Content.ReadAsStringAsync().Result;
			try
			{
				JObject jsonObj = JObject.Parse(json);
				JToken points = jsonObj["pts"];

				foreach (JToken point in points)
				{
					// Missing services or barriere become null, missing assistance becomes -1, and
					// missing access becomes null. Any other missing field throws and ends the
					// loop.
					EvtPoint p = new EvtPoint(int.Parse(point["id"].ToString()), evt.EvtId, int.Parse(year), point["nom"].ToString(), (double)point["lat"], (double)point["lon"],
						point["idcourse"].ToString(), point["title"].ToString(), point["services"]?.ToString(), point["barriere"]?.ToString(), int.Parse(point["meet"].ToString()),
						(double)point["dist_tot"], (double)point["deniv_tot"], point["assistance"] != null ? int.Parse(point["assistance"].ToString()) : -1 , point["access"] != null ? point["access"].ToString() : null);
					res.Add(p);
				}
				// Reached only when every point parsed; on a failure nothing is saved, but the
				// partial list is still returned.
				ServiceProvider.Instance.Database.UpdateEvtPoints(res);

			}
			catch (Exception)
			{

			}

			return res;
		}


		/// <summary>
		/// Returns the server's name-to-URL stream map with off-air video-API streams removed. A
		/// reply holding an error key yields an empty map.
		/// </summary>
		public async Task<Dictionary<String, String>> GetWebTVURL(Evt evt)
		{

			Dictionary<String, String> res = new Dictionary<string, string>();

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetWebTVStreams");
			String json = result.Content.ReadAsStringAsync().Result;
			try
			{
				Dictionary<String, String> jsonObj = JsonConvert.DeserializeObject<Dictionary<String, String>>(json);

				if (jsonObj.ContainsKey("error"))
				{
					return res;
				}

				var apiClient = new HttpClient();
				apiClient.BaseAddress = new System.Uri("https://api.dailymotion.com/");

				// Keys are collected and removed after the loop because removing from a Dictionary
				// while enumerating it throws.
				List<String> toRemove = new List<String>();
				foreach (var kvp in jsonObj)
				{
					if (kvp.Value.Contains("dailymotion"))
					{
						String suffix = kvp.Value.Split('/')[5];
						String endpoint = "/video/" + suffix + "?fields=onair";
						String apiResult = (await apiClient.GetAsync(endpoint)).Content.ReadAsStringAsync().Result;

						if (apiResult.Contains("false"))
						{
							toRemove.Add(kvp.Key);
						}
					}

				}

				foreach (var key in toRemove)
				{
					jsonObj.Remove(key);
				}

				// Reached only if every check succeeded, so the returned map is either fully
				// filtered or empty.
				res = jsonObj;
			}
			catch (Exception)
			{

			}

			return res;
		}


		/// <summary>
		/// Converts each widget object into a GeneralInformation. An entry missing id, titre,
		/// sstitre, texte or lg throws and ends the loop, returning the widgets read before it.
		/// </summary>
		public async Task<List<GeneralInformation>> GetGeneralInformationWidgets(Evt evt, string supportedLg)
		{

			List<GeneralInformation> res = new List<GeneralInformation>();

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetWidgetHome");
			String json = result.Content.ReadAsStringAsync().Result;
			try
			{

				var data = JsonConvert.DeserializeObject<List<Dictionary<String, object>>>(json);

				foreach (Dictionary<String, object> d in data)
				{
					GeneralInformation info = new GeneralInformation(int.Parse(d["id"].ToString()), d["titre"].ToString(), d["sstitre"].ToString(), d["texte"].ToString(), d["lg"].ToString());
					res.Add(info);
				}
			}
			catch (Exception)
			{

			}

			return res;

		}

		/// <summary>
		/// Tries the LTFFGetMenu API first and falls back to the static data/custom_evt_menu.json
		/// file when that gives no menu. Only the fallback result is saved with InsertMenu. There
		/// is no try block here, so malformed JSON throws to the caller.
		/// </summary>
		public async Task<Menu> GetCustomEvtMenuJSON(Evt evt, String menuId)
		{

			Menu res = null;

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetMenu");
			if (result.IsSuccessStatusCode)
			{
				String json = result.Content.ReadAsStringAsync().Result;
				var data = JsonConvert.DeserializeObject<Dictionary<String, object>>(json);
				// A reply without an ok key throws KeyNotFoundException here.
				if ((bool)data["ok"])
				{
					res = new Menu(menuId, data["menu"].ToString());
				}


			}

			// Also reached when the API answered with a non-success status or with ok false.
			if (res == null)
			{
				var dataClient = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/data/") };
				var dataResult = await dataClient.GetAsync("custom_evt_menu.json");
				if (dataResult.IsSuccessStatusCode)
				{
					String json = dataResult.Content.ReadAsStringAsync().Result;
					if (!string.IsNullOrEmpty(json))
					{
						res = new Menu(menuId, json);
						ServiceProvider.Instance.Database.InsertMenu(res);
					}



				}
			}

			return res;


		}


		/// <summary>
		/// Returns the server's lastUpdate text for the transport plan, or null when the reply is
		/// not ok or cannot be parsed. TransportManager.Init treats null as a reason to refetch.
		/// </summary>
		public async Task<String> DoUpdatePlanTransport(Evt evt)
		{
			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api_livegene2_dev.php?mode=LTFFGetPlanTransportLastUpdate");
			String json = result.Content.ReadAsStringAsync().Result;
			String res = null;

			try
			{
				Dictionary<String, String> dict = JsonConvert.DeserializeObject<Dictionary<String, String>>(json);
				// Boolean.Parse accepts only true or false text, ignoring case; anything else
				// throws and leaves null.
				if (Boolean.Parse(dict["ok"]))
				{
					res = dict["lastUpdate"];
				}

			}
			catch (Exception)
			{

			}

			return res;

		}


		/// <summary>
		/// Parses the top-level JSON array into Segment objects tagged with planId and saves them
		/// with InsertSegments. Nothing is saved unless every entry parses.
		/// </summary>
		public async Task<List<Segment>> GetPlanTransport(String planId, Evt evt)
		{
			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetTransportData");
			String json = result.Content.ReadAsStringAsync().Result;

			List<Segment> res = new List<Segment>();

			try
			{
				JArray itis = JArray.Parse(json);

				foreach (var iti in itis.Children<JObject>())
				{

					// dateDep and dateArr go through DateTime.Parse, which reads them using the
					// current culture. resa must convert to int.
					Segment s = new Segment(planId, iti["idLigne"].ToString(), iti["idTrajet"].ToString(), iti["depId"].ToString(), iti["arrId"].ToString(), iti["villeDep"].ToString(),
						iti["villeArr"].ToString(), DateTime.Parse(iti["dateDep"].ToString()), DateTime.Parse(iti["dateArr"].ToString()), iti["courses"].ToString(), (int)iti["resa"]);
					res.Add(s);
				}


				ServiceProvider.Instance.Database.InsertSegments(planId, res);


			}
			catch (Exception)
			{

			}

			return res;
		}

		/// <summary>
		/// Each entry becomes a BusStop, with the optional points field kept as raw JSON text. The
		/// list is saved with InsertBusStops only when all entries parse.
		/// </summary>
		public async Task<List<BusStop>> GetBusStops(String planId, Evt evt)
		{
			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			var result = await client.GetAsync("ws_api.php?mode=LTFFGetBusStops");
			String json = result.Content.ReadAsStringAsync().Result;

			List<BusStop> res = new List<BusStop>();

			try
			{
				JArray busStops = JArray.Parse(json);

				foreach (var busStop in busStops.Children<JObject>())
				{
					BusStop s = busStop["points"] == null ?
					new BusStop(planId, busStop["id"].ToString(), busStop["nom"].ToString(), busStop["ville"].ToString(), (double)busStop["lat"], (double)busStop["lng"])
					: new BusStop(planId, busStop["id"].ToString(), busStop["nom"].ToString(), busStop["ville"].ToString(), (double)busStop["lat"], (double)busStop["lng"], busStop["points"].ToString());
					res.Add(s);
				}


				ServiceProvider.Instance.Database.InsertBusStops(planId, res);


			}
			catch (Exception)
			{

			}

			return res;
		}


		/// <summary>
		/// Returns DateTime.MinValue when the device is offline, the reply is not ok, or it cannot
		/// be parsed; otherwise it returns the parsed lastUpdate.
		/// </summary>
		public async Task<DateTime> DoUpdateMenu(Evt evt)
		{

			var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
			DateTime res = DateTime.MinValue; 

			if (CrossConnectivity.Current.IsConnected)
			{
				var result = await client.GetAsync("ws_api.php?mode=LTFFGetMenuLastUpdate");
				String json = result.Content.ReadAsStringAsync().Result;


				try
				{
					Dictionary<String, String> dict = JsonConvert.DeserializeObject<Dictionary<String, String>>(json);
					if (Boolean.Parse(dict["ok"]))
					{
						res = DateTime.Parse(dict["lastUpdate"]);
					}

				}
				catch (Exception)
				{
					res = DateTime.MinValue;
				}
			}

			return res;
		}

		/// <summary>
		/// Reads the event page as XML. For each e element that has an info descendant and an id
		/// equal to race.Id, identite elements become leaders in category ALL and identitef
		/// elements become leaders in category F.
		/// </summary>
		public async Task<List<Leader>> GetRaceLeaders(Evt evt, Race race)
		{

			List<Leader> leaders = new List<Leader>();

			try
			{
				var client = new HttpClient() { BaseAddress = new Uri("https://" + evt.Url + "/") };
				var result = await client.GetAsync("?app=true");
				if (result.IsSuccessStatusCode)
				{
					XDocument xmlDoc = XDocument.Parse(await result.Content.ReadAsStringAsync());

					foreach (var raceElement in xmlDoc.Descendants("e"))
					{
						bool hasInfo = raceElement.Descendants("info").Any();

						if (hasInfo && raceElement.Attribute("id") != null && raceElement.Attribute("id").Value == race.Id)
						{

							foreach (var identity in raceElement.Descendants("identite"))
							{
								// Needs doss, rk, nom and prenom attributes, with doss and rk as
								// integers; a missing or bad value throws.
								Leader leader = new Leader(race.Id, evt.EvtId, int.Parse(identity.Attribute("doss").Value), int.Parse(identity.Attribute("rk").Value), identity.Attribute("nom").Value, identity.Attribute("prenom").Value, "ALL");
								leaders.Add(leader);
							}

							foreach (var identity in raceElement.Descendants("identitef"))
							{
								Leader leader = new Leader(race.Id, evt.EvtId, int.Parse(identity.Attribute("doss").Value), int.Parse(identity.Attribute("rk").Value), identity.Attribute("nom").Value, identity.Attribute("prenom").Value, "F");
								leaders.Add(leader);
							}
						}



					}
				}

			}
			catch (Exception)
			{
				// Any failure, including the request itself, discards leaders already found and
				// returns an empty list.
				leaders = new List<Leader>();
			}
			return leaders;

		}
	}
}
