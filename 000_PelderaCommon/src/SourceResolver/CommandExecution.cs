/*
 * Runs shell commands and returns the exit code and trimmed outputs. A CommandRequest fixes the
 * folder, the command line and any extra variables. CommandExecutor starts the shell and drains
 * both output pipes while the process runs. A non-zero exit is reported through ExitCode, not as
 * an exception.
 */
using System.Diagnostics;

namespace Peldera.SourceResolver.CommandExecution;

public sealed class CommandRequest
{
    /// <summary>
    /// Takes the current directory at the time the request is made.
    /// </summary>
    public CommandRequest(string command) : this(Directory.GetCurrentDirectory(), command)
    {
    }

    public CommandRequest(string workingDirectory, string command, IDictionary<string, string>? environment = null)
    {
        WorkingDirectory = workingDirectory;
        Command = command;
        Environment = environment ?? new Dictionary<string, string>();
    }

    public string WorkingDirectory { get; }
    public string Command { get; }
    public IDictionary<string, string> Environment { get; }
}

public sealed record CommandResult(int ExitCode, string Output, string Error);

public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommand(CommandRequest request);
    Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request);
}

/// <summary>
/// Runs a command line through /bin/sh -c in the request's folder, with the request's variables
/// added to the process environment.
/// </summary>
public sealed class CommandExecutor : ICommandExecutor
{
    public async Task<CommandResult> ExecuteCommand(CommandRequest request)
    {
        var startInfo = new ProcessStartInfo("/bin/sh")
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The whole command is one argument after -c, so the shell itself parses the quotes, pipes
        // and && in it.
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(request.Command);
        // startInfo.Environment starts with this process's variables; request entries add to them
        // or replace ones with the same name.
        foreach (var (name, value) in request.Environment) startInfo.Environment[name] = value;

        using var process = Process.Start(startInfo)!;
        // Both streams are read before waiting, so a child that fills one pipe buffer cannot block
        // while this code waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new CommandResult(process.ExitCode, (await output).Trim(), (await error).Trim());
    }

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request)
    {
        return (await ExecuteCommand(request)).ExitCode == 0;
    }
}
