/*
 * Redis connection settings. They cover an address list with no default, a user and password
 * marked AllowDefault, a TLS switch, and a 5000 ms reconnect retry time. The retry policy name is
 * stored as a string, with the Exponential member of ConnectionReconnectRetryPolicyType as its
 * default.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    public interface IRedisConfiguration
    {
        [ConfigurationOptions]
        string RedisAddresses { get; }
        
        [ConfigurationOptions(AllowDefault = true)]
        string? RedisUser { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string? RedisPassword { get; }

        [ConfigurationOptions(DefaultValue = false)]
        bool RedisSslEnabled { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisConnectionRetryTimeInMs { get; }

        [ConfigurationOptions(DefaultValue = nameof(ConnectionReconnectRetryPolicyType.Exponential))]
        string RedisConnectionRetryPolicyType { get; }
    }
}
