/*
 * Runs one delivery of a deserialized stream message through the consumer's processor and maps the
 * outcome to a ConsumptionResult. It first publishes the message's request context to the shared
 * accessor. It then builds a consumption context with a one-based attempt number and calls the
 * processor. On success the entry is acknowledged, and a failed acknowledgement is reported as a
 * duplicate. If the processor throws, the entry stays unacknowledged while attempts remain and is
 * dead-lettered on the last attempt. Whatever the outcome, a consumption metric is sent and the
 * stream length is reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    internal class NextMessageConsumer<TConsumerImplementer, TMessage> : INextMessageConsumer<TConsumerImplementer, TMessage> where TConsumerImplementer : IDistributedConsumer<TMessage>
    {
        private readonly IConsumerMessageProcessor<TConsumerImplementer, TMessage> _consumerMessageProcessor;
        private readonly IDeadLetterQueuePublisher _deadLetterQueuePublisher;
        private readonly DistributedConsumerSettings _distributedConsumerSettings;
        private readonly IExtendedLogger _logger;
        private readonly IRedisRequestContextAccessor _redisRequestContextAccessor;
        private readonly IRedisStreamConsumerAcknowledger _acknowledger;
        private readonly IDatabase _redisDatabase;

        public NextMessageConsumer(IDeadLetterQueuePublisher deadLetterQueuePublisher,
                                   IConsumerSettingsProvider<TConsumerImplementer, TMessage> consumerSettingsProvider,
                                   IConsumerMessageProcessor<TConsumerImplementer, TMessage> consumerMessageProcessor,
                                   IRedisDatabaseProvider redisDatabaseProvider,
                                   IExtendedLogger logger,
                                   IRedisRequestContextAccessor redisRequestContextAccessor,
                                   IRedisStreamConsumerAcknowledger acknowledger)
        {
            _deadLetterQueuePublisher = deadLetterQueuePublisher;
            _consumerMessageProcessor = consumerMessageProcessor;
            _logger = logger;
            _redisRequestContextAccessor = redisRequestContextAccessor;
            _acknowledger = acknowledger;

            _distributedConsumerSettings = consumerSettingsProvider.GetSettings();
            _redisDatabase = redisDatabaseProvider.GetDatabase();
        }

        public async Task<ConsumptionResult> ConsumeNextMessage(RedisConsumerContext consumerContext, DeserializedRedisStreamMessage<TMessage> message, CancellationToken cancellationToken)
        {
            // Set before processing, so code run by the processor sees this message's request
            // context.
            _redisRequestContextAccessor.RedisRequestContext = message.RedisRequestContext;

            // Attempt counts the current delivery: a message attempted twice before runs as
            // attempt 3.
            var consumptionContext = new RedisConsumptionContext
                                     {
                                         ConsumerContext = consumerContext,
                                         IsGlobal = _distributedConsumerSettings.IsGlobal,
                                         Attempt = message.Attempts + 1,
                                         PreviousError = null,
                                         Message = message
                                     };

            // Built once before the try, so the catch and finally blocks log with the same
            // dimensions.
            var logInfo = new RedisStreamLogInfo(consumptionContext);
            try
            {
                await _consumerMessageProcessor.ConsumeMessage(consumptionContext, message.Content);

                // Runs only after the processor returns. False means the entry was no longer
                // pending in the group, such as when it was already acknowledged, and the call
                // returns Duplication.
                var acknowledged = await _acknowledger.AcknowledgeConsumedMessage(message.Id, consumerContext.Stream, consumerContext.Group);
                if (!acknowledged)
                {
                    return ConsumptionResult.Duplication;
                }

                _logger.Info($"Successfully consumed message [{message.Id}] in stream [{consumerContext.Stream}]", info: new RedisStreamLogInfo(consumptionContext));
                return ConsumptionResult.Succeed;
            }
            catch (Exception ex)
            {
                // With MaxAttempts 3, attempts 1 and 2 only warn and leave the entry pending for a
                // later retry. Attempt 3 logs an error and dead-letters the entry.
                if (consumptionContext.Attempt < _distributedConsumerSettings.MaxAttempts.Value)
                {
                    _logger.Warning($"Failed to consume message [{message.Id}] in stream " +
                                    $"[{consumerContext.Stream}] after {consumptionContext.Attempt} attempt(s)",
                                    exception: ex,
                                    info: logInfo);
                    return ConsumptionResult.Failed;
                }

                _logger.Error($"Failed to consume message [{message.Id}] in stream [{consumerContext.Stream}]",
                              exception: ex, info: logInfo);
                await _deadLetterQueuePublisher.SendMessageToDeadLettersQueue(consumerContext, message);
                return ConsumptionResult.Failed;
            }
            finally
            {
                // Sent for every outcome, failures included, with a count of one per call.
                _logger.BuildMetric("RedisMessageConsumption")
                       .WithRedisStreamDimensions(logInfo)
                       .WithCountValue(1)
                       .Send();

                ReportStreamSize(consumerContext.Stream, logInfo);
            }
        }

        /// <summary>
        /// Reads the stream's info and sends its current length as a metric, tagged like the
        /// consumption metric.
        /// </summary>
        private async Task ReportStreamSize(string streamName, RedisStreamLogInfo logInfo)
        {
            var streamInfo = await _redisDatabase.StreamInfoAsync(streamName);

            _logger.BuildMetric("RedisStreamSize")
                   .WithRedisStreamDimensions(logInfo)
                   .WithCountValue(streamInfo.Length)
                   .Send();
        }
    }
}
