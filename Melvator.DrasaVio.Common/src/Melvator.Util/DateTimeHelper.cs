/*
 * Converts between DateTime and whole seconds since the Unix epoch. Non-UTC times are turned into
 * UTC first, fractions are dropped toward zero, and parsed results come back as UTC.
 */
using System;

namespace Melvator.Util
{
    public static class DateTimeHelper
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTimestamp(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static DateTime ParseUnixTimestamp(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }
    }
}
