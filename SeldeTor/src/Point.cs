/*
 * Describes one row of the SQLite table Point, indexed on idPt, evt and doss. It holds name, pos,
 * alt, pass and tps as strings, km and the two pass numbers as doubles, plus an int day, a clt
 * string and the isPrev flag. The fourteen-argument constructor sets every column except the key,
 * and sqlite-net uses the empty constructor to load rows.
 */
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;

namespace SeldeTor
{
    [Table("Point")]
    public class Point
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed()]
        public string idPt { get; set; }
        [Indexed()]
        public string evt { get; set; }
        [Indexed()]
        public int doss { get; set; }
        public string name { get; set; }
        public string pos { get; set; }
        /// <summary>
        /// km, passNum and passNumGlobal are doubles, so exact equality tests on them in queries
        /// are subject to floating-point rounding.
        /// </summary>
        public double km { get; set; }
        public string alt { get; set; }
        public string pass { get; set; }
        public string tps { get; set; }
        public double passNum { get; set; }
        public double passNumGlobal { get; set; }
        public int day { get; set; }
        /// <summary>
        /// clt is a string here, unlike the int clt in Leader, ResultLt and Runner. Sorting this
        /// column in SQL therefore compares text, so "10" sorts before "9".
        /// </summary>
        public string clt { get; set; }
        /// <summary>
        /// isPrev is a stored column but has no read-only getter below, so callers read it through
        /// this property itself.
        /// </summary>
        public bool isPrev { get; set; }
        
        public Point ()
        {
        }

        public Point(string pIdPt, string pEvt, int pDoss, string pName, string pPos, double pKm, string pAlt, string pPass, string pTps, double pPassNum, double pPassNumGlobal, int pDay, string pClt, bool pIsPrev)
        {
            this.idPt = pIdPt;
            this.evt = pEvt;
            this.doss = pDoss;
            this.name = pName;
            this.pos = pPos;
            this.km = pKm;
            this.alt = pAlt;
            this.pass = pPass;
            this.tps = pTps;
            this.passNum = pPassNum;
            this.passNumGlobal = pPassNumGlobal;
            this.day = pDay;
            this.clt = pClt;
            this.isPrev = pIsPrev;
        }

        public string IdPt {
            get {
                return idPt;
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

        public string Name {
            get {
                return name;
            }
        }

        public string Pos {
            get {
                return pos;
            }
        }

        public double Km {
            get {
                return km;
            }
        }
        public string Alt {
            get {
                return alt;
            }
        }

        public string Pass {
            get {
                return pass;
            }
        }

        public string Tps {
            get {
                return tps;
            }
        }

        public double PassNum {
            get {
                return passNum;
            }
        }
        public double PassNumGlobal {
            get {
                return passNumGlobal;
            }
        }

        public int Day {
            get {
                return day;
            }
        }

        public string Clt {
            get {
                return clt;
            }
        }
    }
}
