/*
 * Moves a message that could not be processed out of its stream. It appends a copy to a companion
 * stream named after the original with a ":Failed" suffix, then acknowledges the original in its
 * consumer group. Any failure is logged as an error and swallowed, so callers are not told whether
 * the move happened.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.ErrorHandling
{
    internal class DeadLetterQueuePublisher : IDeadLetterQueuePublisher
    {
        public DeadLetterQueuePublisher(IRedisDatabaseProvider redisDatabaseProvider,
            IExtendedLogger logger, IRedisStreamsConfiguration configuration,
            IRedisStreamConsumerAcknowledger acknowledger)
        {
            _redisDatabaseProvider = redisDatabaseProvider;
            _logger = logger;
            _configuration = configuration;
            _acknowledger = acknowledger;
        }

        public async Task SendMessageToDeadLettersQueue(RedisConsumerContext consumerContext,
            RedisStreamMessage redisStreamMessage)
        {
            try
            {
                // For a stream "billing:Order" the copy goes to "billing:Order:Failed", so each
                // source stream gets its own failed stream.
                var queueName = consumerContext.Stream + ":Failed";

                // maxLength caps the failed stream at DefaultMaxStreamSize. Approximate trimming
                // is not requested, so the length is kept exact and the oldest entries are
                // dropped.
                await _redisDatabaseProvider.GetDatabase().StreamAddAsync(
                    queueName,
                    redisStreamMessage.ToNameValueEntries(),
                    maxLength: _configuration.DefaultMaxStreamSize);

                // Acknowledged after the copy: if the add fails, the message stays pending and a
                // later scan of the pending list sends it again.
                await _acknowledger.AcknowledgeConsumedMessage(redisStreamMessage.Id, consumerContext.Stream,
                    consumerContext.Group);
            }
            catch (Exception ex)
            {
                var errorMessage =
                    $"Error occured while sending to a dead letters queue a message with id '{redisStreamMessage.Id}' from group with name '{consumerContext.Group}' and stream with name '{consumerContext.Stream}'";
                _logger.Error(errorMessage, ex, new RedisStreamLogInfo(consumerContext, redisStreamMessage));
            }
        }

        private readonly IExtendedLogger _logger;
        private readonly IRedisDatabaseProvider _redisDatabaseProvider;
        private readonly IRedisStreamsConfiguration _configuration;
        private readonly IRedisStreamConsumerAcknowledger _acknowledger;
    }
}
