/*
 * A System.Timers.Timer that also holds a countdown split into days, hours, minutes and seconds,
 * set by Update.
 */
using System;
using System.Timers;

namespace SeldeTor.Droid
{
    public class RaceTimer : Timer
    {
        public RaceTimer() : base() { }
        public RaceTimer(double interval) : base(interval) { }

        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }

        /// <summary>
        /// Stores components, not totals: a span of 1 day, 2 hours, 3 minutes and 4 seconds gives
        /// Days 1, Hours 2, Minutes 3, Seconds 4.
        /// </summary>
        internal void Update(TimeSpan time)
        {
            Days = time.Days;
            Hours = time.Hours;
            Minutes = time.Minutes;
            Seconds = time.Seconds;
        }
    }
}
