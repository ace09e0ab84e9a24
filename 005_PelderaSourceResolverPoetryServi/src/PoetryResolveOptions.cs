/*
 * Resolve options for Poetry, which give the base the Poetry dependency type and the name of
 * IPoetryService.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Poetry.Services
{
    public sealed class PoetryResolveOptions : ResolveOptions
    {
        public PoetryResolveOptions() : base(DependencyType.Poetry, nameof(IPoetryService))
        {
        }
    }
}
