/*
 * Describes one row of the SQLite table StatsDetails, which stores a count nb under a type and
 * name for an evt and race. Nothing limits how many type and name pairs one evt and race can hold,
 * or prevents the same pair from appearing twice.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("StatsDetails")]
    public class StatsDetails
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string evt { get; set; }
        /// <summary>
        /// Only evt and race are indexed; type and name have no index.
        /// </summary>
        [Indexed()]
        public string race { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public int nb { get; set; }

        public StatsDetails ()
        {
        }

        /// <summary>
        /// Sets every column except the key, which SQLite assigns on insert.
        /// </summary>
        public StatsDetails(string pEvt, string pRace, string pType, string pName, int pNb)
        {
            this.evt = pEvt;
            this.race = pRace;
            this.type = pType;
            this.name = pName;
            this.nb = pNb;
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

        public string Name {
            get {
                return name;
            }
        }

        public int Nb {
            get {
                return nb;
            }
        }
    }
}
