/*
 * Wrapper serialized as JSON into the Redis string value. It holds the deferred payload fields
 * plus the byte size of the whole serialized value.
 */
using Peldera.Distributed.Redis.Common;

namespace Peldera.Distributed.Redis.Cache
{
    record RedisCacheObject : IDeferredPayload
    {
        /// <inheritdoc />
        public bool IsInStorage { get; init; }
    
        /// <inheritdoc />
        public string? Payload { get; init; }
        
        /// <param>The payload size in Bytes</param>
        public long PayloadSize { get; init; }
    }
}
