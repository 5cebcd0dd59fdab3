/*
 * Converts between Unix epoch milliseconds and UTC DateTime values in both directions; the reverse
 * conversion accepts only UTC input.
 */
using System;

namespace Evvefen.StripLib.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTime FromUnixTimeMillisecondsToUtc(this long unixTimeMilliseconds)
        {
            var dto = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMilliseconds);
            return dto.ToUniversalTime().UtcDateTime;
        }

        /// <summary>
        /// Local and Unspecified kinds are rejected. For 1970-01-01 00:00:01 UTC it returns 1000,
        /// and the cast drops any fraction of a millisecond.
        /// </summary>
        public static long MillisecondsSinceUnixEpoch(this DateTime now)
        {
            if (now.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("DateTime time must be UTC");
            }

            var nowDto = new DateTimeOffset(now);
            var unixEpochDto = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            return (long)(nowDto - unixEpochDto).TotalMilliseconds;
        }
    }
}
