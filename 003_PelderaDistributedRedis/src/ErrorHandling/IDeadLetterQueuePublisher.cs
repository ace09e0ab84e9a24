/*
 * Contract for sending a consumed stream message, together with its consumer context, to the
 * dead-letters queue.
 */
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.ErrorHandling
{
    internal interface IDeadLetterQueuePublisher
    {
        Task SendMessageToDeadLettersQueue(RedisConsumerContext consumerContext, RedisStreamMessage redisStreamMessage);
    }
}
