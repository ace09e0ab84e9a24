/*
 * Identifies one consumer by name, the stream it reads and its group.
 */
namespace Peldera.Distributed.Redis.Consumer
{
    public record RedisConsumerContext
    {
        public string Name { get; init; }

        public string Stream { get; init; }

        public string Group { get; init; }
    }
}
