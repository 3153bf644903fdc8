/*
 * Time helpers for lease checks. CurrentTimestamp gives the
 * current UTC time as Unix seconds, the unit of the JWT exp, iat and nbf claims.
 */
using System;

namespace Brimeto.Utils
{
    public static class DateHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static double CurrentTimestamp()
        {
            return (DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }
    }
}
