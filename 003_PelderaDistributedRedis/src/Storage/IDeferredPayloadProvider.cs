using System.Threading.Tasks;
using Peldera.Distributed.Redis.Common;

namespace Peldera.Distributed.Redis.Storage
{
    /// <summary>
    /// Keeps payloads over a size limit in storage and reads them back.
    /// </summary>
    public interface IDeferredPayloadProvider
    {
        Task<DeferredPayload> CreateDeferredPayload(string serviceName, string payload, long maxPayloadSize, int expiryDays);

        Task<string> GetPayload(IDeferredPayload deferredPayload);
    }
}
