using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.CocoaPods.Proxy
{
    /// <summary>
    /// Gives the environment variables that carry the scan's proxies to the pod process.
    /// </summary>
    public interface ICocoaPodsProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
