/*
 * Contract for turning Podfile.lock text into resolved dependencies keyed by string.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.Collections.Generic;

namespace Peldera.SourceResolver.CocoaPods.Parser
{
    public interface IPodfileLockParser
    {
        IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent);
    }
}
