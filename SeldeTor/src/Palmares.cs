/*
 * Describes one row of the SQLite table Palmares, indexed separately on evt and doss, with the
 * result values evtPalm, clt, cltSex, tps, race, year and km. The nine-argument constructor leaves
 * cote, firstName and lastName null, and the twelve-argument one adds those three at the end.
 * Reading rows back goes through the empty constructor.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Palmares")]
    public class Palmares
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        /// <summary>
        /// doss is an int index here, so a query must pass an int. The index does not make evt and
        /// doss unique together, so one evt and doss pair can hold many rows.
        /// </summary>
        [Indexed()]
        public int doss { get; set; }
        public string evtPalm { get; set; }
        public int clt { get; set; }
        public int cltSex { get; set; }
        public string tps { get; set; }
        public string race { get; set; }
        public int year { get; set; }
        public int km { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        /// <summary>
        /// cote is a string in this table, while ItraFav stores a column of the same name as an
        /// int, so copying between the two needs a conversion.
        /// </summary>
        public string cote {get; set;}

        public Palmares ()
        {
        }

        public Palmares(string pEvt, int pDoss, string pEvtPalm, int pClt, int pCltSex, string pTps, string pRace, int pYear, int pKm)
        {
            this.evt = pEvt;
            this.doss = pDoss;
            this.evtPalm = pEvtPalm;
            this.clt = pClt;
            this.cltSex = pCltSex;
            this.tps = pTps;
            this.race = pRace;
            this.year = pYear;
            this.km = pKm;
        }

        /// <summary>
        /// The first nine arguments match the shorter constructor in the same order. Extending a
        /// call to this one only means appending pCote, pFirstName and pLastName.
        /// </summary>
        public Palmares(string pEvt, int pDoss, string pEvtPalm, int pClt, int pCltSex, string pTps, string pRace, int pYear, int pKm, string pCote, string pFirstName, string pLastName)
        {
            this.evt = pEvt;
            this.doss = pDoss;
            this.evtPalm = pEvtPalm;
            this.clt = pClt;
            this.cltSex = pCltSex;
            this.tps = pTps;
            this.race = pRace;
            this.year = pYear;
            this.km = pKm;
            this.cote = pCote;
            this.firstName = pFirstName;
            this.lastName = pLastName;
        }

        public string Evt {
            get {
                return evt;
            }
        }
        public int Doss {
            get {
                return doss;
            }
        }

        public string EvtPalm {
            get {
                return evtPalm;
            }
        }

        public int Clt {
            get {
                return clt;
            }
        }

        public int CltSex {
            get {
                return cltSex;
            }
        }

        public string Tps {
            get {
                return tps;
            }
        }

        public string Race {
            get {
                return race;
            }
        }

        public int Year {
            get {
                return year;
            }
        }

        public int Km {
            get {
                return km;
            }
        }

        public string Cote {
            get {
                return cote;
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
    }
}
