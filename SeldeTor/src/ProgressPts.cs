/*
 * Describes one row of the SQLite table ProgressPts, which gives an integer idPt a name within an
 * evt and race. evt and race are indexed; idPt is not.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("ProgressPts")]
    public class ProgressPts
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        public int idPt { get; set; }
        public string name { get; set; }


        public ProgressPts ()
        {
        }

        /// <summary>
        /// Sets every column except the key, which SQLite assigns on insert.
        /// </summary>
        public ProgressPts(string pEvt, string pRace, int pIdPt, string pName)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.idPt = pIdPt;
            this.name = pName;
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

        public int IdPt {
            get {
                return idPt;
            }
        }

        public string Name {
            get {
                return name;
            }
        }
    }
}
