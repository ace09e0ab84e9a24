/*
 * Infrastructure the resolvers lean on: package manager kinds, per-scan arguments and proxies, and
 * a URL reachability check. It also covers file access with content restore, file name matching,
 * timed diagnostic scopes and an execution-time metric. Scopes and the metric collector both
 * report through IExtendedLogger, the metric by way of BuildMetric, so timings end up as log
 * lines. ScanArgumentsProvider hands back the arguments object it was built with.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Infrastructure
{
    public enum DependencyType
    {
        NPM,
        Yarn,
        CocoaPodSpec,
        Poetry
    }
}

namespace Peldera.SourceResolver.Infrastructure.Extensions
{
    public static class DictionaryExtensions
    {
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            // Uses Add, so by the IDictionary contract a key already in the target throws; items
            // added before it stay in the target.
            foreach (var (key, value) in items) target.Add(key, value);
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public interface IScanArguments
    {
        IDictionary<DependencyType, string> AdditionalScanArguments { get; }
        IDictionary<ProxyType, Proxy> Proxies { get; }
        bool ShouldResolvePartialResults { get; }
        bool ShouldUseNewTreeStructure { get; }
    }

    public interface IScanArgumentsProvider
    {
        IScanArguments GetScanArguments();
    }

    /// <summary>
    /// The arguments of one scan, filled by the host.
    /// </summary>
    public sealed class ScanArguments : IScanArguments
    {
        /// <summary>
        /// Both dictionaries start empty, so a host that sets neither gets empty maps rather than
        /// null.
        /// </summary>
        public IDictionary<DependencyType, string> AdditionalScanArguments { get; init; } = new Dictionary<DependencyType, string>();
        public IDictionary<ProxyType, Proxy> Proxies { get; init; } = new Dictionary<ProxyType, Proxy>();
        public bool ShouldResolvePartialResults { get; init; }
        public bool ShouldUseNewTreeStructure { get; init; }
    }

    public sealed class ScanArgumentsProvider : IScanArgumentsProvider
    {
        private readonly IScanArguments _scanArguments;

        public ScanArgumentsProvider(IScanArguments scanArguments)
        {
            _scanArguments = scanArguments;
        }

        /// <summary>
        /// Returns the same instance on every call, so changes one caller makes to its dictionaries
        /// are seen by later callers.
        /// </summary>
        public IScanArguments GetScanArguments() => _scanArguments;
    }
}

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public enum ProxyType
    {
        Http,
        Https
    }

    public sealed class Proxy
    {
        public string Host { get; init; }
        public int Port { get; init; }
        public string? User { get; init; }
        public string? Password { get; init; }
    }

    public interface IRestClient
    {
        bool UrlIsUnreachable(string url);
    }

    /// <summary>
    /// A URL is unreachable when a GET to it fails or times out; any HTTP answer means reachable.
    /// </summary>
    public sealed class RestClient : IRestClient
    {
        /// <summary>
        /// One client is shared by every check. Its 5-second timeout surfaces as a
        /// TaskCanceledException, which counts as unreachable.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        public bool UrlIsUnreachable(string url)
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is not
                // downloaded; the call blocks the thread until then. Any status, even 404 or 500,
                // returns false.
                using var response = HttpClient.GetAsync(url.Trim(), HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                return false;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                // Malformed or relative URLs throw UriFormatException or InvalidOperationException
                // and count as unreachable too; other exception types pass to the caller.
                return true;
            }
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        Task<string> ReadFileAsync(string path);
        Task<string[]> ReadAllLinesAsync(string path);
        Task WriteFileAsync(string path, string content);
        void WriteFile(string path, string content);
        void RestoreContent(string path, string content);
    }

    public sealed class FileSystem : IFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);
        public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(path);
        public Task<string[]> ReadAllLinesAsync(string path) => File.ReadAllLinesAsync(path);
        public Task WriteFileAsync(string path, string content) => File.WriteAllTextAsync(path, content);
        public void WriteFile(string path, string content) => File.WriteAllText(path, content);

        /// <summary>
        /// Puts a file back as it was: empty original content means there was no file to keep.
        /// </summary>
        public void RestoreContent(string path, string content)
        {
            // A file whose original content was empty is deleted rather than rewritten as empty; a
            // missing file with empty content is left alone.
            if (!string.IsNullOrEmpty(content)) File.WriteAllText(path, content);
            else if (File.Exists(path)) File.Delete(path);
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    /// <summary>
    /// Comma-separated file name patterns, where * stands for any text.
    /// </summary>
    public class ScanFilePattern
    {
        public ScanFilePattern(string pattern)
        {
            // E.g. " package.json, *.lock,," gives [package.json, *.lock]; an empty string gives
            // no patterns, and then nothing matches.
            Patterns = pattern.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public IReadOnlyList<string> Patterns { get; }

        public bool IsMatch(string path)
        {
            // Only the file name is compared, so folders in the path never affect a match:
            // src/app/yarn.lock matches *.lock.
            var fileName = Path.GetFileName(path);
            // MatchesSimpleExpression also treats ? as any one character; false makes the match
            // case-sensitive, so Package.json does not match package.json.
            return Patterns.Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, fileName, false));
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    public interface IScanMetadataCollectionScope : IDisposable
    {
        IScanMetadataCollectionScope StartNewScope(string name);
    }

    /// <summary>
    /// A named scope of a scan; disposing it logs how long it was open.
    /// </summary>
    public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
    {
        private readonly IExtendedLogger _logger;
        private readonly string _name;
        /// <summary>
        /// Starts at construction, so the logged time runs from creation to Dispose.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public ScanMetadataCollectionScope(IExtendedLogger logger, string name = "Scan")
        {
            _logger = logger;
            _name = name;
        }

        /// <summary>
        /// The child gets its own stopwatch and a path-like name, e.g. Scan/npm/install after two
        /// nested calls; disposing the parent does not close it.
        /// </summary>
        public IScanMetadataCollectionScope StartNewScope(string name) => new ScanMetadataCollectionScope(_logger, $"{_name}/{name}");

        public void Dispose() => _logger.Debug($"Scope {_name} closed after {_stopwatch.ElapsedMilliseconds} ms");
    }
}

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    public interface IExecutionTimeCollector
    {
        Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> func, string operation, string moduleType);
    }

    /// <summary>
    /// Times the call and sends the duration as a metric.
    /// </summary>
    public sealed class ExecutionTimeCollector : IExecutionTimeCollector
    {
        private readonly IExtendedLogger _logger;

        public ExecutionTimeCollector(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public async Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> func, string operation, string moduleType)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The finally sends the metric whether func completes or throws, and any exception
                // still reaches the caller.
                return await func();
            }
            finally
            {
                // Milliseconds go through WithCountValue, so the logged unit reads Count.
                _logger.BuildMetric("PackageManagerExecutionTime")
                    .WithDimension("operation", operation)
                    .WithDimension("moduleType", moduleType)
                    .WithCountValue(stopwatch.ElapsedMilliseconds)
                    .Send();
            }
        }
    }
}
