/*
 * Describes home screen tiles. A base HomeTile holds a kind string and a position, and each of the
 * five subclasses fixes that kind in its constructor and adds the identifiers its tile needs. Code
 * holding a HomeTile can read Type to decide which subclass to cast to.
 */
using System;

namespace SeldeTor
{
    public class HomeTile
    {
        public HomeTile(string type, int position)
        {
            Type = type;
            Position = position;
        }

        /// <summary>
        /// Only this class and its subclasses can set this. Each subclass here passes a fixed
        /// literal, so a RaceTile, for example, always reports race.
        /// </summary>
        public string Type { get; protected set; }
        /// <summary>
        /// Unlike Type, this is publicly settable, so a tile can be moved after it is created.
        /// </summary>
        public int Position { get; set; }
    }

    public class RaceTile : HomeTile
    {
        public RaceTile(string raceId, int position) : base("race", position)
        {
            RaceId = raceId;
        }
        public string RaceId { get; private set; }
    }

    public class FavTile : HomeTile
    {
        public FavTile(string bib, int position) : base("fav", position)
        {
            Bib = bib;
        }
        public string Bib { get; private set; }
    }

    public class RankingTile : HomeTile
    {
        public RankingTile(string race, string category, int position) : base("ranking", position)
        {
            Race = race;
            Category = category;
        }
        public string Race { get; private set; }
        public string Category { get; private set; }
    }

    public class ItraTile : HomeTile
    {
        public ItraTile(string race, string category, int position) : base("itra", position)
        {
            Race = race;
            Category = category;
        }
        public string Race { get; private set; }
        public string Category { get; private set; }
    }

    public class AdTile : HomeTile
    {
        /// <summary>
        /// The type argument is stored as AdType, while the base Type is still always ad.
        /// </summary>
        public AdTile(string type, int position) : base("ad", position)
        {
            AdType = type;
        }
        public string AdType { get; private set; }
    }
}
