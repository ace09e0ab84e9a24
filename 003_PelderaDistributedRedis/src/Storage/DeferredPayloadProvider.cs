/*
 * Keeps oversized message bodies out of Redis by moving them to external storage and reading them
 * back. CreateDeferredPayload returns the text itself when it fits, or uploads it and returns the
 * file path with IsInStorage set. GetPayload reverses this: it returns inline text directly and
 * otherwise downloads the file. Both methods log and rethrow any failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.AwsInfra;
using Peldera.Distributed.Redis.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.Storage
{
    public sealed class DeferredPayloadProvider : IDeferredPayloadProvider
    {
        private readonly IDistributedStorageServiceClient _storageServiceClient;
        private readonly IExtendedLogger _logger;

        public DeferredPayloadProvider(IDistributedStorageServiceClient storageService, IExtendedLogger logger)
        {
            _storageServiceClient = storageService;
            _logger = logger;
        }

        public static bool IsLargePayload(long payloadSize, long maxPayloadSize)
        {
            // The comparison is strict, so a payload exactly at the limit stays inline.
            return payloadSize > maxPayloadSize;
        }

        public async Task<DeferredPayload> CreateDeferredPayload(string serviceName, string payload,
            long maxPayloadSize, int expiryDays)
        {
            try
            {
                var isInStorage = false;

                // Size counts two bytes per character, so with a limit of 100 a 60-character
                // string counts as 120 and is uploaded.
                if (IsLargePayload(payload.SizeInBytes(), maxPayloadSize))
                {
                    // The path joins the prefix, the UTC time to the second and a new GUID, so two
                    // uploads in the same second still get distinct names.
                    var filePath =
                        $"{serviceName}/{DateTime.UtcNow:yyyy-MM-ddTHH-mm-ss}-{Guid.NewGuid():N}.json";

                    await _storageServiceClient
                        .UploadFileAsync(payload.ToStream(), filePath, expiryDays, true);

                    isInStorage = true;
                    payload = filePath;
                }

                return new DeferredPayload
                {
                    Payload = payload,
                    IsInStorage = isInStorage
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Could not upload message body to SharedRedisS3Bucket",
                    ex,
                    new
                    {
                        serviceName,
                        messageSizeInBytes = payload?.SizeInBytes()
                    });
                throw;
            }
        }

        public async Task<string> GetPayload(IDeferredPayload deferredPayload)
        {
            try
            {
                if (deferredPayload.IsInStorage is false)
                {
                    return deferredPayload.Payload;
                }

                var storageResult = await _storageServiceClient.GetFileAsync(deferredPayload.Payload);

                // Disposing the reader also closes the downloaded stream.
                using var stringReader = new StreamReader(storageResult.Value.Stream);
                var content = await stringReader.ReadToEndAsync();

                // An empty or null download is treated as a failed upload. The exception is caught
                // below, logged with the path and rethrown.
                if (string.IsNullOrEmpty(content))
                {
                    throw new InvalidDataException("Payload was not stored correctly in publisher");
                }

                return content;
            }
            catch (Exception ex)
            {
                _logger.Error("Could not deserialize message from storage", ex,
                    new { filePath = deferredPayload.Payload });
                throw;
            }
        }
    }
}
