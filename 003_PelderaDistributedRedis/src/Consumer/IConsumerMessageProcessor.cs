/*
 * Internal contract for handling one TMessage within a RedisConsumptionContext. It is keyed by a
 * consumer type constrained to IDistributedConsumer<TMessage>.
 */
using System.Threading.Tasks;
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer
{
    internal interface IConsumerMessageProcessor<TConsumerImplementer, in TMessage>
        where TConsumerImplementer : IDistributedConsumer<TMessage>
    {
        Task ConsumeMessage(RedisConsumptionContext context, TMessage message);
    }
}
