/*
 * Publishes a typed message to a Redis stream. Publish fills in default settings, stores the
 * current tracing data in the request context and wraps the work in an APM span. DoPublish then
 * resolves the stream name and builds the entry, which may move a large payload to external
 * storage. It appends the entry with trimming, raises the offset used for lag reporting and
 * records a size metric. Connection failures are rethrown unchanged; any other failure is wrapped
 * in DistributedPublisherException.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Settings;
using Peldera.Distributed.Serialization;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Publisher
{
    internal class RedisDistributedPublisher : IDistributedPublisher
    {
        private readonly IRedisStreamsConfiguration _configuration;
        private readonly IExtendedLogger _logger;
        private readonly IRedisDatabaseProvider _redisDatabaseProvider;
        private readonly IRedisMessageCreator _redisMessageCreator;
        private readonly IRedisRequestProvider _redisRequestProvider;
        private readonly IRedisStreamConsumerLagReporter _consumerLagReporter;

        public RedisDistributedPublisher(IRedisStreamsConfiguration configuration,
            IRedisDatabaseProvider redisDatabaseProvider,
            IExtendedLogger logger,
            IRedisMessageCreator redisMessageCreator,
            IRedisRequestProvider redisRequestProvider,
            IRedisStreamConsumerLagReporter consumerLagReporter)
        {
            _configuration = configuration;
            _redisDatabaseProvider = redisDatabaseProvider;
            _logger = logger;
            _redisMessageCreator = redisMessageCreator;
            _redisRequestProvider = redisRequestProvider;
            _consumerLagReporter = consumerLagReporter;
        }

        public async Task Publish<TMessage>(TMessage message, DistributedPublisherSettings settings = null)
        {
            Ensure.NotNull(nameof(message), message);

            // The defaults are written into the settings object that was passed in, so a reused
            // instance keeps the default serializer and the adjusted priority afterwards.
            settings ??= new DistributedPublisherSettings();
            settings.Serializer ??= new DefaultSerializer();

            // A priority of 0 counts as unset and becomes 1; any other value, including a negative
            // one, passes through.
            if (settings.Priority == 0)
            {
                settings.Priority = 1;
            }

            // Tracing data is stored in the current request context before the span starts. That
            // way the message creator, which copies this context into the stream message, includes
            // it.
            var tracingData = _logger.GetTracingData();
            _redisRequestProvider.GetCurrentRedisRequestContext().SetApmContext(tracingData);


            await _logger.CaptureSpanAsync(
                $"Distributed Message {_redisRequestProvider.GetCurrentRedisRequestContext().RequestId}",
                async () =>
                {
                    await DoPublish(message, settings);
                },
                "redis");
        }

        private async Task DoPublish<TMessage>(TMessage message, DistributedPublisherSettings settings)
        {
            string? streamName = null;
            try
            {
                streamName = settings.FormatStreamName<TMessage>(_configuration.ServiceName);

                var redisStreamMessage = await _redisMessageCreator.Create(
                    settings.Serializer.SerializeMessage(message),
                    streamName,
                    settings.Expiration is null ? null : DateTime.UtcNow + settings.Expiration);

                var messageId = await _redisDatabaseProvider.GetDatabase().StreamAddAsync(
                    streamName,
                    redisStreamMessage.ToNameValueEntries(),
                    maxLength: settings.MaxItems == 0 ? _configuration.DefaultMaxStreamSize : settings.MaxItems,
                    useApproximateMaxLength: true);

                // The offset is raised only after the add has returned an id, so failed publishes
                // are not counted.
                _consumerLagReporter.IncreasePublisherOffset(streamName);

                _logger.AddTransactionLabel("streamName", streamName);
                // PayloadSize is the serialized size before any move to storage, so offloaded
                // messages still report their full size.
                _logger.BuildMetric("RedisPublishedMessageSize")
                    .WithDimension("stream", streamName)
                    .WithDimension("in_storage", redisStreamMessage.IsInStorage.ToString())
                    .WithBytesValue(redisStreamMessage.PayloadSize)
                    .Send();

                _logger.Debug(
                    $"Successfully published message [{messageId}] to stream [{streamName}]",
                    new RedisStreamLogInfo(redisStreamMessage, streamName));
            }
            catch (RedisConnectionException ex)
            {
                // Connection errors are logged with their failure type and rethrown as the
                // original RedisConnectionException.
                var extraInfo = new
                {
                    stream = streamName,
                    priority = settings.Priority,
                    redisConnectionException = ex.FailureType
                };
                _logger.Error("Failed to connect to redis!", ex, extraInfo);
                throw;
            }
            catch (Exception ex)
            {
                // streamName is still null here when FormatStreamName itself threw, for example on
                // a blank service name.
                var logInfo = new { stream = streamName, priority = settings.Priority };
                var errorMessage = $"Error occured while sending a message to stream with name '{streamName}'";
                _logger.Error(errorMessage, ex, logInfo);
                throw new DistributedPublisherException(streamName!,
                    settings.IsGlobal, settings.Priority, errorMessage, ex);
            }
        }
    }
}
