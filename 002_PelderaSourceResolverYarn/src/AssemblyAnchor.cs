namespace Peldera.SourceResolver.Yarn;

/// <summary>
/// Marks this assembly for the module's type scan.
/// </summary>
public sealed class AssemblyAnchor
{
}
