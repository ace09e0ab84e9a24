/*
 * Drives the yarn command line for a project. A full install runs as one command and throws on a
 * nonzero exit. The per-package path parses a manifest and runs one `yarn add` per dependency, at
 * the workspace root or inside a named workspace, collecting failures as MissingPackage entries
 * instead of throwing. Names and versions are checked against SafeNameRegex and UnsafeQuotedChars
 * before they enter a command string, and any that fail are reported missing without running yarn.
 * Registry lookups return lowercased output, or an empty string on failure.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Logging.Abstractions.Interfaces;


namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnCommandExecutor : IYarnCommandExecutor
{
    /// <summary>
    /// --production makes yarn skip devDependencies, and --non-interactive keeps it from waiting on
    /// a prompt.
    /// </summary>
    private const string InstallCommandNoDevDependenciesParameter =
        "install --production --non-interactive";

    private const string InstallCommandParameter = "install --non-interactive";

    private const string AddCommandParameter =
        "add --non-interactive --network-timeout 5000";

    private static readonly Regex SafeNameRegex =
        new(@"^[A-Za-z0-9@/._~-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Characters refused in a version, because the version is placed between double quotes in the
    /// command. A quote would end the quoted argument, a backtick or $ could be expanded by a
    /// shell, and a line break would split the command.
    /// </summary>
    private static readonly char[] UnsafeQuotedChars = { '"', '`', '$', '\r', '\n' };

    private readonly ICommandExecutor _commandExecutor;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;


    public YarnCommandExecutor(
        ICommandExecutor commandExecutor,
        IExtendedLogger logger, IJsonFileParser jsonFileParser,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        // Scan arguments are fetched once here and read again at each command build for the extra
        // yarn arguments.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _commandExecutor = commandExecutor;
        _jsonFileParser = jsonFileParser;
        _logger = logger;
    }

    public async Task InstallYarnDependencies(string dirPath, bool ignoreDevDependencies)
    {
        // When no extra yarn arguments are configured, yarnArguments stays null and concatenation
        // treats it as empty. So ignoreDevDependencies = true gives "yarn install --production
        // --non-interactive " with a trailing space.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var yarnArguments);

        var buildArgs = (ignoreDevDependencies
            ? InstallCommandNoDevDependenciesParameter
            : InstallCommandParameter) + " " + yarnArguments;

        var result = await ExecuteYarnCommand(dirPath, BuildYarnCommand(buildArgs));

        // A failed full install is fatal: the exception carries the command text and the command's
        // error and output text. The per-package installs below only collect failures.
        if (result.ExitCode != 0)
        {
            _logger.Warning("Failed to build project using yarn");
            throw new BuildDependenciesHierarchyException("Failed build project using yarn",
                ResolvingModuleType.Yarn, "yarn " + buildArgs, result.Error, result.Output);
        }
    }

    public Task<bool> IsInstalled()
    {
        // Presence is judged only by whether `yarn --version` succeeds, and no working directory
        // is given.
        return _commandExecutor.IsCommandSuccessfullyExecuted(
            new CommandRequest("yarn --version"));
    }

    public async Task CleanYarnCache(string workingDirectory)
    {
        // A failed cache clean is only logged, so callers carry on regardless.
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingDirectory, "yarn cache clean"));

        if (result.ExitCode != 0)
        {
            _logger.Info("Failed to clean yarn cache.");
        }
    }

    public async Task<string> GetYarnRegistryInUse(string dirPath)
    {
        return await GetRegistry(dirPath, "yarn config get registry");
    }

    public async Task<string> GetNpmRegistryInUse(string dirPath)
    {
        return await GetRegistry(dirPath, "npm config get registry");
    }

    public async Task<IEnumerable<MissingPackage>> InstallMainFileDependencies(
        string workingDirectory, string fileContent, bool ignoreDevDependencies,
        bool useDefaultRegistry)
    {
        // Empty content gives a fresh DTO without calling the parser. The ?. operators also cover
        // a null parse result, which then counts as having no dependencies.
        var jsonManifest = ParsePackageJsonFile(fileContent);

        var failedToInstall = new List<MissingPackage>();
        var partialRes =
            await InstallMainDependencies(workingDirectory, jsonManifest?.Dependencies,
                useDefaultRegistry);
        failedToInstall.AddRange(partialRes);

        // With dev dependencies ignored, only the production failures are returned.
        if (ignoreDevDependencies)
        {
            return failedToInstall;
        }

        partialRes =
            await InstallMainDependencies(workingDirectory, jsonManifest?.DevDependencies,
                useDefaultRegistry, true);
        failedToInstall.AddRange(partialRes);

        return failedToInstall;
    }

    public async Task<IDictionary<string, IEnumerable<MissingPackage>>>
        InstallWorkspacesFilesDependencies(
            string workingDirectory,
            IDictionary<string, string> workspacesFiles, bool ignoreDevDependencies,
            bool useDefaultRegistry)
    {
        // Holds one entry per workspace manifest, keyed by the same path as in workspacesFiles,
        // even when that workspace had no failures.
        var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();

        foreach (var (path, value) in workspacesFiles)
        {
            var failedToInstallWorkspace = new List<MissingPackage>();
            var jsonManifest = ParsePackageJsonFile(value);
            // The workspace name is the package name in its manifest, which yarn workspace expects.
            var workspace = jsonManifest.Name;

            var partialRes = await InstallWorkspaceDependencies(workingDirectory,
                workspace, jsonManifest.Dependencies, useDefaultRegistry);
            failedToInstallWorkspace.AddRange(partialRes);


            if (!ignoreDevDependencies)
            {
                partialRes = await InstallWorkspaceDependencies(workingDirectory, workspace,
                    jsonManifest.DevDependencies, useDefaultRegistry, true);
                failedToInstallWorkspace.AddRange(partialRes);
            }

            failedToInstall.Add(path, failedToInstallWorkspace);
        }

        return failedToInstall;
    }

    /// <summary>
    /// Null or empty content yields a default-constructed DTO rather than reaching the parser.
    /// </summary>
    private PackageJsonDto ParsePackageJsonFile(string fileContent)
    {
        if (!string.IsNullOrEmpty(fileContent))
        {
            return _jsonFileParser.ParseString<PackageJsonDto>(fileContent);
        }

        return new PackageJsonDto();
    }

    private static string BuildYarnCommand(string args)
    {
        return "yarn " + args;
    }

    /// <summary>
    /// Builds one package's add command: the install command, the configured extra yarn arguments,
    /// then name@"version". With installCommand "yarn add --non-interactive --network-timeout 5000
    /// -W --dev", no extra arguments, name lodash and version ^4.17.0, it gives that command, two
    /// spaces, then lodash@"^4.17.0". The two spaces appear because a null argument string
    /// interpolates as empty.
    /// </summary>
    private string BuildYarnCommand(string installCommand, string dependencyName,
        string dependencyVersion)
    {
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var yarnArguments);
        return
            $"{installCommand} {yarnArguments} {dependencyName}@\"{dependencyVersion}\"";
    }

    /// <summary>
    /// A null name fails because it becomes an empty string and the pattern needs at least one
    /// character. A null version passes and interpolates as empty, leaving name@"" in the command.
    /// </summary>
    private static bool IsSafeDependency(string dependencyName, string dependencyVersion)
    {
        return SafeNameRegex.IsMatch(dependencyName ?? string.Empty) &&
               (dependencyVersion == null || dependencyVersion.IndexOfAny(UnsafeQuotedChars) < 0);
    }

    private Task<List<MissingPackage>> InstallMainDependencies(
        string workingDirectory,
        IDictionary<string, string> dependencies, bool useDefaultRegistry,
        bool isDev = false)
    {
        // Root-manifest installs add -W so that yarn accepts adding packages at a workspace root.
        return InstallDependencies(workingDirectory,
            "yarn add --non-interactive --network-timeout 5000 -W", dependencies,
            useDefaultRegistry, isDev);
    }

    private Task<List<MissingPackage>> InstallWorkspaceDependencies(
        string workingDirectory,
        string workspace, IDictionary<string, string> dependencies, bool useDefaultRegistry,
        bool isDev = false)
    {
        // A workspace name that fails the pattern never reaches a command. Every one of its
        // dependencies is reported missing with the given isDev flag, or an empty list is returned
        // when there are none.
        if (!SafeNameRegex.IsMatch(workspace ?? string.Empty))
        {
            _logger.Warning("Skipped yarn workspace with unsupported name: " + workspace);
            return Task.FromResult(dependencies == null
                ? new List<MissingPackage>()
                : dependencies.Select(d => new MissingPackage(d.Key, d.Value, isDev)).ToList());
        }

        var installCommand =
            $"yarn workspace {workspace} add " + "--non-interactive --network-timeout 5000";
        return InstallDependencies(workingDirectory, installCommand, dependencies,
            useDefaultRegistry, isDev);
    }

    private async Task<List<MissingPackage>> InstallDependencies(string workingDirectory,
        string installCommand, IDictionary<string, string> dependencies,
        bool useDefaultRegistry, bool isDev = false)
    {
        var failedToInstall = new List<MissingPackage>();

        if (dependencies == null)
        {
            return failedToInstall;
        }

        // Flags are appended once, before the loop, so every package of this call shares them.
        // --registry comes after --dev when both apply.
        if (isDev)
        {
            installCommand += " --dev";
        }

        if (useDefaultRegistry)
        {
            // Sends every add of this call to the public yarn registry.
            installCommand += " --registry https://registry.yarnpkg.com";
        }

        // Each dependency runs as its own command in dictionary order. A failed or skipped package
        // does not stop the rest, so one bad version costs only that entry.
        foreach (var (name, value) in dependencies)
        {
            if (!IsSafeDependency(name, value))
            {
                failedToInstall.Add(new MissingPackage(name, value, isDev));
                _logger.Warning("Skipped yarn dependency with unsupported characters. " +
                                $"Dependency name: {name}");
                continue;
            }

            var result =
                await ExecuteYarnCommand(workingDirectory,
                    BuildYarnCommand(installCommand, name, value));

            if (result.ExitCode != 0)
            {
                failedToInstall.Add(new MissingPackage(name, value, isDev));
                _logger.Warning(
                    "Failed to install yarn dependency. " + $"Dependency name: {name}; " +
                    $"Dependency version: {value}"
                );
            }
        }

        return failedToInstall;
    }

    private Task<CommandResult> ExecuteYarnCommand(string workingDirectory, string command)
    {
        _logger.Info($"Executing `{command}` in {nameof(workingDirectory)}={workingDirectory}");
        return _commandExecutor.ExecuteCommand(
            new CommandRequest(workingDirectory, command));
    }

    /// <summary>
    /// Registry URLs come back lowercased. A failed command yields an empty string, which the
    /// fallback reads as no known registry.
    /// </summary>
    private async Task<string> GetRegistry(string dirPath, string command)
    {
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command));

        if (result.ExitCode == 0)
        {
            return result.Output.ToLower();
        }

        _logger.Warning($"Failed to execute Yarn command `{command}` in {nameof(dirPath)}={dirPath}");
        return string.Empty;
    }
}
