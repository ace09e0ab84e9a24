/*
 * Resolves already-built images by running syft on each image and reading its JSON report. Each
 * report becomes a resolved image plus a chain of layers keyed by hash, where every layer points
 * to the one before it and only the top layer holds packages. All images build up one shared
 * result. After the loop, the whole result is serialized to outputFilePath and returned. The
 * images are processed one at a time, and each run writes the same report file in cacheDir.
 */
using BusinessLogic.BuiltImagesResolver;
using BusinessLogic.FileSystem;
using BusinessLogic.ImageExtractor;
using Domain;
using Domain.Syft;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;

namespace BusinessLogic.Syft;

public interface ISyftImageResolver
{
    Task<ContainerResolutionResult> GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir, 
        string scanId, string tenantId, string outputFilePath);
}
public class SyftImageResolver : ISyftImageResolver, IBuiltImagesResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IImageExtractor _imageExtractor;
    private readonly IExtendedLogger _logger;
    private readonly ISyftCommandExecuter _syftCommandExecuter;

    public SyftImageResolver(IFileSystem fileSystem, IImageExtractor imageExtractor, IExtendedLogger logger,
                             ISyftCommandExecuter syftCommandExecuter)
    {
        _fileSystem = fileSystem;
        _imageExtractor = imageExtractor;
        _logger = logger;
        _syftCommandExecuter = syftCommandExecuter;
    }

    private string GetLayerHash(string layerBlobSum)
    {
        // Keeps the text after the last colon, so "sha256:abc" becomes "abc". A digest without a
        // colon is returned whole.
        return layerBlobSum.Split(':').Last();
    }

    public async Task<ContainerResolutionResult> GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir,
                                                                            string scanId, string tenantId, string outputFilePath)
    {
        ContainerResolutionResult result = new ContainerResolutionResult(null, null);
        // The null-forgiving operator adds no check, so a null collection fails as soon as the
        // loop starts.
        foreach (var item in images!)
        {
            _logger.Info($"Start resolve image: {item} using Syft");
            var syftOutput = await GetSyftOutput(cacheDir, item);
            // A one-line "FROM <image>" text lets the regular extractor parse the built image into
            // stages.
            var dockerImage = _imageExtractor.GetResolvedDockerFromBuiltImage(@"FROM " + item);
            foreach (var stage in dockerImage.Stages)
            {
                // Every stage gets syft's image id, or null when no report could be read.
                stage.ImageId = syftOutput?.Source.Target.ImageId;
            }
            result.ImagePaths.Add(dockerImage);
            _logger.Info($"Found {syftOutput?.Artifacts.Count} packages and {syftOutput?.Source.Target.Layers.Count} layers by Syft for image: {item} [imageId:{syftOutput?.Source.Target.ImageId}] with distro: {syftOutput?.Distro?.Distribution}");
            // These artifacts are only counted for the warning; the package list below filters
            // them out separately.
            var syftArtifactsPackagesWithoutVersionName = syftOutput?.Artifacts.Where(a => string.IsNullOrEmpty(a.Name) || string.IsNullOrEmpty(a.Version)).ToList();
            if (syftArtifactsPackagesWithoutVersionName != null && syftArtifactsPackagesWithoutVersionName.Any()) {
                _logger.Warning($"Syft found {syftArtifactsPackagesWithoutVersionName.Count} packages without version / name. Remove them from output analysis");
            }
            // When the report is null, the lifted comparison is false, so no layers are added.
            for (int i = 0; i < syftOutput?.Source.Target.Layers.Count; i++) 
            {                
                // The first layer has an empty parent. For layers [sha256:a, sha256:b, sha256:c],
                // the chain is a (parent ""), b (parent a), c (parent b, with packages).
                var parentLayerId = i > 0 ? GetLayerHash(syftOutput.Source.Target.Layers[i-1].Digest) : string.Empty;                
                // Artifacts are made unique by identifier, keeping the first of each, and those
                // with a blank name or version are dropped. Every layer below the top gets null
                // packages. TryAdd keeps an existing entry when an earlier image already added the
                // same hash.
                result.Layers.TryAdd(GetLayerHash(syftOutput.Source.Target.Layers[i].Digest), new ContainerLayer(parentLayerId, i == syftOutput.Source.Target.Layers.Count-1 ? ExtractPackages(syftOutput.Artifacts.DistinctBy(a => a.Identifier).Where(a => !a.Name.IsNullOrEmpty() && !a.Version.IsNullOrEmpty())) : null));
            }
            // The distribution goes only on the first stage, while the layer id below goes only on
            // the last.
            dockerImage.Stages.First().Distribution = syftOutput?.Distro?.Distribution;
            // The stage's layer is this image's own top layer, even when an earlier image added it.
            dockerImage.Stages.Last().LayerId = syftOutput?.Source.Target.Layers.Count > 0 ? GetLayerHash(syftOutput.Source.Target.Layers.Last().Digest) : string.Empty;
        }
        
        // The file holds everything gathered across all images, not just the last one.
        await _fileSystem.WriteFileAsync(outputFilePath, JsonConvert.SerializeObject(result));

        return result;
    }

    private async Task<SyftOutput?> GetSyftOutput(string cacheDir, string image)
    {
        // The fixed name means each run overwrites the previous image's report.
        var outFileName = $"output-syft-raw.json";
        var outFile = cacheDir + "/" + outFileName;
        // The relative json= path is resolved against cacheDir, which is the working directory.
        // The returned process is discarded, since a failed run already throws.
        var _ = _syftCommandExecuter.ExecuteSyftCommand(cacheDir, $"{QuoteArgument(image)} --scope all-layers -o json={outFileName}", image, true);

        // A report whose content is JSON null deserializes to null, which the caller handles
        // through its null-conditional accesses.
        return JsonConvert.DeserializeObject<SyftOutput>(await _fileSystem.ReadFileAsync(outFile));
    }

    private static string QuoteArgument(string value)
        => "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Debian artifacts with a source package also carry that source's name and version. The
    /// version falls back to the binary version when the source version is empty; for example,
    /// libssl3 3.0.11-1 with source openssl and no source version yields openssl 3.0.11-1.
    /// </summary>
    private static IEnumerable<ContainerPackage> ExtractPackages(IEnumerable<SyftArtifact> syftArtifacts)
    {
        var packages = new List<ContainerPackage>();
        foreach (var syftArtifact in syftArtifacts)
        {
            // extract source package for debian packages
            if (syftArtifact.MetadataType == "DpkgMetadata" && !syftArtifact.Metadata.Source.IsNullOrEmpty())
            {
                packages.Add(new ContainerPackage(syftArtifact.Name, syftArtifact.Version, syftArtifact.Type,
                    syftArtifact.Metadata.Source, syftArtifact.Metadata.SourceVersion.IsNullOrEmpty()
                        ? syftArtifact.Version
                        : syftArtifact.Metadata.SourceVersion));
            }
            else
            {
                // Artifacts of any other kind, and Debian ones without a source, carry no source
                // data.
                packages.Add(new ContainerPackage(syftArtifact.Name, syftArtifact.Version, syftArtifact.Type, null, null));
            }
        }

        return packages;
    }
}
