/*
 * Describes one row of the SQLite table Runner4, holding a person's race, names, category, club,
 * country, city, three integer ranks, state, teamName, pena and a video flag. The class has no
 * primary key, so sqlite-net's Update and Delete by object, which locate rows by primary key,
 * cannot be used with it. Five constructors cover different subsets of columns, from evt and doss
 * alone up to the full nineteen-argument form, and anything a constructor skips keeps its default.
 * ToString dumps most fields and their getters for debugging.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    /// <summary>
    /// Table "Runner4" keyed by evt and doss together, so each event keeps its own runner for a
    /// bib number and a later write replaces only that event's row.
    /// </summary>
    [Table("Runner4")]
    public class Runner
    {
        public string query { get; set; }
        /// <summary>
        /// Giving both columns the same index Name joins them into one composite index, with Order
        /// placing evt first and doss second. Unique makes a plain Insert with an evt and doss pair
        /// that already exists fail with a constraint error.
        /// </summary>
        [Indexed(Name = "RunnerEvtDoss", Order = 1, Unique = true)]
        public string evt { get; set; }
        [Indexed(Name = "RunnerEvtDoss", Order = 2, Unique = true)]
        public int doss { get; set; }
        /// <summary>
        /// race and raceId are plain strings with no index, so a lookup by raceId scans the table.
        /// </summary>
        public string race { get; set; }
        public string raceId { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string cat { get; set; }
        public string desCat { get; set; }
        public string club { get; set; }
        public string country { get; set; }
        public string city { get; set; }
        public int clt { get; set; }
        public int cltCat { get; set; }
        public int cltSex { get; set; }
        public string state { get; set; }
        public string teamName { get; set; }
        public int pena { get; set; }
        public bool hasVideos { get; set; }

        public Runner()
        {
        }

        /// <summary>
        /// Builds a row holding only its key columns. Every other string is null except query,
        /// every number is 0, and hasVideos is false.
        /// </summary>
        public Runner(string pEvt, int pDoss)
        {
            // Stores the four-letter text "null", not a null reference, so a test for query ==
            // null does not match these rows.
            this.query= "null";
            this.evt = pEvt;
            this.doss = pDoss;
        }

        /// <summary>
        /// Here pTeamName comes just before pCity. The eighteen-argument overload below drops
        /// pTeamName, so the string in twelfth place becomes city there instead of teamName.
        /// </summary>
        public Runner(string pQuery, string pEvt, int pDoss, string pRace, string pRaceId, string pLastName, string pFirstName, string pCat, string pDesCat, string pClub, string pCountry, string pTeamName, string pCity, int pClt, int pCltCat, int pCltSex, string pState, int pPena, bool pHasVideos)
        {
            this.query = pQuery;
            this.evt = pEvt;
            this.doss = pDoss;
            this.race = pRace;
            this.raceId = pRaceId;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.desCat = pDesCat;
            this.club = pClub;
            this.country = pCountry;
            this.teamName = pTeamName;
            this.city = pCity;
            this.clt = pClt;
            this.cltCat = pCltCat;
            this.cltSex = pCltSex;
            this.state = pState;
            this.pena = pPena;
            this.hasVideos = pHasVideos;
        }

        /// <summary>
        /// Same as the ten-argument constructor plus pTeamName at the end. desCat, city, state, the
        /// three ranks, pena and hasVideos stay at their defaults.
        /// </summary>
        public Runner(string pQuery, string pEvt, int pDoss, string pRace, string pRaceId, string pLastName, string pFirstName, string pCat, string pClub, string pCountry, string pTeamName)
        {
            this.query = pQuery;
            this.evt = pEvt;
            this.doss = pDoss;
            this.race = pRace;
            this.raceId = pRaceId;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.club = pClub;
            this.country = pCountry;
            this.teamName = pTeamName;
        }

        public Runner(string pQuery, string pEvt, int pDoss, string pRace, string pRaceId, string pLastName, string pFirstName, string pCat, string pDesCat, string pClub, string pCountry, string pCity, int pClt, int pCltCat, int pCltSex, string pState, int pPena, bool pHasVideos)
        {
            this.query = pQuery;
            this.evt = pEvt;
            this.doss = pDoss;
            this.race = pRace;
            this.raceId = pRaceId;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.desCat = pDesCat;
            this.club = pClub;
            this.country = pCountry;
            this.city = pCity;
            this.clt = pClt;
            this.cltCat = pCltCat;
            this.cltSex = pCltSex;
            this.state = pState;
            this.pena = pPena;
            this.hasVideos = pHasVideos;
        }

        /// <summary>
        /// Sets only the query, key, race and naming columns. teamName, desCat, city and state stay
        /// null, clt, cltCat, cltSex and pena stay 0, and hasVideos stays false.
        /// </summary>
        public Runner(string pQuery, string pEvt, int pDoss, string pRace, string pRaceId, string pLastName, string pFirstName, string pCat, string pClub, string pCountry)
        {
            this.query = pQuery;
            this.evt = pEvt;
            this.doss = pDoss;
            this.race = pRace;
            this.raceId = pRaceId;
            this.lastName = pLastName;
            this.firstName = pFirstName;
            this.cat = pCat;
            this.club = pClub;
            this.country = pCountry;
        }

        public int Doss {
            get {
                return doss;
            }
        }

        public string Race {
            get {
                return race;
            }
        }

        public string RaceId {
            get {
                return raceId;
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

        public string DesCat {
            get {
                return desCat;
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

        public string City {
            get {
                return city;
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

        public string State {
            get {
                return state;
            }
        }

        public string TeamName {
            get {
                return teamName;
            }
        }

        public int Pena {
            get {
                return pena;
            }
        }

        override
        public string ToString()
        {
            // cltSex and hasVideos are left out. Every other value appears twice, once as the
            // field and once through its getter.
            return String.Format("[Runner: query={0}, evt={1}, doss={2}, race={3}, raceId={4}, lastName={5}, firstName={6}, cat={7}, desCat={8}, club={9}, country={10}, city={11}, clt={12}, cltCat={13}, state={14}, teamName={15}, pena={16}, Doss={17}, Race={18}, RaceId={19}, LastName={20}, FirstName={21}, Cat={22}, DesCat={23}, Club={24}, Country={25}, City={26}, Clt={27}, CltCat={28}, State={29}, TeamName={30}, Pena={31}]", query, evt, doss, race, raceId, lastName, firstName, cat, desCat, club, country, city, clt, cltCat, state, teamName, pena, Doss, Race, RaceId, LastName, FirstName, Cat, DesCat, Club, Country, City, Clt, CltCat, State, TeamName, Pena);
        }
    }
}
