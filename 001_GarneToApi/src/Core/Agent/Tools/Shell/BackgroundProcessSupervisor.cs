using Microsoft.Extensions.Hosting;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// What the backend does about processes the model has lost track of: a backstop, not the
/// primary mechanism.
///
/// The primary mechanism is the model stopping what it started when a run ends. But the
/// model declaring "done" is not the same thing as the model being <em>finished</em>: it
/// can end a run while a background command is still going. Anything the model started and
/// walked away from would otherwise live until the backend process itself exits.
/// </summary>
public sealed class BackgroundProcessSupervisor
{
    /// <summary>Runtime from which an entry is worth showing the model: it has had time to misfire.</summary>
    public const int NoteworthyRuntimeSeconds = 120;

    /// <summary>Silence from which an entry is worth showing the model: it may be wedged rather than quiet.</summary>
    public const int NoteworthySilenceSeconds = 90;

    private readonly BackgroundProcessManager _processes;

    public BackgroundProcessSupervisor(BackgroundProcessManager processes)
    {
        _processes = processes;
    }

    /// <summary>
    /// One line per background process the task has started — what it is, how long and how
    /// silently it has been running, or how it finished — so the model re-engages with it
    /// before declaring a run complete. Returns null when the task has started none.
    /// </summary>
    public string? DescribeForTask(string taskId)
    {
        var processes = _processes.List(taskId);
        if (processes.Count == 0)
        {
            return null;
        }

        var lines = new List<string>();
        foreach (var process in processes.OrderByDescending(static process => process.IsRunning).ThenBy(static process => process.StartedAt))
        {
            var name = string.IsNullOrWhiteSpace(process.Label) ? process.Command : process.Label;
            if (name!.Length > 70)
            {
                name = name[..70] + "…";
            }

            if (!process.IsRunning)
            {
                var withReason = process.TerminationReason switch
                {
                    BackgroundTerminationReason.User => "STOPPED BY THE USER  <-- not a failure. If this run still needs it, say so and start it again; otherwise carry on without it.",
                    BackgroundTerminationReason.Swept => "stopped automatically for running far too long",
                    BackgroundTerminationReason.Agent => "stopped by you",
                    _ => $"exit={process.ExitCode?.ToString() ?? "unknown"}"
                };
                lines.Add($"- {process.Handle} FINISHED after {process.ElapsedSeconds}s, {withReason} — {name}");
                continue;
            }

            // A process is only flagged once it is worth deciding about — it has either been
            // running for a while or stopped talking.
            var noteworthy = process.ElapsedSeconds >= NoteworthyRuntimeSeconds
                             || process.SilentSeconds >= NoteworthySilenceSeconds;

            var note = noteworthy
                ? "  <-- decide: still needed, or stop it?"
                : string.Empty;

            lines.Add($"- {process.Handle} RUNNING {process.ElapsedSeconds}s, silent {process.SilentSeconds}s — {name}{note}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>True while this task still owns something the backend has to clean up.</summary>
    public bool HasRunning(string taskId)
        => _processes.List(taskId).Any(static process => process.IsRunning);

    /// <summary>
    /// Stops everything a task started once it is no longer being worked on. <paramref name="isTaskAlive"/>
    /// says whether a task is still mid-flight; anything else is considered orphaned.
    /// </summary>
    public int SweepOrphans(Func<string, bool> isTaskAlive)
    {
        var stopped = 0;
        foreach (var taskId in _processes.ActiveTaskIds())
        {
            if (!isTaskAlive(taskId))
            {
                stopped += _processes.StopAllForTask(taskId);
            }
        }

        return stopped;
    }
}

/// <summary>
/// Periodically stops background commands that have been running longer than
/// <see cref="MaximumLifetime"/>.
/// </summary>
public sealed class BackgroundProcessSweeper : BackgroundService
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A background command running this long is treated as having outlived its owner.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(45);

    private readonly BackgroundProcessManager _processes;
    private readonly ILogger<BackgroundProcessSweeper> _logger;

    public BackgroundProcessSweeper(BackgroundProcessManager processes, ILogger<BackgroundProcessSweeper> logger)
    {
        _processes = processes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(SweepInterval, stoppingToken).ConfigureAwait(false);
                Sweep();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Background command sweep failed.");
            }
        }
    }

    /// <summary>
    /// Sweeps anything past its lifetime. Takes the threshold because the test must not have to
    /// wait forty-five minutes for the assertion to mean something.
    /// </summary>
    internal int Sweep(TimeSpan? maximumLifetime = null)
    {
        var limit = maximumLifetime ?? MaximumLifetime;
        var swept = 0;
        foreach (var process in _processes.ListAll())
        {
            if (!process.IsRunning || process.ElapsedSeconds < limit.TotalSeconds)
            {
                continue;
            }

            var live = _processes.FindAnywhere(process.Handle);
            if (live is not null)
            {
                live.Kill(BackgroundTerminationReason.Swept);
                swept++;
                _logger.LogWarning(
                    "Swept a background command that outlived its run: it had been going {Elapsed}s, silent for {Silent}s. "
                    + "Its owner should have stopped it. handle={Handle} command={Command}",
                    process.ElapsedSeconds,
                    process.SilentSeconds,
                    process.Handle,
                    process.Command);
            }
        }

        return swept;
    }

    private void Sweep()
    {
        Sweep(null);
    }
}
