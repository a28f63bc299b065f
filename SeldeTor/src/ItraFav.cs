/*
 * Describes one row of the SQLite table ItraFav, with evt, race and type indexed for lookups. The
 * remaining per-person values are kept as ints (doss, clt, cote) or as strings. Rows are filled
 * through the thirteen-argument constructor, which sets every column but the key, and read back
 * through the empty constructor.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("ItraFav")]
    public class ItraFav
    {
        /// <summary>
        /// Assigned by SQLite on insert; the constructors leave it at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        /// <summary>
        /// The three indexes are separate and non-unique, so nothing stops two rows from having the
        /// same evt, race, type and doss.
        /// </summary>
        [Indexed()]
        public string type { get; set; }
        public int doss { get; set; }
        public int clt { get; set; }
        public int cote { get; set; }
        public string state { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string country { get; set; }
        public string cat { get; set; }
        public string tps { get; set; }
        public string lastPt { get; set; }

        public ItraFav ()
        {
        }

        /// <summary>
        /// Arguments follow column order after the key. pDoss, pClt and pCote are three ints in a
        /// row, and the last six are strings in a row, so swapping two of them, for example
        /// pFirstName and pLastName, compiles without complaint and stores each value in the other
        /// column.
        /// </summary>
        public ItraFav(string pEvt, string pRace, string pType, int pDoss, int pClt, int pCote, string pState, string pFirstName, string pLastName, string pCountry, string pCat, string pTps, string pLastPt)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.type = pType;
            this.doss = pDoss;
            this.clt = pClt;
            this.cote = pCote;
            this.state = pState;
            this.firstName = pFirstName;
            this.lastName = pLastName;
            this.country = pCountry;
            this.cat = pCat;
            this.tps = pTps;
            this.lastPt = pLastPt;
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

        public string Type {
            get {
                return type;
            }
        }

        public int Doss {
            get {
                return doss;
            }
        }

        public int Clt {
            get {
                return clt;
            }
        }

        public int Cote {
            get {
                return cote;
            }
        }

        public string State {
            get {
                return state;
            }
        }

        public string FirstName {
            get {
                return firstName;
            }
        }

        public string LastName {
            get {
                return lastName;
            }
        }

        public string Country {
            get {
                return country;
            }
        }

        public string Cat {
            get {
                return cat;
            }
        }

        public string Tps {
            get {
                return tps;
            }
        }

        public string LastPt {
            get {
                return lastPt;
            }
        }
    }
}
