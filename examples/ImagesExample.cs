/*
 * Command-line example that resolves container images from Dockerfiles. It builds an Autofac
 * container with the Redis module to get the logger and a distributed cache provider. The image
 * resolver and its steps are wired by hand around one shared cache handler and one shared proxy
 * settings provider. It then finds the Dockerfiles and build-argument files in the folder and
 * resolves and prints them.
 */
using Autofac;
using BusinessLogic;
using BusinessLogic.Cache;
using BusinessLogic.Exceptions;
using BusinessLogic.HttpRequests;
using BusinessLogic.ImageExtractor;
using BusinessLogic.LayerDownloader;
using BusinessLogic.ResultBuilder;
using Newtonsoft.Json;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Redis;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// images FOLDER: resolves the Dockerfiles under FOLDER (with its build-argument files) to the
/// packages of each image layer, prints the result, then the image names.
/// </summary>
public static class ImagesExample
{
    public static async Task<int> Run(string[] args)
    {
        // With no folder argument it prints usage and exits with code 2, the same code the
        // top-level usage returns.
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: images FOLDER");
            return 2;
        }

        var builder = new ContainerBuilder();
        builder.RegisterModule<RedisRegistrarModule>();
        builder.RegisterInstance(new ConsoleLogger()).As<IExtendedLogger>();
        // await using disposes the container, and with it the Redis singletons, when Run returns.
        await using var container = builder.Build();

        var logger = container.Resolve<IExtendedLogger>();
        var proxySettingsProvider = new ProxySettingsProvider();
        var cacheHandler = new DockerCacheHandler(container.Resolve<IDistributedCacheProvider>());
        var resolver = new ImageResolver(logger, new ImageExtractor(logger), new DownloadLayersStep(logger, proxySettingsProvider),
            cacheHandler, proxySettingsProvider,
            new BusinessLogic.LayersPackageExtractor.LayersPackageExtractor(cacheHandler, new ResultBuilderStep(logger)));

        var folder = Path.GetFullPath(args[0]);
        // Paths are made relative to the folder before matching, so the patterns see relative
        // paths rather than absolute ones.
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).ToList();
        var dockerFiles = files.Where(Constants.ContainerScanFilePattern.IsMatch).ToList();
        var settingsFiles = files.Where(Constants.BuildArgumentConfigurationFilePattern.IsMatch).ToList();
        try
        {
            var result = await resolver.ResolveDockerFilesAsync(folder, dockerFiles, settingsFiles);
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            // Image names come from a second call over the same two file lists.
            var names = await resolver.GetImageNames(folder, dockerFiles, settingsFiles);
            Console.WriteLine("images: " + string.Join(", ", names));
            return 0;
        }
        catch (ImageResolutionException e)
        {
            // Only ImageResolutionException becomes exit code 1; any other exception propagates.
            Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
    }
}
