using Domain.Proxy;

namespace BusinessLogic.HttpRequests;

/// <summary>
/// Holds the proxy that registry requests go through; null means a direct connection.
/// </summary>
public class ProxySettingsProvider : IProxySettingsProvider
{
    private ProxySettings? _proxySettings;

    public void SetProxySettings(ProxySettings proxySettings) => _proxySettings = proxySettings;

    public ProxySettings? GetProxySettings() => _proxySettings;
}
