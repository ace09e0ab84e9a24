using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Yarn;

public sealed partial class YarnDependencyResolver
{
	/// <summary>
	/// Installs and then parses the created lock; when the install fails and partial results are
	/// asked, installs package by package and reports what failed.
	/// </summary>
	private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallation(
		IDependencyResolutionService dependencyResolutionService,
		IDictionary<string, string> workspaces,
		string workingDirectory,
		string yarnFilePath,
		string lockFilePath
	)
	{
		try
		{
			_logger.Info($"Installing yarn dependencies to create {lockFilePath}");
			return await ResolveDependenciesWithInstallationNormalFlow(dependencyResolutionService, workspaces, workingDirectory, yarnFilePath);
		}
		catch (PackageManagerException e) when (_scanArguments.ShouldResolvePartialResults)
		{
			_logger.Warning($"Yarn install failed, installing package by package - {e.Message}");
			return await ResolveDependenciesWithInstallationFallbackFlow(dependencyResolutionService, workspaces, workingDirectory, yarnFilePath);
		}
	}
}
