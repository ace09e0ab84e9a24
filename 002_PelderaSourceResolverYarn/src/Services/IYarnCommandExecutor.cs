/*
 * Contract for running yarn and npm commands in a project directory. It covers a full install, a
 * presence check, cache cleaning and reading the configured registries. It also installs
 * dependencies one by one from a root manifest or from workspace manifests, reporting the packages
 * that failed.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnCommandExecutor
{
    Task InstallYarnDependencies(string dirPath, bool ignoreDevDependencies);
    Task<bool> IsInstalled();
    Task CleanYarnCache(string workingDirectory);
    Task<string> GetYarnRegistryInUse(string workingDirectory);
    Task<string> GetNpmRegistryInUse(string workingDirectory);
    Task<IEnumerable<MissingPackage>> InstallMainFileDependencies(string workingDirectory, string fileContent,
        bool ignoreDevDependencies, bool useDefaultRegistry);

    Task<IDictionary<string, IEnumerable<MissingPackage>>> InstallWorkspacesFilesDependencies(
        string workingDirectory,
        IDictionary<string, string> workspacesFiles, bool ignoreDevDependencies, bool useDefaultRegistry);
}
