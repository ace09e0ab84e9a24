/*
 * Stores and reads typed values in Redis under keys prefixed with the configured service name.
 * PutValue serializes the value to JSON and caps the expiry at the configured maximum. It passes
 * the text to the deferred payload provider, whose result is either the content itself or a
 * location in remote storage. That result is wrapped in a RedisCacheObject, written as JSON with
 * the expiry, and reported as a size metric. GetValue reverses the path, optionally extending the
 * key's expiry on a hit. Read failures are logged, the key is deleted and default is returned,
 * while write failures are logged and rethrown.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Storage;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Cache
{
    public class RedisCacheProvider : IDistributedCacheProvider
    {
        private readonly IExtendedLogger _logger;
        private readonly IRedisDatabaseProvider _redisDatabaseProvider;
        private readonly IRedisCacheConfiguration _configuration;
        private readonly IRedisStorageConfiguration _storageConfiguration;
        private readonly IDeferredPayloadProvider _deferredPayloadProvider;

        public RedisCacheProvider(
            IRedisCacheConfiguration configuration,
            IRedisStorageConfiguration storageConfiguration,
            IDeferredPayloadProvider deferredPayloadProvider,
            IExtendedLogger logger,
            IRedisDatabaseProvider databaseProvider)
        {
            _storageConfiguration = storageConfiguration;
            _deferredPayloadProvider = deferredPayloadProvider;
            _configuration = configuration;
            _redisDatabaseProvider = databaseProvider;
            _logger = logger;
        }

        /// <summary>
        /// Returns default(T) for a missing key, a wrapper that parses to null, an empty payload,
        /// or a caught exception. A non-null keyExpirationTime resets the TTL only on a hit, which
        /// gives sliding expiration.
        /// </summary>
        public async Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = default)
        {
            var serviceName = _configuration.ServiceName;
            // Declared outside the try so the catch blocks can delete the key. It stays null when
            // GetDatabase itself threw, hence the null-conditional calls below.
            IDatabase redisDb = default;

            try
            {
                redisDb = _redisDatabaseProvider.GetDatabase();
                var formattedKey = FormatCacheKey(key, serviceName);

                //Retrieve redisCache
                RedisValue redisCacheValue = await redisDb.StringGetAsync(formattedKey);
                if (!redisCacheValue.HasValue) return default;

                //only update its expiration time if the redisValue exists
                if (keyExpirationTime != null)
                {
                    // With FireAndForget the command is sent without waiting for the server's
                    // reply, so a failure of the expire is not observed here.
                    await redisDb.KeyExpireAsync(formattedKey, keyExpirationTime, CommandFlags.FireAndForget);
                }
                
                // The RedisValue converts implicitly to its string form. The JSON literal null
                // yields a null wrapper, handled just below.
                var cacheObject = JsonSerializer.Deserialize<RedisCacheObject>(redisCacheValue);
                if(cacheObject == null)
                {
                    return default;
                }
                
                // The deferred payload provider turns the wrapper back into the value's JSON text.
                // An empty result maps to default rather than reaching the JSON parser.
                var valueText = await _deferredPayloadProvider.GetPayload(cacheObject);
                return valueText.IsNullOrEmpty() ? default : JsonSerializer.Deserialize<T>(valueText);
            }
            catch (RedisConnectionException e)
            {
                var errorMessage = new { ServiceName = serviceName, e.FailureType};
                // The connection failure is logged with its failure type and swallowed. A
                // synchronous delete of the key is then attempted, and the method falls through to
                // return default.
                _logger.Error("Failed to connect to redis!", e, errorMessage);

                //this is a workaround, because the stored value   can not be deserialized back to the original object. (not even GetStringAsync(key))
                redisDb?.KeyDelete(FormatCacheKey(key, serviceName));
            }
            catch (Exception ex)
            {
                // Any other exception, including a stored value that does not deserialize as T, is
                // logged and the key is removed. A later PutOrGetValue then recreates the value.
                var errorMessage = new { ServiceName = serviceName };
                var storageMessage =
                    $"Error occurred while retrieving data from a specific key '{serviceName}' {key}";

                _logger.Error(storageMessage, ex, errorMessage);

                //this is a workaround, because the stored value   can not be deserialized back to the original object. (not even GetStringAsync(key))
                redisDb?.KeyDelete(FormatCacheKey(key, serviceName));
            }

            return default;
        }

        /// <summary>
        /// Returns the result of the Redis SET. Unlike GetValue, every exception is logged and
        /// rethrown to the caller.
        /// </summary>
        public async Task<bool> PutValue<T>(string key, T? value, TimeSpan keyExpirationTime)
        {
            var serviceName = _configuration.ServiceName;
            try
            {
                var redisDb = _redisDatabaseProvider.GetDatabase();
                var formattedKey = FormatCacheKey(key, serviceName);

                // IgnoreNullValues drops null properties from the stored JSON. A null value itself
                // serializes to the text null.
                string payloadString = JsonSerializer.Serialize(value, new JsonSerializerOptions()
                {
                    IgnoreNullValues = true
                });

                // With the default maximum of 31536000000 ms (365 days), a 400-day request is
                // stored for 365 days. Shorter spans pass through unchanged.
                keyExpirationTime = keyExpirationTime > TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                    ? TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                    : keyExpirationTime;

                // The day count uses Math.Round's default to-even rounding. A 12-hour expiry gives
                // 0.5, which becomes 0; 36 hours gives 1.5, which becomes 2; 30 minutes gives 0.
                var deferredPayload = await _deferredPayloadProvider.CreateDeferredPayload(
                    serviceName, 
                    payloadString,
                    _storageConfiguration.MaxPayloadSizeInBytes, 
                    (int) Math.Round(keyExpirationTime.TotalDays));

                // PayloadSize measures the full serialized value, not just what stays inline when
                // the payload is kept in storage.
                var cacheObject = new RedisCacheObject
                {
                    Payload = deferredPayload.Payload,
                    IsInStorage = deferredPayload.IsInStorage,
                    PayloadSize = payloadString.SizeInBytes()
                };

                string cacheObjectString = JsonSerializer.Serialize(cacheObject);
                // The wrapper JSON is written rather than the value itself, with the capped expiry
                // as the key's TTL.
                bool isStored = await redisDb.StringSetAsync(formattedKey, cacheObjectString, keyExpirationTime);
                
                // The metric is sent after every SET that returns, even when isStored is false. It
                // is tagged with service name and inStorage and valued at the full payload size.
                LoggerMetricsExtensions.BuildMetric(_logger, "RedisCacheStoredValue")
                    .WithDimension("serviceName", serviceName)
                    .WithDimension("inStorage", deferredPayload.IsInStorage.ToString())
                    .WithBytesValue(payloadString.SizeInBytes())
                    .Send();
                
                return isStored;
            }
            catch (RedisConnectionException e)
            {
                var errorMessage = new { ServiceName = serviceName, e.FailureType };
                _logger.Error("Failed to connect to redis!", e, errorMessage);

                throw;
            }
            catch (Exception ex)
            {
                var errorMessage = new { ServiceName = serviceName };
                var storageMessage =
                    $"Error storing data for a specific key'{serviceName}' {key}";

                _logger.Error(storageMessage, ex, errorMessage);

                throw;
            }
        }

        /// <summary>
        /// Returns true only when a key was actually deleted. Errors are logged and reported as
        /// false instead of thrown.
        /// </summary>
        public async Task<bool> RemoveKey(string key)
        {
            var serviceName = _configuration.ServiceName;
            try
            {
                var redisDb = _redisDatabaseProvider.GetDatabase();
                var formattedKey = FormatCacheKey(key, serviceName);

                return await redisDb.KeyDeleteAsync(formattedKey);
            }
            catch (Exception ex)
            {
                var storageMessage = $"Error removing a specific key {key} exists";

                _logger.Error(storageMessage, ex);
            }

            return false;
        }

        /// <summary>
        /// For service name "billing" and key "42", the Redis key is "billing:42". Every read,
        /// write and delete goes through this, so all three must agree on it.
        /// </summary>
        private static string FormatCacheKey(string key, string serviceName)
        {
            var formattedKey = $"{serviceName}:{key}";
            return formattedKey;
        }
    }
}
