/*
 * Has the same row shape as Cat but is stored in the SQLite table Country. idCountry, name, race
 * and evt come in through the four-argument constructor, and the integer key comes from SQLite on
 * insert.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Country")]
    public class Country
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string idCountry { get; set; }
        public string name { get; set; }
        [Indexed()]
        public string race { get; set; }
        [Indexed()]
        public string evt { get; set; }
        
        /// <summary>
        /// sqlite-net builds each row read back from the table through this parameterless
        /// constructor, then sets each column property.
        /// </summary>
        public Country ()
        {
        }

        public Country(string pIdCountry, string pName, string pRace, string pEvt)
        {
            this.idCountry = pIdCountry;
            this.name = pName;
            this.race = pRace;
            this.evt = pEvt;
        }

        public string IdCountry {
            get {
                return idCountry;
            }
        }

        public string Name {
            get {
                return name;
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
    }
}
