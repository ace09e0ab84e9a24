using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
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

    /// <summary>
    /// The manifest's dependencies and dev dependencies that the lock lists, each with the tree of
    /// what it depends on; what a dev dependency brings in is dev too.
    /// </summary>
    public IEnumerable<ResolvedDependencyV2> GetManifestDependencies(PackageJsonDto manifest)
    {
        return manifest.Dependencies.EmptyIfNull().Select(d => GetDependency(d.Key, d.Value, false, new HashSet<string>()))
            .Concat(manifest.DevDependencies.EmptyIfNull().Select(d => GetDependency(d.Key, d.Value, true, new HashSet<string>())))
            .OfType<ResolvedDependencyV2>();
    }

    /// <summary>
    /// Null when the lock does not list name@range. A package already on the path is given without
    /// its dependencies, so cycles end.
    /// </summary>
    private ResolvedDependencyV2? GetDependency(string name, string range, bool isDev, ISet<string> path)
    {
        if (!Entries.TryGetValue($"{name}@{range}", out var entry))
        {
            return null;
        }

        var dependency = new ResolvedDependencyV2 { Name = name, Version = entry.Version, IsDev = isDev };
        var key = $"{name}@{entry.Version}";
        if (!path.Add(key))
        {
            return dependency;
        }

        dependency.Dependencies.AddRange(entry.Dependencies
            .Select(d => GetDependency(d.Key, d.Value, isDev, path)).OfType<ResolvedDependencyV2>());
        path.Remove(key);
        return dependency;
    }
}

/// <summary>
/// One lock entry: the version it resolved to and its dependencies (with optional ones) as name to range.
/// </summary>
public sealed class YarnLockEntry
{
    public string Version { get; set; } = string.Empty;
    public IDictionary<string, string> Dependencies { get; } = new Dictionary<string, string>();
}
