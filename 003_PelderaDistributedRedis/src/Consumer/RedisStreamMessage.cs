/*
 * One entry read from a stream group: id, request id, publisher, payload fields, attempts,
 * optional expiry and request context.
 */
using System;
using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Redis.Common.Request;

namespace Peldera.Distributed.Redis.Consumer
{
    public record RedisStreamMessage : IDeferredPayload
    {
        public string Id { get; init; }

        public string RequestId { get; init; }

        public string Publisher { get; init; }

        public long PayloadSize { get; init; }

        public int Attempts { get; init; }

        public bool IsInStorage { get; init; }

        public string Payload { get; init; }

        /// <summary>
        /// Unlike the other properties, Expiration can be set after construction. MessagePuller
        /// treats a time at or before now (UTC) as expired.
        /// </summary>
        public DateTime? Expiration { get; set; }

        public RedisRequestContext RedisRequestContext { get; init; }
    }
}
