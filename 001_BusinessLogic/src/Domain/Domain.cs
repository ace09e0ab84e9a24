/*
 * Data passed between the resolution steps. ResolvedDockerImage and ContainerStage hold the
 * registry coordinates parsed from a Dockerfile, and each stage later receives its layer chain.
 * ContainerResolutionResult is the final answer: layers by id, each with its packages, and the
 * images that point into them. SystemPackageDto is what a layer's package database yields, and
 * ToPackage maps it to ContainerPackage. The Syft classes are Newtonsoft bindings for syft's JSON
 * output.
 */
using BusinessLogic.LayerDownloader;
using Newtonsoft.Json;

namespace Domain
{
    /// <summary>
    /// Layers by id, and the images whose stages point into them.
    /// </summary>
    public class ContainerResolutionResult
    {
        public ContainerResolutionResult(Dictionary<string, ContainerLayer>? layers, List<ResolvedDockerImage>? imagePaths)
        {
            // Null arguments become empty collections, so Layers and ImagePaths are never null.
            Layers = layers ?? new Dictionary<string, ContainerLayer>();
            ImagePaths = imagePaths ?? new List<ResolvedDockerImage>();
        }

        public Dictionary<string, ContainerLayer> Layers { get; }
        public List<ResolvedDockerImage> ImagePaths { get; }
    }

    /// <summary>
    /// The stages of one Dockerfile (or of one built image), in order.
    /// </summary>
    public class ResolvedDockerImage
    {
        public string? FilePath { get; set; }
        public List<ContainerStage> Stages { get; set; } = new();
    }

    public class ContainerStage
    {
        /// <summary>
        /// The stage's name after AS, or its index in the file.
        /// </summary>
        public string StageName { get; set; } = string.Empty;
        public string ImageName { get; set; } = string.Empty;
        /// <summary>
        /// ImageExtractor also stores a digest here when the reference has one, because the
        /// manifest URL accepts either a tag or a digest.
        /// </summary>
        public string ImageTag { get; set; } = "latest";
        public Registry.ContainerRegistry ContainerRegistry { get; set; }
        public string ContainerRegistryHost { get; set; } = string.Empty;
        public string? Distribution { get; set; }
        public string? LayerId { get; set; }
        public string? ImageId { get; set; }

        /// <summary>
        /// The image's layers from the registry, bottom first; not part of the result's JSON.
        /// </summary>
        [JsonIgnore]
        public List<LayerNode> Layers { get; set; } = new();

        /// <summary>
        /// For example, stage "build" of library/node:18 on registry-1.docker.io gives
        /// "build|registry-1.docker.io/library/node:18". LayersPackageExtractor keys its per-stage
        /// dictionaries by this string, so two stages with the same key collide.
        /// </summary>
        public string GetKey() => $"{StageName}|{ContainerRegistryHost}/{ImageName}:{ImageTag}";
    }

    public class ContainerLayer
    {
        public ContainerLayer(string parentLayerId, IEnumerable<ContainerPackage>? packages)
        {
            ParentLayerId = parentLayerId;
            Packages = packages;
        }

        public string ParentLayerId { get; }
        public IEnumerable<ContainerPackage>? Packages { get; }
    }

    public record ContainerPackage(string Name, string Version, string Type, string? Source, string? SourceVersion);

    /// <summary>
    /// A package as read from a layer's package database.
    /// </summary>
    public record SystemPackageDto(string Name, string Version, string Type, string? Source = null, string? SourceVersion = null)
    {
        public static IEnumerable<ContainerPackage> ToPackage(IEnumerable<SystemPackageDto> packages)
            => packages.Select(p => new ContainerPackage(p.Name, p.Version, p.Type, p.Source, p.SourceVersion)).ToList();
    }
}

namespace Domain.Proxy
{
    public record ProxySettings(string Host, int Port, string? User = null, string? Password = null);
}

namespace Domain.Registry
{
    public enum ContainerRegistry
    {
        DockerHub,
        Google,
        Other
    }
}

namespace Domain.Syft
{
    /// <summary>
    /// The parts of syft's JSON output that are read.
    /// </summary>
    public class SyftOutput
    {
        public List<SyftArtifact> Artifacts { get; set; } = new();
        public SyftSource Source { get; set; } = new();
        public SyftDistro? Distro { get; set; }
    }

    public class SyftArtifact
    {
        /// <summary>
        /// JSON "id" maps to Identifier; unattributed properties rely on Newtonsoft's
        /// case-insensitive name matching, so "name" fills Name.
        /// </summary>
        [JsonProperty("id")]
        public string Identifier { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string? MetadataType { get; set; }
        public SyftMetadata Metadata { get; set; } = new();
    }

    public class SyftMetadata
    {
        public string? Source { get; set; }
        public string? SourceVersion { get; set; }
    }

    public class SyftSource
    {
        public SyftTarget Target { get; set; } = new();
    }

    public class SyftTarget
    {
        /// <summary>
        /// The JSON key is "imageID" with a capital ID, which the default matching from ImageId
        /// would also accept; the attribute pins the exact name.
        /// </summary>
        [JsonProperty("imageID")]
        public string? ImageId { get; set; }
        public List<SyftLayer> Layers { get; set; } = new();
    }

    public class SyftLayer
    {
        public string Digest { get; set; } = string.Empty;
    }

    public class SyftDistro
    {
        /// <summary>
        /// syft's distro "prettyName" maps to Distribution.
        /// </summary>
        [JsonProperty("prettyName")]
        public string? Distribution { get; set; }
    }
}
