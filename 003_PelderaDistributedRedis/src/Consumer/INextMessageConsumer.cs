/*
 * Internal contract that consumes an already deserialized stream message for a consumer context
 * and reports a ConsumptionResult, honouring a cancellation token. TConsumerImplementer is
 * contravariant and constrained to IDistributedConsumer<TMessage>.
 */
using System.Threading;
using System.Threading.Tasks;
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer
{
    internal interface INextMessageConsumer<in TConsumerImplementer, TMessage>
        where TConsumerImplementer : IDistributedConsumer<TMessage>
    {
        Task<ConsumptionResult> ConsumeNextMessage(RedisConsumerContext consumerContext, 
            DeserializedRedisStreamMessage<TMessage> message,
            CancellationToken cancellationToken);
    }
}
