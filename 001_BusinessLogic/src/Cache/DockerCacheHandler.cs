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
        => (await GetEntries(layerIds)).ToDictionary(e => e.Key, e => (IEnumerable<SystemPackageDto>)e.Value.Packages);

    public async Task<IDictionary<string, string>> GetDistributions(IEnumerable<string> layerIds)
        => (await GetEntries(layerIds)).Where(e => e.Value.Distribution != null).ToDictionary(e => e.Key, e => e.Value.Distribution!);

    public Task PutData(string layerId, IEnumerable<SystemPackageDto> packages, string? distribution)
        => _cacheProvider.PutValue(KeyPrefix + layerId, new LayerEntry(packages.ToList(), distribution), Expiration);

    private async Task<Dictionary<string, LayerEntry>> GetEntries(IEnumerable<string> layerIds)
    {
        var entries = new Dictionary<string, LayerEntry>();
        foreach (var layerId in layerIds.Distinct())
        {
            var entry = await _cacheProvider.GetValue<LayerEntry>(KeyPrefix + layerId);
            if (entry != null)
            {
                entries[layerId] = entry;
            }
        }

        return entries;
    }

    internal sealed record LayerEntry(List<SystemPackageDto> Packages, string? Distribution);
}
