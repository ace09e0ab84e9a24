using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.CocoaPods.Proxy
{
    /// <summary>
    /// Turns the scan's proxies into the http_proxy and https_proxy variables that pod reads, with
    /// credentials in the URL when both user and password are set.
    /// </summary>
    public sealed class CocoaPodsProxyBuilder : ICocoaPodsProxyBuilder
    {
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            var environment = new Dictionary<string, string>();
            foreach (var (type, proxy) in proxies ?? new Dictionary<ProxyType, Infrastructure.HttpRequests.Proxy>())
            {
                var credentials = string.IsNullOrEmpty(proxy.User) || string.IsNullOrEmpty(proxy.Password)
                    ? string.Empty
                    : $"{proxy.User}:{proxy.Password}@";
                environment[type == ProxyType.Https ? "https_proxy" : "http_proxy"] = $"http://{credentials}{proxy.Host}:{proxy.Port}";
            }

            return environment;
        }
    }
}
