/*
 * Internal contract returning a raw RedisStreamMessage for a consumer context, bounded by a
 * maximum attempt count.
 */
using System.Threading.Tasks;

namespace Peldera.Distributed.Redis.Consumer
{
    internal interface IMessagePuller
    {
        Task<RedisStreamMessage> PullMessage(RedisConsumerContext consumerContext, int maxAttempts);
    }
}
