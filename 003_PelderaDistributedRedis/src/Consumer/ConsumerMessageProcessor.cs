/*
 * Runs one decoded message through the consumer for its stream while a heartbeat runs for the
 * length of the call. When the current Redis request context carries trace data, the call is
 * wrapped in an APM transaction named after the request id; otherwise the consumer is called
 * directly. Any failure is recorded on the consumption context and rethrown as a
 * DistributedConsumerException. That exception carries the stream name, the global flag and the
 * attempt count.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerMessageProcessor<TConsumerImplementer, TMessage> : IConsumerMessageProcessor<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    private readonly TConsumerImplementer _consumer;
    private readonly IExtendedLogger _logger;
    private readonly IRedisRequestProvider _redisRequestProvider;
    private readonly IConsumerHeartbeatProvider _consumerHeartbeatProvider;

    public ConsumerMessageProcessor(TConsumerImplementer consumer, IExtendedLogger logger, IRedisRequestProvider redisRequestProvider, IConsumerHeartbeatProvider consumerHeartbeatProvider)
    {
        _consumer = consumer;
        _logger = logger;
        _redisRequestProvider = redisRequestProvider;
        _consumerHeartbeatProvider = consumerHeartbeatProvider;
    }

    public async Task ConsumeMessage(RedisConsumptionContext context, TMessage message)
    {
        // The heartbeat handle is disposed asynchronously when the method exits, whether it
        // succeeds or throws, so the heartbeat stops exactly when consumption ends.
        await using var timer = _consumerHeartbeatProvider.ProduceHeartbeat(context);

        try
        {
            // A null trace context and an empty trace string both lead to the direct, untraced
            // call.
            if (!string.IsNullOrEmpty(_redisRequestProvider.GetCurrentRedisRequestContext().ApmTraceContext?.TraceData))
            {
                await _logger.CaptureTransactionAsync($"Distributed Message {_redisRequestProvider.GetCurrentRedisRequestContext().RequestId}", () => _consumer.Consume(message, context), "redis", _redisRequestProvider.GetCurrentRedisRequestContext().ApmTraceContext);
            }
            else
            {
                await _consumer.Consume(message, context);
            }
        }
        catch (Exception e)
        {
            // The error is stored on the context before the throw, so later attempts that share
            // this context can see why the previous attempt failed.
            context.PreviousError = e;
            throw new DistributedConsumerException(context.ConsumerContext.Stream, context.IsGlobal, $"Failed to consume message [{context.Message.Id}] in stream [{context.ConsumerContext.Stream}] after {context.Attempt} attempt(s)", e);
        }
    }
}
