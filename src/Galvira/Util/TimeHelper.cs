using System;

namespace Galvira.Util
{
    internal static class TimeHelper
    {
        /// <summary>
        /// Unix time (seconds since 1970-01-01 UTC) as a DateTime: UTC, or local time when
        /// fLocalTime is set.
        /// </summary>
        public static DateTime GetDateTime(int nUnixSeconds, bool fLocalTime)
        {
            DateTime dtUtc = DateTimeOffset.FromUnixTimeSeconds(nUnixSeconds).UtcDateTime;
            return fLocalTime ? dtUtc.ToLocalTime() : dtUtc;
        }

        /// <summary>
        /// The time in UTC: a local time is converted, an unspecified one is taken as UTC.
        /// </summary>
        public static DateTime ToUtc(DateTime t)
        {
            if (t.Kind == DateTimeKind.Local)
                t = t.ToUniversalTime();
            return DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }
    }
}
