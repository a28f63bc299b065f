/*
 * Holds rows of the SQLite table EvtUpdated, and EvtTab wraps an array of them for indexed access.
 * Evt keeps four strings plus the integer key numId, which SQLite assigns on insert; EvtTab only
 * reads the array it was given.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("EvtUpdated")]
    public class Evt
    {
        /// <summary>
        /// The key here is numId rather than id. evtId has no index and no uniqueness, so the same
        /// evtId can appear in several rows.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int numId { get; set; }
        public string evtId { get; set; }
        public string evtName { get; set; }
        public string url { get; set; }
        public string date { get; set; }

        public Evt ()
        {
        }

        public Evt(string pEvtId, string pEvtName, string pUrl, string pDate)
        {
            this.evtId = pEvtId;
            this.evtName = pEvtName;
            this.url = pUrl;
            this.date = pDate;
        }
        public string EvtId {
            get {
                return evtId;
            }
        }

        public string EvtName {
            get {
                return evtName;
            }
        }

        public string Url {
            get {
                return url;
            }
        }

        public string Date {
            get {
                return date;
            }
        }

        override
        public string ToString()
        {
            // numId is not part of this text.
            return String.Format("[Evt: evtId={0}, evtName={1}, descr={2}, year={3}]", evtId, evtName, url, date);
        }
    }

    public class EvtTab
    {
        /// <summary>
        /// Holds the caller's array itself, not a copy, so later changes to that array show through
        /// the indexer and NumEvts.
        /// </summary>
        Evt[] mEvts;

        public EvtTab(Evt[] mEvts)
        {
            this.mEvts = mEvts;
        }

        public Evt this[int i]
        {
            get
            {
                // There is no bounds check of its own. An i outside 0 to NumEvts-1 throws
                // IndexOutOfRangeException, and a null array throws NullReferenceException here
                // and in NumEvts.
                return this.mEvts[i];
            }
        }

        public int NumEvts {
            get {
                return mEvts.Length;
            }
        }
    }
}
