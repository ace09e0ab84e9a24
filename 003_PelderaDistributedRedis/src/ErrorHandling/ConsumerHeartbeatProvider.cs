/*
 * Keeps a message that is still being processed marked as active in its stream's consumer group by
 * re-claiming it on a timer. ProduceHeartbeat starts a timer that calls SendHeartbeat. Each tick
 * claims the message again for the same consumer, which resets its idle time, and then records a
 * count metric. Failures are logged as warnings and do not reach the timer thread.
 */
using System;
using System.Threading;
using Humanizer;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.ErrorHandling
{
    public class ConsumerHeartbeatProvider : IConsumerHeartbeatProvider
    {
        public ConsumerHeartbeatProvider(IRedisDatabaseProvider redisDatabaseProvider,
            IRedisStreamsConfiguration redisStreamsConfiguration, IExtendedLogger logger)
        {
            _redisStreamsConfiguration = redisStreamsConfiguration;
            _redisDatabase = redisDatabaseProvider.GetDatabase();
            _logger = logger;
        }

        public Timer ProduceHeartbeat(RedisConsumptionContext context)
        {
            TimerCallback timerCallback = _ => { SendHeartbeat(context); };

            // HeartbeatInterval is read as milliseconds, so 5000 gives a five-second period. The
            // zero due time sends the first heartbeat at once. The returned Timer keeps firing
            // until the caller disposes it.
            var interval = _redisStreamsConfiguration.HeartbeatInterval.Milliseconds();
            return new Timer(timerCallback, null, TimeSpan.Zero, interval);
        }

        private async void SendHeartbeat(RedisConsumptionContext context)
        {
            try
            {
                // A minimum idle time of 0 lets the claim succeed whatever the current idle time
                // is. The ids-only form returns only ids and does not read the message body.
                await _redisDatabase.StreamClaimIdsOnlyAsync(context.ConsumerContext.Stream,
                    context.ConsumerContext.Group, context.ConsumerContext.Name, 0,
                    new[] { (RedisValue)context.Message.Id });
                
                _logger.BuildMetric("DistributedConsumerHeartbeat")
                    .WithRedisStreamDimensions(new RedisStreamLogInfo(context))
                    .WithCountValue(1)
                    .Send();
            }
            catch (Exception ex)
            {
                _logger.Warning("Couldn't send heartbeat", ex, new RedisStreamLogInfo(context));
            }
        }

        private readonly IDatabase _redisDatabase;
        private readonly IRedisStreamsConfiguration _redisStreamsConfiguration;
        private readonly IExtendedLogger _logger;
    }
}
