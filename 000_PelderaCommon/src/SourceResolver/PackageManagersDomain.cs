/*
 * Domain types for resolving package manifests: the module kinds and statuses a result reports,
 * and exceptions that carry a failed command's details. It also holds the resolved tree and result
 * models, a package.json shape with a JSON parser, and the interfaces that resolvers and the
 * resolution service implement. A resolver receives a base directory, a manifest path relative to
 * it, options and a diagnostic scope, and returns results. IDependencyResolutionService is where
 * one resolution's result is assembled.
 */
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum ResolvingModuleType
    {
        PackageManager,
        Yarn,
        cocoapods
    }

    /// <summary>
    /// Each result carries one of these statuses; both exceptions below report Failed.
    /// </summary>
    public enum DependencyResolverStatus
    {
        InvalidManifest,
        Success,
        Failed,
        ModuleException
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// A package manager command failed; carries the command, its outputs and the status to report.
    /// </summary>
    public abstract class PackageManagerException : Exception
    {
        /// <summary>
        /// The status is chosen by the subclass, not by the code that throws.
        /// </summary>
        protected PackageManagerException(string message, ResolvingModuleType moduleType, string command,
            string error, string output, DependencyResolverStatus status) : base(message)
        {
            ModuleType = moduleType;
            Command = command;
            Error = error;
            Output = output;
            Status = status;
        }

        public ResolvingModuleType ModuleType { get; }
        public string Command { get; }
        public string Error { get; }
        public string Output { get; }
        public DependencyResolverStatus Status { get; }

        public void Log(IExtendedLogger logger)
        {
            // The exception itself is passed, so ConsoleLogger prints its type and message.
            // ModuleType is turned into a string so the JSON shows its name instead of a number.
            logger.Warning(Message, this, new { ModuleType = ModuleType.ToString(), Command, Error, Output });
        }
    }

    public sealed class BuildDependenciesHierarchyException : PackageManagerException
    {
        public BuildDependenciesHierarchyException(string message, ResolvingModuleType moduleType, string command,
            string error, string output) : base(message, moduleType, command, error, output, DependencyResolverStatus.Failed)
        {
        }
    }

    public sealed class InstallDependenciesFailureException : PackageManagerException
    {
        public InstallDependenciesFailureException(string message, ResolvingModuleType moduleType, string command,
            string error, string output) : base(message, moduleType, command, error, output, DependencyResolverStatus.Failed)
        {
        }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public abstract class ResolveOptions
    {
        protected ResolveOptions(DependencyType dependencyType, string resolverName)
        {
            DependencyType = dependencyType;
            ResolverName = resolverName;
        }

        public DependencyType DependencyType { get; }

        /// <summary>
        /// The name the resolver is registered under.
        /// </summary>
        public string ResolverName { get; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// IsDev is nullable here, but AddPotentialPrivatePackage overwrites it with true or false.
    /// </summary>
    public sealed record MissingPackage(string Name, string? Version, bool? IsDev);

    public sealed class ResolvedDependencyV2
    {
        public string Name { get; init; }
        public string Version { get; init; }
        public bool IsDev { get; init; }
        /// <summary>
        /// Starts empty, so Flatten can walk it without a null check.
        /// </summary>
        public List<ResolvedDependencyV2> Dependencies { get; init; } = new();

        /// <summary>
        /// Set in the flat (old tree) form only: "name@version" of each package that depends on this one.
        /// </summary>
        public List<string>? Parents { get; init; }
    }

    public sealed class DependencyResolutionResult
    {
        public string PackageManagerFile { get; init; }
        public ResolvingModuleType ResolvingModuleType { get; init; }
        public DependencyResolverStatus Status { get; init; }
        /// <summary>
        /// Null unless SetMessage was called before the End method.
        /// </summary>
        public string? Message { get; init; }
        public List<ResolvedDependencyV2> Dependencies { get; init; } = new();
        public List<MissingPackage> PotentialPrivatePackages { get; init; } = new();

        /// <summary>
        /// Wraps this one result for callers that expect an array or sequence of results.
        /// </summary>
        public DependencyResolutionResult[] ToArray() => new[] { this };
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson
{
    public sealed class PackageJsonDto
    {
        public string? Name { get; set; }
        /// <summary>
        /// Maps name to version text; null when the section is absent from the JSON, since
        /// Newtonsoft leaves unmatched properties unset.
        /// </summary>
        public IDictionary<string, string>? Dependencies { get; set; }
        public IDictionary<string, string>? DevDependencies { get; set; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    /// <summary>
    /// out makes a builder of a derived proxy type usable where a base proxy type is expected.
    /// </summary>
    public interface IProxyBuilder<out T>
    {
        T GetProxy(IDictionary<ProxyType, Proxy> proxies);
    }

    public interface IJsonFileParser
    {
        T ParseString<T>(string content);
    }

    public sealed class JsonFileParser : IJsonFileParser
    {
        /// <summary>
        /// Malformed JSON throws from Newtonsoft; the text null gives a null result despite the
        /// non-null return type.
        /// </summary>
        public T ParseString<T>(string content) => JsonConvert.DeserializeObject<T>(content)!;
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IDependencyResolver
    {
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
            ResolveOptions resolveOptions, IScanMetadataCollectionScope scope);

        /// <summary>
        /// Takes the same inputs as ResolveDependencies, in another order.
        /// </summary>
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath);
    }

    public interface IResolutionConfiguration
    {
        /// <summary>
        /// A ScanFilePattern, which matches by file name only.
        /// </summary>
        ScanFilePattern SupportedFilePatterns { get; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    /// <summary>
    /// Collects one manifest's resolution at a time: reset, filled, then ended into a result.
    /// </summary>
    public interface IDependencyResolutionService
    {
        /// <summary>
        /// Call before each manifest so that its file, module type, status and message do not carry
        /// over from the previous one.
        /// </summary>
        void ResetDependencyResolution();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus status);
        void SetMessage(string message);
        void AddPotentialPrivatePackage(IEnumerable<MissingPackage> production, IEnumerable<MissingPackage> dev);

        /// <summary>
        /// Adds a direct dependency of the manifest with the tree of what it depends on.
        /// </summary>
        void AddDependency(ResolvedDependencyV2 dependency);
        /// <summary>
        /// Keeps the nested tree as it was added.
        /// </summary>
        DependencyResolutionResult EndDependencyResolution();
        /// <summary>
        /// Flattens the tree instead. Either End method empties the collected dependencies, so call
        /// only one per resolution.
        /// </summary>
        DependencyResolutionResult EndDependencyResolutionOldTree();
    }
}
