/*
 * Contract returning a deserialized stream message for a consumer context. It takes the serializer
 * that decodes the message and a maximum attempt count.
 */
using System.Threading.Tasks;
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Redis.Consumer
{
    public interface IConsumerMessageProvider
    {
        Task<DeserializedRedisStreamMessage<TMessage>> GetMessage<TMessage>(RedisConsumerContext consumerContext, 
            IDistributedSerializer serializer, 
            int maxAttempts);
    }
}
