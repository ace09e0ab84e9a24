/*
 * Contract for turning a message text and a stream name into a stream message, with an optional
 * UTC expiry.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.Publisher
{
    internal interface IRedisMessageCreator
    {
        Task<RedisStreamMessage> Create(string message, string stream, DateTime? expirationDateTimeUtc);
    }
}
