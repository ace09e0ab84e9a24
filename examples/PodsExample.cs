/*
 * Command-line example that checks whether pod is available, generates Podfile.lock in the given
 * folder and prints it. Options become scan arguments: --proxy sets one proxy for both HTTP and
 * HTTPS, and --args adds extra pod arguments.
 */
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CocoaPods.Proxy;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

/// <summary>
/// pods FOLDER [--proxy HOST:PORT] [--args "EXTRA POD ARGUMENTS"]: checks pod, generates
/// Podfile.lock in FOLDER and prints it.
/// </summary>
static class PodsExample
{
    public static async Task<int> Run(string[] args)
    {
        var proxies = new Dictionary<ProxyType, Proxy>();
        var extra = new Dictionary<DependencyType, string>();
        // Options are read as flag-value pairs after the folder at index 0. An unknown flag is
        // skipped along with its value, and a final flag with no value is ignored. For example,
        // FOLDER --proxy host:8080 sets both proxies to host, port 8080.
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--args") extra[DependencyType.CocoaPodSpec] = args[i + 1];
            if (args[i] != "--proxy") continue;
            var hostPort = args[i + 1].Split(':');
            // Both keys share one Proxy object. A value without a colon, or with a non-numeric
            // port, throws.
            proxies[ProxyType.Http] = proxies[ProxyType.Https] = new Proxy { Host = hostPort[0], Port = int.Parse(hostPort[1]) };
        }

        var executor = new CocoaPodsCommandExecutor(new CommandExecutor(), new CocoaPodsProxyBuilder(),
            new ScanArgumentsProvider(new ScanArguments { Proxies = proxies, AdditionalScanArguments = extra }));
        var available = await executor.IsCocoaPodsAvailable();
        Console.WriteLine($"IsCocoaPodsAvailable: {available}");
        if (!available) return 1;

        try
        {
            await executor.GeneratePodfileLock(args[0]);
        }
        catch (InstallDependenciesFailureException e)
        {
            Console.WriteLine($"{e.Message}: {e.Error}");
            return 1;
        }

        Console.WriteLine(await File.ReadAllTextAsync(Path.Combine(args[0], Constants.LockFileName)));
        return 0;
    }
}
