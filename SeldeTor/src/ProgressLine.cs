/*
 * Maps one runner line of a progress view onto a SQLite row through sqlite-net attributes. The
 * lowercase properties are the columns, and the capitalized read-only getters return the same
 * values. The seven-argument constructor fills every stored column except id, and PtList is held
 * only in memory.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    /// <summary>
    /// One runner line of a progress view; query is indexed, so rows can be fetched by the query
    /// that produced them.
    /// </summary>
    [Table("ProgressLine")]
    public class ProgressLine
    {
        /// <summary>
        /// id stays 0 until the row is inserted, when SQLite assigns the next key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public string race { get; set; }
        [Indexed()]
        public string cat { get; set; }
        /// <summary>
        /// doss is indexed alongside evt, race and cat.
        /// </summary>
        [Indexed()]
        public int doss { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        [Indexed()]
        public string query { get; set; }
        /// <summary>
        /// Ignore keeps the point array out of the table, so rows read back leave it null and it
        /// must be filled separately.
        /// </summary>
        [Ignore]
        public ProgressLinePt[] PtList { get; set; }

        /// <summary>
        /// sqlite-net uses this parameterless constructor to create instances when reading rows.
        /// </summary>
        public ProgressLine ()
        {
        }

        /// <summary>
        /// Copies each argument into its column as given, with no null checks.
        /// </summary>
        public ProgressLine(string pEvt, string pRace, string pCat, int pDoss, string pFirstName, string pLastName, string pQuery)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.cat = pCat;
            this.doss = pDoss;
            this.firstName = pFirstName;
            this.lastName = pLastName;
            this.query = pQuery;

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

        public string Cat {
            get {
                return cat;
            }
        }

        public int Doss {
            get {
                return doss;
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

        public string Query {
            get {
                return query;
            }
        }
    }
}
