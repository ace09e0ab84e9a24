using Domain;
using Peldera.Distributed.Cache;

namespace BusinessLogic.Cache;

/// <summary>
/// Keeps each scanned layer, by layer id, as its packages and the distribution its os-release
/// names. Layer ids are content digests, so an entry stays right for as long as it is kept.
/// </summary>
public class DockerCacheHandler : IDockerCacheHandler
{
    private const string KeyPrefix = "docker-layer:";
    private static readonly TimeSpan Expiration = TimeSpan.FromDays(30);

    private readonly IDistributedCacheProvider _cacheProvider;

    public DockerCacheHandler(IDistributedCacheProvider cacheProvider)
    {
        _cacheProvider = cacheProvider;
    }

    public async Task<IDictionary<string, IEnumerable<SystemPackageDto>>> GetData(IEnumerable<string> layerIds)
    {
        var entries = new Dictionary<string, IEnumerable<SystemPackageDto>>();
        foreach (var layerId in layerIds.Distinct())
        {
            var entry = await _cacheProvider.GetValue<LayerEntry>(KeyPrefix + layerId);
            if (entry != null)
            {
                entries[layerId] = new CachedLayerPackages(entry.Packages) { Distribution = entry.Distribution };
            }
        }

        return entries;
    }

    public Task PutData(string layerId, IEnumerable<SystemPackageDto> packages, string? distribution)
        => _cacheProvider.PutValue(KeyPrefix + layerId, new LayerEntry(packages.ToList(), distribution), Expiration);

    internal sealed record LayerEntry(List<SystemPackageDto> Packages, string? Distribution);
}

/// <summary>
/// A cached layer's packages, with the distribution its os-release names, so one cache read serves
/// both.
/// </summary>
public sealed class CachedLayerPackages : List<SystemPackageDto>
{
    public CachedLayerPackages(IEnumerable<SystemPackageDto> packages) : base(packages)
    {
    }

    public string? Distribution { get; init; }
}
