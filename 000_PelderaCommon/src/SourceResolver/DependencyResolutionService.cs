/*
 * Gathers what a resolver finds for one manifest and turns it into a DependencyResolutionResult,
 * either as the nested tree it was given or as a flat list. A resolver calls
 * ResetDependencyResolution, then sets the file, module type, status and message. It then adds
 * dependencies and potential private packages, and finally calls one End method. The instance
 * holds this state between calls, so it serves one manifest at a time.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

/// <summary>
/// Collects one manifest's resolution. Ending it gives the result and clears the dependencies and
/// potential private packages; file, module type, status and message stay until the next reset.
/// </summary>
public sealed class DependencyResolutionService : IDependencyResolutionService
{
    private readonly List<ResolvedDependencyV2> _dependencies = new();
    private readonly List<MissingPackage> _potentialPrivatePackages = new();
    private string _packageManagerFile = string.Empty;
    private ResolvingModuleType _resolvingModuleType;
    private DependencyResolverStatus _status;
    private string? _message;

    public void ResetDependencyResolution()
    {
        _dependencies.Clear();
        _potentialPrivatePackages.Clear();
        _packageManagerFile = string.Empty;
        _resolvingModuleType = default;
        _status = default;
        _message = null;
    }

    public void SetPackageManagerFile(string packageManagerFile) => _packageManagerFile = packageManagerFile;

    public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) => _resolvingModuleType = resolvingModuleType;

    public void SetDependencyResolverStatus(DependencyResolverStatus status) => _status = status;

    public void SetMessage(string message) => _message = message;

    public void AddPotentialPrivatePackage(IEnumerable<MissingPackage> production, IEnumerable<MissingPackage> dev)
    {
        // The with copies override whatever IsDev the caller set, so the argument a package
        // arrives in decides it.
        _potentialPrivatePackages.AddRange(production.Select(p => p with { IsDev = false }));
        _potentialPrivatePackages.AddRange(dev.Select(p => p with { IsDev = true }));
    }

    public void AddDependency(ResolvedDependencyV2 dependency) => _dependencies.Add(dependency);

    /// <summary>
    /// ToList copies the list before End clears the field, so the returned list keeps its items.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolution() => End(_dependencies.ToList());

    /// <summary>
    /// The same packages as a flat list, each "name@version" once with its parents; a package is dev
    /// only when every path to it is dev.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolutionOldTree()
    {
        var flat = new Dictionary<string, ResolvedDependencyV2>();
        // Top-level dependencies get a null parent, so they keep an empty Parents list.
        Flatten(_dependencies, null, flat);
        return End(flat.Values.ToList());
    }

    private static void Flatten(IEnumerable<ResolvedDependencyV2> dependencies, string? parent,
        IDictionary<string, ResolvedDependencyV2> flat)
    {
        foreach (var dependency in dependencies)
        {
            var key = $"{dependency.Name}@{dependency.Version}";
            // An existing entry's Parents list is changed in place, so the parent is recorded even
            // when the entry is not replaced below.
            var parents = flat.TryGetValue(key, out var entry) ? entry.Parents! : new List<string>();
            if (parent != null && !parents.Contains(parent))
            {
                parents.Add(parent);
            }

            // Skips a package already seen as production, or one that is dev both times. Only a
            // dev entry reached again through a production path is replaced and walked again, so
            // its subtree turns production too. For example, with C listed as dev under B@1 first
            // and then as production under A@1, C starts as dev with parents [B@1] and ends as
            // production with parents [B@1, A@1].
            if (entry != null && (!entry.IsDev || dependency.IsDev))
            {
                continue;
            }

            // Flat entries keep the default empty Dependencies list; the links between packages
            // survive only in Parents.
            flat[key] = new ResolvedDependencyV2
            {
                Name = dependency.Name, Version = dependency.Version, IsDev = dependency.IsDev, Parents = parents
            };
            Flatten(dependency.Dependencies, key, flat);
        }
    }

    private DependencyResolutionResult End(List<ResolvedDependencyV2> dependencies)
    {
        var result = new DependencyResolutionResult
        {
            PackageManagerFile = _packageManagerFile,
            ResolvingModuleType = _resolvingModuleType,
            Status = _status,
            Message = _message,
            Dependencies = dependencies,
            PotentialPrivatePackages = _potentialPrivatePackages.ToList()
        };
        _dependencies.Clear();
        _potentialPrivatePackages.Clear();
        return result;
    }
}
