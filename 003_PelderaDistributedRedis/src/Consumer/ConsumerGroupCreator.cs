/*
 * Makes sure a Redis stream has a named consumer group before consumers read from it. It first
 * lists the stream's existing groups and returns early if the name is already there. Otherwise it
 * asks Redis to create the group and records a count metric on success. Failures are logged and
 * never thrown, so callers always carry on whether or not the group now exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer;

public class ConsumerGroupCreator : IConsumerGroupCreator
{
    private readonly IExtendedLogger _logger;
    private readonly IDatabase _redisDatabase;

    public ConsumerGroupCreator(IRedisDatabaseProvider redisDatabaseProvider, IExtendedLogger logger)
    {
        _redisDatabase = redisDatabaseProvider.GetDatabase();
        _logger = logger;
    }

    public async Task CreateConsumerGroupIfNeeded(string streamName, string consumerGroupName)
    {
        // A missing stream key is treated as having no groups, so the group-info query only runs
        // against an existing stream; a null reply also becomes an empty array.
        var groups = await _redisDatabase.KeyExistsAsync(streamName) ? await _redisDatabase.StreamGroupInfoAsync(streamName) ?? new StreamGroupInfo[0] : new StreamGroupInfo[0];
        var additionalInfo = new
        {
            StreamName = streamName,
            ConsumerGroupName = consumerGroupName,
            GroupCount = groups.Length,
        };

        // Group names are compared exactly, so names that differ only in case count as different
        // groups.
        if (groups.Any(g => g.Name == consumerGroupName))
        {
            _logger.Debug($"Consumer group [{consumerGroupName}] for stream [{streamName}] already exists", additionalInfo);
            return;
        }

        try
        {
            // StreamPosition.Beginning lets the new group read entries that were added before it
            // existed. The library's create call also creates the stream when it is absent, which
            // suits the empty-stream case above.
            if (!await _redisDatabase.StreamCreateConsumerGroupAsync(streamName, consumerGroupName, StreamPosition.Beginning))
            {
                _logger.Error($"Failed to create consumer group [{consumerGroupName}] for stream [{streamName}] - request returned false", null, additionalInfo);
                return;
            }

            _logger.BuildMetric("RedisConsumerGroupCreated")
                .WithDimension($"stream", streamName)
                .WithDimension($"group", consumerGroupName)
                .WithCountValue(1)
                .Send();
            _logger.Info($"Created a consumer group [{consumerGroupName}] for stream [{streamName}]", additionalInfo);
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to create consumer group [{consumerGroupName}] for stream [{streamName}]", e, additionalInfo);
        }
    }
}
