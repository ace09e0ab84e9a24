/*
 * Carries the Yarn-specific inputs for one resolve call, tagged as NPM and as
 * YarnDependencyResolver. Null arguments become an empty workspace map or empty config paths, so
 * readers need no null checks.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnResolveOptions : ResolveOptions
{
	public YarnResolveOptions(IDictionary<string, string>? workspaces = null,
		string? yarnRc = null,
		string? yarnRcYml = null
	)
		: base(DependencyType.NPM, nameof(YarnDependencyResolver))
	{
		Workspaces = workspaces ?? new Dictionary<string, string>();
		YarnRc = yarnRc ?? string.Empty;
		YarnRcYml = yarnRcYml ?? string.Empty;
	}

	public IDictionary<string, string> Workspaces { get; }
	public string YarnRc { get; }
	public string YarnRcYml { get; }
}
