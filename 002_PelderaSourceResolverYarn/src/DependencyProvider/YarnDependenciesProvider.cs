/*
 * Reads the package.json in the working directory and parses the yarn.lock beside it. Each
 * manifest dependency and dev dependency that the lock lists is added, with its resolved tree, to
 * the given service. It only adds: ending the resolution is left to the caller.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <summary>
/// Adds the root package.json's dependencies that yarn.lock lists; one the lock lacks (not
/// installed) is left out.
/// </summary>
public sealed class YarnDependenciesProvider : IYarnDependenciesProvider
{
    private readonly IYarnLockStrategy _yarnLockStrategy;
    private readonly IFileSystem _fileSystem;
    private readonly IJsonFileParser _jsonFileParser;

    public YarnDependenciesProvider(IYarnLockStrategy yarnLockStrategy, IFileSystem fileSystem, IJsonFileParser jsonFileParser)
    {
        _yarnLockStrategy = yarnLockStrategy;
        _fileSystem = fileSystem;
        _jsonFileParser = jsonFileParser;
    }

    public async Task ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string workingDirectory,
        IDictionary<string, string> workspaces)
    {
        var manifestPath = Path.Combine(workingDirectory, "package.json");
        // The lock is located from the manifest path's directory and parsed synchronously before
        // the manifest itself is read.
        var yarnLock = _yarnLockStrategy.ParseFile(manifestPath);
        var manifest = _jsonFileParser.ParseString<PackageJsonDto>(await _fileSystem.ReadFileAsync(manifestPath));

        foreach (var dependency in yarnLock.GetManifestDependencies(manifest))
        {
            dependencyResolutionService.AddDependency(dependency);
        }
    }
}
