using BusinessLogic.LayerDownloader;
using BusinessLogic.ResultBuilder;
using Domain;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Settings;
using Peldera.Logging;
using Peldera.Logging.Apm;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Yarn.Proxy;
using StackExchange.Redis;
using Xunit;

// Containers of the Redis library share one static connection: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

public class ResultBuilderStepTests
{
    [Fact]
    public void SharedLayersAreAddedOnceAndStagesGetLastLayerAndDistribution()
    {
        var first = new ContainerStage { StageName = "build", ImageName = "a", ImageTag = "1" };
        var second = new ContainerStage { StageName = "final", ImageName = "b", ImageTag = "2" };
        var image = new ResolvedDockerImage { Stages = { first, second } };
        var layers = new Dictionary<string, ICollection<LayerNode>>
        {
            [first.GetKey()] = new List<LayerNode> { new() { LayerId = "l1" }, new() { LayerId = "l2", ParentLayerId = "l1" } },
            [second.GetKey()] = new List<LayerNode> { new() { LayerId = "l1" }, new() { LayerId = "l3", ParentLayerId = "l1" } }
        };
        var packages = new Dictionary<string, IEnumerable<SystemPackageDto>>
        {
            ["l1"] = new[] { new SystemPackageDto("libc6", "2.36", "deb", "glibc", "2.36-9") },
            ["l2"] = Array.Empty<SystemPackageDto>(),
            ["l3"] = new[] { new SystemPackageDto("curl", "7.88", "deb") }
        };

        var result = new ResultBuilderStep(new ConsoleLogger()).BuildResult(new[] { image }, layers, packages,
            new Dictionary<string, string> { [first.GetKey()] = "Debian GNU/Linux 12" });

        Assert.Equal(new[] { "l1", "l2", "l3" }, result.Layers.Keys);
        Assert.Equal("l1", result.Layers["l3"].ParentLayerId);
        Assert.Equal("glibc", result.Layers["l1"].Packages!.Single().Source);
        Assert.Equal(("l2", "l3"), (first.LayerId, second.LayerId));
        Assert.Equal(("Debian GNU/Linux 12", ""), (first.Distribution, second.Distribution));
        Assert.Same(image, result.ImagePaths.Single());
    }

    [Fact]
    public void StageWithoutLayerEntryGetsNoLayers()
    {
        var stage = new ContainerStage { StageName = "final", ImageName = "b", ImageTag = "2" };
        var image = new ResolvedDockerImage { Stages = { stage } };

        var result = new ResultBuilderStep(new ConsoleLogger()).BuildResult(new[] { image }, new Dictionary<string, ICollection<LayerNode>>(),
            new Dictionary<string, IEnumerable<SystemPackageDto>>(), new Dictionary<string, string>());

        Assert.Empty(result.Layers);
        Assert.Equal(string.Empty, stage.LayerId);
    }
}

public class YarnProxyBuilderTests
{
    [Fact]
    public void CredentialsGoIntoTheUrlOnlyWhenBothAreSet()
    {
        var (http, https) = new YarnProxyBuilder().GetProxy(new Dictionary<ProxyType, Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy>
        {
            [ProxyType.Http] = new Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy { Host = "proxy.local", Port = 3128, User = "u" },
            [ProxyType.Https] = new() { Host = "secure.local", Port = 8443, User = "u@corp", Password = "p:w/d" }
        });

        Assert.Equal("http://proxy.local:3128", http);
        Assert.Equal("http://u%40corp:p%3Aw%2Fd@secure.local:8443", https);
    }
}

public class RedisRulesTests
{
    private record OrderPaidMessage(int Id);

    [Fact]
    public void StreamNameDropsMessageSuffixAndHonoursCustomNameAndGlobal()
    {
        Assert.Equal("svc:OrderPaid", new DistributedQueueSettings().FormatStreamName<OrderPaidMessage>("svc"));
        Assert.Equal("svc:orders", new DistributedQueueSettings { CustomName = "orders" }.FormatStreamName<OrderPaidMessage>("svc"));
        Assert.Equal("_Global:OrderPaid", new DistributedConsumerSettings { IsGlobal = true }.FormatStreamName<OrderPaidMessage>("svc"));
    }

    [Fact]
    public void RequestContextKeepsIdsAndTraceDataThroughJson()
    {
        var context = new RedisRequestContext { RequestId = "r-1", TenantId = "t-1", ApmTraceContext = new TraceContext("00-trace-span-01") };

        var read = new RedisRequestContext(context.ToJsonString());

        Assert.Equal(("r-1", "t-1", "00-trace-span-01"), (read.RequestId, read.TenantId, read.ApmTraceContext.TraceData));
        Assert.Equal("Unknown", new RedisRequestContext("not json").TenantId);
    }

    [Fact]
    public void StreamMessageRoundTripsThroughStreamEntry()
    {
        var expiration = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var message = new RedisStreamMessage
        {
            RequestId = "r-2", Publisher = "svc", Payload = "{}", IsInStorage = true, Expiration = expiration,
            RedisRequestContext = new RedisRequestContext { RequestId = "r-2", TenantId = "t-2" }
        };

        var read = new StreamEntry("1-1", message.ToNameValueEntries()).ToRedisStreamMessage(3);

        Assert.Equal(("1-1", "r-2", "svc", "{}", true, 3), (read.Id, read.RequestId, read.Publisher, read.Payload, read.IsInStorage, read.Attempts));
        Assert.Equal(expiration, read.Expiration);
        Assert.Equal("t-2", read.RedisRequestContext.TenantId);
    }
}
