/*
 * Pairs a stored stream message with its deserialized content, which stays at its default value
 * when the message had no payload.
 */
namespace Peldera.Distributed.Redis.Consumer
{

    public record DeserializedRedisStreamMessage<TMessage> : RedisStreamMessage
    {
        public DeserializedRedisStreamMessage(RedisStreamMessage redisStreamMessage) : base(redisStreamMessage)
        {
        }

        public TMessage? Content { get; init; }
    }
}
