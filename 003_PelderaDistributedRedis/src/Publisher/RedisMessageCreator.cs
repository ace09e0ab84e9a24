/*
 * Builds the stream entry for an already serialized message. Create hands the text to the deferred
 * payload provider, which keeps it inline or uploads it and returns a storage path. The entry is
 * then stamped with the publishing service, the current request id and context, the original size
 * and the expiration.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Storage;

namespace Peldera.Distributed.Redis.Publisher
{
    internal class RedisMessageCreator : IRedisMessageCreator
    {
        /// <summary>
        /// Retention in days passed to the storage upload for payloads that are too large to stay
        /// inline.
        /// </summary>
        private const int RetentionDaysForS3Storage = 1;
        private readonly IRedisStreamsConfiguration _configuration;
        private readonly IRedisRequestProvider _redisRequestProvider;
        private readonly IDeferredPayloadProvider _deferredPayloadProvider;
        private readonly IRedisStorageConfiguration _storageConfiguration;

        public RedisMessageCreator(
            IRedisStreamsConfiguration configuration, IRedisStorageConfiguration storageConfiguration,
            IDeferredPayloadProvider deferredPayloadProvider,
            IRedisRequestProvider redisRequestProvider)
        {
            _storageConfiguration = storageConfiguration;
            _configuration = configuration;
            _redisRequestProvider = redisRequestProvider;
            _deferredPayloadProvider = deferredPayloadProvider;
        }

        public async Task<RedisStreamMessage> Create(string message, string stream, DateTime? expirationDateTimeUtc)
        {
            var serviceName = _configuration.ServiceName;

            // The stream name is passed where the provider expects a service name, so uploaded
            // files are grouped under a folder named after the stream, such as
            // "billing:Order/…json".
            var deferredMessage = await _deferredPayloadProvider.CreateDeferredPayload(
                stream,
                message,
                _storageConfiguration.MaxPayloadSizeInBytes,
                RetentionDaysForS3Storage);

            return new RedisStreamMessage
            {
                Publisher = serviceName,
                Payload = deferredMessage.Payload,
                IsInStorage = deferredMessage.IsInStorage,
                RequestId = _redisRequestProvider.GetCurrentRedisRequestContext().RequestId,
                PayloadSize = message.SizeInBytes(),
                RedisRequestContext = _redisRequestProvider.GetCurrentRedisRequestContext(),
                Expiration = expirationDateTimeUtc
            };
        }
    }
}
