using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Autofac;
using Microsoft.AspNetCore.Http;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;
using Xunit;

namespace Backend.Tests;

public record PingMessage(string Text);

public class RedisTests
{
    static RedisTests()
    {
        // A failed message is reclaimed after 300 ms idle instead of 5 s.
        Environment.SetEnvironmentVariable("HeartbeatUnhealthyThreshold", "300");
        Environment.SetEnvironmentVariable("HeartbeatInterval", "100");
        Environment.SetEnvironmentVariable("ConsumerIdlePeriod", "50");
    }

    [Fact]
    public async Task J7_CacheKeepsValuesMovesLargeOnesToS3AndDropsExpiredKeys()
    {
        await using var container = Build(null);
        var cache = container.Resolve<IDistributedCacheProvider>();
        var db = container.Resolve<IRedisDatabaseProvider>().GetDatabase();
        var key = $"test-{Guid.NewGuid():N}";

        Assert.True(await cache.PutValue(key, "small", TimeSpan.FromMinutes(1)));
        Assert.Equal("small", await cache.GetValue<string>(key));
        Assert.True(await cache.RemoveKey(key));
        Assert.Null(await cache.GetValue<string>(key));

        var large = string.Concat(Enumerable.Range(0, 5_000).Select(i => $"{i:D7}|"));
        await cache.PutValue(key, large, TimeSpan.FromMinutes(1));
        var stored = JsonDocument.Parse((string)(await db.StringGetAsync($"{ServiceName(container)}:{key}"))!).RootElement;
        Assert.True(stored.GetProperty("IsInStorage").GetBoolean());
        Assert.EndsWith(".json", stored.GetProperty("Payload").GetString());
        Assert.Equal(large, await cache.GetValue<string>(key));

        await cache.PutValue(key, "short-lived", TimeSpan.FromMilliseconds(300));
        await Task.Delay(700);
        Assert.Null(await cache.GetValue<string>(key));
    }

    [Fact]
    public async Task J8_PublisherNamesStreamsWritesExpirationTrimsAndCountsOffsets()
    {
        await using var container = Build(null);
        var publisher = container.Resolve<IDistributedPublisher>();
        var db = container.Resolve<IRedisDatabaseProvider>().GetDatabase();
        var text = Guid.NewGuid().ToString("N");

        await publisher.Publish(new PingMessage(text), new DistributedPublisherSettings { Expiration = TimeSpan.FromHours(1) });
        var entry = (await db.StreamRangeAsync($"{ServiceName(container)}:Ping", count: 1, messageOrder: Order.Descending)).Single();
        Assert.Contains(text, (string)entry["Payload"]!);
        Assert.InRange((long)entry["ExpirationDateTime"], DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() - 5,
            DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

        var global = new DistributedPublisherSettings { CustomName = text, IsGlobal = true, MaxItems = 1 };
        for (var i = 0; i < 40; i++)
        {
            await publisher.Publish(new PingMessage($"{i}"), global);
        }

        Assert.InRange(await db.StreamLengthAsync($"_Global:{text}"), 1, 39);
        await Until(async () => (long)await db.StringGetAsync($"_Global:{text}:Offset") == 40);
    }

    [Fact]
    public async Task J9_ConsumerTakesEachMessageOnceAndAcknowledgesWithinItsParallelism()
    {
        var probe = new Probe { Parallelism = 2, DelayMs = 300 };
        await using var container = Build(probe);
        var (db, stream, group) = Stream(container, probe);

        await PublishProbes(container, probe, "a", "b", "c", "d");

        await Until(async () => (long)await db.StringGetAsync($"{stream}:{group}:Offset") == 4);
        await Task.Delay(400);
        Assert.Equal(new[] { "a", "b", "c", "d" }, probe.Received.Select(r => r.Text).Order());
        Assert.Equal(2, probe.MaxInFlight);
        Assert.Equal(0, (await db.StreamPendingAsync(stream, group)).PendingMessageCount);
    }

    [Fact]
    public async Task J9_FailingConsumerIsRetriedUntilMaxAttemptsThenDeadLettered()
    {
        var probe = new Probe { Throw = true, MaxAttempts = 2 };
        await using var container = Build(probe);
        var (db, stream, group) = Stream(container, probe);

        await PublishProbes(container, probe, "fails");

        await Until(async () => await db.StreamLengthAsync($"{stream}:Failed") == 1);
        await Task.Delay(700);
        Assert.Equal(2, probe.Received.Count);
        Assert.Equal(0, (await db.StreamPendingAsync(stream, group)).PendingMessageCount);
        Assert.Contains("fails", (string)(await db.StreamRangeAsync($"{stream}:Failed")).Single()["Payload"]!);
    }

    [Fact]
    public async Task J9_ExpiredMessageIsAcknowledgedWithoutBeingConsumed()
    {
        var probe = new Probe();
        await using var container = Build(probe);
        var (db, stream, group) = Stream(container, probe);
        var publisher = container.Resolve<IDistributedPublisher>();

        // An expiration already past when the message is published.
        await publisher.Publish(new ProbeMessage("expired"),
            new DistributedPublisherSettings { CustomName = probe.Stream, Expiration = TimeSpan.FromSeconds(-1) });
        await PublishProbes(container, probe, "live");

        await Until(async () => (long)await db.StringGetAsync($"{stream}:{group}:Offset") == 2);
        Assert.Equal(new[] { "live" }, probe.Received.Select(r => r.Text));
        Assert.Equal(0, (await db.StreamPendingAsync(stream, group)).PendingMessageCount);
    }

    [Fact]
    public async Task J10_RequestIdTenantAndTraceDataOfThePublishingFlowReachTheConsumer()
    {
        var probe = new Probe();
        await using var container = Build(probe);
        var context = container.Resolve<IRedisRequestProvider>().GetCurrentRedisRequestContext();
        context.RequestId = $"req-{Guid.NewGuid():N}";
        context.TenantId = "tenant-1";
        using var activity = new Activity("publishing request").Start();

        await PublishProbes(container, probe, "first", "second");

        await Until(() => Task.FromResult(probe.Received.Count == 2));
        foreach (var received in probe.Received)
        {
            Assert.Equal(context.RequestId, received.Context.RequestId);
            Assert.Equal("tenant-1", received.Context.TenantId);
            Assert.Equal(activity.Id, received.Context.ApmTraceContext.TraceData);
            Assert.Equal(activity.Id, received.TransactionParent);
        }
    }

    [Fact]
    public async Task J10_RequestIdAndTenantHeadersAreReadInAnyLetterCase()
    {
        var http = new DefaultHttpContext();
        http.Request.Headers["x-request-id"] = "req-from-header";
        http.Request.Headers["x-tenant-id"] = "tenant-from-header";
        var builder = new ContainerBuilder();
        builder.RegisterModule<RedisRegistrarModule>();
        builder.RegisterInstance(new ConsoleLogger()).As<IExtendedLogger>();
        builder.RegisterInstance(new HttpContextAccessor { HttpContext = http }).As<IHttpContextAccessor>();
        await using var container = builder.Build();

        var context = container.Resolve<IRedisRequestProvider>().GetCurrentRedisRequestContext();

        Assert.Equal(("req-from-header", "tenant-from-header"), (context.RequestId, context.TenantId));
    }

    [Fact]
    public void Configuration_TakesEnvironmentValuesThenDefaultsAndNullOnlyWithAllowDefault()
    {
        var redis = ConfigurationFactory.Create<IRedisConfiguration>();
        var streams = ConfigurationFactory.Create<IRedisStreamsConfiguration>();

        Assert.Equal(Environment.GetEnvironmentVariable("RedisAddresses"), redis.RedisAddresses);
        Assert.Null(redis.RedisUser);
        Assert.Equal(5000, redis.RedisConnectionRetryTimeInMs);
        Assert.False(redis.RedisSslEnabled);
        Assert.Equal(300L, streams.HeartbeatUnhealthyThreshold);
        Assert.Equal(1u, streams.DefaultDegreeOfParallelism);
    }

    [Fact]
    public void Configuration_MissingRequiredSettingFailsNamingIt()
    {
        var error = Assert.Throws<InvalidOperationException>(() => ConfigurationFactory.Create<IRequiredSettings>());

        Assert.Contains("RedisTestsRequiredSetting", error.Message);
    }

    public interface IRequiredSettings
    {
        [ConfigurationOptions]
        string RedisTestsRequiredSetting { get; }
    }

    public record ProbeMessage(string Text);

    public sealed class Probe
    {
        public string Stream { get; } = $"test-{Guid.NewGuid():N}";
        public uint Parallelism { get; init; } = 1;
        public int? MaxAttempts { get; init; }
        public int DelayMs { get; init; }
        public bool Throw { get; init; }
        public ConcurrentQueue<(string Text, RedisRequestContext Context, string? TransactionParent)> Received { get; } = new();
        public int InFlight;
        public int MaxInFlight;
    }

    public class ProbeConsumer : IDistributedConsumer<ProbeMessage>
    {
        private readonly Probe _probe;
        private readonly IRedisRequestProvider _requestProvider;

        public ProbeConsumer(Probe probe, IRedisRequestProvider requestProvider)
        {
            _probe = probe;
            _requestProvider = requestProvider;
        }

        public DistributedConsumerSettings Settings => new()
        {
            CustomName = _probe.Stream, DegreeOfParallelism = _probe.Parallelism, MaxAttempts = _probe.MaxAttempts
        };

        public async Task Consume(ProbeMessage message, IConsumptionContext context)
        {
            var inFlight = Interlocked.Increment(ref _probe.InFlight);
            lock (_probe) _probe.MaxInFlight = Math.Max(_probe.MaxInFlight, inFlight);
            _probe.Received.Enqueue((message.Text, _requestProvider.GetCurrentRedisRequestContext(), Activity.Current?.ParentId));
            await Task.Delay(_probe.DelayMs);
            Interlocked.Decrement(ref _probe.InFlight);
            if (_probe.Throw) throw new InvalidOperationException("consumer fails");
        }
    }

    private static IContainer Build(Probe? probe)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<RedisRegistrarModule>();
        builder.RegisterInstance(new ConsoleLogger()).As<IExtendedLogger>();
        if (probe != null)
        {
            builder.RegisterInstance(probe);
            builder.RegisterDistributedConsumer<ProbeConsumer, ProbeMessage>();
        }

        return builder.Build();
    }

    private static string ServiceName(IContainer container) => container.Resolve<IRedisStreamsConfiguration>().ServiceName;

    private static (IDatabase Db, string Stream, string Group) Stream(IContainer container, Probe probe) =>
        (container.Resolve<IRedisDatabaseProvider>().GetDatabase(), $"{ServiceName(container)}:{probe.Stream}", ServiceName(container));

    private static async Task PublishProbes(IContainer container, Probe probe, params string[] texts)
    {
        foreach (var text in texts)
        {
            await container.Resolve<IDistributedPublisher>().Publish(new ProbeMessage(text),
                new DistributedPublisherSettings { CustomName = probe.Stream });
        }
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var waited = 0; !await condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "condition not met within 10 s");
            await Task.Delay(50);
        }
    }
}
