/*
 * SQLite row for one leg of a transport plan, from a departure stop to an arrival stop with their
 * times. TransportManager searches the Courses text for a race id. It uses IdLigne and IdTrajet to
 * decide whether consecutive legs are a change of vehicle.
 */
using System;
using SQLite;


namespace SeldeTor
{
	[Table("Segment")]
	public class Segment
	{

		public String PlanTransportId { get; set; }
		public String IdLigne { get; set; }
		public String IdTrajet { get; set; }
		public String DepId { get; set; }
		public String ArrId { get; set; }
		public String VilleDep { get; set; }
		public String VilleArr { get; set; }
		public DateTime DateDep { get; set; }
		public DateTime DateArr { get; set; }
		public String Courses {get; set;}
		public int Resa { get; set; }

		public Segment()
		{

		}

		public Segment(String pId, String pIdLigne, String pIdTrajet, String pDepId, String pArrId, String pVilleDep, String pVilleArr, DateTime pDateDep, DateTime pDateArr, String pCourses, int pResa)
		{
			PlanTransportId = pId;
			IdLigne = pIdLigne;
			IdTrajet = pIdTrajet;
			DepId = pDepId;
			ArrId = pArrId;
			VilleDep= pVilleDep;
			VilleArr = pVilleArr;
			DateDep = pDateDep;
			DateArr = pDateArr;
			Courses = pCourses;
			Resa = pResa;
		}




		/// <summary>
		/// Shows the stop ids, not the city names.
		/// </summary>
		public override string ToString() => DepId + " -> " + ArrId;

	}
}
