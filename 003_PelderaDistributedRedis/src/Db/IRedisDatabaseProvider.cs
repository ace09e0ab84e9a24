/*
 * Disposable contract mirroring IConnectionMultiplexer.GetDatabase, with -1 selecting the default
 * database. RedisCacheProvider gets every IDatabase from it.
 */
using System;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    public interface IRedisDatabaseProvider : IDisposable
    {
        /// <inheritdoc cref="IConnectionMultiplexer.GetDatabase"/>
        IDatabase GetDatabase(int db = -1, object? asyncState = null);
    }
}
