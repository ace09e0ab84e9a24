/*
 * Asynchronous contract taking a stream name and a consumer group name, for setting up that group
 * on the stream when needed.
 */
using System.Threading.Tasks;

namespace Peldera.Distributed.Redis.Consumer
{
    public interface IConsumerGroupCreator
    {
        Task CreateConsumerGroupIfNeeded(string streamName, string consumerGroupName);
    }
}
