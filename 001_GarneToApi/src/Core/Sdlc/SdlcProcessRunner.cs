/*
 * Runs a provider CLI as a child process, passing arguments as a list, and returns its exit code
 * with the full standard output and error text. Both streams are read at the same time under one
 * linked token. If either read throws for any reason other than cancellation, that token is
 * cancelled so the other read and the exit wait stop too. A missing executable gives exit code 127
 * instead of an exception. A process still running when the method leaves is killed together with
 * its child processes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>Raised when a requested SDLC project does not exist in the workspace.</summary>
public sealed class SdlcProjectNotFoundException : SdlcProjectException
{
    public SdlcProjectNotFoundException(string slug) : base($"There is no project {slug} in this workspace.") { }
}

/// <summary>Raw result from a provider adapter command.</summary>
public sealed record SdlcProcessResult(int ExitCode, string Output, string Error);

/// <summary>Process boundary that inherits the API security context while failing closed.</summary>
public interface ISdlcProcessRunner
{
    Task<SdlcProcessResult> RunAsync(string workspaceRoot, string executable, IReadOnlyList<string> arguments,
        CancellationToken token);
}

public sealed class SdlcProcessRunner : ISdlcProcessRunner
{
    public async Task<SdlcProcessResult> RunAsync(string root, string executable, IReadOnlyList<string> args,
        CancellationToken token)
    {
        // The executable is started directly without a shell. GH_PROMPT_DISABLED keeps
        // the CLI strictly non-interactive.
        var startInfo = new ProcessStartInfo(executable) {
            WorkingDirectory = root, RedirectStandardOutput = true,
            RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) { startInfo.ArgumentList.Add(arg); }
        startInfo.Environment["GH_PROMPT_DISABLED"] = "1";
        using var process = new Process { StartInfo = startInfo };
        try { process.Start(); }
        catch (Win32Exception)
        { return new SdlcProcessResult(127, "", "The provider CLI is not installed."); }
        // The linked source lets a failing stream read cancel its sibling tasks without cancelling
        // the caller's own token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var output = CancelOnFaultAsync(ReadBoundedAsync(process.StandardOutput, linked.Token), linked);
        var error = CancelOnFaultAsync(ReadBoundedAsync(process.StandardError, linked.Token), linked);
        try
        {
            // Both pipes are drained while the exit is awaited, so a child that fills one pipe
            // cannot stall waiting for a reader.
            await Task.WhenAll(output, error, process.WaitForExitAsync(linked.Token));
            return new SdlcProcessResult(process.ExitCode, await output, await error);
        }
        finally
        {
            // Runs after cancellation, an oversized output or a read error. The tree is killed and
            // then awaited with no token, so this cleanup cannot itself be cancelled.
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(CancellationToken.None); }
        }
    }

    static async Task<string> CancelOnFaultAsync(Task<string> read, CancellationTokenSource linked)
    {
        try { return await read; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            linked.Cancel();
            throw;
        }
    }

    static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        var text = new StringBuilder(); var buffer = new char[4096]; int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            // The limit is checked before appending, so the text never goes past 2,097,152
            // characters. For example, 2,095,000 characters already held plus a 4,096-character
            // read throws.
            if (text.Length + read > 2_097_152)
            { throw new SdlcProjectException("Provider output exceeded its safety limit."); }
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }
}
