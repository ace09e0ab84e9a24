/*
 * Wraps work in System.Diagnostics activities, so trace ids flow through calls and across
 * processes. Each Capture method starts an activity through Start, runs the delegate, and disposes
 * the activity when the delegate returns or throws. Disposing stops the activity and makes its
 * parent current again. GetTracingData hands out the current id, and CaptureTransactionAsync takes
 * such an id back in as the parent of a new activity.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Apm
{
    /// <summary>
    /// Trace data that crosses process boundaries (a W3C traceparent id).
    /// </summary>
    public class TraceContext
    {
        /// <summary>
        /// A null or empty id means no parent, so CaptureTransactionAsync then starts a new trace.
        /// </summary>
        public TraceContext(string? traceData)
        {
            TraceData = traceData;
        }

        public string? TraceData { get; }
    }
}

namespace Peldera.Logging.Apm.Extensions
{
    /// <summary>
    /// No APM server runs here: spans and transactions are System.Diagnostics activities whose
    /// start and end are logged.
    /// </summary>
    public static class ApmExtensions
    {
        public static T CaptureSpan<T>(this IExtendedLogger logger, string name, Func<T> func, string type)
        {
            using var activity = Start(logger, name, type, null);
            return func();
        }

        public static async Task<T> CaptureSpanAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> func, string type)
        {
            using var activity = Start(logger, name, type, null);
            // The using spans the await, so the activity stays current for the delegate's whole
            // asynchronous run.
            return await func();
        }

        public static async Task CaptureSpanAsync(this IExtendedLogger logger, string name, Func<Task> func, string type)
        {
            using var activity = Start(logger, name, type, null);
            await func();
        }

        public static async Task CaptureTransactionAsync(this IExtendedLogger logger, string name, Func<Task> func, string type, TraceContext? traceContext)
        {
            using var activity = Start(logger, name, type, traceContext?.TraceData);
            await func();
        }

        /// <summary>
        /// The id is null when no activity is current.
        /// </summary>
        public static TraceContext GetTracingData(this IExtendedLogger logger) => new(Activity.Current?.Id);

        public static void AddTransactionLabel(this IExtendedLogger logger, string key, string value)
        {
            Activity.Current?.SetTag(key, value);
        }

        private static Activity Start(IExtendedLogger logger, string name, string type, string? parentId)
        {
            var activity = new Activity(name);
            // Format and parent are set before Start because the id is fixed once the activity
            // starts.
            activity.SetIdFormat(ActivityIdFormat.W3C);
            if (!string.IsNullOrEmpty(parentId)) activity.SetParentId(parentId);
            activity.SetTag("type", type).Start();
            logger.Debug($"[APM] {type} '{name}' started", new { activity.Id });
            return activity;
        }
    }
}
