/*
 * Declares the files that route a scan to Yarn resolution: package.json and yarn.lock, given as
 * one comma-separated pattern string.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public class YarnResolutionConfiguration : IResolutionConfiguration
{
	public ScanFilePattern SupportedFilePatterns => new("package.json, yarn.lock");
}
