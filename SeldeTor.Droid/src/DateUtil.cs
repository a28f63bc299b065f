/*
 * Converts a DateTime into the system time zone whose id contains "Paris", and pads small integers
 * to two digits for time display.
 */
using System;
using System.Linq;

namespace SeldeTor.Droid
{
    public static class DateUtil
    {
        public static DateTime ConvertToDateInFrance(DateTime datetime)
        {
            // First throws InvalidOperationException when no system zone id contains "Paris".
            var idtimezone = TimeZoneInfo.GetSystemTimeZones().First(tz => tz.Id.Contains("Paris")).Id;
            return TimeZoneInfo.ConvertTime(datetime, TimeZoneInfo.FindSystemTimeZoneById(idtimezone));
        }

        public static string FormatTime(this int time)
        {
            // Example: 7 gives "07", while 12 gives "12".
            if (time < 10)
                return "0" + time;

            return time.ToString();
        }
    }
}
