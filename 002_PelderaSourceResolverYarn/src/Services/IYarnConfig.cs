/*
 * Contract for rewriting yarn config files: dead yarn paths and proxy entries.
 */
namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnConfig
{
    Task CleanYarnPath(IEnumerable<string> configFiles);
    Task BuildProxies(IEnumerable<string> configFiles);
}
