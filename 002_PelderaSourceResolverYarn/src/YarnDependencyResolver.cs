/*
 * Resolves Yarn dependencies for one manifest by driving a stateful dependency resolution service
 * through fixed steps. It resets and tags the run, captures the original .yarnrc and .yarnrc.yml
 * contents, and may clean yarn paths and add proxies. It then either parses an existing yarn.lock
 * or goes through installation. Statuses and messages set along the way are read when
 * EndDependencyResolution or EndDependencyResolutionOldTree closes the run. Edited config files
 * are restored in a finally block and on the not-installed early return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn;

[SuppressMessage("ReSharper", "StructuredLogging_MessageTemplateHasErrors")]
public sealed partial class YarnDependencyResolver : IDependencyResolver
{
	private readonly IFileSystem _fileSystem;
	private readonly IScanArguments _scanArguments;
	private readonly IYarnFallbackService _yarnFallbackService;
	private readonly IYarnDependenciesProvider _yarnDependenciesProvider;
	private readonly IDependencyResolutionService _dependencyResolutionService;
	private readonly IYarnConfig _yarnConfig;
	private readonly IWorkspaceManager _workspaceManager;
	private readonly IYarnLockStrategy _yarnLockStrategy;
	private readonly IExtendedLogger _logger;
	private readonly IYarnCommandExecutor _yarnCommandExecutor;
	private readonly IExecutionTimeCollector _executionTimeCollector;

	public YarnDependencyResolver(
		IYarnDependenciesProvider yarnDependenciesProvider,
		IYarnCommandExecutor yarnCommandExecutor,
		IYarnFallbackService yarnFallbackService,
		IScanArgumentsProvider scanArgumentsProvider,
		IFileSystem fileSystem,
		IDependencyResolutionService dependencyResolutionService,
		IYarnConfig yarnConfig,
		IWorkspaceManager workspaceManager,
		IYarnLockStrategy yarnLockStrategy,
		IExtendedLogger logger,
		IExecutionTimeCollector executionTimeCollector
	)
	{
		// Scan arguments are fetched once here and kept for every resolve call made by this
		// instance.
		_scanArguments = scanArgumentsProvider.GetScanArguments();
		_yarnFallbackService = yarnFallbackService;
		_yarnCommandExecutor = yarnCommandExecutor;
		_yarnDependenciesProvider = yarnDependenciesProvider;
		_fileSystem = fileSystem;
		_dependencyResolutionService = dependencyResolutionService;
		_yarnConfig = yarnConfig;
		_workspaceManager = workspaceManager;
		_yarnLockStrategy = yarnLockStrategy;
		_logger = logger;
		_executionTimeCollector = executionTimeCollector;
	}


	/// <summary>
	/// Only checks the options type and wraps Resolve in an APM span. The tree shape returned
	/// depends on ShouldUseNewTreeStructure, not on which entry point is called.
	/// </summary>
	public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
		string baseDirectory,
		string relativeFilePath,
		ResolveOptions resolveOptions,
		IScanMetadataCollectionScope scope
	)
	{
		Ensure.That("resolveOptions is not YarnResolveOptions", resolveOptions is YarnResolveOptions);
		var yarnResolveOptions = resolveOptions as YarnResolveOptions;

		return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
			() => Resolve(scope, yarnResolveOptions, baseDirectory, relativeFilePath), "YarnDependencyResolver: old tree"
		);
	}

	/// <summary>
	/// Same as ResolveDependencies with reordered parameters and a different span label.
	/// </summary>
	public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
		IScanMetadataCollectionScope scope,
		ResolveOptions resolveOptions,
		string baseDirectory,
		string relativeFilePath
	)
	{
		Ensure.That("resolveOptions is not YarnResolveOptions", resolveOptions is YarnResolveOptions);
		var yarnResolveOptions = resolveOptions as YarnResolveOptions;

		return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
			() => Resolve(scope, yarnResolveOptions, baseDirectory, relativeFilePath), "YarnDependencyResolver: new tree"
		);
	}

	private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
		IScanMetadataCollectionScope scope, YarnResolveOptions yarnResolveOptions, string baseDirectory, string relativeFilePath
	)
	{
		Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
		Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

		// Child metrics scope, disposed in the outer finally on every exit path.
		var internalScope = scope.StartNewScope(nameof(YarnDependencyResolver));

		try
		{
			// The service holds per-file state, so it is reset and tagged with the manifest path
			// before anything else runs.
			_dependencyResolutionService.ResetDependencyResolution();
			var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
			_dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
			_dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManager);
			// InvalidManifest is the default status. It survives when Yarn is not installed; later
			// steps overwrite it with Success, Failed or an exception status.
			_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InvalidManifest);

			// For app/package.json under /repo this gives /repo/app; it is empty only when
			// GetDirectoryName returns null.
			var manifestFileLocation = Path.GetDirectoryName(fullFilePath) ?? string.Empty;

			var (yarnrcFile, configFileOriginalContent) = await CollectYarnRcFile(manifestFileLocation, yarnResolveOptions.YarnRc);
			var (yarnRcYmlFile, ymlConfigOriginalContent) = await CollectYarnRcFile(manifestFileLocation, yarnResolveOptions.YarnRcYml, ".yarnrc.yml");

			// The list holds both paths whether or not the files exist: the classic file first,
			// then the YAML file.
			var configList = new List<string> { yarnrcFile, yarnRcYmlFile };

			if (_scanArguments.ShouldResolvePartialResults)
			{
				await _yarnConfig.CleanYarnPath(configList);
			}

			// This check runs after CleanYarnPath, so the early return restores what it edited.
			if (!await _yarnCommandExecutor.IsInstalled())
			{
				_logger.Error("Yarn package manager is not installed");
				_fileSystem.RestoreContent(yarnrcFile, configFileOriginalContent);
				_fileSystem.RestoreContent(yarnRcYmlFile, ymlConfigOriginalContent);
				// The run is closed with the status set so far, InvalidManifest here, in the tree
				// shape chosen by the scan arguments.
				return (_scanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
			}

			// Proxy settings are written only when proxies were supplied; the restore steps below
			// undo these writes.
			if (!_scanArguments.Proxies.IsNullOrEmpty())
			{
				await _yarnConfig.BuildProxies(configList);
			}

			// Inner try is needed to handle the cleanup logic for reverting back any config file change that was made by the toolbox
			IEnumerable<DependencyResolutionResult>? results = null;

			try
			{
				var workingDirectory = Path.GetDirectoryName(fullFilePath);
				results = await ResolveDependencies(_dependencyResolutionService, workingDirectory, fullFilePath,
					yarnResolveOptions.Workspaces
				);
			}
			catch (PackageManagerException e)
			{
				// Package manager failures carry their own status, which replaces the default, and
				// the message goes into the final result.
				e.Log(_logger);
				_dependencyResolutionService.SetDependencyResolverStatus(e.Status);
				_dependencyResolutionService.SetMessage($"Yarn package manager failed - {e.Message}");
			}
			catch (Exception exception)
			{
				// Any other exception is logged as a warning and reported as ModuleException
				// instead of being rethrown.
				_logger.Warning(
					$"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", exception
				);
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ModuleException);
				_dependencyResolutionService.SetMessage($"YarnDependencyResolver failed - {exception.Message}");
			}
			finally
			{
				// Runs whether resolution succeeds or throws, so edits from CleanYarnPath and
				// BuildProxies are written back to the content captured before them.
				_fileSystem.RestoreContent(yarnrcFile, configFileOriginalContent);
				_fileSystem.RestoreContent(yarnRcYmlFile, ymlConfigOriginalContent);
			}
			
			// results stays null only when a catch ran; the run is then closed so the error status
			// and message still reach the caller.
			return results ?? (_scanArguments.ShouldUseNewTreeStructure
				? _dependencyResolutionService.EndDependencyResolution().ToArray()
				: _dependencyResolutionService.EndDependencyResolutionOldTree().ToArray());
		}
		finally
		{
			internalScope?.Dispose();
		}
	}

	private async Task<(string YarnrcFile, string FileConfig)> CollectYarnRcFile(
		string manifestFileLocation,
		string yarnrcFile,
		string defaultFileName = ".yarnrc"
	)
	{
		// When no path is given, the default file beside the manifest is used with empty
		// original content, so a later restore removes the file that BuildProxies may create there.
		var configFileOriginalContent = string.Empty;
		if (yarnrcFile.IsNullOrEmpty())
		{
			// Example: manifest directory /repo/app with no YarnRcYml option gives
			// /repo/app/.yarnrc.yml.
			yarnrcFile = Path.Combine(manifestFileLocation, defaultFileName);
		}
		else
		{
			// An explicit path is read now, before any edit, so its content can be written back
			// later.
			configFileOriginalContent = await _fileSystem.ReadFileAsync(yarnrcFile);
		}

		return (yarnrcFile, configFileOriginalContent);
	}

	private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
		IDependencyResolutionService dependencyResolutionService,
		string workingDirectory,
		string yarnFilePath,
		IDictionary<string, string> workspaces
	)
	{
		var lockFilePath = Path.Combine(workingDirectory, "yarn.lock");

		// An existing yarn.lock is used as is only when partial results are not requested. With
		// ShouldResolvePartialResults set, the installation path runs even if the lock exists.
		if (_fileSystem.FileExists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
		{
			// Success is set before parsing, so a parse exception replaces it through the catches
			// in Resolve.
			dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
			return await _executionTimeCollector
				.CollectExecutionTimeForPackageManagerAsync(
					() => ManageDependencies(dependencyResolutionService, workingDirectory, yarnFilePath, workspaces
					), "DependencyResolver", ResolvingModuleType.PackageManager.ToString());
		}


		return await ResolveDependenciesWithInstallation(dependencyResolutionService, workspaces, workingDirectory, yarnFilePath, lockFilePath);
	}

	/// <summary>
	/// Builds the result list with the root project first, then one result per workspace entry, so
	/// two workspaces yield three results.
	/// </summary>
	private async Task<IEnumerable<DependencyResolutionResult>> ManageDependencies(
		IDependencyResolutionService dependencyResolutionService,
		string workingDirectory,
		string yarnFilePath,
		IDictionary<string, string> workspaces,
		IDictionary<string, IEnumerable<MissingPackage>>? failedToInstall = null
	)
	{
		var yarnLock = _yarnLockStrategy.ParseFile(yarnFilePath);

		await _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory, workspaces);

		// On the fallback path, root packages that failed to install are added before the root run
		// closes, so they land in the main result.
		if (failedToInstall != null)
		{
			var possibleManifestPath = Path.Combine(workingDirectory, "package.json");
			AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, possibleManifestPath);
		}

		var mainResult =
			_scanArguments.ShouldUseNewTreeStructure
				? dependencyResolutionService.EndDependencyResolution()
				: dependencyResolutionService.EndDependencyResolutionOldTree();

		var resultSet = new List<DependencyResolutionResult> { mainResult };

		// Each key is a workspace manifest path and the value its location; the same manifest path
		// keys the failed-install map.
		foreach (var (workspaceManifestPath, locationPath) in workspaces)
		{
			IEnumerable<MissingPackage>? failedPackages = null;

			if (failedToInstall != null)
			{
				failedPackages = AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, workspaceManifestPath);
			}

			var workspaceResult = _workspaceManager.GetWorkspaceDependencies(
				dependencyResolutionService,
				yarnLock,
				workspaceManifestPath,
				locationPath,
				failedPackages
			);

			resultSet.Add(workspaceResult);
		}

		return resultSet;
	}

	/// <summary>
	/// Adds the failures recorded for one manifest path to the service, splitting on IsDev. True
	/// goes to the second argument; false or null goes to the first. Returns null and changes
	/// nothing when the path has no entry.
	/// </summary>
	private static IEnumerable<MissingPackage>? AddPotentialPrivatePackage(
		IDependencyResolutionService dependencyResolutionService, IDictionary<string, IEnumerable<MissingPackage>> failedToInstall, string key
	)
	{
		IEnumerable<MissingPackage>? failedPackages = null;

		if (failedToInstall.TryGetValue(key, out var failedPackage))
		{
			failedPackages = failedPackage;

			dependencyResolutionService.AddPotentialPrivatePackage(failedPackage.Where(d => d.IsDev != true),
				failedPackage.Where(d => d.IsDev == true)
			);
		}

		return failedPackages;
	}

	/// <summary>
	/// Installs with yarn, marks the run Success, then reads the lock data without a failed-install
	/// map.
	/// </summary>
	private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallationNormalFlow(
		IDependencyResolutionService dependencyResolutionService,
		IDictionary<string, string> workspaces,
		string workingDirectory,
		string yarnFilePath
	)
	{
		await _yarnCommandExecutor.InstallYarnDependencies(workingDirectory, false);

		dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
		return await ManageDependencies(dependencyResolutionService, workingDirectory, yarnFilePath, workspaces);
	}

	/// <summary>
	/// The fallback returns missing packages keyed by manifest path. The status is set to Failed,
	/// and those packages are folded into the root and workspace results as potential private
	/// packages.
	/// </summary>
	private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallationFallbackFlow(
		IDependencyResolutionService dependencyResolutionService,
		IDictionary<string, string> workspaces,
		string workingDirectory,
		string yarnFilePath
	)
	{
		var possibleManifestPath = Path.Combine(workingDirectory, "package.json");

		var failedToInstall = await _yarnFallbackService.ApplyFallbackSystem(workingDirectory, possibleManifestPath, workspaces);

		dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
		return await ManageDependencies(dependencyResolutionService, workingDirectory, yarnFilePath, workspaces, failedToInstall);
	}
}
