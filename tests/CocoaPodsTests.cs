using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CocoaPods.Proxy;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Runs the pod stand-in from stubs/ (on PATH through scripts/env.sh).
/// </summary>
public class CocoaPodsTests
{
    private sealed class RecordingExecutor : ICommandExecutor
    {
        private readonly CommandExecutor _executor = new();
        public CommandResult? Last { get; private set; }

        public async Task<CommandResult> ExecuteCommand(CommandRequest request) => Last = await _executor.ExecuteCommand(request);

        public Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request) => _executor.IsCommandSuccessfullyExecuted(request);
    }

    private static (CocoaPodsCommandExecutor, RecordingExecutor) Create(ScanArguments scanArguments)
    {
        var recorder = new RecordingExecutor();
        return (new CocoaPodsCommandExecutor(recorder, new CocoaPodsProxyBuilder(), new ScanArgumentsProvider(scanArguments)), recorder);
    }

    [Fact]
    public async Task GeneratesLockWithProxiesAndExtraArguments()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "Podfile"), "target 'App' do\n  pod 'Alamofire', '5.8.1'\n  pod 'SwiftyJSON', '5.0.1'\nend\n");
        var (executor, recorder) = Create(new ScanArguments
        {
            AdditionalScanArguments = { [DependencyType.CocoaPodSpec] = "--repo-update" },
            Proxies =
            {
                [ProxyType.Http] = new Proxy { Host = "proxy.local", Port = 3128 },
                [ProxyType.Https] = new Proxy { Host = "proxy.local", Port = 3129, User = "u", Password = "p" }
            }
        });

        Assert.True(await executor.IsCocoaPodsAvailable());
        await executor.GeneratePodfileLock(folder);

        var podfileLock = await File.ReadAllTextAsync(Path.Combine(folder, "Podfile.lock"));
        Assert.Contains("  - Alamofire (5.8.1)", podfileLock);
        Assert.Contains("  - SwiftyJSON (5.0.1)", podfileLock);
        Assert.Contains("Arguments: --repo-update", recorder.Last!.Output);
        Assert.Contains("http_proxy=http://proxy.local:3128", recorder.Last.Output);
        Assert.Contains("https_proxy=http://u:p@proxy.local:3129", recorder.Last.Output);
    }

    [Fact]
    public async Task FolderWithoutPodfileRaisesWithTheErrorOutput()
    {
        var (executor, _) = Create(new ScanArguments());

        var exception = await Assert.ThrowsAsync<InstallDependenciesFailureException>(
            () => executor.GeneratePodfileLock(Directory.CreateTempSubdirectory().FullName));

        Assert.Contains("No `Podfile' found", exception.Error);
    }
}
