/*
 * Contract for increasing a publisher offset per stream and a consumer group offset per stream and
 * group.
 */
using System.Threading.Tasks;

namespace Peldera.Distributed.Redis.Consumer
{
    public interface IRedisStreamConsumerLagReporter
    {
        Task IncreasePublisherOffset(string streamName);

        Task IncreaseConsumerGroupOffset(string streamName, string consumerGroup);
    }
}
