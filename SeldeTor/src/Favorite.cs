/*
 * Defines a row of the SQLite table Favorite. Each row links a user identifier to a bib number in
 * an event and year, with an auto-incremented key and the time it was added.
 */
using System;
using SQLite;

namespace SeldeTor
{
	[Table("Favorite")]
	public class Favorite
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}

		public string IdUser { get; set; }

		public string EvtId { get; set; }

		public string Year { get; set; }

		public int Bib { get; set;}

        // Date of insert in favorite table
        public DateTime AddingDate { get; set; }

        public Favorite()
		{}

        public Favorite (string pIdUser, string pEvtId, string pYear, int pBib)
		{
            this.IdUser = pIdUser;
            this.EvtId = pEvtId;
            this.Year = pYear;
            this.Bib = pBib;
            // Stamped with local time, not UTC, and only by this constructor.
            this.AddingDate = DateTime.Now;
		}
	}
}
