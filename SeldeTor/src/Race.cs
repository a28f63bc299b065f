/*
 * Describes one row of the SQLite table Race3, keyed by a string id that the caller supplies. It
 * stores the event, title, infos, start city and time, time zone, and flags for launched,
 * finished, finisher, profile, distance and pace display. Both constructors set color to the same
 * fixed hex string, so a new Race starts with it until the property is written. ToString builds a
 * debug text from the fields and their getters.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Race3")]
    public class Race
    {
        /// <summary>
        /// There is no AutoIncrement, so id must be set before insert. Inserting a second Race with
        /// the same id fails with a constraint error unless InsertOrReplace is used.
        /// </summary>
        [PrimaryKey]
        public string id { get; set; }
        public string evt { get; set; }
        public string title { get; set; }
        public string infos { get; set; }
        public string color { get; set; }
        public string startCity { get; set; }
        /// <summary>
        /// startTime is a DateTime. The integer timeZone is stored beside it, and nothing in this
        /// class applies it to startTime.
        /// </summary>
        public DateTime startTime { get; set; }
        public bool launched { get; set; }
        public bool finished { get; set; }
        public int timeZone { get; set; }
        public bool hasFinisher { get; set; }
        public bool hasProfile { get; set; }
        public bool displayDist { get; set; }
        public bool displayPace { get; set; }

        public Race ()
        {
            // sqlite-net creates loaded rows through this constructor before setting their
            // columns, so the value read from the color column then replaces this default.
            this.color = "#0d0c0c";
        }

        public Race(string pId, string pEvt, string pTitle, string pInfos, string pStartCity, DateTime pStartTime, bool pLaunched, bool pFinished, int pTimeZone, bool pHasFinisher, bool pHasProfile, bool pDist, bool pPace)
        {
            this.id = pId;
            this.evt = pEvt;
            this.title = pTitle;
            this.infos = pInfos;
            this.color = "#0d0c0c";
            this.startCity = pStartCity;
            this.startTime = pStartTime;
            this.launched = pLaunched;
            this.finished = pFinished;
            this.timeZone = pTimeZone;
            this.hasFinisher = pHasFinisher;
            this.hasProfile = pHasProfile;
            this.displayDist = pDist;
            this.displayPace = pPace;
        }

        public string Id {
            get {
                return id;
            }
        }
        public string Evt {
            get {
                return evt;
            }
        }

        public string Title {
            get {
                return title;
            }
        }

        public string Infos {
            get {
                return infos;
            }
        }

        public string Color {
            get {
                return color;
            }
        }

        public DateTime StartTime {
            get {
                return startTime;
            }
        }

        public string StartCity {
            get {
                return startCity;
            }
        }

        public bool Launched {
            get {
                return launched;
            }
        }

        public bool Finished {
            get {
                return finished;
            }
        }

        public int TimeZone {
            get {
                return timeZone;
            }
        }

        public bool HasFinisher {
            get {
                return hasFinisher;
            }
        }

        public bool HasProfile {
            get {
                return hasProfile;
            }
        }

        override
        public string ToString()
        {
            // Each value appears twice, once from the field and once from its getter, and both
            // return the same thing. color, timeZone, hasFinisher, hasProfile, displayDist and
            // displayPace are not printed.
            return String.Format("[Race: id={0}, evt={1}, title={2}, infos={3}, startCity={4}, startTime={5}, launched={6}, finished={7}, Id={8}, Evt={9}, Title={10}, Infos={11}, StartTime={12}, Launched={13}, Finished={14}]", id, evt, title, infos, startCity, startTime, launched, finished, Id, this.Evt, Title, Infos, StartTime, Launched, Finished);
        }
    }
}
