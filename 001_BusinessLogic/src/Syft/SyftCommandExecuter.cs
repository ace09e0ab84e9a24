/*
 * Runs syft against an image after pulling that image with docker. Both run as external processes
 * in the given working directory, with the same environment map and a 1800-second (30-minute)
 * timeout. A non-zero exit code from either throws ImageResolutionException with the process
 * output, so a failed pull stops syft from running.
 */
using BusinessLogic.Exceptions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Services;
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic.Syft;
public class SyftCommandExecuter : ISyftCommandExecuter
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandLineService _commandLineService;
    private readonly Dictionary<string, string> _environmentVariables;

    public SyftCommandExecuter(IExtendedLogger logger, ICommandLineService commandLineService)
    {
        _logger = logger;
        _commandLineService = commandLineService;
        // PATH is read once, at construction, and is the only variable this class supplies to its
        // processes.
        _environmentVariables = new Dictionary<string, string> {
            { "PATH", Environment.GetEnvironmentVariable("PATH") }
        };
    }
    public ProcessOutput ExecuteSyftCommand(string workingDirectory, string args, string image, bool retrieveOutput = false)
    {
        _logger.Info($"Executing `syft {args}` in {nameof(workingDirectory)}={workingDirectory}");

        PullImage(workingDirectory, image, retrieveOutput);
        var process = _commandLineService
            .ExecuteProcess(
                workingDirectory, 
                "syft", 
                args, 
                retrieveOutput ? ProcessCapture.Both() : new ProcessCapture(), 
                _environmentVariables, 
                secondsTimeout: 1800);

        if (process.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running syft {args}. Output: {process.Output}");
        }
        return process;
    }

    private void PullImage(string workingDirectory, string image, bool retrieveOutput)
    {
        var process = _commandLineService
            .ExecuteProcess(
                workingDirectory,
                "docker",
                $"pull {QuoteArgument(image)}",
                retrieveOutput ? ProcessCapture.Both() : new ProcessCapture(),
                _environmentVariables,
                secondsTimeout: 1800);

        if (process.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running docker pull {image}. Output: {process.Output}");
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes, so my"img becomes "my\"img". A
    /// null value becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
        => "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
}
