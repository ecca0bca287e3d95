using System.Diagnostics;
using System.Text;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Runs one validation command (a build or test run) in the workspace and keeps at most
/// maxOutputChars of each output stream. A command that outlives its timeout is killed with its
/// process tree and reported with exit code -1.
/// </summary>
public sealed class ValidationCommandExecutor : IValidationCommandExecutor
{
    public async Task<ValidationCommandExecution> ExecuteAsync(
        string tool,
        string fileName,
        string arguments,
        string workingDirectory,
        int timeoutSeconds,
        int maxOutputChars,
        CancellationToken cancellationToken = default)
    {
        // A limit below 1 becomes 1.
        var limit = Math.Max(1, maxOutputChars);
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = ProcessTextEncoding.Instance,
                StandardErrorEncoding = ProcessTextEncoding.Instance
            }
        };
        // Both handlers may run at once on different threads; Append locks each builder.
        process.OutputDataReceived += (_, line) => Append(stdout, line.Data, limit);
        process.ErrorDataReceived += (_, line) => Append(stderr, line.Data, limit);

        int exitCode;
        try
        {
            process.Start();
            // Reading starts right after Start so a full pipe cannot stall the child.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout is at least one second, while the message reports the value as given.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                exitCode = process.ExitCode;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                process.Kill(entireProcessTree: true);
                Append(stderr, $"Command timed out after {timeoutSeconds} seconds.", limit);
                exitCode = -1;
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Raised when the command cannot be started, e.g. the file is not found; reported with
            // exit code -1 like a timeout.
            Append(stderr, ex.Message, limit);
            exitCode = -1;
        }

        return new ValidationCommandExecution
        {
            Tool = tool,
            Command = $"{fileName} {arguments}".Trim(),
            WorkingDirectory = workingDirectory,
            ExitCode = exitCode,
            StdOut = stdout.ToString(),
            StdErr = stderr.ToString()
        };
    }

    private static void Append(StringBuilder output, string? line, int limit)
    {
        if (line is null)
            return;
        lock (output)
        {
            if (output.Length < limit)
                output.Append(line.Length + 1 <= limit - output.Length ? line + "\n" : line[..(limit - output.Length)]);
        }
    }
}
