namespace Peldera.Distributed.Redis.Common
{
    /// <summary>
    /// A payload is either inline content or, when IsInStorage is true, a storage location.
    /// </summary>
    public interface IDeferredPayload
    {
        /// <summary>
        /// Flag indicating if the payload is stored in a remote storage
        /// </summary>
        bool IsInStorage { get; init; }
    
        /// <summary>
        /// Payload content or the storage location where the content could be retrieved
        /// </summary>
        string? Payload { get; init; }
    }
}
