using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using BusinessLogic;
using BusinessLogic.Cache;
using BusinessLogic.Exceptions;
using BusinessLogic.HttpRequests;
using BusinessLogic.ImageExtractor;
using BusinessLogic.LayerDownloader;
using BusinessLogic.ResultBuilder;
using Newtonsoft.Json.Linq;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Redis;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Xunit;

namespace Backend.Tests;

public class ImagesTests : IAsyncLifetime
{
    private static readonly string Registry = Environment.GetEnvironmentVariable("TEST_REGISTRY")!;
    private readonly IContainer _container;
    private readonly ImageResolver _resolver;

    public ImagesTests()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<RedisRegistrarModule>();
        builder.RegisterInstance(new ConsoleLogger()).As<IExtendedLogger>();
        _container = builder.Build();
        var logger = _container.Resolve<IExtendedLogger>();
        var proxy = new ProxySettingsProvider();
        var cache = new DockerCacheHandler(_container.Resolve<IDistributedCacheProvider>());
        _resolver = new ImageResolver(logger, new ImageExtractor(logger), new DownloadLayersStep(logger, proxy), cache, proxy,
            new BusinessLogic.LayersPackageExtractor.LayersPackageExtractor(cache, new ResultBuilderStep(logger)));
    }

    [Fact]
    public async Task J1_StagesGetLayersPackagesAndDistributionAndASecondRunTakesLayersFromCache()
    {
        var dir = Folder($"ARG TAG=0.1\nFROM {Registry}/backend/testimage:${{TAG}} AS build\nFROM {Registry}/backend/otherimage:2.0\n");
        File.WriteAllText(Path.Combine(dir, Constants.EnvBuildArgumentsConfigurationFileName), "TAG=1.0\n");
        var settings = new[] { Constants.EnvBuildArgumentsConfigurationFileName };
        var images = new ImageExtractor(new ConsoleLogger()).ExtractImages(dir, new[] { "Dockerfile" }, settings);
        var listed = await new DownloadLayersStep(new ConsoleLogger(), new ProxySettingsProvider()).GetLayersFromImages(images, dir);
        foreach (var layerId in listed.Values.SelectMany(l => l.Keys))
        {
            await _container.Resolve<IDistributedCacheProvider>().RemoveKey("docker-layer:" + layerId);
        }

        var result = await _resolver.ResolveDockerFilesAsync(dir, new[] { "Dockerfile" }, settings);

        var stages = result.ImagePaths.Single().Stages;
        var debian = stages[0].LayerId!;
        var debianBase = result.Layers[debian].ParentLayerId;
        Assert.Equal(3, result.Layers.Count);
        Assert.Equal("", result.Layers[debianBase].ParentLayerId);
        Assert.Equal(("Debian GNU/Linux 12 (bookworm)", "Alpine Linux v3.19"), (stages[0].Distribution, stages[1].Distribution));
        var packages = result.Layers[debian].Packages!.ToDictionary(p => p.Name);
        Assert.Equal(new[] { "libfoo1", "bar-utils", "zlib1g", "curl" }, packages.Keys);
        Assert.Equal(("deb", "foo", "1.2-3"), (packages["libfoo1"].Type, packages["libfoo1"].Source, packages["libfoo1"].SourceVersion));
        Assert.Equal(("bar", "2.0-1"), (packages["bar-utils"].Source, packages["bar-utils"].SourceVersion));
        Assert.Null(packages["curl"].Source);
        var openssl = result.Layers[stages[1].LayerId!].Packages!.Single(p => p.Name == "libcrypto3");
        Assert.Equal(("apk", "3.1.4-r5", "openssl"), (openssl.Type, openssl.Version, openssl.Source));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, DownloadLayersStep.LayersFolderName)).Length);

        var again = Folder(File.ReadAllText(Path.Combine(dir, "Dockerfile")));
        File.Copy(Path.Combine(dir, settings[0]), Path.Combine(again, settings[0]));
        var cached = await _resolver.ResolveDockerFilesAsync(again, new[] { "Dockerfile" }, settings);

        Assert.False(Directory.Exists(Path.Combine(again, DownloadLayersStep.LayersFolderName)));
        Assert.Equal(result.Layers.Keys, cached.Layers.Keys);
        Assert.Equal(result.Layers[debian].Packages, cached.Layers[debian].Packages);
        Assert.Equal(stages.Select(s => (s.Distribution, s.LayerId)), cached.ImagePaths.Single().Stages.Select(s => (s.Distribution, s.LayerId)));
    }

    [Fact]
    public async Task J2_NamesOfALocalRegistryCarryItsHost()
    {
        var dir = Folder($"FROM {Registry}/backend/testimage:1.0 AS build\nFROM build\nFROM {Registry}/backend/otherimage:2.0\n");

        var names = await _resolver.GetImageNames(dir, new[] { "Dockerfile" });

        Assert.Equal(new[] { $"{Registry}/backend/testimage:1.0", $"{Registry}/backend/otherimage:2.0" }, names);
    }

    [Fact]
    public async Task AnImageTheRegistryLacksIsNamedInTheError()
    {
        var dir = Folder($"FROM {Registry}/backend/testimage:1.0\nFROM {Registry}/backend/missing:3.1\n");

        var error = await Assert.ThrowsAsync<ImageResolutionException>(() => _resolver.ResolveDockerFilesAsync(dir, new[] { "Dockerfile" }));

        Assert.Contains($"{Registry}/backend/missing:3.1", error.Message);
    }

    [Fact]
    public async Task AnIndexIsResolvedToItsLinuxAmd64Manifest()
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://{Registry}/v2/backend/testimage/manifests/") };
        var request = new HttpRequestMessage(HttpMethod.Get, "1.0");
        request.Headers.Accept.ParseAdd("application/vnd.oci.image.manifest.v1+json");
        var amd64 = await (await http.SendAsync(request)).Content.ReadAsStringAsync();
        var arm64 = JObject.Parse(amd64);
        ((JArray)arm64["layers"]!).RemoveAt(1);
        var index = new JObject
        {
            ["schemaVersion"] = 2, ["mediaType"] = "application/vnd.oci.image.index.v1+json",
            ["manifests"] = new JArray(
                await Put(http, arm64.ToString(), "application/vnd.oci.image.manifest.v1+json", "arm64"),
                await Put(http, amd64, "application/vnd.oci.image.manifest.v1+json", "amd64"))
        };
        await Put(http, index.ToString(), "application/vnd.oci.image.index.v1+json", null, "multi");
        var dir = Folder($"FROM {Registry}/backend/testimage:multi\n");

        var result = await _resolver.ResolveDockerFilesAsync(dir, new[] { "Dockerfile" });

        Assert.Equal(2, result.Layers.Count);
        Assert.Equal("Debian GNU/Linux 12 (bookworm)", result.ImagePaths.Single().Stages.Single().Distribution);
    }

    private static async Task<JObject> Put(HttpClient http, string manifest, string mediaType, string? architecture, string? tag = null)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes));
        var content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue(mediaType) } };
        (await http.PutAsync("./" + (tag ?? digest), content)).EnsureSuccessStatusCode();
        return new JObject
        {
            ["mediaType"] = mediaType, ["digest"] = digest, ["size"] = bytes.Length,
            ["platform"] = new JObject { ["architecture"] = architecture, ["os"] = "linux" }
        };
    }

    private static string Folder(string dockerfile)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "Dockerfile"), dockerfile);
        return dir;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _container.DisposeAsync().AsTask();
}
