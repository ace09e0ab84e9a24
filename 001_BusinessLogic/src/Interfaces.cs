/*
 * Contracts for the image-resolution steps and the small types they share. The ImageExtractor
 * interfaces turn Dockerfiles into stages. IDownloadLayersStep fills each stage's layer chain and
 * fetches layer blobs. IDockerCacheHandler supplies layers already known. ILayersPackageExtractor
 * joins the downloaded and cached layers and hands per-stage data to IResultBuilderStep.
 * GetLayersFromImages must run before GetPackagesByLayers, because the extractor reads the Layers
 * list that it sets on each stage.
 */
using Domain;
using Domain.Proxy;
using BusinessLogic.LayerDownloader;

namespace BusinessLogic
{
    public interface IImageResolver
    {
        /// <summary>
        /// The settings files and the proxy may be omitted.
        /// </summary>
        Task<ContainerResolutionResult> ResolveDockerFilesAsync(string baseDirectory, IEnumerable<string> dockerFiles,
            IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null);

        Task<List<string>> GetImageNames(string baseDirectory, IEnumerable<string> dockerFiles,
            IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null);
    }
}

namespace BusinessLogic.Pattern
{
    /// <summary>
    /// Adds nothing of its own and only passes the pattern to the base constructor.
    /// </summary>
    public class ScanFilePattern : Peldera.SourceResolver.Infrastructure.ScanConfiguration.ScanFilePattern
    {
        public ScanFilePattern(string pattern) : base(pattern)
        {
        }
    }
}

namespace BusinessLogic.ImageExtractor
{
    public interface IImageExtractorStep
    {
        List<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> dockerFiles, IEnumerable<string>? settingsFiles);
    }

    public interface IImageExtractor
    {
        ResolvedDockerImage GetResolvedDockerFromBuiltImage(string dockerfileText);
    }
}

namespace BusinessLogic.LayerDownloader
{
    /// <summary>
    /// ParentLayerId is empty for the bottom layer of a chain, as DownloadLayersStep assigns it.
    /// </summary>
    public class LayerNode
    {
        public string LayerId { get; set; } = string.Empty;
        public string ParentLayerId { get; set; } = string.Empty;
    }

    public interface IDownloadLayersStep
    {
        /// <summary>
        /// Keys are the ContainerStage instances themselves and are compared by reference, because
        /// ContainerStage defines no equality of its own.
        /// </summary>
        Task<IDictionary<ContainerStage, IDictionary<string, LayerNode>>> GetLayersFromImages(IEnumerable<ResolvedDockerImage> images, string baseDirectory);

        /// <summary>
        /// Fetches every layer not in layersToSkip; the result gives each downloaded layer's file.
        /// </summary>
        Task<IDictionary<string, string>> DownloadLayers(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers,
            IEnumerable<string> layersToSkip, string baseDirectory);
    }
}

namespace BusinessLogic.Cache
{
    public interface IDockerCacheHandler
    {
        /// <summary>
        /// The packages of each given layer found in the cache, as CachedLayerPackages.
        /// </summary>
        Task<IDictionary<string, IEnumerable<SystemPackageDto>>> GetData(IEnumerable<string> layerIds);

        /// <summary>
        /// Called for each downloaded layer, even one with no packages; distribution may be null.
        /// </summary>
        Task PutData(string layerId, IEnumerable<SystemPackageDto> packages, string? distribution);
    }
}

namespace BusinessLogic.LayersPackageExtractor
{
    public interface ILayersPackageExtractor
    {
        /// <summary>
        /// downloadedLayers maps a layer id to its tar.gz file. When an id appears both here and in
        /// layersFromCache, the downloaded data wins.
        /// </summary>
        Task<ContainerResolutionResult> GetPackagesByLayers(IDictionary<string, string> downloadedLayers,
            IDictionary<string, IEnumerable<SystemPackageDto>> layersFromCache, IEnumerable<ResolvedDockerImage> images);
    }
}

namespace BusinessLogic.HttpRequests
{
    public interface IProxySettingsProvider
    {
        void SetProxySettings(ProxySettings proxySettings);
        ProxySettings? GetProxySettings();
    }
}

namespace BusinessLogic.ResultBuilder
{
    public interface IResultBuilderStep
    {
        /// <summary>
        /// layersPerStage and distributionsPerStage are keyed by ContainerStage.GetKey();
        /// packagesPerLayer is keyed by layer id.
        /// </summary>
        ContainerResolutionResult BuildResult(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            IDictionary<string, ICollection<LayerNode>> layersPerStage,
            IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
            IDictionary<string, string> distributionsPerStage);
    }
}

namespace BusinessLogic.Exceptions
{
    /// <summary>
    /// DownloadLayersStep throws this when a manifest cannot be fetched or an index has no
    /// linux/amd64 entry.
    /// </summary>
    public class ImageResolutionException : Exception
    {
        public ImageResolutionException(string message) : base(message)
        {
        }
    }
}

namespace BusinessLogic.Syft
{
    using Peldera.CommandLineExecution.Abstractions;

    public interface ISyftCommandExecuter
    {
        ProcessOutput ExecuteSyftCommand(string workingDirectory, string args, string image, bool retrieveOutput = false);
    }
}

namespace BusinessLogic.BuiltImagesResolver
{
    public interface IBuiltImagesResolver
    {
        Task<ContainerResolutionResult> GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir,
            string scanId, string tenantId, string outputFilePath);
    }
}

namespace BusinessLogic.FileSystem
{
    public interface IFileSystem
    {
        Task<string> ReadFileAsync(string path);
        Task WriteFileAsync(string path, string content);
    }

    /// <summary>
    /// A thin wrapper over the File async methods, so callers can work with IFileSystem instead of
    /// File directly.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(path);
        public Task WriteFileAsync(string path, string content) => File.WriteAllTextAsync(path, content);
    }
}
