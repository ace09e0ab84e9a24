/*
 * Concrete IDeferredPayload holding the storage flag and the payload text or location, set only
 * through object initializers.
 */
namespace Peldera.Distributed.Redis.Common
{
    public class DeferredPayload : IDeferredPayload
    {
        /// <inheritdoc />
        public bool IsInStorage { get; init; }
    
        /// <inheritdoc />
        public string? Payload { get; init; }

        public DeferredPayload()
        {
        }
    }
}
