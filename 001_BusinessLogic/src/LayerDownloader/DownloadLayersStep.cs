/*
 * Works in two passes over the registry. GetLayersFromImages fetches each stage's manifest,
 * turning a multi-platform index into its linux/amd64 manifest, and builds a chain of layers each
 * linked to the one below. It keeps that chain on the stage. DownloadLayers then writes each
 * wanted blob to .image-layers under the base directory as <id>.tar.gz. Each call builds its own
 * HttpClient from the proxy provider, and every request goes through Send. Send handles the
 * anonymous bearer-token exchange.
 */
using System.Net;
using System.Text.RegularExpressions;
using BusinessLogic.Exceptions;
using BusinessLogic.HttpRequests;
using Domain;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic.LayerDownloader;

/// <summary>
/// Lists image layers from the manifests of the registry's HTTP API v2 and downloads their blobs.
/// Loopback hosts (localhost, 127.x, ::1) are spoken to over http, every other registry over https.
/// </summary>
public class DownloadLayersStep : IDownloadLayersStep
{
    public const string LayersFolderName = ".image-layers";
    /// <summary>
    /// Offering the index types lets the registry answer with a multi-platform index, which
    /// GetLayersFromImages then resolves to one platform's manifest.
    /// </summary>
    private const string ManifestTypes = "application/vnd.oci.image.index.v1+json, application/vnd.oci.image.manifest.v1+json, " +
        "application/vnd.docker.distribution.manifest.list.v2+json, application/vnd.docker.distribution.manifest.v2+json";

    private readonly IExtendedLogger _logger;
    private readonly IProxySettingsProvider _proxySettingsProvider;

    public DownloadLayersStep(IExtendedLogger logger, IProxySettingsProvider proxySettingsProvider)
    {
        _logger = logger;
        _proxySettingsProvider = proxySettingsProvider;
    }

    /// <summary>
    /// Each stage's layers in manifest order, each with the one below it as parent; the stage keeps
    /// the same list in its Layers.
    /// </summary>
    public async Task<IDictionary<ContainerStage, IDictionary<string, LayerNode>>> GetLayersFromImages(IEnumerable<ResolvedDockerImage> images, string baseDirectory)
    {
        using var client = CreateClient();
        var result = new Dictionary<ContainerStage, IDictionary<string, LayerNode>>();
        // Each stage fetches its own manifest, even when several stages name the same image.
        foreach (var stage in images.SelectMany(image => image.Stages))
        {
            var manifest = await GetManifest(client, stage, stage.ImageTag);
            if (manifest["manifests"] is JArray manifests)
            {
                // The first entry for linux/amd64 is used. If there is none, the exception ends
                // the whole resolution. The entry's digest then serves as the reference for a
                // second manifest request.
                var platform = manifests.FirstOrDefault(m => (string?)m["platform"]?["os"] == "linux" && (string?)m["platform"]?["architecture"] == "amd64")
                               ?? throw new ImageResolutionException($"Image {GetImageReference(stage)} has no linux/amd64 manifest");
                manifest = await GetManifest(client, stage, (string)platform["digest"]!);
            }

            var layers = new Dictionary<string, LayerNode>();
            var parentLayerId = string.Empty;
            foreach (var layer in manifest["layers"]!)
            {
                // "sha256:abc" becomes "abc"; DownloadLayers adds the sha256: prefix back when
                // building the blob URL.
                var layerId = ((string)layer["digest"]!).Split(':').Last();
                // A repeated digest keeps its first node while parentLayerId still advances. With
                // layers A, B, A, C the nodes are A (parent ""), B (parent A) and C (parent A).
                layers.TryAdd(layerId, new LayerNode { LayerId = layerId, ParentLayerId = parentLayerId });
                parentLayerId = layerId;
            }

            // LayersPackageExtractor later reads this list to pick the stage's distribution,
            // taking the last layer in it that has one.
            stage.Layers = layers.Values.ToList();
            result[stage] = layers;
        }

        return result;
    }

    public async Task<IDictionary<string, string>> DownloadLayers(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers,
        IEnumerable<string> layersToSkip, string baseDirectory)
    {
        using var client = CreateClient();
        var folder = Path.Combine(baseDirectory, LayersFolderName);
        // The set and the downloaded check mean each id is fetched at most once, even when stages
        // share layers, and skipped ids are never fetched.
        var skipped = layersToSkip.ToHashSet();
        var downloaded = new Dictionary<string, string>();
        foreach (var (stage, layers) in allLayers)
        {
            foreach (var layerId in layers.Keys.Where(id => !skipped.Contains(id) && !downloaded.ContainsKey(id)))
            {
                _logger.Info($"Downloading layer {layerId} of {GetImageReference(stage)}");
                // Creating the folder is harmless when it exists, and it is only created once
                // there is something to download.
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, layerId + ".tar.gz");
                // The body is streamed straight to the file because Send reads headers only.
                using var response = await Send(client, $"{GetBaseUrl(stage)}/blobs/sha256:{layerId}", "*/*");
                // A failed blob throws HttpRequestException and stops the remaining downloads;
                // files already written stay on disk.
                response.EnsureSuccessStatusCode();
                // The inner block closes the file before the id is recorded.
                await using (var output = File.Create(file))
                {
                    await response.Content.CopyToAsync(output);
                }

                downloaded[layerId] = file;
            }
        }

        return downloaded;
    }

    private async Task<JObject> GetManifest(HttpClient client, ContainerStage stage, string reference)
    {
        // The reference is a tag, or a digest taken either from the stage or from an index entry.
        using var response = await Send(client, $"{GetBaseUrl(stage)}/manifests/{reference}", ManifestTypes);
        if (!response.IsSuccessStatusCode)
        {
            throw new ImageResolutionException(
                $"Could not get the manifest of image {GetImageReference(stage)} from its registry: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Answers a 401 with a Bearer challenge by fetching an anonymous token from its realm and
    /// sending the request again with it.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(HttpClient client, string url, string accept, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Accept", accept);
        if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // For example, realm="R",service="S",scope="repository:library/node:pull" leads to a GET
        // of R?service=S&scope=repository%3Alibrary%2Fnode%3Apull.
        var challenge = response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme == "Bearer")?.Parameter;
        // A response that already carried a token is returned as is, so a second 401 cannot
        // recurse.
        if (response.StatusCode != HttpStatusCode.Unauthorized || token != null || challenge == null)
        {
            return response;
        }

        // The first response is disposed because the request will be sent again.
        response.Dispose();
        var parameters = Regex.Matches(challenge, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        var query = string.Join("&", parameters.Where(p => p.Key != "realm").Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
        // GetStringAsync throws on a non-success status, and a challenge without a realm throws
        // KeyNotFoundException.
        var answer = JObject.Parse(await client.GetStringAsync($"{parameters["realm"]}?{query}"));
        // The token is read from "token" or else "access_token". If neither exists, an empty
        // string is sent, which is still non-null, so no further retry follows.
        return await Send(client, url, accept, (string?)(answer["token"] ?? answer["access_token"]) ?? string.Empty);
    }

    private HttpClient CreateClient()
    {
        var proxy = _proxySettingsProvider.GetProxySettings();
        var handler = new HttpClientHandler();
        if (proxy != null)
        {
            // The proxy is always addressed over http, whatever scheme the registry uses.
            handler.Proxy = new WebProxy($"http://{proxy.Host}:{proxy.Port}")
            {
                Credentials = proxy.User == null ? null : new NetworkCredential(proxy.User, proxy.Password)
            };
            handler.UseProxy = true;
        }

        return new HttpClient(handler);
    }

    private static string GetBaseUrl(ContainerStage stage)
    {
        // Parsing through Uri drops the port, so "localhost:5000" yields "localhost".
        var hostName = new Uri("http://" + stage.ContainerRegistryHost).Host;
        // An IPv6 host such as "[::1]:5000" yields "[::1]"; the brackets are trimmed before the
        // loopback test.
        var loopback = hostName == "localhost" || (IPAddress.TryParse(hostName.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
        return $"{(loopback ? "http" : "https")}://{stage.ContainerRegistryHost}/v2/{stage.ImageName}";
    }

    private static string GetImageReference(ContainerStage stage)
        => $"{stage.ContainerRegistryHost}/{stage.ImageName}:{stage.ImageTag}";
}
