/*
 * Narrows the generic proxy builder to yarn, whose result pairs an HTTP proxy URL with an HTTPS
 * one.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy;

public interface IYarnProxyBuilder : IProxyBuilder<(string, string)>
{
}
