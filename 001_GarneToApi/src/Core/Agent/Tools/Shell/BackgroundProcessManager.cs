using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// Owns the long-running commands the agent starts: a dev server, a watcher, a simulator.
///
/// This is deliberately separate from <see cref="RunShellCommandTool"/>, which waits for a
/// command to finish and returns one answer. A dev server announces itself line by line for
/// as long as it lives, so it is started here and its output is read later.
///
/// So a killed command comes back as a *result*, not as an exception, and everything a command
/// prints is kept and can be read later by handle.
/// </summary>
public sealed class BackgroundProcessManager : IAsyncDisposable
{
    /// <summary>
    /// A task may run this many background commands at once. A run that needs more than a few
    /// is almost always a run that has forgotten about one of them.
    /// </summary>
    public const int MaxProcessesPerTask = 6;

    /// <summary>
    /// After this many finished handles accumulate across all tasks, the oldest are dropped,
    /// so finished handles do not stay in <see cref="ListAll"/> forever. Running handles are
    /// never pruned.
    /// </summary>
    public const int MaxRetainedFinished = 40;

    /// <summary>
    /// How much of what a command printed we keep per stream. A dev server that logs every
    /// request could otherwise grow without bound for the whole life of the app.
    /// </summary>
    public const int MaxCapturedChars = 256 * 1024;

    private readonly ConcurrentDictionary<string, BackgroundProcess> _processes = new(StringComparer.Ordinal);
    private readonly ILogger<BackgroundProcessManager>? _logger;
    private readonly TimeProvider _timeProvider;

    public BackgroundProcessManager(ILogger<BackgroundProcessManager>? logger = null, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Starts <paramref name="command"/> and returns without waiting for it. A process that
    /// exits immediately is not a failure here; its exit is reported, and visible.
    /// </summary>
    public BackgroundProcessStartResult Start(
        string taskId,
        string command,
        string workingDirectory,
        string? label = null,
        string? successCriteria = null,
        string? readyPattern = null)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return BackgroundProcessStartResult.Failed("A command is required.");
        }

        if (!Directory.Exists(workingDirectory))
        {
            return BackgroundProcessStartResult.Failed($"Working directory was not found: {workingDirectory}");
        }

        var running = ForTask(taskId).Count(static g => g.IsRunning);
        if (running >= MaxProcessesPerTask)
        {
            return BackgroundProcessStartResult.Failed(
                $"This task already has {running} background commands running (limit {MaxProcessesPerTask}). " +
                "Stop one before starting another.");
        }

        var handle = "bg_" + Guid.NewGuid().ToString("n")[..8];
        var startInfo = BuildStartInfo(command, workingDirectory);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var tracked = new BackgroundProcess(handle, taskId, command, workingDirectory, label, _timeProvider.GetUtcNow())
        {
            SuccessCriteria = successCriteria,
            ReadyPattern = readyPattern
        };

        process.OutputDataReceived += (_, args) => tracked.Append(args.Data, isError: false);
        process.ErrorDataReceived += (_, args) => tracked.Append(args.Data, isError: true);
        process.Exited += (_, _) =>
        {
            tracked.MarkExited(SafeExitCode(process), _timeProvider.GetUtcNow());
            _logger?.LogInformation(
                "Background command exited. handle={Handle} exitCode={ExitCode} command={Command}",
                handle,
                tracked.ExitCode,
                Trim(command));
        };

        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            process.Dispose();
            return BackgroundProcessStartResult.Failed($"The command could not be started: {ex.Message}");
        }

        tracked.Attach(process);
        _processes[handle] = tracked;

        _logger?.LogInformation(
            "Background command started. handle={Handle} taskId={TaskId} pid={Pid} cwd={Cwd} command={Command}",
            handle,
            taskId,
            SafeId(process),
            workingDirectory,
            Trim(command));

        return BackgroundProcessStartResult.Started(tracked.Snapshot());
    }

    /// <summary>Every background command a task has started.</summary>
    public IReadOnlyList<BackgroundProcessSnapshot> List(string taskId)
        => ForTask(taskId).Select(static process => process.Snapshot()).ToArray();

    /// <summary>
    /// The tasks that currently own at least one background process. The orphan sweeper
    /// walks this, asks whether each task is still being worked on, and stops the ones that
    /// are not — it is the backstop for work that ends without passing through cancellation
    /// or the cleanup hook.
    /// </summary>
    public IReadOnlyList<string> ActiveTaskIds()
        => _processes.Values.Select(static process => process.TaskId).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Every background command the backend currently owns, across all tasks, newest first.
    /// </summary>
    public IReadOnlyList<BackgroundProcessSnapshot> ListAll()
        => _processes.Values
            .Select(static process => process.Snapshot())
            .OrderByDescending(static process => process.StartedAt)
            .ToArray();

    public BackgroundProcess? FindAnywhere(string handle)
        => _processes.TryGetValue(handle, out var process) ? process : null;

    /// <summary>
    /// Resolves a handle for a specific task. A task cannot read — or stop — another
    /// task's process just by knowing its handle.
    /// </summary>
    public BackgroundProcess? Find(string taskId, string handle)
        => _processes.TryGetValue(handle, out var process)
           && string.Equals(process.TaskId, taskId, StringComparison.Ordinal)
            ? process
            : null;

    /// <summary>
    /// Waits until output matches <paramref name="pattern"/>, the command exits, or the timeout passes.
    ///
    /// This is the "wait for ready" primitive, and it works on the *output so far* rather than
    /// insisting the command has exited — the command is expected to still be running, because
    /// waiting for a dev server to finish would be waiting forever.
    /// </summary>
    public async Task<BackgroundWaitResult> WaitForAsync(
        BackgroundProcess process,
        string? pattern,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        Regex? regex = null;
        if (!string.IsNullOrWhiteSpace(pattern))
        {
            try
            {
                regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException ex)
            {
                return BackgroundWaitResult.Invalid($"The wait pattern is not a valid regular expression: {ex.Message}");
            }
        }

        var deadline = _timeProvider.GetUtcNow() + timeout;
        while (true)
        {
            var output = process.ReadAll();
            if (regex is not null && regex.IsMatch(output))
            {
                return BackgroundWaitResult.Matched(process.Snapshot(), output);
            }

            if (!process.IsRunning)
            {
                // It finished before the pattern ever showed up. That is the failure this
                // whole subsystem exists to make visible rather than silent.
                return regex is not null && !regex.IsMatch(output)
                    ? BackgroundWaitResult.ExitedWithoutMatch(process.Snapshot(), output)
                    : BackgroundWaitResult.Exited(process.Snapshot(), output);
            }

            if (_timeProvider.GetUtcNow() >= deadline)
            {
                return BackgroundWaitResult.TimedOut(process.Snapshot(), output);
            }

            await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Stops a command deliberately.</summary>
    public bool Stop(string taskId, string handle)
    {
        var process = Find(taskId, handle);
        if (process is null)
        {
            return false;
        }

        process.Kill(BackgroundTerminationReason.Agent);
        _logger?.LogInformation(
            "Background command stopped by the agent. handle={Handle} taskId={TaskId}",
            handle,
            taskId);
        return true;
    }

    /// <summary>
    /// Stops everything a task started. Called when its loop ends, however it ends, and is the
    /// whole point of the feature: a dev server left behind by a finished run is an orphan.
    /// </summary>
    public int StopAllForTask(string taskId)
    {
        var stopped = 0;
        foreach (var process in ForTask(taskId))
        {
            if (process.IsRunning)
            {
                process.Kill(BackgroundTerminationReason.TaskEnded);
                stopped++;
            }

            process.Dispose();
        }

        PruneHistory();

        if (stopped > 0)
        {
            _logger?.LogInformation(
                "Stopped {Count} background command(s) for task {TaskId}.",
                stopped,
                taskId);
        }

        return stopped;
    }

    /// <summary>
    /// Drops finished handles beyond <see cref="MaxRetainedFinished"/>, oldest
    /// first. Running handles are never pruned; only completed records are history.
    /// </summary>
    private void PruneHistory()
    {
        var finished = _processes.Values
            .Where(static process => !process.IsRunning)
            .OrderByDescending(static process => process.ExitedAt ?? process.StartedAt)
            .Skip(MaxRetainedFinished)
            .ToArray();

        foreach (var process in finished)
        {
            _processes.TryRemove(process.Handle, out _);
        }
    }

    private IEnumerable<BackgroundProcess> ForTask(string taskId)
        => _processes.Values.Where(process => string.Equals(process.TaskId, taskId, StringComparison.Ordinal));

    private static ProcessStartInfo BuildStartInfo(string command, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "powershell.exe" : "/bin/bash",
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = ProcessTextEncoding.Instance,
            StandardErrorEncoding = ProcessTextEncoding.Instance
        };

        if (OperatingSystem.IsWindows())
        {
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NonInteractive");
            startInfo.ArgumentList.Add("-Command");
            startInfo.ArgumentList.Add(command);
        }
        else
        {
            startInfo.ArgumentList.Add("-lc");
            startInfo.ArgumentList.Add(command);
        }

        return startInfo;
    }

    private static int? SafeExitCode(Process process)
    {
        try { return process.ExitCode; } catch { return null; }
    }

    private static int? SafeId(Process process)
    {
        try { return process.Id; } catch { return null; }
    }

    private static string Trim(string value)
        => value.Length <= 120 ? value : value[..120] + "…";

    public async ValueTask DisposeAsync()
    {
        foreach (var taskId in _processes.Values.Select(static p => p.TaskId).Distinct(StringComparer.Ordinal).ToArray())
        {
            StopAllForTask(taskId);
        }

        await Task.CompletedTask;
    }
}
