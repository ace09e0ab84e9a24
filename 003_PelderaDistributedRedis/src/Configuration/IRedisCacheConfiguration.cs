/*
 * Cache settings: the service name that prefixes every cache key, and the upper bound applied to
 * requested expirations in PutValue.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    public interface IRedisCacheConfiguration
    {
        [ConfigurationOptions(DefaultValue = "Unknown")]
        public string ServiceName { get; }
        
        [ConfigurationOptions(DefaultValue = 31536000000)] // 31536000000ms = 365 days 
        public long MaximumAllowedExpirationTimeInMs { get; }
    }
}
