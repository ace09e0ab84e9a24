/*
 * Convenience extensions over IDistributedCacheProvider. Two of them turn an integer expiry in
 * seconds or milliseconds into a TimeSpan and forward to the provider's PutValue. The other two
 * take a factory delegate, run it, store its result and return that result. PutOrGetValue reads
 * the key first and only runs the factory when the read yields default(T).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Distributed.Cache;

namespace Peldera.Distributed.Redis.Cache
{
    public static class DistributedCacheProviderExtensions
    {
        public static Task<bool> PutSeconds<T>(this IDistributedCacheProvider cacheProvider, string key, T value, int keyExpirationTimeInSeconds)
        {
            return cacheProvider.PutValue(key, value, TimeSpan.FromSeconds(keyExpirationTimeInSeconds));
        }

        public static async Task<bool> PutMilliseconds<T>(this IDistributedCacheProvider cacheProvider, string key, T value, int keyExpirationTimeInMilliseconds)
        {
            return await cacheProvider.PutValue(key, value, TimeSpan.FromMilliseconds(keyExpirationTimeInMilliseconds));
        }
        
        public static async Task<T> PutOrGetValue<T>(this IDistributedCacheProvider cacheProvider, string key, Func<T> creator, TimeSpan keyExpirationTime)
        {
            var value = await cacheProvider.GetValue<T>(key);
            // Any cached value equal to default(T), such as 0, false or null, counts as a miss, so
            // the creator runs and overwrites it. The read passes no expiration time.
            if (!EqualityComparer<T>.Default.Equals(value, default))
            {
                return value;
            }

            var valueToStore = creator();
            // The bool from the store is discarded, so the created value is returned even when the
            // provider reports false. Exceptions from the creator or the store propagate.
            await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);
            
            return valueToStore;
        }
        
        public static async Task<T> PutValue<T>(this IDistributedCacheProvider cacheProvider, string key, Func<T> creator, TimeSpan keyExpirationTime)
        {
            var valueToStore = creator();
            await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);
            
            return valueToStore;
        }
    }
}
