/*
 * Describes one row of the SQLite table Leader, indexed on type, race and evt. It holds per-person
 * fields for doss, clt, names, cat, country, the last and next point with their time and day, tps,
 * finish and teamName. The 18-argument constructor sets every column but the key, and the
 * 17-argument one sets all but teamName. The 7-argument one sets only race, evt, doss, clt, the
 * names and cat, and the 2-argument one sets only type and firstName. Fields a constructor skips
 * stay null for strings and 0 for ints when the row is stored.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Leader")]
    public class Leader
    {
        /// <summary>
        /// SQLite fills this on insert; no constructor sets it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        /// <summary>
        /// These are separate non-unique indexes. Queries filtering on any one of type, race or evt
        /// can use them, but duplicate rows are accepted.
        /// </summary>
        [Indexed()]
        public string type { get; set; }
        [Indexed()]
        public string race { get; set; }
        [Indexed()]
        public string evt { get; set; }
        public int doss { get; set; }
        public int clt { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string cat { get; set; }
        public string country { get; set; }
        public string lastPt { get; set; }
        public string lastTime { get; set; }
        public int lastDay { get; set; }
        public string nextPt { get; set; }
        public string nextTime { get; set; }
        public int nextDay { get; set; }
        public string tps { get; set; }
        public int finish { get; set; }
        public string teamName { get; set; }

        public Leader ()
        {
        }

        /// <summary>
        /// This constructor starts with race, while the longer ones start with type, then race,
        /// then evt. All of these are strings, so a call that mixes up the two orders compiles and
        /// shifts each value into the wrong column. type is left null here.
        /// </summary>
        public Leader(string pRace, string pEvt, int pDoss, int pClt, string pLastName, string pFirstName, string pCat)
        {
            this.race = pRace;
            this.evt = pEvt;
            this.doss = pDoss;
            this.clt = pClt;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
        }

        /// <summary>
        /// Identical to the 17-argument constructor except that it also stores pTeamName. The
        /// overload is chosen by argument count, so dropping the last argument leaves teamName null
        /// without any error.
        /// </summary>
        public Leader(string pType, string pRace, string pEvt, int pDoss, int pClt, string pLastName, string pFirstName, string pCat, string pCountry, string pLastPt, string pLastTime, int pLastDay, string pNextPt, string pNextTime, int pNextDay, string pTps, int pFinish, string pTeamName)
        {
            this.type = pType;
            this.race = pRace;
            this.evt = pEvt;
            this.race = pRace;
            this.doss = pDoss;
            this.clt = pClt;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.country = pCountry;
            this.lastPt = pLastPt;
            this.lastTime = pLastTime;
            this.lastDay = pLastDay;
            this.nextPt = pNextPt;
            this.nextTime = pNextTime;
            this.nextDay = pNextDay;
            this.tps = pTps;
            this.finish = pFinish;
            this.teamName = pTeamName;
        }

        public Leader(string pType, string pRace, string pEvt, int pDoss, int pClt, string pLastName, string pFirstName, string pCat, string pCountry, string pLastPt, string pLastTime, int pLastDay, string pNextPt, string pNextTime, int pNextDay, string pTps, int pFinish)
        {
            this.type = pType;
            this.race = pRace;
            this.evt = pEvt;
            this.race = pRace;
            this.doss = pDoss;
            this.clt = pClt;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.country = pCountry;
            this.lastPt = pLastPt;
            this.lastTime = pLastTime;
            this.lastDay = pLastDay;
            this.nextPt = pNextPt;
            this.nextTime = pNextTime;
            this.nextDay = pNextDay;
            this.tps = pTps;
            this.finish = pFinish;
        }

        /// <summary>
        /// Every other column stays at its default: null for the strings, and 0 for doss, clt,
        /// lastDay, nextDay and finish.
        /// </summary>
        public Leader(string pType, string pFirstName)
        {
            this.type = pType;
            this.firstName = pFirstName;
        }

        public string Type {
            get {
                return type;
            }
        }

        public string Race {
            get {
                return race;
            }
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

        public int Clt {
            get {
                return clt;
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

        public string Cat {
            get {
                return cat;
            }
        }

        public string Country {
            get {
                return country;
            }
        }

        public string LastPt {
            get {
                return lastPt;
            }
        }

        public string LastTime {
            get {
                return lastTime;
            }
        }

        public int LastDay {
            get {
                return lastDay;
            }
        }
        public string NextPt {
            get {
                return nextPt;
            }
        }

        public string NextTime {
            get {
                return nextTime;
            }
        }

        public int NextDay {
            get {
                return nextDay;
            }
        }

        public string Tps {
            get {
                return tps;
            }
        }

        public int Finish {
            get {
                return finish;
            }
        }

        public string TeamName {
            get {
                return teamName;
            }
        }
    }
}
