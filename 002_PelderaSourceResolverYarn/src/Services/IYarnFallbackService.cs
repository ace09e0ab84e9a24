/*
 * Contract for a per-package fallback install, returning the packages that failed, keyed by
 * manifest path.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnFallbackService
{
    Task<IDictionary<string, IEnumerable<MissingPackage>>> ApplyFallbackSystem(string workingDirectory,
        string packageJsonFilePath,
        IDictionary<string, string> workspacesFiles, bool ignoreDevDependencies = false);
}
