namespace Peldera.Distributed.Redis.Common.Request
{
    /// <summary>
    /// Source of the context to attach to outgoing Redis work.
    /// </summary>
    public interface IRedisRequestProvider
    {
        /// <summary>
        /// Builds and retrieves the <see cref="RedisRequestContext"/>
        /// </summary>
        /// <returns></returns>
        RedisRequestContext GetCurrentRedisRequestContext();
    }
}
