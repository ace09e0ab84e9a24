using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer
{
    /// <summary>
    /// Consumes a consumer's stream in the background once started.
    /// </summary>
    internal interface IConsumerWorker<TConsumerImplementer, TMessage>
        where TConsumerImplementer : IDistributedConsumer<TMessage>
    {
        void Start();
    }
}
