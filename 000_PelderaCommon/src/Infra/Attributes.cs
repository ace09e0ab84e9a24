namespace Peldera.Infra
{
    /// <summary>
    /// Marks a configuration interface property: DefaultValue applies when the setting is missing;
    /// without it the setting is required unless AllowDefault is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigurationOptionsAttribute : Attribute
    {
        public object? DefaultValue { get; set; }
        public bool AllowDefault { get; set; }
    }
}

namespace Peldera.Infra.Diagnostics.Logging.Annotation
{
    public enum LogArgumentsState
    {
        Never,
        Always
    }

    /// <summary>
    /// Marks a method whose calls are logged, with its arguments as LogArguments says.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LoggingAttribute : Attribute
    {
        public LogArgumentsState LogArguments { get; set; }
    }
}
