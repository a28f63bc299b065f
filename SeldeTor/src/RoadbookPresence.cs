/*
 * Defines a row of the SQLite table Roadbook2. Each row records arrival and departure times at one
 * point of a race, for an event and year, under a composite string key.
 */
using System;
using SQLite;

namespace SeldeTor
{
	[Table("Roadbook2")]
	public class RoadbookPresence
	{
		[PrimaryKey]
		public string Id { get; set;}

		public string EvtId { get; set; }

		public int Year { get; set; }

		public int PtId { get; set; }

		public string RaceId { get; set; }

		public DateTime ArrivalTime { get; set;}

		public DateTime DepartureTime { get; set; }


		public RoadbookPresence (string pEvtId, int pYear, int pPtId, string pRaceId, DateTime pArrivaltime, DateTime pDepartureTime)
		{
			this.EvtId = pEvtId;
			this.PtId = pPtId;
			this.RaceId = pRaceId;
			this.ArrivalTime = pArrivaltime;
			this.DepartureTime = pDepartureTime;
			this.Year = pYear;
			// The key joins event, race, point and year with underscores. For example, event "E",
			// race "R", point 3 and year 1 give "E_R_3_1", which ToString also returns.
			this.Id = pEvtId + "_" + pRaceId + "_" + pPtId.ToString() + "_" + pYear.ToString();
		}

		public RoadbookPresence () {}

		public override string ToString ()
		{
			return Id;
		}
	}
}
