/*
 * SQLite row for one stop of a transport plan, keyed by Id. EvtManager.GetBusStops fills these
 * from the server, and TransportManager lists their distinct City values.
 */
using System;
using SQLite;

namespace SeldeTor
{
	[Table("BusStop")]
	public class BusStop
	{
		public String PlanTransportId { get; set; }
		[PrimaryKey]
		public String Id { get; set; }
		public String Name { get; set; }
		public String City { get; set; }
		public double Lat { get; set; }
		public double Lng { get; set; }
		/// <summary>
		/// Null when the server entry had no points field; otherwise it holds that field's raw JSON
		/// text.
		/// </summary>
		public String PtIds { get; set; }

		public BusStop() { }

		public BusStop( String pPlanId, String pId, String pName, String pCity, double pLat, double pLng, String pPtIds = null)
		{
			PlanTransportId = pPlanId;
			Id = pId;
			Name = pName;
			City = pCity;
			Lat = pLat;
			Lng = pLng;
			PtIds = pPtIds;
		}
	}
}
