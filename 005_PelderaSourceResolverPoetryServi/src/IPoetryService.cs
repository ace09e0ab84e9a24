/*
 * Declares one asynchronous operation that resolves a dependency tree for the file at a base
 * directory plus relative path.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Poetry.Services
{
    public interface IPoetryService
    {
        /// <summary>
        /// The Task carries no result value, so callers await it only for completion or failure.
        /// </summary>
        Task ResolveDependencyTree(IScanMetadataCollectionScope scope, PoetryResolveOptions resolveOptions, string baseDirectory, string relativeFilePath, IDependencyResolutionService dependencyResolutionService);
    }
}
