/*
 * Builds named metrics fluently and reports them as log lines rather than to a metrics service.
 * BuildMetric makes a fresh MetricBuilder on each call. Dimensions and one value can be set in any
 * order before Send.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics
{
    public interface IMetricBuilder
    {
        IMetricBuilder WithDimension(string name, string? value);
        IMetricBuilder WithCountValue(long value);
        IMetricBuilder WithBytesValue(long value);
        void Send();
    }

    /// <summary>
    /// Collects a metric's dimensions and value, and logs them as one line on Send.
    /// </summary>
    public sealed class MetricBuilder : IMetricBuilder
    {
        private readonly IExtendedLogger _logger;
        private readonly string _name;
        private readonly Dictionary<string, string?> _dimensions = new();
        private long _value;
        /// <summary>
        /// With no With…Value call, Send reports 0 Count.
        /// </summary>
        private string _unit = "Count";

        public MetricBuilder(IExtendedLogger logger, string name)
        {
            _logger = logger;
            _name = name;
        }

        public IMetricBuilder WithDimension(string name, string? value)
        {
            // Uses the indexer, so a repeated dimension name keeps the last value instead of
            // throwing.
            _dimensions[name] = value;
            return this;
        }

        public IMetricBuilder WithCountValue(long value) => WithValue(value, "Count");

        public IMetricBuilder WithBytesValue(long value) => WithValue(value, "Bytes");

        /// <summary>
        /// The dimensions go in as the info object, so ConsoleLogger appends them as JSON, e.g.
        /// [METRIC] PackageManagerExecutionTime=120 Count {"operation":...}. Nothing is reset, so a
        /// second Send logs the same line again.
        /// </summary>
        public void Send() => _logger.Info($"[METRIC] {_name}={_value} {_unit}", _dimensions);

        private IMetricBuilder WithValue(long value, string unit)
        {
            _value = value;
            _unit = unit;
            return this;
        }
    }
}

namespace Peldera.Logging.Metrics.Extensions
{
    public static class LoggerMetricsExtensions
    {
        public static IMetricBuilder BuildMetric(this IExtendedLogger logger, string name) => new MetricBuilder(logger, name);
    }
}
