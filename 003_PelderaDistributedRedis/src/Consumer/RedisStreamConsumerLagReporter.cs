/*
 * Keeps two Redis counters: one per stream for published entries, and one per consumer group for
 * acknowledged entries. After each group increment, their difference is reported as a lag metric.
 * Both increase methods catch and log every failure, so counting never interrupts publishing or
 * consuming.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer
{
    public class RedisStreamConsumerLagReporter : IRedisStreamConsumerLagReporter
    {
        /// <summary>
        /// For stream "orders" this gives "orders:Offset". The group key for group "billing" is
        /// "orders:billing:Offset".
        /// </summary>
        private const string PublisherOffsetKey = "{0}:Offset";
        private const string ConsumerGroupOffsetKey = "{0}:{1}:Offset";
        private readonly IExtendedLogger _logger;
        private readonly IDatabase _redisDatabase;

        public RedisStreamConsumerLagReporter(IRedisDatabaseProvider redisDatabaseProvider,
                                              IExtendedLogger logger)
        {
            _logger = logger;
            _redisDatabase = redisDatabaseProvider.GetDatabase();
        }

        public async Task IncreasePublisherOffset(string streamName)
        {
            try
            {
                var incrementKey = string.Format(PublisherOffsetKey, streamName);
                // INCR treats a missing key as zero, so the first publish sets the counter to 1.
                await _redisDatabase.StringIncrementAsync(incrementKey);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to increase offset for stream [{streamName}]", ex, new {streamName});
            }
        }

        public async Task IncreaseConsumerGroupOffset(string streamName, string consumerGroup)
        {
            try
            {
                var incrementKey = string.Format(ConsumerGroupOffsetKey, streamName, consumerGroup);
                await _redisDatabase.StringIncrementAsync(incrementKey);

                // Lag is read after the increment, so the reported value already includes this
                // acknowledgement.
                await ReportLag(streamName, consumerGroup);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to increase offset for consumer group [{consumerGroup}] in stream [{streamName}]", ex, new { streamName, consumerGroup });
            }
        }

        private async Task ReportLag(string streamName, string groupName)
        {
            var publisherOffsetKey = string.Format(PublisherOffsetKey, streamName);
            var consumerGroupOffsetKey = string.Format(ConsumerGroupOffsetKey, streamName, groupName);

            // Both counters are fetched in one multi-key read.
            var result = await _redisDatabase.StringGetAsync(new RedisKey[] {publisherOffsetKey, consumerGroupOffsetKey});
            // A counter that does not exist yet, before the first publish or acknowledgement,
            // comes back empty, and then no metric is sent.
            if (result.Length != 2 || result[0].IsNullOrEmpty || result[1].IsNullOrEmpty)
            {
                _logger.Error($"Couldn't get offset counts", null, null);
                return;
            }

            // Published minus acknowledged: 120 published and 115 acknowledged give a lag of 5.
            var lag = (long)result[0] - (long)result[1];
            _logger.BuildMetric("RedisConsumerGroupLag")
                   .WithDimension("stream", streamName)
                   .WithDimension("group", groupName)
                   .WithCountValue(lag)
                   .Send();
        }
    }
}
