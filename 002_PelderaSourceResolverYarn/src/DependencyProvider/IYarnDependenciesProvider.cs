using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <summary>
/// Fills the resolution service with the root manifest's dependencies, followed through yarn.lock.
/// </summary>
public interface IYarnDependenciesProvider
{
    Task ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string workingDirectory,
        IDictionary<string, string> workspaces);
}

/// <summary>
/// Parses the yarn 1 lock file beside a manifest.
/// </summary>
public interface IYarnLockStrategy
{
    YarnLock ParseFile(string manifestPath);
}

/// <summary>
/// Builds one workspace's result from its manifest content and the parsed lock.
/// </summary>
public interface IWorkspaceManager
{
    DependencyResolutionResult GetWorkspaceDependencies(IDependencyResolutionService dependencyResolutionService,
        YarnLock yarnLock, string workspaceManifestPath, string manifestContent,
        IEnumerable<MissingPackage>? failedPackages);
}

/// <summary>
/// Lock entries by each "name@range" key that the lock lists.
/// </summary>
public sealed class YarnLock
{
    public IDictionary<string, YarnLockEntry> Entries { get; } = new Dictionary<string, YarnLockEntry>();
}

public sealed class YarnLockEntry
{
    public string Name { get; init; }
    public string Version { get; init; }
    public IDictionary<string, string> Dependencies { get; } = new Dictionary<string, string>();
}
