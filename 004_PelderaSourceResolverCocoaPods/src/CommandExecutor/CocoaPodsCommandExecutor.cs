/*
 * Runs the CocoaPods command-line tool to check that it can be invoked and to run pod install in a
 * given directory, which produces a Podfile.lock. Scan arguments are read once at construction.
 * Their proxy settings become the environment for the install, with LC_ALL forced to en_US.UTF-8.
 * Any extra CocoaPodSpec arguments are appended to the command. A nonzero exit code raises
 * InstallDependenciesFailureException.
 */
using Peldera.Infra.Diagnostics.Logging.Annotation;
using Peldera.SourceResolver.CocoaPods.Proxy;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor
{
    public sealed class CocoaPodsCommandExecutor : ICocoaPodsCommandExecutor
    {
        private readonly ICocoaPodsProxyBuilder _proxyBuilder;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;

        /// <summary>
        /// The placeholder receives the extra CocoaPodSpec arguments; with none configured,
        /// string.Format inserts an empty string, giving "pod install --allow-root ".
        /// </summary>
        private const string InstallCommand = "pod install --allow-root {0}";
        private const string CheckAvailable = "pod --version --allow-root";

        public CocoaPodsCommandExecutor(ICommandExecutor commandExecutor, ICocoaPodsProxyBuilder proxyBuilder,
            IScanArgumentsProvider scanArgumentsProvider)
        {
            _proxyBuilder = proxyBuilder;
            _commandExecutor = commandExecutor;
            // Fetched once here; both methods use the value obtained at construction.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<bool> IsCocoaPodsAvailable()
        {
            // Availability means only that `pod --version` ran successfully; no version check is
            // made.
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(CheckAvailable));
        }

        [Logging(LogArguments = LogArgumentsState.Always)]
        public async Task GeneratePodfileLock(string workingDirectory)
        {
            // The line is used to resolve issue with ASCII Escape Codes i.e. \"\u001b[!pod\u001b[m\" - it breaks regexp pattern for Lock file parser.
            // When snyk sends data as ASCII - there is no issue, but when it's UTF - there is.
            // Full info - https://github.com/CocoaPods/CocoaPods/issues/6867
            var commandProxy = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            commandProxy["LC_ALL"] = "en_US.UTF-8";

            // When no CocoaPodSpec entry exists, TryGetValue leaves args null, which the format
            // call below renders as nothing.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.CocoaPodSpec, out string args);

            var command = string.Format(InstallCommand, args);
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, commandProxy));

            if (result.ExitCode != 0)
            {
                // The exception records the unformatted InstallCommand template rather than the
                // command actually run, plus the error and output text.
                throw new InstallDependenciesFailureException(
                    "Failed to generate Podfile.lock",
                    ResolvingModuleType.cocoapods,
                    InstallCommand,
                    result.Error, result.Output);
            }
        }
    }
}
