/*
 * Tests of the Yarn dependency resolver. Each one writes manifests, lockfiles and .yarnrc into a
 * per-instance temp directory and then resolves through an Autofac container built for that call.
 * Resolve returns either the new tree form or the old flat form, depending on
 * ScanArguments.ShouldUseNewTreeStructure, and Path flattens trees into strings for exact
 * comparison. The tests cover lockfile parsing, per-workspace results, the one-by-one fallback
 * after a failed install, and the rule that .yarnrc and manifests are changed only while yarn runs
 * and are afterwards restored byte for byte. NoYarnExecutor simulates a machine without yarn.
 */
using Autofac;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Yarn;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Xunit;

namespace Backend.Tests;

public class YarnResolverTests : IDisposable
{
    /// <summary>
    /// This .yarnrc has a loopback registry, a yarn-path to a file that does not exist, and an
    /// https-proxy. J6 expects yarn to see the proxy replaced and the yarn-path dropped, and
    /// expects this exact text back once the resolver finishes.
    /// </summary>
    private const string Rc = "registry \"http://127.0.0.1:9/\"\nyarn-path \"./missing/yarn.js\"\nhttps-proxy: \"http://old.proxy:1\"\n";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("yarn-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task J4_LockedProjectGivesRootTreeFlatListAndWorkspace()
    {
        Write("package.json", """{"workspaces":["ws"],"dependencies":{"debug":"^4.3.4"},"devDependencies":{"@types/node":"^20.0.0"}}""");
        Write("ws/package.json", """{"name":"ws","dependencies":{"ms":"^2.1.1"}}""");
        Write("yarn.lock", "# yarn lockfile v1\n\n\n\"@types/node@^20.0.0\":\n  version \"20.11.30\"\n  dependencies:\n    undici-types \"~5.26.4\"\n\n" +
            "debug@^4.3.4:\n  version \"4.3.4\"\n  integrity sha512-x\n  dependencies:\n    ms \"2.1.2\"\n\nms@2.1.2, ms@^2.1.1:\n  version \"2.1.2\"\n\n" +
            "undici-types@~5.26.4:\n  version \"5.26.5\"\n");

        // The same project is resolved twice, once as a nested tree and once as the old flat list
        // with parent names.
        var tree = (await Resolve(new ScanArguments { ShouldUseNewTreeStructure = true }, Workspace("ws"))).ToList();
        var flat = (await Resolve(new ScanArguments(), Workspace("ws"))).ToList();

        Assert.Equal(DependencyResolverStatus.Success, tree[0].Status);
        Assert.Equal(new[] { "debug@4.3.4>ms@2.1.2", "@types/node@20.11.30>undici-types@5.26.5" }, tree[0].Dependencies.Select(Path));
        // undici-types takes the dev flag from its dev root, @types/node.
        Assert.True(tree[0].Dependencies[1].Dependencies[0].IsDev);
        // In the flat form each entry lists its parents as name@version. Roots have none, so debug
        // renders as "debug:".
        Assert.Equal(new[] { "debug:", "ms:debug@4.3.4", "@types/node:", "undici-types:@types/node@20.11.30" },
            flat[0].Dependencies.Select(d => $"{d.Name}:{string.Join(",", d.Parents!)}"));
        Assert.Equal(new[] { "ms@2.1.2" }, tree[1].Dependencies.Select(Path));
        // The second result belongs to the workspace and is keyed by the full path of its
        // package.json.
        Assert.Equal((System.IO.Path.Combine(_dir, "ws/package.json"), "ms"), (flat[1].PackageManagerFile, flat[1].Dependencies.Single().Name));
    }

    [Fact]
    public async Task J5_FailedInstallWithPartialResultsInstallsOneByOneAndRestoresManifests()
    {
        // local-pkg points at a folder that exists and gone points at one that does not, so a
        // plain install fails. The Write return value holds the exact original text for the
        // restore check at the end.
        var root = Write("package.json", """{"private":true,"workspaces":["ws"],"dependencies":{"local-pkg":"file:./local-pkg","gone":"file:./missing-folder"}}""" + "\n");
        // The workspace refers to local-pkg by absolute path, and its dev dependency gone-dev
        // points nowhere.
        var ws = Write("ws/package.json", $"{{\n  \"name\": \"@t/web\", \"version\": \"1.0.0\",\n  \"dependencies\": {{ \"local-pkg\": \"file:{Full("local-pkg")}\" }},\n  \"devDependencies\": {{ \"gone-dev\": \"file:./nowhere\" }}\n}}");
        Write("local-pkg/package.json", """{"name":"local-pkg","version":"1.0.0"}""");
        Write(".yarnrc", "registry \"http://127.0.0.1:9/\"\n");

        // ShouldResolvePartialResults makes the resolver fall back to installing packages one at a
        // time after the whole install fails.
        var results = (await Resolve(new ScanArguments { ShouldResolvePartialResults = true }, Workspace("ws"), ".yarnrc")).ToList();

        // Status stays Failed, yet local-pkg is still resolved. Each unresolvable file: entry is
        // reported as a MissingPackage with its spec and a dev flag: false for gone, true for
        // gone-dev.
        Assert.Equal(DependencyResolverStatus.Failed, results[0].Status);
        Assert.Equal("local-pkg@1.0.0", Path(results[0].Dependencies.Single()));
        Assert.Equal(new MissingPackage("gone", "file:./missing-folder", false), results[0].PotentialPrivatePackages.Single());
        Assert.Equal(new MissingPackage("gone-dev", "file:./nowhere", true), results[1].PotentialPrivatePackages.Single());
        Assert.Equal("local-pkg@1.0.0", Path(results[1].Dependencies.Single()));
        // Both manifests must equal their original text exactly, and .yarnrc must still exist
        // after the fallback.
        Assert.Equal((root, ws), (Read("package.json"), Read("ws/package.json")));
        Assert.True(File.Exists(Full(".yarnrc")));
    }

    [Fact]
    public async Task J6_ProxiesAndDeadYarnPathChangeYarnrcOnlyWhileYarnRuns()
    {
        // The postinstall script copies .yarnrc into "seen" while yarn runs, capturing the config
        // yarn actually used.
        Write("package.json", """{"scripts":{"postinstall":"cat .yarnrc > seen"},"dependencies":{"local-pkg":"file:./local-pkg"}}""");
        Write("local-pkg/package.json", """{"name":"local-pkg","version":"1.0.0"}""");
        Write(".yarnrc", Rc);
        var proxies = new Dictionary<ProxyType, Proxy> { [ProxyType.Https] = new() { Host = "127.0.0.1", Port = 3129 } };

        var results = await Resolve(new ScanArguments { ShouldResolvePartialResults = true, Proxies = proxies }, new Dictionary<string, string>(), ".yarnrc");

        Assert.Equal(DependencyResolverStatus.Success, results.Single().Status);
        Assert.Contains("https-proxy: \"http://127.0.0.1:3129\"", Read("seen"));
        Assert.DoesNotContain("yarn-path", Read("seen"));
        Assert.DoesNotContain("old.proxy", Read("seen"));
        Assert.Equal(Rc, Read(".yarnrc"));
    }

    [Fact]
    public async Task YarnMissingLeavesConfigAsItWasAndReturnsTheResult()
    {
        Write("package.json", "{}");
        Write(".yarnrc", Rc);

        // The extra registration runs after the defaults, and Autofac resolves the last
        // registration, so NoYarnExecutor replaces CommandExecutor.
        var result = (await Resolve(new ScanArguments { ShouldResolvePartialResults = true }, new Dictionary<string, string>(), ".yarnrc",
            b => b.RegisterType<NoYarnExecutor>().As<ICommandExecutor>())).Single();

        // Without yarn, the result is InvalidManifest and .yarnrc still holds its original text.
        Assert.Equal(DependencyResolverStatus.InvalidManifest, result.Status);
        Assert.Equal(Rc, Read(".yarnrc"));
    }

    [Fact]
    public void LockParserReadsScopedMultiKeyAndOptionalEntriesAndEndsCycles()
    {
        Write("package.json", "{}");
        // This lock has one entry under two quoted scoped keys, an optionalDependencies block, and
        // a cycle between @s/a and @s/b.
        Write("yarn.lock", "\"@s/a@^1.0.0\", \"@s/a@^1.1.0\":\n  version \"1.2.0\"\n  resolved \"https://r/a.tgz\"\n  dependencies:\n    \"@s/b\" \"2\"\n" +
            "  optionalDependencies:\n    c \"^3\"\n\n\"@s/b@2\":\n  version \"2.0.1\"\n  dependencies:\n    \"@s/a\" \"^1.1.0\"\n\nc@^3:\n  version \"3.0.0\"\n");
        var yarnLock = Container(new ScanArguments()).Resolve<IYarnLockStrategy>().ParseFile(Full("package.json"));
        var manifest = new Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson.PackageJsonDto
        {
            Dependencies = new Dictionary<string, string> { ["@s/b"] = "2", ["x"] = "^1" },
            DevDependencies = new Dictionary<string, string> { ["@s/a"] = "^1.0.0" }
        };
        var service = new DependencyResolutionService();
        // The trees from the lock are fed into a fresh resolution service, which flattens them.
        foreach (var dependency in yarnLock.GetManifestDependencies(manifest)) service.AddDependency(dependency);

        var flat = service.EndDependencyResolutionOldTree().Dependencies;

        // Each cycle is cut at the first repeat: the repeated package appears once more as a leaf
        // without children. "x" is not in the lock and is missing from the result.
        Assert.Equal(new[] { "@s/b@2.0.1>@s/a@1.2.0>@s/b@2.0.1,c@3.0.0", "@s/a@1.2.0>@s/b@2.0.1>@s/a@1.2.0,c@3.0.0" },
            yarnLock.GetManifestDependencies(manifest).Select(Path));
        // The flat list holds each name once with one parent. None is marked dev, though @s/a is
        // listed only under devDependencies.
        Assert.Equal(new[] { "@s/b:False:@s/a@1.2.0", "@s/a:False:@s/b@2.0.1", "c:False:@s/a@1.2.0" },
            flat.Select(d => $"{d.Name}:{d.IsDev}:{string.Join(",", d.Parents!)}"));
    }

    private static string Path(ResolvedDependencyV2 d) =>
        $"{d.Name}@{d.Version}" + (d.Dependencies.Count == 0 ? "" : ">" + string.Join(",", d.Dependencies.Select(Path)));

    private string Full(string name) => System.IO.Path.Combine(_dir, name);

    private string Read(string name) => File.ReadAllText(Full(name));

    private string Write(string name, string content)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Full(name))!);
        File.WriteAllText(Full(name), content);
        return content;
    }

    private Dictionary<string, string> Workspace(string folder) =>
        new() { [Full($"{folder}/package.json")] = Read($"{folder}/package.json") };

    /// <summary>
    /// The defaults are registered first and extra is invoked last, so tests can override any
    /// service.
    /// </summary>
    private static IContainer Container(ScanArguments scanArguments, Action<ContainerBuilder>? extra = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new YarnRegistrarModule());
        builder.RegisterType<ConsoleLogger>().As<IExtendedLogger>();
        builder.RegisterType<CommandExecutor>().As<ICommandExecutor>();
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<RestClient>().As<IRestClient>();
        builder.RegisterType<JsonFileParser>().As<IJsonFileParser>();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>();
        builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
        builder.RegisterInstance(new ScanArgumentsProvider(scanArguments)).As<IScanArgumentsProvider>();
        extra?.Invoke(builder);
        return builder.Build();
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ScanArguments scanArguments, IDictionary<string, string> workspaces,
        string? yarnRc = null, Action<ContainerBuilder>? extra = null)
    {
        await using var container = Container(scanArguments, extra);
        // A relative .yarnrc name becomes a full path under the test directory. The resolver is
        // looked up by the name the options give.
        var options = new YarnResolveOptions(workspaces, yarnRc == null ? null : Full(yarnRc));
        var resolver = container.ResolveNamed<IDependencyResolver>(options.ResolverName);
        using var scope = new ScanMetadataCollectionScope(new ConsoleLogger());
        // The two resolve methods take their arguments in a different order.
        return scanArguments.ShouldUseNewTreeStructure
            ? await resolver.ResolveDependenciesNewTree(scope, options, _dir, "package.json")
            : await resolver.ResolveDependencies(_dir, "package.json", options, scope);
    }

    private sealed class NoYarnExecutor : ICommandExecutor
    {
        private readonly CommandExecutor _executor = new();

        /// <summary>
        /// Any command starting with "yarn" gets exit code 127 and a not-found message, as a shell
        /// would report. All other commands run for real.
        /// </summary>
        public Task<CommandResult> ExecuteCommand(CommandRequest request) =>
            request.Command.StartsWith("yarn") ? Task.FromResult(new CommandResult(127, "", "yarn: not found")) : _executor.ExecuteCommand(request);

        public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request) => (await ExecuteCommand(request)).ExitCode == 0;
    }
}
