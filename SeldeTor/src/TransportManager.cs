/*
 * Finds transport itineraries between two cities from the plan's stored segments. Init compares
 * the server's last-update stamp with the stored one and refetches segments and stops only when
 * needed. GetItisInInterval loads the segments for a time window from the database, and a
 * depth-first search then collects every route into itineraires. Search state lives in the
 * segments and itineraires fields, so each search replaces the previous results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace SeldeTor
{
	public class TransportManager
	{



		private List<Segment> segments;
		private List<Segment> originalSegments;
		private String planId;
		private Evt evt;

		public List<BusStop> BusStops { get; private set; }

		public List<List<Segment>> itineraires { get; set; }

		/// <summary>
		/// Leaves planId and evt null, so Init and the database lookups need the other constructor.
		/// </summary>
		public TransportManager(List<Segment> pSegments)
		{
			this.segments = pSegments;
			this.originalSegments = pSegments;
		}

		public TransportManager(String pPlanId, Evt pEvt)
		{
			planId = pPlanId;
			evt = pEvt;
		}

		/// <summary>
		/// With no stored stamp, it always refetches and returns the current local time as the new
		/// stamp. Otherwise it returns the server stamp and refetches when that stamp is null or
		/// newer than the stored one.
		/// </summary>
		public async Task<String> Init(String storedLastUpdate)
		{


			EvtManager evtManager = new EvtManager();
			String res;

			bool update = false;

			if (storedLastUpdate == null)
			{
				update = true;
				res = DateTime.Now.ToString();
			}
			else
			{
				// storedLastUpdate must be readable by DateTime.Parse, or Init throws before any
				// request.
				DateTime storedLastUpdateDateTime = DateTime.Parse(storedLastUpdate);
				String lastUpdate = await evtManager.DoUpdatePlanTransport(evt);
				res = lastUpdate;

				update = lastUpdate == null || DateTime.Parse(lastUpdate).CompareTo(storedLastUpdateDateTime) > 0;
			}

			if (update)
			{
				await evtManager.GetPlanTransport(planId, evt);
				await evtManager.GetBusStops(planId, evt);
			}

			return res;
		}


		public async Task<bool> GetItisInInterval(String dep, String arr, DateTime from, DateTime to, String raceId = null)
		{
			itineraires = new List<List<Segment>>();
			List<Segment> itinerary = new List<Segment>();
			segments = ServiceProvider.Instance.Database.GetSegmentsInInterval(this.planId, from, to);
			if (raceId != null)
			{
				raceId = raceId.ToUpper();
				// A case-insensitive substring test, so a raceId of AB also matches Courses text
				// containing ABC.
				segments = segments.Where(s => s.Courses.ToUpper().Contains(raceId)).ToList();
			}
			this.GetItisInIntervalRec(dep, arr, from, to, itinerary);

			return true;
		}

		private void GetItisInIntervalRec(String dep, String arr, DateTime from, DateTime to, List<Segment> acc)
		{

			// If dep equals arr on the first call, a single empty itinerary is recorded.
			if (dep.Equals(arr))
			{
				itineraires.Add(acc.OrderBy(s => s.DateDep).ToList());
				return;
			}

			// Cities already departed from cannot be arrivals, which keeps the search from looping
			// back through a city.
			List<String> crossedCities = acc.Count > 0 ?  acc.Select(s => s.VilleDep).ToList() : new List<string>() ;

			// On recursion, from is the previous leg's arrival, so each next leg departs no
			// earlier than that and must arrive by to.
			List<Segment> possibleItis = segments.Where(s => s.VilleDep == dep && !crossedCities.Contains(s.VilleArr) && s.DateDep >= from && s.DateArr <= to).ToList();

			if (possibleItis.Count == 0)
			{
				return;
			}

			foreach (Segment iti in possibleItis)
			{

				// Staying on the same line but switching to another trip of that line is not
				// allowed.
				if (acc.Count > 0 && iti.IdLigne == acc.Last().IdLigne && iti.IdTrajet != acc.Last().IdTrajet)
				{
					continue;
				}

				// Changing vehicle needs at least 5 minutes between the previous arrival and the
				// next departure, e.g. arriving 10:03 permits a 10:08 departure at the earliest.
				if (acc.Count > 0 && iti.IdTrajet != acc.Last().IdTrajet)
				{
					// Pour garantir un temps minimum entre deux trajets
					if(iti.DateDep < acc.Last().DateArr.AddMinutes(5))
					{
						continue;
					}
				}

				List<Segment> currentItiList = new List<Segment> { iti };
				this.GetItisInIntervalRec(iti.VilleArr, arr, iti.DateArr, to, acc.Concat(currentItiList).ToList());
			}


		}

		/// <summary>
		/// Loads stops from the database only when none are cached, then returns each city once,
		/// sorted with the default string comparer.
		/// </summary>
		public List<String> GetBusStops()
		{
			if (this.BusStops == null || this.BusStops.Count == 0)
			{
				BusStops = ServiceProvider.Instance.Database.GetBusStops(this.planId);
			}

			return this.BusStops.Select(b => b.City).Distinct().OrderBy(str => str).ToList();

		}
	}
}
