/*
 * Describes one row of the SQLite table ProgressLinePt, with evt, race and doss indexed. Each row
 * pairs one integer idPt with a day and a time string. The six-argument constructor fills every
 * column but the key.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("ProgressLinePt")]
    public class ProgressLinePt
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        [Indexed()]
        public int doss { get; set; }
        /// <summary>
        /// idPt is an int here, while Point.idPt is a string, so matching rows across the two
        /// tables needs a conversion on one side.
        /// </summary>
        public int idPt { get; set; }
        public int day { get; set; }
        public string time { get; set; }


        public ProgressLinePt ()
        {
        }

        /// <summary>
        /// The day argument is named mDay but is stored in day like the other columns.
        /// </summary>
        public ProgressLinePt(string pEvt, string pRace, int pDoss, int pIdPt, int mDay, string pTime)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.doss = pDoss;
            this.idPt = pIdPt;
            this.day = mDay;
            this.time = pTime;
        }

        public string Evt {
            get {
                return evt;
            }
        }

        public string Race {
            get {
                return race;
            }
        }

        public int Doss {
            get {
                return doss;
            }
        }

        public int IdPt {
            get {
                return idPt;
            }
        }

        public int Day {
            get {
                return day;
            }
        }

        public string Time {
            get {
                return time;
            }
        }
    }
}
