using System.Threading;

namespace Peldera.Distributed.Redis.Common.Request
{
    /// <summary>
    /// Wrapper held in AsyncLocal so a context can be cleared for every flow that shares the same
    /// holder.
    /// </summary>
    internal class RedisRequestHolder
    {
        public RedisRequestContext Context;
    }
    
    internal class RedisRequestContextAccessor : IRedisRequestContextAccessor
    {
        /// <summary>
        /// AsyncLocal values flow to child async calls but changes in children do not flow back to
        /// the caller.
        /// </summary>
        private static readonly AsyncLocal<RedisRequestHolder> RedisRequestContextCurrent = new ();

        public RedisRequestContext? RedisRequestContext
        {
            get => RedisRequestContextCurrent.Value?.Context;
            set
            {
                // Blanking the shared holder first makes an old, replaced context disappear for
                // every flow that captured it; the same context stored again is kept for them.
                var holder = RedisRequestContextCurrent.Value;
                if (holder != null && holder.Context != value)
                {
                    holder.Context = null;
                }

                // Assigning null only clears the old holder and stores no new one.
                if (value != null)
                {
                    RedisRequestContextCurrent.Value = new RedisRequestHolder { Context = value };
                }
            }
        }
    }
}
