/*
 * Retries dependency installation one package at a time. It saves the root manifest's text, cleans
 * the yarn cache and rewrites the root and workspace manifests with empty dependency objects. It
 * then picks the public registry when the configured one is unreachable and installs every
 * dependency listed in the saved texts through the command executor. Any exception inside that
 * sequence is logged rather than thrown, and the finally block writes the saved texts back.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnFallbackService : IYarnFallbackService
{
    /// <summary>
    /// The [^}]* body stops at the first closing brace, which fits the flat name-to-version map of
    /// a dependencies object.
    /// </summary>
    private const string DependenciesRegex = @"""dependencies""\s*:\s*{[^}]*}";
    private const string DevDependenciesRegex = @"""devDependencies""\s*:\s*{[^}]*}";

    private readonly IYarnCommandExecutor _yarnCommandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IRestClient _restClient;

    public YarnFallbackService(IYarnCommandExecutor yarnCommandExecutor, IExtendedLogger logger,
        IFileSystem fileSystem, IRestClient restClient)
    {
        _yarnCommandExecutor = yarnCommandExecutor;
        _fileSystem = fileSystem;
        _logger = logger;
        _restClient = restClient;
    }

    public async Task<IDictionary<string, IEnumerable<MissingPackage>>> ApplyFallbackSystem(
        string workingDirectory,
        string packageJsonFilePath, IDictionary<string, string> workspacesFiles,
        bool ignoreDevDependencies = false)
    {
        // The read happens before the try, so a read failure propagates and nothing is cleaned or
        // restored.
        var originalFileContent = await _fileSystem.ReadFileAsync(packageJsonFilePath);
        var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();

        try
        {
            await _yarnCommandExecutor.CleanYarnCache(workingDirectory);
            CleanDependencies(workingDirectory, packageJsonFilePath, originalFileContent,
                workspacesFiles);

            var yarnRegistry = await _yarnCommandExecutor.GetYarnRegistryInUse(workingDirectory);
            // The public registry is chosen only when a registry is configured and unreachable.
            // npm's registry is checked only when yarn's is empty or reachable.
            var useDefaultRegistry =
                !string.IsNullOrEmpty(yarnRegistry) && _restClient.UrlIsUnreachable(yarnRegistry);

            if (!useDefaultRegistry)
            {
                var npmRegistry = await _yarnCommandExecutor.GetNpmRegistryInUse(workingDirectory);
                useDefaultRegistry =
                    !string.IsNullOrEmpty(npmRegistry) && _restClient.UrlIsUnreachable(npmRegistry);
            }

            // Installs use the saved original text, so the dependency list survives the cleaning
            // of the file on disk.
            var failedMain = await _yarnCommandExecutor.InstallMainFileDependencies(
                workingDirectory, originalFileContent, ignoreDevDependencies,
                useDefaultRegistry);
            var failedWorkspaceFiles =
                await _yarnCommandExecutor.InstallWorkspacesFilesDependencies(workingDirectory,
                    workspacesFiles, ignoreDevDependencies, useDefaultRegistry);

            // Both results are added only after both install calls finish, so an exception earlier
            // leaves the returned dictionary empty.
            failedToInstall.Add(packageJsonFilePath, failedMain);
            failedToInstall.AddRange(failedWorkspaceFiles);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
        }
        finally
        {
            // Restoring runs on success and on failure alike.
            RestoreFiles(packageJsonFilePath, originalFileContent, workspacesFiles);
        }

        return failedToInstall;
    }

    private void CleanDependencies(string workingDirectory, string packageJsonFilePath,
        string originalFileContent, IDictionary<string, string> workspacesFiles)
    {
        CleanPackageDependencies(packageJsonFilePath, originalFileContent);

        foreach (var (workspaceRelativePath, workspaceFileContent) in workspacesFiles)
        {
            // The relative path is joined to the parent of workingDirectory: /repo/app with
            // app/packages/a/package.json gives /repo/app/packages/a/package.json.
            var workspaceFullPath = Path.Combine(Path.GetDirectoryName(workingDirectory) ?? string.Empty,
                workspaceRelativePath);
            CleanPackageDependencies(workspaceFullPath, workspaceFileContent);
        }
    }

    private void RestoreFiles(string packageJsonFilePath, string originalFileContent,
        IDictionary<string, string> workspacesFiles)
    {
        // Empty or null saved content is not written back.
        if (!string.IsNullOrEmpty(originalFileContent))
        {
            _fileSystem.WriteFile(packageJsonFilePath, originalFileContent);
        }
        foreach (var (file, content) in workspacesFiles)
        {
            if (!string.IsNullOrEmpty(content))
            {
                _fileSystem.WriteFile(file, content);
            }
        }
    }

    /// <summary>
    /// Both objects are replaced with empty ones. Content without them passes through unchanged,
    /// and the file is written in every case.
    /// </summary>
    private void CleanPackageDependencies(string packageJsonFilePath, string fileContent)
    {
        fileContent = ReplaceJsonObject(DependenciesRegex, fileContent, "\"dependencies\": {}");
        fileContent =
            ReplaceJsonObject(DevDependenciesRegex, fileContent, "\"devDependencies\": {}");
        _logger.Info("Cleaned dependencies partially as fallback on file '" + packageJsonFilePath + "'");
        _fileSystem.WriteFile(packageJsonFilePath, fileContent);
    }

    /// <summary>
    /// Null or empty content skips the regex and is returned as is.
    /// </summary>
    private static string ReplaceJsonObject(string pattern, string fileContent, string replacement)
    {
        if (!string.IsNullOrEmpty(fileContent))
        {
            fileContent = Regex.Replace(fileContent, pattern, replacement);
        }

        return fileContent;
    }
}
