/*
 * Assembles the final resolution result from resolved images and three lookups keyed by stage key
 * or layer id. Across all images, it stamps each stage with its distribution and top layer id,
 * then adds each layer of the stage to the result's layer map once, with its packages converted.
 * The stage objects are changed in place, so the images appended at the end carry these values.
 */
using BusinessLogic.LayerDownloader;
using Domain;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace BusinessLogic.ResultBuilder;

public sealed class ResultBuilderStep : IResultBuilderStep
{
    private readonly IExtendedLogger _logger;

    public ResultBuilderStep(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public ContainerResolutionResult BuildResult(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        IDictionary<string, ICollection<LayerNode>> layersPerStage,
        IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage)
    {
        // Runs Build inside a named APM span and returns its value.
        return _logger.CaptureSpan("ResultBuilderStep",() => Build(resolvedDockerImages, layersPerStage, packagesPerLayer, distributionsPerStage), "CustomSpan");
    }

    private ContainerResolutionResult Build(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        IDictionary<string, ICollection<LayerNode>> layersPerStage,
        IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage)
    {
        var result = new ContainerResolutionResult(null, null);
        var stages = resolvedDockerImages.SelectMany(image => image.Stages);
        foreach (var containerStage in stages)
        {
            containerStage.Distribution = GetDistribution(containerStage, distributionsPerStage);
            // The stage's layer id becomes the last layer listed for it; for example, layers [a,
            // b, c] give "c".
            containerStage.LayerId = GetLastLayerId(containerStage, layersPerStage);
            // A stage with no entry has no layers to add, as GetLastLayerId returns empty for it.
            var images = layersPerStage.TryGetValue(containerStage.GetKey(), out var stageLayers) ? stageLayers : [];

            foreach (var layer in images)
            {
                // When stages share a layer, the first stage to reach it adds it, and later stages
                // skip it.
                if (!result.Layers.ContainsKey(layer.LayerId))
                {
                    // Every layer that gets added must have an entry in packagesPerLayer, or the
                    // indexer throws.
                    var systemPackageDtos = packagesPerLayer[layer.LayerId];
                    var containerLayer =
                        new ContainerLayer(layer.ParentLayerId, SystemPackageDto.ToPackage(systemPackageDtos));
                    result.Layers.TryAdd(layer.LayerId, containerLayer);
                }
            }
        }

        result.ImagePaths.AddRange(resolvedDockerImages);
        return result;
    }

    /// <summary>
    /// A stage with no entry gets an empty distribution rather than null.
    /// </summary>
    private static string GetDistribution(ContainerStage containerStage, IDictionary<string, string> layersPerStage)
    {
        if (layersPerStage.TryGetValue(containerStage.GetKey(), out var distrib))
        {
            return distrib;
        }

        return string.Empty;
    }

    private string GetLastLayerId(ContainerStage containerStage, IDictionary<string, ICollection<LayerNode>> layersPerStage)
    {
        var fullStageName = containerStage.GetKey();
        if (!layersPerStage.TryGetValue(fullStageName, out var layers))
        {
            return string.Empty;
        }

        // An empty layer collection gives the default value here, which logs a warning and yields
        // an empty id.
        var lastLayer = layers.LastOrDefault();
        if (lastLayer == default)
        {
            _logger.Warning($"Could not find any layer for: {fullStageName}");
            return string.Empty;
        }
        
        return lastLayer.LayerId;
    }
}
