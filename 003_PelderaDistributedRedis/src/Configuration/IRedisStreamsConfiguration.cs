/*
 * Defaults for Redis stream consumers: the idle period used when claiming messages, the default
 * maximum stream size and the service name. They also set the heartbeat interval and unhealthy
 * threshold, the default maximum attempts and the default degree of parallelism.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    public interface IRedisStreamsConfiguration
    {
        /// <summary>
        /// A connected consumer is considered idle in ms. This is used when claiming messages.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 500)]
        int ConsumerIdlePeriod { get; }
        
        [ConfigurationOptions(DefaultValue = 1_000)]
        int DefaultMaxStreamSize { get; }
        
        [ConfigurationOptions(DefaultValue = "Unknown")]
        string ServiceName { get; }

        /// <summary>
        /// With the defaults the unhealthy threshold of 5000 is ten times the heartbeat interval of
        /// 500.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 5000L)]
        long HeartbeatUnhealthyThreshold { get; }

        [ConfigurationOptions(DefaultValue = 500L)]
        long HeartbeatInterval { get; }

        [ConfigurationOptions(DefaultValue = 3)]
        int DefaultMaxAttempts { get; }
        
        [ConfigurationOptions(DefaultValue = 1u)]
        uint DefaultDegreeOfParallelism { get; }
    }
}
