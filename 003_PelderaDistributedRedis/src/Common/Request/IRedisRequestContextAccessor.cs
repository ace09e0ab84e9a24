/*
 * Internal read/write slot for the current RedisRequestContext, which RedisRequestContextAccessor
 * keeps in AsyncLocal storage.
 */
namespace Peldera.Distributed.Redis.Common.Request
{
    internal interface IRedisRequestContextAccessor
    {
        RedisRequestContext RedisRequestContext { get; set; }
    }
}
