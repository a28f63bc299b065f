/*
 * Describes one row of the SQLite table ResultLt, indexed separately on type, evt and race. It
 * holds a person's doss, names, teamName, cat, tps, club, country, and two integer ranks, clt and
 * cltCat. The two constructors differ only in teamName: the thirteen-argument one stores it, and
 * the twelve-argument one leaves it null.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("ResultLt")]
    public class ResultLt
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        /// <summary>
        /// The three indexes are independent and non-unique, so the same doss can be stored many
        /// times for one type, evt and race.
        /// </summary>
        [Indexed()]
        public string type { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        public int doss { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string teamName { get; set; }
        public string cat { get; set; }
        public string tps { get; set; }
        public string club { get; set; }
        public string country { get; set; }
        public int clt { get; set; }
        public int cltCat { get; set; }

        public ResultLt ()
        {
        }

        /// <summary>
        /// The seventh argument is pTeamName here but pCat in the twelve-argument overload, and
        /// every later string shifts by one. Both overloads are chosen by argument count, so a
        /// twelve-value call meant for this one stores its seventh value as cat, its eighth as tps,
        /// and so on, with no compile error.
        /// </summary>
        public ResultLt(string pType, string pEvt, string pRace, int pDoss, string pLastName, string pFirstName, string pTeamName, string pCat, string pTps, string pClub, string pCountry, int pClt, int pCltCat)
        {
            this.type = pType;
            this.evt = pEvt;
            this.race = pRace;
            this.doss = pDoss;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.teamName = pTeamName;
            this.cat = pCat;
            this.tps = pTps;
            this.club = pClub;
            this.country = pCountry;
            this.clt = pClt;
            this.cltCat = pCltCat;
        }

        public ResultLt(string pType, string pEvt, string pRace, int pDoss, string pLastName, string pFirstName, string pCat, string pTps, string pClub, string pCountry, int pClt, int pCltCat)
        {
            this.type = pType;
            this.evt = pEvt;
            this.race = pRace;
            this.doss = pDoss;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.tps = pTps;
            this.club = pClub;
            this.country = pCountry;
            this.clt = pClt;
            this.cltCat = pCltCat;
        }

        public string Type {
            get {
                return type;
            }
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

        public string LastName {
            get {
                return lastName;
            }
        }

        public string FirstName {
            get {
                return firstName;
            }
        }

        public string TeamName {
            get {
                return teamName;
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

        public string Club {
            get {
                return club;
            }
        }

        public string Country {
            get {
                return country;
            }
        }

        public int Clt {
            get {
                return clt;
            }
        }

        public int CltCat {
            get {
                return cltCat;
            }
        }
    }
}
