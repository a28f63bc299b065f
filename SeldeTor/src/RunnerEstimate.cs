/*
 * SQLite row for one predicted passage time of a runner at a point, identified by bib, race and
 * point id. RunnerPrevisionManager creates these and stores them in bulk.
 */
using System;
using SQLite;

namespace SeldeTor
{
    [Table("RunnerEstimate2")]
	public class RunnerEstimate
	{
		[PrimaryKey,AutoIncrement]
		public int Id { get; set; }
		public string Bib { get; set; }
		public String IdCourse { get; set; }
		public string EvtId { get; set; }
		public int IdPt { get; set; }
		public string Src { get; set; }
        /// <summary>
        /// Holds the server's text as given for source RT; otherwise it holds a DateTime formatted
        /// with the current culture.
        /// </summary>
        public string Time { get; set; }
        public DateTime UpdateTime { get; set; }

        public RunnerEstimate(string pBib, string pEvtId, string pIdCourse, int pIdPt, string pSrc, string pTime)
		{
			Bib = pBib;
			EvtId = pEvtId;
			IdCourse = pIdCourse;
			IdPt = pIdPt;
			Src = pSrc;
            Time = pTime;
            // Records the local time at which the object was built, not the time of the estimate.
            UpdateTime = DateTime.Now;
        }

        public RunnerEstimate() { }



        public override string ToString()
        {
			return "{" + "bib : " + Bib + ", evtid : " + EvtId + ", idcourse : " + IdCourse + ", idpt : " + IdPt.ToString() + ", src : " + Src + ", time : " + Time + "}";
		}
	}
}
