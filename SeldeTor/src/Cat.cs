/*
 * Describes one row of the SQLite table Cat for sqlite-net. The lowercase auto-properties are the
 * stored columns, and the PascalCase getters only hand back the same values. An instance is either
 * filled through the four-argument constructor before insert, or created empty and filled by
 * sqlite-net when rows are read.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Cat")]
    public class Cat
    {
        /// <summary>
        /// Both constructors leave this at 0. SQLite assigns the value on insert, and sqlite-net
        /// copies it back into the object.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        /// <summary>
        /// idCat, race and evt each get their own non-unique index, so duplicates of any of them,
        /// or of all three together, are stored without error.
        /// </summary>
        [Indexed()]
        public string idCat { get; set; }
        public string name { get; set; }
        [Indexed()]
        public string race { get; set; }
        [Indexed()]
        public string evt { get; set; }

        public Cat ()
        {
        }

        public Cat(string pIdCat, string pName, string pRace, string pEvt)
        {
            this.idCat = pIdCat;
            this.name = pName;
            this.race = pRace;
            this.evt = pEvt;
        }


        public string IdCat {
            get {
                return idCat;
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
