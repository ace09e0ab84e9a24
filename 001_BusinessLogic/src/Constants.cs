/*
 * Holds the fixed names of container build files and build-argument settings files, and wraps them
 * into scan patterns.
 */
using BusinessLogic.Pattern;

namespace BusinessLogic;

public static class Constants
{
    public const string ContainerFileName = "Dockerfile";
    public const string EnvBuildArgumentsConfigurationFileName = ".env_dormevia-container-build-args";
    public const string EnvFileName = ".env";
    /// <summary>
    /// Each read builds a new pattern object, because these are expression-bodied properties rather
    /// than stored fields.
    /// </summary>
    public static ScanFilePattern ContainerScanFilePattern => new ScanFilePattern($"{ContainerFileName}*");
    public static ScanFilePattern BuildArgumentConfigurationFilePattern => new ScanFilePattern($"{EnvBuildArgumentsConfigurationFileName},{EnvFileName}");
}
