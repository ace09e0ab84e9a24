using System.Text.RegularExpressions;
using Domain;
using Domain.Registry;
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic.ImageExtractor;

/// <summary>
/// Reads the FROM lines of Dockerfiles into stages, with ARG values from the file and from the
/// build-argument settings files.
/// </summary>
public class ImageExtractor : IImageExtractorStep, IImageExtractor
{
    private const string DockerHubHost = "registry-1.docker.io";
    private static readonly Regex Variable = new(@"\$\{(\w+)\}|\$(\w+)");
    private static readonly Regex Continuation = new(@"\\[ \t]*\r?\n");

    private readonly IExtendedLogger _logger;

    public ImageExtractor(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public List<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> dockerFiles, IEnumerable<string>? settingsFiles)
    {
        var pattern = Constants.BuildArgumentConfigurationFilePattern;
        // A later file wins; the build-args file is read after any plain .env file.
        var settings = (settingsFiles ?? Enumerable.Empty<string>())
            .Where(pattern.IsMatch)
            .OrderBy(f => Path.GetFileName(f) == Constants.EnvBuildArgumentsConfigurationFileName)
            .SelectMany(f => ReadSettings(Path.Combine(baseDirectory, f)))
            .GroupBy(p => p.Key)
            .ToDictionary(g => g.Key, g => g.Last().Value);

        return dockerFiles.Select(file =>
        {
            var image = Parse(File.ReadAllText(Path.Combine(baseDirectory, file)), settings);
            image.FilePath = file;
            _logger.Info($"Found {image.Stages.Count} images in {file}: {string.Join(", ", image.Stages.Select(s => s.GetKey()))}");
            return image;
        }).ToList();
    }

    public ResolvedDockerImage GetResolvedDockerFromBuiltImage(string dockerfileText)
        => Parse(dockerfileText, new Dictionary<string, string>());

    /// <summary>
    /// ARG values hold from their line on, also for later stages; a settings value overrides the
    /// default. A FROM that names an earlier stage adds no stage, nor does FROM scratch.
    /// </summary>
    private static ResolvedDockerImage Parse(string text, IReadOnlyDictionary<string, string> settings)
    {
        var image = new ResolvedDockerImage();
        var arguments = new Dictionary<string, string>(settings);
        var stageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fromIndex = 0;
        foreach (var line in Continuation.Replace(text, " ").Split('\n'))
        {
            var words = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) continue;
            if (words[0].Equals("ARG", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var argument in words.Skip(1))
                {
                    var (name, value) = SplitPair(argument);
                    if (value != null) arguments.TryAdd(name, Substitute(value, arguments));
                }
            }
            else if (words[0].Equals("FROM", StringComparison.OrdinalIgnoreCase))
            {
                var parts = words.Skip(1).Where(w => !w.StartsWith("--")).ToList();
                if (parts.Count == 0) continue;
                var reference = Substitute(parts[0], arguments);
                var stageName = parts.Count > 2 && parts[1].Equals("AS", StringComparison.OrdinalIgnoreCase)
                    ? parts[2]
                    : fromIndex.ToString();
                fromIndex++;
                var isStage = stageNames.Contains(reference);
                stageNames.Add(stageName);
                if (isStage || reference.Equals("scratch", StringComparison.OrdinalIgnoreCase)) continue;
                image.Stages.Add(ParseReference(reference, stageName));
            }
        }

        return image;
    }

    /// <summary>
    /// Splits [host[:port]/]path[:tag][@digest]. The first part is a host when it has a dot or a
    /// colon or is localhost. A Docker Hub name gets its library/ prefix and a digest wins over
    /// the tag, since both are what the registry's manifest request takes.
    /// </summary>
    private static ContainerStage ParseReference(string reference, string stageName)
    {
        var at = reference.IndexOf('@');
        var digest = at >= 0 ? reference[(at + 1)..] : null;
        var name = at >= 0 ? reference[..at] : reference;
        var colon = name.LastIndexOf(':');
        var tag = colon > name.LastIndexOf('/') ? name[(colon + 1)..] : string.Empty;
        if (colon > name.LastIndexOf('/')) name = name[..colon];

        var slash = name.IndexOf('/');
        var first = slash >= 0 ? name[..slash] : string.Empty;
        var hasHost = first.Contains('.') || first.Contains(':') || first == "localhost";
        var host = hasHost ? first : DockerHubHost;
        var path = hasHost ? name[(slash + 1)..] : name;
        var registry = host is "docker.io" or "index.docker.io" or DockerHubHost
            ? ContainerRegistry.DockerHub
            : host == "gcr.io" || host.EndsWith(".gcr.io") ? ContainerRegistry.Google : ContainerRegistry.Other;
        if (registry == ContainerRegistry.DockerHub)
        {
            host = DockerHubHost;
            if (!path.Contains('/')) path = "library/" + path;
        }

        return new ContainerStage
        {
            StageName = stageName,
            ImageName = path,
            ImageTag = digest ?? (tag.Length > 0 ? tag : "latest"),
            ContainerRegistry = registry,
            ContainerRegistryHost = host
        };
    }

    private static string Substitute(string value, IReadOnlyDictionary<string, string> arguments)
        => Variable.Replace(value, m => arguments.GetValueOrDefault(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, string.Empty));

    private static (string Name, string? Value) SplitPair(string text)
    {
        var equals = text.IndexOf('=');
        return equals < 0 ? (text, null) : (text[..equals].Trim(), text[(equals + 1)..].Trim().Trim('"', '\''));
    }

    /// <summary>
    /// KEY=VALUE lines; blank lines, comments and lines without '=' are skipped.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> ReadSettings(string path)
        => File.ReadAllLines(path)
            .Select(l => l.Trim())
            .Where(l => !l.StartsWith('#') && l.Contains('='))
            .Select(SplitPair)
            .Select(p => new KeyValuePair<string, string>(p.Name, p.Value!));
}
