/*
 * Picks the next message for one consumer in a Redis stream group. PullMessage first asks
 * ClaimOverduePendingMessage to take over an entry left pending past the heartbeat threshold.
 * Entries over the attempt limit are sent to the dead-letter queue on the way. Only when nothing
 * is claimed does it read one fresh entry. Each candidate then passes IsMessageExpired, which
 * acknowledges an expired entry and returns null in its place. GetNextId turns the last id of a
 * page of pending entries into the start of the next page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    internal class MessagePuller : IMessagePuller
    {
        private readonly IDeadLetterQueuePublisher _deadLetterQueuePublisher;
        private readonly IDatabase _redisDatabase;
        private readonly IExtendedLogger _logger;
        private readonly IRedisStreamsConfiguration _redisStreamsConfiguration;
        private readonly IRedisStreamConsumerAcknowledger _acknowledger;

        public MessagePuller(IRedisDatabaseProvider redisDatabaseProvider,
                             IDeadLetterQueuePublisher deadLetterQueuePublisher,
                             IExtendedLogger logger,
                             IRedisStreamsConfiguration redisStreamsConfiguration,
                             IRedisStreamConsumerAcknowledger acknowledger)
        {
            _redisDatabase = redisDatabaseProvider.GetDatabase();
            _deadLetterQueuePublisher = deadLetterQueuePublisher;
            _logger = logger;
            _redisStreamsConfiguration = redisStreamsConfiguration;
            _acknowledger = acknowledger;
        }

        public async Task<RedisStreamMessage> PullMessage(RedisConsumerContext consumerContext, int maxAttempts)
        {
            // Overdue pending entries are served before new ones, so stranded work is resumed
            // before the group moves forward.
            var pendingMessage = await ClaimOverduePendingMessage(consumerContext, maxAttempts);
            // An expired claimed entry yields null for this call instead of falling through to a
            // fresh read.
            if (await IsMessageExpired(consumerContext, pendingMessage))
            {
                return null;
            }

            if (pendingMessage != default)
            {
                return pendingMessage;
            }

            // Reached only when nothing was claimed; asks for at most one entry for this consumer
            // name within the group.
            var streamReadGroupAsync = await _redisDatabase.StreamReadGroupAsync(key: consumerContext.Stream,
                                                                                 groupName: consumerContext.Group,
                                                                                 consumerName: consumerContext.Name,
                                                                                 count: 1);

            var message = streamReadGroupAsync.IsNullOrEmpty()
                              ? null
                              : streamReadGroupAsync[0].ToRedisStreamMessage();

            if (await IsMessageExpired(consumerContext, message))
            {
                return null;
            }

            return message;
        }

        private async Task<bool> IsMessageExpired(RedisConsumerContext consumerContext, RedisStreamMessage message)
        {
            // A null message, or one without Expiration, never counts as expired. Expiration is
            // compared with UtcNow, so it must hold a UTC time.
            if (message != default && message.Expiration.HasValue && message.Expiration.Value <= DateTime.UtcNow)
            {
                _logger.Warning($"Message [{message.Id}] in stream [{consumerContext.Stream}] has expired",
                                info: new RedisStreamLogInfo(consumerContext));

                // Acknowledging drops the entry from the group's pending list, so it is not
                // claimed again after being skipped.
                await _acknowledger.AcknowledgeConsumedMessage(message.Id, consumerContext.Stream, consumerContext.Group);

                return true;
            }

            return false;
        }

        private async Task<RedisStreamMessage> ClaimOverduePendingMessage(RedisConsumerContext consumerContext, int maxAttempts)
        {
            // Compared below with IdleTimeInMilliseconds, so this threshold is read as
            // milliseconds.
            var unhealthyDuration = _redisStreamsConfiguration.HeartbeatUnhealthyThreshold;

            // A null start id makes the first page begin at the lowest pending id.
            RedisValue? startId = null;
            StreamPendingMessageInfo[] pendingMessages;
            // Pages through the pending entries of every consumer in the group, 100 at a time,
            // until a page comes back empty.
            while (!(pendingMessages = await _redisDatabase.StreamPendingMessagesAsync(key: consumerContext.Stream,
                                                                                       groupName: consumerContext.Group,
                                                                                       count: 100,
                                                                                       consumerName: RedisValue.Null,
                                                                                       startId,
                                                                                       maxId: null)).IsNullOrEmpty())
            {
                // Only entries idle past the threshold are candidates, and the most idle come
                // first.
                var unhealthyMessages = pendingMessages.Where(e => e.IdleTimeInMilliseconds > unhealthyDuration)
                                                       .OrderByDescending(e => e.IdleTimeInMilliseconds);
                foreach (var pendingMessage in unhealthyMessages)
                {
                    // Passing the threshold again as the minimum idle time makes the claim return
                    // nothing if the entry was taken or touched since it was listed. Such an entry
                    // is skipped.
                    var claimResult = await _redisDatabase.StreamClaimAsync(key: consumerContext.Stream,
                                                                            consumerGroup: consumerContext.Group,
                                                                            claimingConsumer: consumerContext.Name,
                                                                            minIdleTimeInMs: unhealthyDuration,
                                                                            messageIds: new[] { pendingMessage.MessageId });
                    if (claimResult.IsNullOrEmpty())
                    {
                        continue;
                    }

                    var message = claimResult[0].ToRedisStreamMessage(pendingMessage.DeliveryCount);
                    // A claimed entry without an id is taken as deleted and acknowledged to clear
                    // it. A failed acknowledgement is only logged, so the scan goes on.
                    if (string.IsNullOrEmpty(message.Id))
                    {
                        _logger.Warning(message: $"Received a null message entry for message {pendingMessage.MessageId}",
                                        info: new RedisStreamLogInfo(consumerContext, message));

                        try
                        {
                            await _acknowledger.AcknowledgeConsumedMessage(pendingMessage.MessageId, consumerContext.Stream, consumerContext.Group);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning($"Failed to acknowledge deleted message {pendingMessage.MessageId}", ex, new RedisStreamLogInfo(consumerContext, message));
                        }

                        continue;
                    }

                    // DeliveryCount comes from the listing taken before this claim. With
                    // maxAttempts 3, an entry delivered 3 times is dead-lettered and the scan
                    // continues.
                    if (pendingMessage.DeliveryCount >= maxAttempts)
                    {
                        await _deadLetterQueuePublisher.SendMessageToDeadLettersQueue(consumerContext, message);
                        continue;
                    }

                    return message;
                }

                // Starts the next page just past this page's last id, so no entry is listed twice.
                startId = GetNextId(pendingMessages.Last().MessageId);
            }

            return null;
        }

        private static string GetNextId(string messageId)
        {
            // Stream ids have the form milliseconds-sequence. The first part is kept and one is
            // added to the sequence, so "1700-4" becomes "1700-5".
            var parts = messageId.Split("-");
            Ensure.That(conditionResult: parts.Length == 2, message: "There should be two parts");
            return $"{parts[0]}-{long.Parse(parts[1]) + 1}";
        }
    }
}
