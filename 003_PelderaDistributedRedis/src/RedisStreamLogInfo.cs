/*
 * Gathers the identifiers of a stream, a consumer and a message into one immutable object used for
 * log entries and metric dimensions. Each constructor chains to a narrower one and adds what its
 * source offers. Fields that a constructor does not reach stay null, or 0 for the numbers. The
 * extension method turns the string fields into metric dimensions.
 */
using Peldera.Distributed.Redis.Consumer;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;

namespace Peldera.Distributed.Redis
{
    internal record RedisStreamLogInfo
    {
        private readonly int _attempt;
        private readonly string? _publisher;
        private readonly int _payloadSize;
        private readonly string _streamName;
        private readonly string? _groupName;
        private readonly string? _consumerName;
        private readonly string? _messageId;
        private readonly string? _requestId;
        private readonly string? _previousError;

        internal RedisStreamLogInfo(string streamName)
        {
            _streamName = streamName;
        }

        public RedisStreamLogInfo(RedisStreamMessage message, string streamName) : this(streamName)
        {
            _messageId = message.Id;
            // This counts characters, not bytes, and for a payload held in storage it is the
            // length of the file path. "abc" gives 3 here but 6 from SizeInBytes.
            _payloadSize = message.Payload?.Length ?? 0;
            _publisher = message.Publisher;
            _requestId = message.RequestId;
        }

        internal RedisStreamLogInfo(RedisConsumerContext redisConsumerContext) : this(redisConsumerContext.Stream)
        {
            _groupName = redisConsumerContext.Group;
            _consumerName = redisConsumerContext.Name;
        }

        internal RedisStreamLogInfo(RedisConsumerContext redisConsumerContext, RedisStreamMessage message) : this(
            message, redisConsumerContext.Stream)
        {
            _groupName = redisConsumerContext.Group;
            _consumerName = redisConsumerContext.Name;
        }

        /// <summary>
        /// Only this constructor sets the attempt number and the previous error. The error is kept
        /// as its ToString text, or null when there was none.
        /// </summary>
        internal RedisStreamLogInfo(RedisConsumptionContext redisConsumptionContext) : this(
            redisConsumptionContext.Message, redisConsumptionContext.ConsumerContext.Stream)
        {
            _attempt = redisConsumptionContext.Attempt;
            _groupName = redisConsumptionContext.ConsumerContext.Group;
            _consumerName = redisConsumptionContext.ConsumerContext.Name;
            _previousError = redisConsumptionContext.PreviousError?.ToString();
        }

        public int Attempt => _attempt;
        public string? Publisher => _publisher;
        public int PayloadSize => _payloadSize;
        public string StreamName => _streamName;
        public string? GroupName => _groupName;
        public string? ConsumerName => _consumerName;
        public string? MessageId => _messageId;
        public string? RequestId => _requestId;
        public string? PreviousError => _previousError;
    }

    internal static class RedisStreamLogInfoExtensions
    {
        /// <summary>
        /// All six dimensions are added even when their values are null, as group and consumer are
        /// for info built from a message and stream name only. Attempt, payload size and previous
        /// error are left out.
        /// </summary>
        internal static IMetricBuilder WithRedisStreamDimensions(this IMetricBuilder metricBuilder,
            RedisStreamLogInfo info)
        {
            return metricBuilder.WithDimension("stream", info.StreamName)
                .WithDimension("group", info.GroupName)
                .WithDimension("consumer", info.ConsumerName)
                .WithDimension("publisher", info.Publisher)
                .WithDimension("request_id", info.RequestId)
                .WithDimension("message_id", info.MessageId);
        }
    }
}
