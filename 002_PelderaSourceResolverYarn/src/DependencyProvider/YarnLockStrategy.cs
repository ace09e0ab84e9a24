using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <summary>
/// Reads yarn 1's lock format: an unindented line lists an entry's keys, two spaces hold its
/// fields, four spaces the lines of its dependencies blocks.
/// </summary>
public sealed class YarnLockStrategy : IYarnLockStrategy
{
    private readonly IFileSystem _fileSystem;

    public YarnLockStrategy(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public YarnLock ParseFile(string manifestPath)
    {
        var lockPath = Path.Combine(Path.GetDirectoryName(manifestPath) ?? string.Empty, "yarn.lock");
        var yarnLock = new YarnLock();
        YarnLockEntry? entry = null;
        IDictionary<string, string>? block = null;

        foreach (var line in _fileSystem.ReadAllLinesAsync(lockPath).GetAwaiter().GetResult())
        {
            var text = line.Trim();
            if (text.IsNullOrEmpty() || text.StartsWith('#'))
            {
                continue;
            }

            var indent = line.Length - line.TrimStart().Length;
            if (indent == 0)
            {
                entry = new YarnLockEntry();
                foreach (var key in text.TrimEnd(':').Split(", "))
                {
                    yarnLock.Entries[key.Trim('"')] = entry;
                }

                continue;
            }

            var (name, value) = SplitField(text);
            if (indent == 2 && entry != null)
            {
                block = text is "dependencies:" or "optionalDependencies:" ? entry.Dependencies : null;
                if (name == "version")
                {
                    entry.Version = value;
                }
            }
            else if (block != null)
            {
                block[name] = value;
            }
        }

        return yarnLock;
    }

    /// <summary>
    /// Splits `name "value"`, where the name may be quoted (scoped packages) and the value may not be.
    /// </summary>
    private static (string Name, string Value) SplitField(string text)
    {
        var split = text.StartsWith('"') ? text.IndexOf('"', 1) + 1 : text.IndexOf(' ');
        return split <= 0 ? (text, string.Empty) : (text[..split].Trim('"'), text[split..].Trim().Trim('"'));
    }
}
