/*
 * Defines the logging interface the rest of the code writes through, and a console implementation
 * of it. ConsoleLogger turns each call into one line on standard error. Info objects become JSON
 * through Newtonsoft, and exceptions show only their type name and message, with no stack trace.
 */
using Newtonsoft.Json;

namespace Peldera.Logging.Abstractions.Interfaces
{
    public interface IExtendedLogger
    {
        void Debug(string message, object? info = null);
        void Info(string message, object? info = null);
        void Warning(string message, Exception? exception = null, object? info = null);
        void Error(string message, Exception? exception = null, object? info = null);
    }
}

namespace Peldera.Logging
{
    using Peldera.Logging.Abstractions.Interfaces;

    /// <summary>
    /// Writes one plain line per entry to the console: time, level, message, info as JSON, and the
    /// exception.
    /// </summary>
    public sealed class ConsoleLogger : IExtendedLogger
    {
        /// <summary>
        /// Static, so all ConsoleLogger instances share one lock and lines written from parallel
        /// threads do not interleave.
        /// </summary>
        private static readonly object Lock = new();

        public void Debug(string message, object? info = null) => Write("DEBUG", message, null, info);
        public void Info(string message, object? info = null) => Write("INFO", message, null, info);
        public void Warning(string message, Exception? exception = null, object? info = null) => Write("WARN", message, exception, info);
        public void Error(string message, Exception? exception = null, object? info = null) => Write("ERROR", message, exception, info);

        private static void Write(string level, string message, Exception? exception, object? info)
        {
            // Round-trip UTC time first; a line then reads, for example, "... DEBUG Scope Scan/npm
            // closed after 12 ms".
            var line = $"{DateTime.UtcNow:O} {level} {message}";
            if (info != null)
            {
                // If serialization throws a JsonException, the object's ToString is appended
                // instead, so the line is still written.
                try { line += " " + JsonConvert.SerializeObject(info); }
                catch (JsonException) { line += " " + info; }
            }
            if (exception != null) line += " | " + exception.GetType().Name + ": " + exception.Message;
            lock (Lock) Console.Error.WriteLine(line);
        }
    }
}
