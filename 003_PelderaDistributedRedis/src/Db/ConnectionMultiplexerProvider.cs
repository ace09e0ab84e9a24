/*
 * Opens a StackExchange.Redis connection from the given options and returns it wrapped in a Lazy,
 * after Ensure rejects null options.
 */
using System;
using Peldera.Infra;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    public class ConnectionMultiplexerProvider : IConnectionMultiplexerProvider
    {
        public Lazy<IConnectionMultiplexer> Connect(ConfigurationOptions options)
        {
            Ensure.NotNull(nameof(options), options);

            return new Lazy<IConnectionMultiplexer>(ConnectionMultiplexer.Connect(options));
        }
    }
}
