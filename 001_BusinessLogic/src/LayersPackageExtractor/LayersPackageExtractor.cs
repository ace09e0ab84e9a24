/*
 * Turns downloaded layer tarballs into package lists and distributions and merges them with cached
 * layers. Each freshly read layer is written to the cache. Each stage then gets a distribution
 * from its layer chain, and everything goes to the result builder. ReadLayer streams a gzip tar
 * looking for the dpkg and apk databases and the os-release files. Both package parsers share
 * ParseParagraphs.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.RegularExpressions;
using BusinessLogic.Cache;
using BusinessLogic.LayerDownloader;
using BusinessLogic.ResultBuilder;
using Domain;

namespace BusinessLogic.LayersPackageExtractor;

/// <summary>
/// A layer's packages are the ones its own package databases list (a layer that rewrites
/// var/lib/dpkg/status lists the whole set at that point); a layer without one has none. A stage's
/// distribution is the PRETTY_NAME of the topmost of its layers that holds an os-release.
/// </summary>
public class LayersPackageExtractor : ILayersPackageExtractor
{
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly IResultBuilderStep _resultBuilderStep;

    public LayersPackageExtractor(IDockerCacheHandler dockerCacheHandler, IResultBuilderStep resultBuilderStep)
    {
        _dockerCacheHandler = dockerCacheHandler;
        _resultBuilderStep = resultBuilderStep;
    }

    public async Task<ContainerResolutionResult> GetPackagesByLayers(IDictionary<string, string> downloadedLayers,
        IDictionary<string, IEnumerable<SystemPackageDto>> layersFromCache, IEnumerable<ResolvedDockerImage> images)
    {
        // Cached entries are copied in first so a downloaded layer with the same id overwrites
        // them.
        var packagesPerLayer = new Dictionary<string, IEnumerable<SystemPackageDto>>(layersFromCache);
        // Only cached values whose runtime type is CachedLayerPackages and that carry a
        // Distribution give a distribution; any other value contributes packages only.
        var distributionsPerLayer = layersFromCache.Where(l => l.Value is CachedLayerPackages { Distribution: not null })
            .ToDictionary(l => l.Key, l => ((CachedLayerPackages)l.Value).Distribution!);
        foreach (var (layerId, file) in downloadedLayers)
        {
            var (packages, distribution) = await ReadLayer(file);
            packagesPerLayer[layerId] = packages;
            if (distribution != null)
            {
                distributionsPerLayer[layerId] = distribution;
            }

            // Every downloaded layer is cached, even one with an empty package list and a null
            // distribution.
            await _dockerCacheHandler.PutData(layerId, packages, distribution);
        }

        var layersPerStage = new Dictionary<string, ICollection<LayerNode>>();
        var distributionsPerStage = new Dictionary<string, string>();
        foreach (var stage in images.SelectMany(image => image.Stages))
        {
            // stage.Layers comes from GetLayersFromImages and is empty if that never ran for the
            // stage.
            layersPerStage[stage.GetKey()] = stage.Layers;
            // Layers [A "Debian 11", B none, C "Debian 12"] give "Debian 12". With none, the stage
            // gets no entry at all.
            var distribution = stage.Layers.Select(l => distributionsPerLayer.GetValueOrDefault(l.LayerId)).LastOrDefault(d => d != null);
            if (distribution != null)
            {
                distributionsPerStage[stage.GetKey()] = distribution;
            }
        }

        return _resultBuilderStep.BuildResult(images, layersPerStage, packagesPerLayer, distributionsPerStage);
    }

    private static async Task<(List<SystemPackageDto> Packages, string? Distribution)> ReadLayer(string file)
    {
        var packages = new List<SystemPackageDto>();
        var osReleases = new Dictionary<string, string>();
        await using var stream = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
        await using var reader = new TarReader(stream);
        while (await reader.GetNextEntryAsync() is { } entry)
        {
            // "./var/lib/dpkg/status" becomes "var/lib/dpkg/status". Directories and links have no
            // DataStream and are skipped.
            var name = entry.Name.TrimStart('.', '/');
            if (entry.DataStream == null || name is not ("var/lib/dpkg/status" or "lib/apk/db/installed" or "etc/os-release" or "usr/lib/os-release"))
            {
                continue;
            }

            // The entry is read in full before the reader advances, because over an unseekable
            // GZipStream the entry's data stream cannot be read afterwards.
            var text = await new StreamReader(entry.DataStream).ReadToEndAsync();
            // A layer holding both a dpkg and an apk database contributes packages from both.
            if (name == "var/lib/dpkg/status") packages.AddRange(ParseDpkgStatus(text));
            else if (name == "lib/apk/db/installed") packages.AddRange(ParseApkInstalled(text));
            else osReleases[name] = text;
        }

        // etc/os-release is preferred over usr/lib/os-release when a layer has both.
        var osRelease = osReleases.GetValueOrDefault("etc/os-release") ?? osReleases.GetValueOrDefault("usr/lib/os-release");
        var prettyName = osRelease?.Split('\n').FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
        // PRETTY_NAME="Debian GNU/Linux 12 (bookworm)" yields Debian GNU/Linux 12 (bookworm). Trim
        // also strips a trailing \r before the quotes are removed.
        return (packages, prettyName?["PRETTY_NAME=".Length..].Trim().Trim('"', '\''));
    }

    /// <summary>
    /// Source "name (version)" gives both; a bare "name" is built from the package's own version.
    /// </summary>
    private static IEnumerable<SystemPackageDto> ParseDpkgStatus(string text)
    {
        foreach (var fields in ParseParagraphs(text))
        {
            if (fields.TryGetValue("Package", out var name) && fields.TryGetValue("Version", out var version))
            {
                // Source "glibc (2.36-9)" gives source glibc and version 2.36-9. A bare "glibc"
                // gives glibc together with the package's own Version.
                var source = fields.TryGetValue("Source", out var value) ? Regex.Match(value, @"^(\S+)(?:\s+\((.+)\))?") : null;
                yield return new SystemPackageDto(name, version, "deb", source?.Groups[1].Value,
                    source == null ? null : source.Groups[2].Success ? source.Groups[2].Value : version);
            }
        }
    }

    private static IEnumerable<SystemPackageDto> ParseApkInstalled(string text)
    {
        foreach (var fields in ParseParagraphs(text))
        {
            if (fields.TryGetValue("P", out var name) && fields.TryGetValue("V", out var version))
            {
                var origin = fields.GetValueOrDefault("o");
                // The origin "o" becomes the source, and the package's own version is used as the
                // source version.
                yield return new SystemPackageDto(name, version, "apk", origin, origin == null ? null : version);
            }
        }
    }

    /// <summary>
    /// Blank-line separated blocks of "Key: value" (dpkg) or "K:value" (apk) lines; continuation
    /// lines, which start with white space, are skipped.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ParseParagraphs(string text)
    {
        var fields = new Dictionary<string, string>();
        // The appended empty line flushes the last block when the text does not end with a blank
        // line.
        foreach (var line in text.Split('\n').Append(string.Empty))
        {
            var colon = line.IndexOf(':');
            if (line.Trim().Length == 0)
            {
                if (fields.Count > 0) yield return fields;
                fields = new Dictionary<string, string>();
            }
            else if (!char.IsWhiteSpace(line[0]) && colon > 0)
            {
                // The line splits at its first colon, so a value may contain colons. A repeated
                // key keeps its first value, and a line starting with a colon is ignored.
                fields.TryAdd(line[..colon], line[(colon + 1)..].Trim());
            }
        }
    }
}
