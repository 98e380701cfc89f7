using System;
using System.Linq;

namespace Minenex.Tools.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Converts the date and time to UTC directly
        /// </summary>
        public static DateTime AsUTC(this DateTime source)
        {
            // Only the Kind changes; the ticks stay as they are, so no time zone shift is applied.
            return new DateTime(source.Ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Converts the date and time to local directly
        /// </summary>
        public static DateTime AsLocal(this DateTime source)
        {
            // Only the Kind changes; the ticks are not shifted to local time.
            return new DateTime(source.Ticks, DateTimeKind.Local);
        }

        /// <summary>
        /// Returns the difference in minutes from current utc time and provided date
        /// </summary>
        public static double UtcNowDiffMinutes(this DateTime dtCompare)
        {
            // A local input is converted to UTC first.
            if (dtCompare.Kind == DateTimeKind.Local) dtCompare = dtCompare.ToUniversalTime();
            return Math.Abs((DateTime.UtcNow - dtCompare).TotalMinutes);
        }

        /// <summary>
        /// Returns the difference in seconds from current utc time and provided date
        /// </summary>
        public static double UtcNowDiffSeconds(this DateTime dtCompare)
        {
            if (dtCompare.Kind == DateTimeKind.Local) dtCompare = dtCompare.ToUniversalTime();
            return Math.Abs((DateTime.UtcNow - dtCompare).TotalSeconds);
        }

        /// <summary>
        /// Returns the difference in milliseconds from current utc time and provided date
        /// </summary>
        public static double UtcNowDiffMilliseconds(this DateTime dtCompare)
        {
            if (dtCompare.Kind == DateTimeKind.Local) dtCompare = dtCompare.ToUniversalTime();
            return Math.Abs((DateTime.UtcNow - dtCompare).TotalMilliseconds);
        }

        /// <summary>
        /// Returns the timespan from current utc time and provided date
        /// </summary>
        public static TimeSpan UtcNowDiffTimeSpan(this DateTime dtCompare)
        {
            // Because the difference is absolute, the span is never negative whichever side of now
            // the date falls.
            return TimeSpan.FromMilliseconds(UtcNowDiffMilliseconds(dtCompare));
        }

        /// <summary>
        /// Converts provided date and time to unix timestamp
        /// </summary>
        public static int ToUnixTimestamp(this DateTime dtTimestamp)
        {
            // A local input is converted to UTC first; an unspecified one is taken as UTC, as the
            // int FromUnixTimestamp returns it.
            if (dtTimestamp.Kind == DateTimeKind.Local) dtTimestamp = dtTimestamp.ToUniversalTime();
            DateTime dtUnixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            // Timestamp is before unix timestamp start date; return 0 if so
            if (dtTimestamp < dtUnixStartDate) return 0;

            // Return unix timestamp by floor'ing the difference of the timestamp from the unix start date, in seconds
            return (int)Math.Floor((dtTimestamp - dtUnixStartDate).TotalSeconds);
        }

        /// <summary>
        /// Creates a DateTime instance based on the unix timestamp value
        /// </summary>
        public static DateTime FromUnixTimestamp(this int iUnixTimestamp)
        {
            // Value 0 is treated as unset; return MinValue instead
            if (iUnixTimestamp == 0) return DateTime.MinValue;

            // Create datetime based on UTC start date of 01/01/1970, then add timestamp value to it
            DateTime dtUnixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0); // UTC start date
            // The int overload returns Kind Unspecified with no local conversion, unlike the
            // double and long overloads.
            dtUnixStartDate = dtUnixStartDate.AddSeconds(iUnixTimestamp);
            return dtUnixStartDate;
        }

        /// <summary>
        /// Creates a DateTime instance based on the unix timestamp value
        /// </summary>
        public static DateTime FromUnixTimestamp(this double iUnixTimestamp)
        {
            // Create datetime based on UTC start date of 01/01/1970, then add timestamp value to it
            DateTime dtUnixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0); // UTC start date
            // The epoch has Kind Unspecified, which ToLocalTime treats as UTC before shifting to
            // local time.
            dtUnixStartDate = dtUnixStartDate.AddSeconds(iUnixTimestamp).ToLocalTime();
            return dtUnixStartDate;
        }

        /// <summary>
        /// Creates a DateTime instance based on the unix timestamp value
        /// </summary>
        public static DateTime FromUnixTimestamp(this long iUnixTimestamp)
        {
            // Create datetime based on UTC start date of 01/01/1970, then add timestamp value to it
            DateTime dtUnixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0); // UTC start date
            dtUnixStartDate = dtUnixStartDate.AddSeconds(iUnixTimestamp).ToLocalTime();
            return dtUnixStartDate;
        }

        public static string ToISO8601(this DateTime pDateTime, char iSeparator = ' ', bool bMilliseconds = false)
        {
            // The built date and time text is itself used as a format string, so its digits and
            // separators go through format parsing again.
            return pDateTime.ToString(string.Format("{0}{1}{2}", pDateTime.ToDateISO8601(), iSeparator, pDateTime.ToTimeISO8601(bMilliseconds)));
        }

        public static string ToDateISO8601(this DateTime pDateTime)
        {
            return pDateTime.ToString("yyyy-MM-dd");
        }

        public static string ToTimeISO8601(this DateTime pDateTime, bool bMilliseconds = false)
        {
            // "ffff" writes four fractional digits, that is tenths of a millisecond.
            return bMilliseconds ? pDateTime.ToString("HH:mm:ss.ffff") : pDateTime.ToString("HH:mm:ss");
        }
    }
}
