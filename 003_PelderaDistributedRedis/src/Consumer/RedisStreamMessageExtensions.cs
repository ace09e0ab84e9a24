/*
 * Converts between StackExchange.Redis stream entries and RedisStreamMessage using fixed field
 * names. Writing produces name/value pairs and leaves out any pair whose value is null. Reading
 * rebuilds the message by parsing the serialized request context, the InStorage flag and the
 * expiry stored as Unix seconds.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Distributed.Redis.Common.Request;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    internal static class RedisStreamMessageExtensions
    {
        /// <summary>
        /// These are the field names inside each stream entry. Both directions must use the same
        /// names, or entries already in a stream stop mapping back to their properties.
        /// </summary>
        private const string RequestIdKey = "RequestId";
        private const string PublisherKey = "Publisher";
        private const string PayloadKey = "Payload";
        private const string InStorageKey = "InStorage";
        private const string RedisRequestContextKey = "RedisRequestContext";
        private const string ExpirationDateTime = "ExpirationDateTime";

        public static RedisStreamMessage ToRedisStreamMessage(this StreamEntry entry, int deliveryCount = 0)
        {
            // Entries with null Values yield an empty dictionary. A repeated field name would make
            // ToDictionary throw.
            var dict = entry.Values?.ToDictionary(x => x.Name, x => x.Value) ?? new Dictionary<RedisValue, RedisValue>();
            // A missing field gives a null RedisValue. The request context constructor then falls
            // back to a new GUID request id and the tenant "Unknown".
            var redisRequestContext = new RedisRequestContext(dict.GetValueOrDefault(RedisRequestContextKey));

            var requestId = dict.GetValueOrDefault(RequestIdKey);
            // A non-empty top-level RequestId field overrides the id found inside the serialized
            // context.
            if (!string.IsNullOrEmpty(requestId))
            {
                redisRequestContext.RequestId = requestId;
            }

            // InStorage is written as 1 or 0, so any other or missing value reads as false.
            // Attempts is 0 unless the caller passes a delivery count.
            return new RedisStreamMessage()
            {
                Id = entry.Id,
                RequestId = redisRequestContext.RequestId,
                Publisher = dict.GetValueOrDefault(PublisherKey),
                Payload = dict.GetValueOrDefault(PayloadKey),
                IsInStorage = dict.GetValueOrDefault(InStorageKey) == 1,
                Attempts = deliveryCount,
                RedisRequestContext = redisRequestContext,
                Expiration = dict.GetValueOrDefault(ExpirationDateTime).GetDateTimeFromUnixTimeSeconds()
            };
        }

        public static NameValueEntry[] ToNameValueEntries(this RedisStreamMessage redisStreamMessage)
        {
            // new DateTimeOffset(DateTime) treats a Utc-kind value as UTC and any other kind as
            // local time. ToUnixTimeSeconds drops fractions of a second. RedisValue.Null marks the
            // absence of an expiry.
            RedisValue expireValue = redisStreamMessage.Expiration.HasValue ? new System.DateTimeOffset(redisStreamMessage.Expiration.Value).ToUnixTimeSeconds() : RedisValue.Null;
            // Pairs with a null value are dropped, so a null Publisher, Payload, context or expiry
            // is not written. When reading, such a field comes back as null.
            return new[]
            {
                new NameValueEntry(RequestIdKey, redisStreamMessage.RequestId),
                new NameValueEntry(PublisherKey, redisStreamMessage.Publisher),
                new NameValueEntry(PayloadKey, redisStreamMessage.Payload),
                new NameValueEntry(InStorageKey, redisStreamMessage.IsInStorage ? 1 : 0),
                new NameValueEntry(RedisRequestContextKey, redisStreamMessage.RedisRequestContext?.ToJsonString()),
                new NameValueEntry(ExpirationDateTime, expireValue)
            }.Where(e => e.Value.HasValue).ToArray();
        }
    }
}
