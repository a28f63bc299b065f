/*
 * SQLite row for one point of an event course, filled by EvtManager.GetEvtPoints from the server's
 * pts list. Rows get their own auto-increment Id, so the server's point id is kept separately in
 * IdPt, and several rows can share an IdPt across events, years or races. ToString writes every
 * field except the row Id on one line.
 */
using System;
using SQLite;

namespace SeldeTor
{
    [Table("EvtPoint4")]
	public class EvtPoint
	{
		[PrimaryKey,AutoIncrement]
		public int Id { get; set; }
		public int IdPt { get; set; }
		public String EvtId { get; set; }
		public int Year { get; set; }
		public String Name { get; set; }
		public double Lat { get; set; }
		public double Lon { get; set; }
		public String RaceId { get; set; }
        public String RaceTitle { get; set; }
		/// <summary>
		/// Null when the server entry had no services field; Barriere is likewise null when
		/// barriere is absent.
		/// </summary>
		public String Services { get; set; }
		public String Barriere { get; set; }
		public int MeetPoint { get; set; }
		public double DistTot { get; set; }
		public double DenivTot { get; set; }
		/// <summary>
		/// Set to -1 when the server entry had no assistance field.
		/// </summary>
		public int Assistance { get; set; }
        /// <summary>
        /// Null when the server entry had no access field.
        /// </summary>
        public String Access { get; set; }

        public EvtPoint() { }

        public EvtPoint(int pIdPt, string pEvtId, int pYear, string pName, double pLat, double pLon, string pIdCourse, string pRaceTitle, string pServices, string pBarriere, int pMeetpoint, double pDistTot, double pDenivTot, int pAssistance, String pAccess)
		{
			IdPt = pIdPt;
			EvtId = pEvtId;
			Year = pYear;
			Name = pName;
			Lat = pLat;
			Lon = pLon;
			RaceId = pIdCourse;
            RaceTitle = pRaceTitle;
			Services = pServices;
			Barriere = pBarriere;
			MeetPoint = pMeetpoint;
			DistTot = pDistTot;
			DenivTot = pDenivTot;
			Assistance = pAssistance;
            Access = pAccess;
		}

        public override string ToString()
        {
            String res = "{ ";

            res = res + " idPt : " + IdPt.ToString();
            res = res + " evt : " + EvtId;
            res = res + ", year : " + Year.ToString();
            res = res + ", name : " + Name;
            res = res + ", idCourse : " + RaceId;
            res = res + ", race title : " + RaceTitle;
            res = res + ", lat/lon : " + Lat.ToString() + "/" + Lon.ToString();
            res = res + ", services : " + Services;
            res = res + ", barriere : " + Barriere;
            res = res + ", meetpoint : " + MeetPoint.ToString();
            res = res + ", dist : " + DistTot.ToString();
            res = res + ", deniv : " + DenivTot.ToString();
            res = res + ", assistance : " + Assistance.ToString();
            res = res + ", access : " + Access;

            res = res + " }";
            return res;
        }
    }
}
