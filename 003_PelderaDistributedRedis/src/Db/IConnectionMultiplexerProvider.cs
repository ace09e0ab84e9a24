/*
 * Contract yielding a connection multiplexer wrapped in Lazy, which defers creating it until Value
 * is first read.
 */
using System;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    public interface IConnectionMultiplexerProvider
    {
        /// <inheritdoc cref="ConnectionMultiplexer"/>
        Lazy<IConnectionMultiplexer> Connect(ConfigurationOptions options);
    }
}
