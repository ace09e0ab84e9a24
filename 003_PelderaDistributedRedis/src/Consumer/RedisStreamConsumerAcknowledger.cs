/*
 * Acknowledges a consumed entry in a stream group. When Redis confirms the acknowledgement, it
 * advances that group's offset counter, which feeds the lag metric.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    public class RedisStreamConsumerAcknowledger : IRedisStreamConsumerAcknowledger
    {
        private readonly IRedisStreamConsumerLagReporter _consumerLagReporter;
        private readonly IExtendedLogger _logger;
        private readonly IDatabase _redisDatabase;

        public RedisStreamConsumerAcknowledger(IRedisDatabaseProvider redisDatabaseProvider,
                                               IRedisStreamConsumerLagReporter consumerLagReporter,
                                               IExtendedLogger logger)
        {
            _redisDatabase = redisDatabaseProvider.GetDatabase();
            _consumerLagReporter = consumerLagReporter;
            _logger = logger;
        }

        public async Task<bool> AcknowledgeConsumedMessage(string messageId, string streamName, string consumerGroup)
        {
            // Redis returns how many ids it acknowledged. Zero means the id was not pending for
            // this group, so nothing is counted and false is returned.
            long acknowledgeAsync = await _redisDatabase.StreamAcknowledgeAsync(key: streamName, groupName: consumerGroup, messageId: messageId);
            if (acknowledgeAsync == 0)
            {
                _logger.Warning(message: $"Couldn't acknowledge message [{messageId}] in stream [{streamName}], the message was probably acknowledged already.",
                                info: new {streamName, consumerGroup});
                return false;
            }

            // The group counter moves by one only for acknowledgements Redis actually performed,
            // which keeps it in step with acknowledged entries.
            _consumerLagReporter.IncreaseConsumerGroupOffset(streamName, consumerGroup);
            return true;
        }
    }
}
