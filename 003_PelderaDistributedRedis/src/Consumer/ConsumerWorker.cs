/*
 * Runs a single background read loop for one consumer type against its Redis stream. Start
 * launches the loop once, and DisposeAsync cancels it and waits for it to finish. The two methods
 * are serialized by a one-slot semaphore and share the _task, _isDisposed and cancellation-source
 * state. The loop makes sure the consumer group exists, then keeps pulling messages and handing
 * each one off without awaiting it. A second semaphore caps the number of messages in flight at
 * the configured degree of parallelism.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Settings;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerWorker<TConsumerImplementer, TMessage> : IConsumerWorker<TConsumerImplementer, TMessage>, IAsyncDisposable
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    private readonly DistributedConsumerSettings _distributedConsumerSettings;
    /// <summary>
    /// Cancelled in DisposeAsyncCore. Its token stops both the wait for a free slot and the idle
    /// delay in the loop, and it is also passed to the message consumer.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IRedisStreamsConfiguration _configuration;
    private readonly IConsumerGroupCreator _consumerGroupCreator;
    private readonly IExtendedLogger _logger;
    private readonly INextMessageConsumer<TConsumerImplementer, TMessage> _nextMessageConsumer;
    private readonly IConsumerMessageProvider _consumerMessageProvider;
    /// <summary>
    /// Guards Start against DisposeAsync (and against repeated calls of each), so that the task can
    /// never be started after disposal begins.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
    private volatile bool _isDisposed;

    private Task _task;

    public ConsumerWorker(IRedisStreamsConfiguration configuration, IExtendedLogger logger, IConsumerGroupCreator consumerGroupCreator, INextMessageConsumer<TConsumerImplementer, TMessage> nextMessageConsumer, IConsumerSettingsProvider<TConsumerImplementer, TMessage> consumerSettingsProvider, IConsumerMessageProvider consumerMessageProvider, IRedisDatabaseProvider redisDatabaseProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _consumerGroupCreator = consumerGroupCreator;
        _nextMessageConsumer = nextMessageConsumer;
        _consumerMessageProvider = consumerMessageProvider;
        // Settings are resolved once, when the worker is built; values filled in from
        // configuration are fixed for the worker's lifetime.
        _distributedConsumerSettings = consumerSettingsProvider.GetSettings();
    }

    public void Start()
    {
        _semaphoreSlim.Wait();

        try
        {
            Ensure.NotNull(nameof(_isDisposed), _isDisposed);
            // Start may only succeed once per worker; a second call fails this check because _task
            // is already set.
            Ensure.That($"{nameof(Task)} should not be started", _task == null);

            var cancellationToken = _cancellationTokenSource.Token;
            _task = Task.Run(() => ConsumeMessages(cancellationToken), cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private async Task ConsumeMessages(CancellationToken cancellationToken)
    {
        // Every worker joins the consumer group named after the service, under a fresh random
        // consumer name. Several workers in one service therefore share a group, while Redis
        // tracks each one's pending entries separately.
        var consumerContext = new RedisConsumerContext
        {
            Stream = _distributedConsumerSettings.FormatStreamName<TMessage>(_configuration.ServiceName),
            Group = _configuration.ServiceName,
            Name = Guid.NewGuid()
                .ToString()
        };

        try
        {
            await _consumerGroupCreator.CreateConsumerGroupIfNeeded(consumerContext.Stream, consumerContext.Group);

            _logger.Info($"Consuming messages from [{consumerContext.Stream}] as [{consumerContext.Name}]...");

            var concurrentConsumerCount = _distributedConsumerSettings.DegreeOfParallelism;
            // Each slot stands for one message being processed. With a DegreeOfParallelism of 4,
            // four messages can be in flight, and a fifth iteration waits here until one of them
            // completes.
            using var slim = new SemaphoreSlim((int) concurrentConsumerCount);

            do
            {
                await slim.WaitAsync(cancellationToken);

                var message = await _consumerMessageProvider.GetMessage<TMessage>(consumerContext, _distributedConsumerSettings.Serializer, _distributedConsumerSettings.MaxAttempts!.Value);

                if (message == null)
                {
                    // With no message available, the loop sleeps for the configured idle period
                    // before it polls again. The slot is returned afterwards, so an empty stream
                    // never holds a slot for longer than one poll cycle.
                    await Task.Delay(_configuration.ConsumerIdlePeriod, cancellationToken);

                    slim.Release();
                }
                else
                {
                    // Processing runs without being awaited, which lets the loop fetch the next
                    // message at once; the slot is released when that processing task completes.
                    _ = _nextMessageConsumer.ConsumeNextMessage(consumerContext, message, cancellationToken)
                        .ContinueWith(_ => slim.Release(), cancellationToken);
                }
            } while (!cancellationToken.IsCancellationRequested);
        }
        catch (Exception e) when (e is TaskCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception e)
        {
            var message = $"Error occured in consumer worker while processing stream with name '{consumerContext.Stream}' for consumer group '{consumerContext.Group} and consumer '{consumerContext.Name}''";
            _logger.Error(message, e, consumerContext);
        }
    }

    #region IAsyncDisposable

    /// <summary>
    /// A second call reaches the semaphore that the first call already disposed; the resulting
    /// ObjectDisposedException is absorbed here, so repeated disposal has no effect.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await DisposeAsyncCore();
        }
        catch (ObjectDisposedException)
        {
        }
    }
    
    protected virtual async ValueTask DisposeAsyncCore()
    {
        await _semaphoreSlim.WaitAsync();

        try
        {
            if (_isDisposed) return;
            
            _isDisposed = true;
            _cancellationTokenSource.Cancel();

            // Waiting for the loop keeps _cancellationTokenSource in place until the loop stops
            // observing its token, and only then is the source disposed.
            if (_task is {IsCompleted: false})
            {
                try
                {
                    await _task;
                }
                catch (TaskCanceledException)
                {
                }
            }

            _cancellationTokenSource.Dispose();
        }
        finally
        {
            _semaphoreSlim.Release();
            // The semaphore is disposed even on the early-return path, which is why a repeated
            // dispose ends in the ObjectDisposedException handled in DisposeAsync.
            _semaphoreSlim.Dispose();
        }
    }

    #endregion
}
