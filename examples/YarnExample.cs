using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Yarn;

/// <summary>
/// The host's part: yarn FOLDER [--partial] [--new-tree] [--proxy URL] [--https-proxy URL].
/// Resolves FOLDER/package.json with its workspaces and prints the results as JSON.
/// </summary>
public static class YarnExample
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: yarn FOLDER [--partial] [--new-tree] [--proxy URL] [--https-proxy URL]");
            return 2;
        }

        var folder = Path.GetFullPath(args[0]);
        var proxies = new Dictionary<ProxyType, Proxy>();
        for (var i = 1; i < args.Length - 1; i++)
        {
            if (args[i] is "--proxy" or "--https-proxy")
            {
                proxies[args[i] == "--proxy" ? ProxyType.Http : ProxyType.Https] = ToProxy(new Uri(args[i + 1]));
            }
        }

        var scanArguments = new ScanArguments
        {
            Proxies = proxies,
            ShouldResolvePartialResults = args.Contains("--partial"),
            ShouldUseNewTreeStructure = args.Contains("--new-tree")
        };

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
        await using var container = builder.Build();

        var options = new YarnResolveOptions(Workspaces(folder), Existing(folder, ".yarnrc"), Existing(folder, ".yarnrc.yml"));
        var resolver = container.ResolveNamed<IDependencyResolver>(options.ResolverName);
        using var scope = new ScanMetadataCollectionScope(container.Resolve<IExtendedLogger>());
        var results = scanArguments.ShouldUseNewTreeStructure
            ? await resolver.ResolveDependenciesNewTree(scope, options, folder, "package.json")
            : await resolver.ResolveDependencies(folder, "package.json", options, scope);

        Console.WriteLine(JsonConvert.SerializeObject(results, Formatting.Indented,
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Converters = { new StringEnumConverter() } }));
        return 0;
    }

    private static Proxy ToProxy(Uri uri)
    {
        var user = uri.UserInfo.Split(':');
        return new Proxy { Host = uri.Host, Port = uri.Port, User = Uri.UnescapeDataString(user[0]),
            Password = user.Length > 1 ? Uri.UnescapeDataString(user[1]) : null };
    }

    private static string? Existing(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// package.json of each folder that the root's "workspaces" globs name ("packages/*" or a folder),
    /// by its path, with its content.
    /// </summary>
    private static IDictionary<string, string> Workspaces(string folder)
    {
        var root = JObject.Parse(File.ReadAllText(Path.Combine(folder, "package.json")));
        var globs = root["workspaces"] is JObject workspaces ? workspaces["packages"] : root["workspaces"];
        return (globs?.Values<string>() ?? Enumerable.Empty<string>())
            .SelectMany(glob => Directory.GetDirectories(Path.Combine(folder, Path.GetDirectoryName(glob!)!), Path.GetFileName(glob!)))
            .Select(dir => Path.Combine(dir, "package.json"))
            .Where(File.Exists)
            .ToDictionary(path => path, File.ReadAllText);
    }
}
