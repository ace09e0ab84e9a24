/*
 * Command-line example that runs the Redis library end to end. The container registers the Redis
 * module, a console logger and the greeting consumer, whose worker starts when the container is
 * built. The run sets a request id and a tenant id, then publishes COUNT greetings inside a
 * captured span. It waits until the consumer has seen each greeting, then runs put, get and remove
 * against the cache.
 */
using System.Diagnostics;
using Autofac;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

/// <summary>
/// redis [COUNT]: publishes COUNT greetings and prints what the consumer receives, then puts, gets
/// and removes a small and a large cache value.
/// </summary>
public static class RedisExample
{
    public static async Task<int> Run(string[] args)
    {
        // COUNT defaults to 3, and a non-numeric argument makes int.Parse throw.
        var count = args.Length > 0 ? int.Parse(args[0]) : 3;
        var builder = new ContainerBuilder();
        builder.RegisterModule<RedisRegistrarModule>();
        builder.RegisterInstance(new ConsoleLogger()).As<IExtendedLogger>();
        builder.RegisterDistributedConsumer<GreetingConsumer, GreetingMessage>();
        // Disposing the container at the end of Run stops the consumer worker.
        await using var container = builder.Build();

        var logger = container.Resolve<IExtendedLogger>();
        var context = container.Resolve<IRedisRequestProvider>().GetCurrentRedisRequestContext();
        // These are set before publishing so the printed ids can be compared with the ones the
        // consumer reads from its own context.
        context.RequestId = $"req-{Guid.NewGuid():N}";
        context.TenantId = "tenant-example";
        await logger.CaptureSpanAsync("publish greetings", async () =>
        {
            Console.WriteLine($"publishing {count} message(s) as {context.RequestId}, trace {Activity.Current?.Id}");
            var publisher = container.Resolve<IDistributedPublisher>();
            for (var i = 1; i <= count; i++)
            {
                await publisher.Publish(new GreetingMessage($"hello {i}"));
            }
        }, "example");

        // Each wait takes one release from the consumer and allows up to 15 seconds. For example,
        // with COUNT 3, if only two messages arrive it prints received 2 of 3 and exits with 1.
        for (var i = 0; i < count; i++)
        {
            if (!await GreetingConsumer.Received.WaitAsync(TimeSpan.FromSeconds(15)))
            {
                Console.WriteLine($"received {i} of {count} message(s) in time");
                return 1;
            }
        }

        var cache = container.Resolve<IDistributedCacheProvider>();
        // Ten characters repeated 4,000 times give 40,000 chars, which are printed below as 80,000
        // bytes of UTF-16.
        var large = string.Concat(Enumerable.Repeat("0123456789", 4_000));
        await cache.PutValue("example:small", "a small value", TimeSpan.FromMinutes(5));
        await cache.PutValue("example:large", large, TimeSpan.FromDays(2));
        Console.WriteLine($"cache get small: {await cache.GetValue<string>("example:small")}");
        var readLarge = await cache.GetValue<string>("example:large");
        Console.WriteLine($"cache get large ({large.Length * sizeof(char)} bytes): read back whole: {readLarge == large}");
        Console.WriteLine($"cache remove: {await cache.RemoveKey("example:small")}, {await cache.RemoveKey("example:large")}");
        // A null result prints as (none).
        Console.WriteLine($"cache get after remove: {await cache.GetValue<string>("example:small") ?? "(none)"}");
        return 0;
    }

    public record GreetingMessage(string Text);

    public class GreetingConsumer : IDistributedConsumer<GreetingMessage>
    {
        /// <summary>
        /// Static, so every consumer instance releases the same semaphore. It starts at 0, so the
        /// waits above block until messages are consumed.
        /// </summary>
        public static readonly SemaphoreSlim Received = new(0);
        private readonly IRedisRequestProvider _requestProvider;

        public GreetingConsumer(IRedisRequestProvider requestProvider)
        {
            _requestProvider = requestProvider;
        }

        /// <summary>
        /// Each read returns a new settings record, which asks for a degree of parallelism of 2.
        /// </summary>
        public DistributedConsumerSettings Settings => new() { DegreeOfParallelism = 2 };

        public Task Consume(GreetingMessage message, IConsumptionContext context)
        {
            var request = _requestProvider.GetCurrentRedisRequestContext();
            Console.WriteLine($"consumed '{message.Text}' request {request.RequestId} tenant {request.TenantId} " +
                              $"trace {request.ApmTraceContext?.TraceData} (consumer transaction parent {Activity.Current?.ParentId})");
            Received.Release();
            return Task.CompletedTask;
        }
    }
}
