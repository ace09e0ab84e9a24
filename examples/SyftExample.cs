using BusinessLogic.Exceptions;
using BusinessLogic.FileSystem;
using BusinessLogic.ImageExtractor;
using BusinessLogic.Syft;
using Newtonsoft.Json;
using Peldera.CommandLineExecution.Services;
using Peldera.Logging;

/// <summary>
/// syft CACHE_DIR OUTPUT_FILE IMAGE...: scans built images with docker pull and syft (found on
/// PATH) and prints the result.
/// </summary>
public static class SyftExample
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: syft CACHE_DIR OUTPUT_FILE IMAGE...");
            return 2;
        }

        var logger = new ConsoleLogger();
        var resolver = new SyftImageResolver(new FileSystem(), new ImageExtractor(logger), logger,
            new SyftCommandExecuter(logger, new CommandLineService()));
        Directory.CreateDirectory(args[0]);
        try
        {
            var result = await resolver.GetPackagesFromBuiltImages(args.Skip(2).ToList(), Path.GetFullPath(args[0]),
                "example-scan", "example-tenant", args[1]);
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            return 0;
        }
        catch (ImageResolutionException e)
        {
            Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
    }
}
