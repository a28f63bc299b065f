/*
 * Describes one row of the SQLite table Stats. For an evt and race it keeps raceName and six
 * integer counters: nbp, nbpf, nbf, nbff, nba and nbi. The nine-argument constructor sets all of
 * them, and the read-only getters return them unchanged.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Stats")]
    public class Stats
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        /// <summary>
        /// evt and race have separate non-unique indexes. Storing figures for the same evt and race
        /// twice leaves two rows rather than updating one, and a query for that pair then returns
        /// both.
        /// </summary>
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        public string raceName { get; set; }
        public int nbp { get; set; }
        public int nbpf { get; set; }
        public int nbf { get; set; }
        public int nbff { get; set; }
        public int nba { get; set; }
        public int nbi { get; set; }

        public Stats ()
        {
        }

        /// <summary>
        /// The six counters follow raceName in column order. They are all ints, so a swapped pair
        /// of arguments compiles without complaint and stores each count in the other column.
        /// </summary>
        public Stats(string pEvt, string pRace, string pRaceName, int pNbp, int pNbpf, int pNbf, int pNbff, int pNba, int pNbi)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.raceName = pRaceName;
            this.nbp = pNbp;
            this.nbpf = pNbpf;
            this.nbf = pNbf;
            this.nbff = pNbff;
            this.nba = pNba;
            this.nbi = pNbi;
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

        public string RaceName {
            get {
                return raceName;
            }
        }

        public int Nbp {
            get {
                return nbp;
            }
        }

        public int Nbpf {
            get {
                return nbpf;
            }
        }

        public int Nbf {
            get {
                return nbf;
            }
        }

        public int Nbff {
            get {
                return nbff;
            }
        }

        public int Nba {
            get {
                return nba;
            }
        }

        public int Nbi {
            get {
                return nbi;
            }
        }
    }
}
