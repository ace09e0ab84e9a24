/*
 * Turns container build files into per-layer package data by chaining injected steps. The steps
 * run in order: extract images from the build and settings files, list each stage's layers, look
 * up cached layer data, download layers, then read packages from the layers. Both public methods
 * first store any supplied proxy settings in the shared provider, before any other step runs.
 * GetImageNames stops after the layer listing and turns the stage keys into printable image
 * references.
 */
using BusinessLogic.Cache;
using BusinessLogic.HttpRequests;
using BusinessLogic.ImageExtractor;
using BusinessLogic.LayerDownloader;
using BusinessLogic.LayersPackageExtractor;
using Domain;
using Domain.Proxy;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic;

public class ImageResolver : IImageResolver
{
    private readonly IExtendedLogger _logger;
    private readonly IImageExtractorStep _imageExtractorStep;
    private readonly IDownloadLayersStep _downloadLayersStep;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly IProxySettingsProvider _proxySettingsProvider;
    private readonly ILayersPackageExtractor _layersPackageExtractor;

    public ImageResolver(IExtendedLogger logger, IImageExtractorStep imageExtractorStep,
        IDownloadLayersStep downloadLayersStep, IDockerCacheHandler dockerCacheHandler, 
        IProxySettingsProvider proxySettingsProvider, ILayersPackageExtractor layersPackageExtractor)
    {
        _logger = logger;
        _imageExtractorStep = imageExtractorStep;
        _downloadLayersStep = downloadLayersStep;
        _dockerCacheHandler = dockerCacheHandler;
        _proxySettingsProvider = proxySettingsProvider;
        _layersPackageExtractor = layersPackageExtractor;
    }

    public async Task<ContainerResolutionResult> ResolveDockerFilesAsync(string baseDirectory,
        IEnumerable<string> dockerFiles,
        IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null)
    {
        // A null argument leaves whatever settings the provider already holds.
        if (proxySettings != null) _proxySettingsProvider.SetProxySettings(proxySettings);

        var resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerFiles, settingsFiles);
        var allLayers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory);
        // When the layer map is null or empty, the cache lookup gets an empty list rather than
        // walking a missing map.
        var layersIds = allLayers.IsNullOrEmpty() ? new List<string>() : GetLayersIds(allLayers);
        var dataFromCache = await _dockerCacheHandler.GetData(layersIds);
        // The keys of the cache result are logged as found and passed to DownloadLayers as its
        // second argument, together with the full layer map.
        var layersToDownload = dataFromCache.Keys;
        foreach (var layerHash in layersToDownload.EmptyIfNull())
        {
            _logger.Debug($"[CACHE] - Found layer: {layerHash}");
        }

        var downloadedLayers =
            await _downloadLayersStep.DownloadLayers(allLayers, layersToDownload, baseDirectory);

        // The downloaded layers, the full cache data and the resolved images all go to the
        // extractor, which returns the final result.
        var result = await _layersPackageExtractor.GetPackagesByLayers(downloadedLayers, dataFromCache,
            resolvedDockerImages);

        return result;
    }

    public async Task<List<string>> GetImageNames(string baseDirectory,
         IEnumerable<string> dockerFiles, IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null)
    {
        if (proxySettings != null) _proxySettingsProvider.SetProxySettings(proxySettings);

        var resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerFiles, settingsFiles);
        var allLayers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory);

        // Each stage key becomes a reference such as "myreg.io/app:1.0", or just "app:1.0" when
        // the registry is Docker Hub or Google.
        var images = allLayers.Keys.Select(e =>
        {
            return GetRegistry(e) + e.ImageName + ":" + e.ImageTag;
        }).ToList();

        return images;
    }

    /// <summary>
    /// Only registries other than Docker Hub and Google get their host and a trailing slash as a
    /// prefix.
    /// </summary>
    private static string GetRegistry(ContainerStage containerRegistry)
        => containerRegistry.ContainerRegistry is not (Domain.Registry.ContainerRegistry.DockerHub or Domain.Registry.ContainerRegistry.Google) 
            ? $"{containerRegistry.ContainerRegistryHost}/" 
            : ""; 

    /// <summary>
    /// Flattens every stage's layers into one lazy sequence of ids, in dictionary order. Ids shared
    /// by several stages appear once per stage.
    /// </summary>
    private static IEnumerable<string> GetLayersIds(
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers)
    {
        foreach (var (_, layers) in allLayers)
        {
            foreach (var (_, layer) in layers)
            {
                yield return layer.LayerId;
            }
        }
    }
}
