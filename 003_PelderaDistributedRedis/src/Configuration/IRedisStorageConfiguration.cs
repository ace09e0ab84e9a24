/*
 * One setting, the payload size limit in bytes, 64,000 by default. RedisCacheProvider passes it
 * when creating deferred payloads.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    public interface IRedisStorageConfiguration
    {
        [ConfigurationOptions(DefaultValue = 64_000L)]
        long MaxPayloadSizeInBytes { get; }
    }
}
