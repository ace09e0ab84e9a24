/*
 * Fetches the next message for a consumer and deserializes it into the consumer's message type.
 * Storage errors do not reach the caller: every failure is logged and turned into a null result,
 * which the caller treats the same as an empty stream. One case is handled specially. When Redis
 * answers NOGROUP because the consumer group is missing, the group is created and the fetch is
 * tried once more before giving up.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Storage;
using Peldera.Distributed.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerMessageProvider : IConsumerMessageProvider
{
    private readonly IMessagePuller _messagePuller;
    private readonly IDeferredPayloadProvider _deferredPayloadProvider;
    private readonly IExtendedLogger _logger;
    private readonly IConsumerGroupCreator _consumerGroupCreator;

    public ConsumerMessageProvider(IMessagePuller messagePuller, IDeferredPayloadProvider deferredPayloadProvider, IExtendedLogger logger, IConsumerGroupCreator consumerGroupCreator)
    {
        _messagePuller = messagePuller;
        _deferredPayloadProvider = deferredPayloadProvider;
        _logger = logger;
        _consumerGroupCreator = consumerGroupCreator;
    }

    public async Task<DeserializedRedisStreamMessage<TMessage>?> GetMessage<TMessage>(RedisConsumerContext consumerContext, IDistributedSerializer serializer, int maxAttempts)
    {
        try
        {
            return await GetMessageInternal<TMessage>(consumerContext, serializer, maxAttempts);
        }
        catch (RedisServerException e) when (e.Message.StartsWith("NOGROUP"))
        {
            await _consumerGroupCreator.CreateConsumerGroupIfNeeded(consumerContext.Stream, consumerContext.Group);

            try
            {
                return await GetMessageInternal<TMessage>(consumerContext, serializer, maxAttempts);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to get a message from stream [{consumerContext.Stream}]", ex);
                return null;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to get a message from stream [{consumerContext.Stream}]", e);
            return null;
        }
    }

    /// <summary>
    /// Pulls the stored entry, resolves its payload through the deferred-payload provider, then
    /// deserializes it with the consumer's serializer. The result keeps all of the stored message's
    /// own fields.
    /// </summary>
    private async Task<DeserializedRedisStreamMessage<TMessage>?> GetMessageInternal<TMessage>(RedisConsumerContext consumerContext, IDistributedSerializer serializer, int maxAttempts)
    {
        var storedMessage = await _messagePuller.PullMessage(consumerContext, maxAttempts);

        // A null here means nothing is waiting, and it is passed up unchanged; it is not treated
        // as an error.
        if (storedMessage == null)
        {
            return null;
        }

        var payload = await _deferredPayloadProvider.GetPayload(storedMessage);

        // A message with no payload still comes back, with Content set to the type's default value
        // (null for reference types), so consumers must allow an empty Content.
        var content = payload != null ? serializer.DeserializeMessage<TMessage>(payload) : default;
        
        return new DeserializedRedisStreamMessage<TMessage>(storedMessage)
        {
            Content = content
        };
    }
}
