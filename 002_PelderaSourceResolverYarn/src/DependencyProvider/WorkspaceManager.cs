/*
 * Builds one workspace's result by pointing the resolution service at the workspace manifest,
 * parsing the given manifest text and following its dependencies through the already parsed lock.
 * It adds each dependency to the service, then ends resolution in the tree shape that the scan
 * arguments ask for. The lock is passed in and shared, so nothing here reads files.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <summary>
/// Ends one workspace's result from the service that the root result was ended from, keeping its
/// status; the caller has already added the workspace's failed packages as potential private ones.
/// </summary>
public sealed class WorkspaceManager : IWorkspaceManager
{
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IScanArguments _scanArguments;

    public WorkspaceManager(IJsonFileParser jsonFileParser, IScanArgumentsProvider scanArgumentsProvider)
    {
        _jsonFileParser = jsonFileParser;
        // Scan arguments are read once, here, so the choice between new and old tree is fixed for
        // the life of this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public DependencyResolutionResult GetWorkspaceDependencies(IDependencyResolutionService dependencyResolutionService,
        YarnLock yarnLock, string workspaceManifestPath, string manifestContent,
        IEnumerable<MissingPackage>? failedPackages)
    {
        dependencyResolutionService.SetPackageManagerFile(workspaceManifestPath);
        foreach (var dependency in yarnLock.GetManifestDependencies(_jsonFileParser.ParseString<PackageJsonDto>(manifestContent)))
        {
            dependencyResolutionService.AddDependency(dependency);
        }

        return _scanArguments.ShouldUseNewTreeStructure
            ? dependencyResolutionService.EndDependencyResolution()
            : dependencyResolutionService.EndDependencyResolutionOldTree();
    }
}
