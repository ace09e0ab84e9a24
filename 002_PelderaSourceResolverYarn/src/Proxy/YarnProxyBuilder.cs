/*
 * Turns the scan's proxy settings into the two proxy URLs that yarn's config takes. GetProxy walks
 * the dictionary and formats each entry through BuildProxyUrl. It stores the result in the HTTP or
 * HTTPS slot by its key. Entries of other types are dropped, and a type with no entry leaves its
 * slot as an empty string.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy;

public sealed class YarnProxyBuilder : IYarnProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public (string, string) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var proxy = string.Empty;
        var httpsProxy = string.Empty;

        foreach (var (type, proxyData) in scanArgumentsProxies)
        {
            var url = BuildProxyUrl(proxyData);

            switch (type)
            {
                case ProxyType.Http:
                    proxy = url;
                    break;
                case ProxyType.Https:
                    httpsProxy = url;
                    break;
            }
        }

        return (proxy, httpsProxy);
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host,
            proxyData.Port);
    }
}
