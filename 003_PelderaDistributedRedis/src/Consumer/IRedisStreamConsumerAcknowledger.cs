/*
 * Contract acknowledging one message id within a stream and consumer group, returning a success
 * flag.
 */
using System.Threading.Tasks;

namespace Peldera.Distributed.Redis.Consumer
{
    public interface IRedisStreamConsumerAcknowledger
    {
        Task<bool> AcknowledgeConsumedMessage(string messageId, string streamName, string consumerGroup);
    }
}
