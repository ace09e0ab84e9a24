/*
 * Edits yarn config files in place, one after another, through IterateConfigFiles. One pass
 * removes yarnPath or yarn-path lines whose target file does not exist, resolving relative targets
 * against the config file's folder. The other pass replaces proxy lines with entries built by the
 * proxy builder from the scan arguments, and creates the file when it is absent. All reads and
 * writes go through the file system abstraction.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Yarn.Proxy;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnConfig : IYarnConfig
{
    /// <summary>
    /// Matches yarnPath or yarn-path, an optional colon, and a value that may open with ', " or |,
    /// and must then close with the same character through the d1 backreference. From yarnPath:
    /// ".yarn/releases/yarn.cjs" the path group is .yarn/releases/yarn.cjs. Without quotes d1 is
    /// empty and the path is the rest of the line, trailing spaces included, hence the TrimEnd
    /// below.
    /// </summary>
    private readonly Regex _yarnPathRegex = new(
        @"(yarnPath|yarn-path)\s*:?\s*(?<d1>['|""]?)(?<path>.*)(\k<d1>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IYarnProxyBuilder _proxyBuilder;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public YarnConfig(IYarnProxyBuilder proxyBuilder, IFileSystem fileSystem,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task CleanYarnPath(IEnumerable<string> configFiles)
    {
        return IterateConfigFiles(configFiles, CleanYarnPath);
    }

    public Task BuildProxies(IEnumerable<string> configFiles)
    {
        return IterateConfigFiles(configFiles, BuildProxies);
    }

    private async Task CleanYarnPath(string config)
    {
        if (!_fileSystem.FileExists(config))
        {
            return;
        }

        var lines = await _fileSystem.ReadAllLinesAsync(config);
        var toRemove = new List<string>();
        foreach (var line in lines)
        {
            var match = _yarnPathRegex.Match(line);
            if (!match.Success)
            {
                continue;
            }

            _logger.Debug("Found YarnPath at file: " + config);
            var value = match.Groups["path"].Value;
            value = value.TrimEnd();

            if (!Path.IsPathRooted(value))
            {
                // Relative targets are resolved against the config file's folder: config
                // /p/.yarnrc.yml with path .yarn/y.cjs checks /p/.yarn/y.cjs.
                value = Path.Combine(Path.GetDirectoryName(config) ?? string.Empty, value);
            }

            if (_fileSystem.FileExists(value))
            {
                continue;
            }

            _logger.Debug("YarnPath: " + value + " does not exist");
            toRemove.Add(line);
        }

        if (toRemove.IsNullOrEmpty())
        {
            return;
        }

        // Lines are dropped by text equality, so every copy of a matched line goes. The rest are
        // joined with the platform newline.
        await _fileSystem.WriteFileAsync(config,
            string.Join(Environment.NewLine, lines.Where(l => !toRemove.Contains(l))));
    }


    private async Task BuildProxies(string config)
    {
        // The proxy pair comes from the scan arguments alone, so every config file gets the same
        // entries. With neither proxy set, the file is left untouched.
        var (proxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);

        if (string.IsNullOrEmpty(proxy) && string.IsNullOrEmpty(httpsProxy))
        {
            return;
        }

        var proxiesToAdd = new List<string>();
        if (!string.IsNullOrEmpty(proxy))
        {
            proxiesToAdd.Add($"proxy: \"{proxy}\"");
        }

        if (!string.IsNullOrEmpty(httpsProxy))
        {
            proxiesToAdd.Add($"https-proxy: \"{httpsProxy}\"");
        }

        if (!_fileSystem.FileExists(config))
        {
            await _fileSystem.WriteFileAsync(config, string.Join(Environment.NewLine, proxiesToAdd.ToArray()));
            return;
        }

        // The split drops blank lines. The filter drops any line containing "proxy " or "proxy:",
        // which covers both proxy and https-proxy keys in either syntax. The new entries are
        // appended at the end.
        var lines =
            (await _fileSystem.ReadFileAsync(config)).Split(
                new[] { "\r\n", "\n", Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.Contains("proxy ") && !line.Contains("proxy:"))
            .Concat(proxiesToAdd);

        await _fileSystem.WriteFileAsync(config,
            string.Join(Environment.NewLine, lines.ToArray()));
    }

    /// <summary>
    /// A null list counts as empty. Files are processed one at a time, each awaited before the
    /// next.
    /// </summary>
    private async Task IterateConfigFiles(IEnumerable<string> configFiles, Func<string, Task> func)
    {
        if (configFiles == null)
        {
            configFiles = Enumerable.Empty<string>();
        }

        foreach (var config in configFiles)
        {
            await func.Invoke(config);
        }
    }
}
