/*
 * Runs an external program and returns its exit code with whatever output was asked for. The child
 * gets no shell and only the variables in the environment argument. Any redirected streams are
 * drained in the background while the call waits up to the timeout. If the program finishes in
 * time, standard output and standard error are joined and trimmed. If it runs past the timeout,
 * its whole process tree is killed and an explanatory message is returned instead.
 */
using System.Diagnostics;
using Peldera.CommandLineExecution.Services;

namespace Peldera.CommandLineExecution.Abstractions
{
    public interface ICommandLineService
    {
        ProcessOutput ExecuteProcess(string workingDirectory, string fileName, string arguments, ProcessCapture capture,
            IDictionary<string, string> environment, int secondsTimeout);
    }

    public record ProcessOutput(int ExitCode, string Output);
}

namespace Peldera.CommandLineExecution.Services
{
    using Peldera.CommandLineExecution.Abstractions;

    /// <summary>
    /// Which of the process's outputs are captured; the default captures none.
    /// </summary>
    public class ProcessCapture
    {
        public bool StandardOutput { get; init; }
        public bool StandardError { get; init; }

        public static ProcessCapture Both() => new() { StandardOutput = true, StandardError = true };
    }

    /// <summary>
    /// Starts a program with exactly the given environment and kills it at the timeout (exit code
    /// -1).
    /// </summary>
    public class CommandLineService : ICommandLineService
    {
        public ProcessOutput ExecuteProcess(string workingDirectory, string fileName, string arguments, ProcessCapture capture,
            IDictionary<string, string> environment, int secondsTimeout)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = capture.StandardOutput,
                RedirectStandardError = capture.StandardError
            };
            // ProcessStartInfo.Environment starts as a copy of the current process's variables, so
            // without Clear the child would inherit them alongside the given ones.
            startInfo.Environment.Clear();
            foreach (var (name, value) in environment) startInfo.Environment[name] = value;

            using var process = Process.Start(startInfo)!;
            // Reading starts before the wait so a child writing more than a pipe buffer cannot
            // block while WaitForExit waits on it; a stream not captured contributes an already
            // completed empty string.
            var output = capture.StandardOutput ? process.StandardOutput.ReadToEndAsync() : Task.FromResult(string.Empty);
            var error = capture.StandardError ? process.StandardError.ReadToEndAsync() : Task.FromResult(string.Empty);
            if (!process.WaitForExit(TimeSpan.FromSeconds(secondsTimeout)))
            {
                // The argument true kills child processes too; the pending read tasks are left
                // unawaited.
                process.Kill(true);
                return new ProcessOutput(-1, $"{fileName} timed out after {secondsTimeout} s");
            }

            // ExitCode is only valid after exit. Stdout "ok\n" with stderr "warn\n" gives
            // "ok\nwarn", stdout always first.
            return new ProcessOutput(process.ExitCode, (output.Result + error.Result).Trim());
        }
    }
}
