/*
 * Parses a Redis value holding Unix seconds into a DateTime. It returns null when the value is
 * null or does not parse as a long.
 */
using System;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    public static class RedisValueExtensions
    {
        public static DateTime? GetDateTimeFromUnixTimeSeconds(this RedisValue expValue)
        {
            DateTime? expirationDateTime = default;
            // The result comes from DateTimeOffset.DateTime, so its Kind is Unspecified while its
            // clock time is UTC; 60 gives one minute past the Unix epoch. Seconds outside
            // DateTimeOffset's range make FromUnixTimeSeconds throw.
            if (!expValue.IsNull && expValue.TryParse(out long exp64))
            {
                expirationDateTime = DateTimeOffset.FromUnixTimeSeconds(exp64).DateTime;
            }
            
            return expirationDateTime;
        }
    }
}
