/*
 * Holds one background command's record: the Process is attached after construction, each output
 * line goes through Append, and the end is recorded by MarkExited or by Kill, which calls
 * MarkExited itself. Output, the exit fields and the termination reason change under one lock, so
 * ReadAll, ReadTail and Snapshot see a consistent view while lines keep arriving. Only the first
 * exit and the first kill reason are kept; later calls leave them as they are.
 */
using System.Diagnostics;
using System.Text;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// One long-running command and everything it printed. Output is redacted line by line and kept
/// up to <see cref="BackgroundProcessManager.MaxCapturedChars"/>, oldest text dropped first.
/// </summary>
public sealed class BackgroundProcess : IDisposable
{
    private readonly object _gate = new();
    private readonly StringBuilder _output = new();
    private Process? _process;
    /// <summary>
    /// Counts each redacted line plus its newline, without the stderr prefix, and keeps growing
    /// after the buffer drops old text, so Snapshot can report both the kept and the total amount.
    /// </summary>
    private long _totalChars;
    /// <summary>
    /// Starts at the start time, so idle seconds before any output are measured from launch.
    /// </summary>
    private DateTimeOffset _lastOutputAt;

    public BackgroundProcess(string handle, string taskId, string command, string workingDirectory, string? label, DateTimeOffset startedAt)
    {
        Handle = handle;
        TaskId = taskId;
        Command = command;
        WorkingDirectory = workingDirectory;
        Label = label;
        StartedAt = startedAt;
        _lastOutputAt = startedAt;
    }

    public string Handle { get; }
    public string TaskId { get; }
    public string Command { get; }
    public string WorkingDirectory { get; }
    public string? Label { get; }
    public DateTimeOffset StartedAt { get; }
    public string? SuccessCriteria { get; init; }
    public string? ReadyPattern { get; init; }
    public DateTimeOffset? ExitedAt { get; private set; }
    public int? ExitCode { get; private set; }
    public BackgroundTerminationReason TerminationReason { get; private set; }
    public bool HasRedactedOutput { get; private set; }
    public bool IsRunning => ExitedAt is null;

    public void Attach(Process process) => _process = process;

    public void Append(string? line, bool isError)
    {
        if (line is null)
        {
            return;
        }

        var redacted = CommandToolBase.Redact(line);
        lock (_gate)
        {
            HasRedactedOutput |= !string.Equals(redacted, line, StringComparison.Ordinal);
            _output.Append(isError ? "[stderr] " : string.Empty).Append(redacted).Append('\n');
            _totalChars += redacted.Length + 1;
            // Trims from the front: if the cap were 1,000 and the buffer reached 1,030 chars, the
            // first 30 go, which can cut a line in half.
            if (_output.Length > BackgroundProcessManager.MaxCapturedChars)
            {
                _output.Remove(0, _output.Length - BackgroundProcessManager.MaxCapturedChars);
            }

            _lastOutputAt = DateTimeOffset.UtcNow;
        }
    }

    public void MarkExited(int? exitCode, DateTimeOffset exitedAt)
    {
        lock (_gate)
        {
            if (ExitedAt is not null)
            {
                return;
            }

            ExitCode = exitCode;
            ExitedAt = exitedAt;
        }
    }

    /// <summary>Stops the process tree; the first reason given is the one recorded.</summary>
    public void Kill(BackgroundTerminationReason reason)
    {
        // Calls after the exit was recorded do nothing; two callers that both pass this check
        // still keep only the first reason, through the lock below.
        if (!IsRunning)
        {
            return;
        }

        lock (_gate)
        {
            if (TerminationReason == BackgroundTerminationReason.None)
            {
                TerminationReason = reason;
            }
        }

        try
        {
            if (_process is { HasExited: false } process)
            {
                process.Kill(entireProcessTree: true);
                // Waits at most five seconds; if the tree has not ended by then, SafeExitCode sees
                // no exit and the code is recorded as null.
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        // Runs even when killing threw, so IsRunning turns false; if an exit was already recorded,
        // that earlier code and time stay.
        MarkExited(SafeExitCode(), DateTimeOffset.UtcNow);
    }

    public string ReadAll()
    {
        lock (_gate)
        {
            return _output.ToString();
        }
    }

    public string ReadTail(int maxChars)
    {
        lock (_gate)
        {
            // A negative request gives an empty string and one larger than the buffer gives all of
            // it.
            var take = Math.Clamp(maxChars, 0, _output.Length);
            return _output.ToString(_output.Length - take, take);
        }
    }

    public BackgroundProcessSnapshot Snapshot()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var end = ExitedAt ?? now;
            // Duration runs to the exit time once exited, otherwise to now; idle seconds are zero
            // after exit, and negative spans become zero.
            return new BackgroundProcessSnapshot(
                Handle,
                Label ?? string.Empty,
                Command,
                WorkingDirectory,
                IsRunning,
                ExitCode,
                StartedAt,
                ExitedAt,
                (int)Math.Max(0, (end - StartedAt).TotalSeconds),
                IsRunning ? (int)Math.Max(0, (now - _lastOutputAt).TotalSeconds) : 0,
                TerminationReason,
                _output.Length,
                _totalChars);
        }
    }

    public void Dispose()
    {
        _process?.Dispose();
        _process = null;
    }

    private int? SafeExitCode()
    {
        try
        {
            return _process is { HasExited: true } ? _process.ExitCode : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
