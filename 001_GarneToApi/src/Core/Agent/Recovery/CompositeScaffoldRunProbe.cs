namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Dispatches the behavioural scaffold probe to the first concrete stack probe
/// that claims the workspace, regardless of what language the scaffold was
/// built in. Probes are tried in the order given; a probe that returns
/// NotApplicable (it does not recognise the stack) passes control to the next,
/// while any other result except ToolUnavailable wins immediately. A
/// ToolUnavailable result (the probe claimed the stack but its toolchain is
/// missing) is skipped so the next probe can try, and is surfaced only when no
/// probe produces a result of its own.
/// </summary>
public sealed class CompositeScaffoldRunProbe : IScaffoldRunProbe
{
    private readonly IReadOnlyList<IScaffoldRunProbe> _probes;

    public CompositeScaffoldRunProbe(params IScaffoldRunProbe[] probes)
    {
        // A null params array becomes empty, so ProbeAsync always falls through to NotApplicable.
        _probes = probes ?? Array.Empty<IScaffoldRunProbe>();
    }

    public async Task<ScaffoldRunReport> ProbeAsync(string workspaceRoot, CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null, IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints = null)
    {
        // A probe whose language is not installed on the host is skipped rather
        // than reported as a failure — a Node server in a .NET-only environment
        // simply cannot be exercised, so the run falls through to the next
        // language's probe. But when NOTHING can run the scaffold, the last
        // tool-unavailable skip is surfaced so the release gate still sees a
        // blocking signal.
        ScaffoldRunReport? lastSkipped = null;
        foreach (var probe in _probes)
        {
            var report = await probe.ProbeAsync(workspaceRoot, cancellationToken, onProgress, contractEndpoints).ConfigureAwait(false);
            if (report.Status == ScaffoldRunStatus.ToolUnavailable)
            {
                // The probe claimed the stack but its toolchain is absent.
                // Skip it and let the next language's probe try the scaffold.
                lastSkipped = report;
                continue;
            }

            // Any result other than NotApplicable or ToolUnavailable ends the search, so probe
            // order decides which stack is used.
            if (report.Status != ScaffoldRunStatus.NotApplicable)
                return report;

            // This probe does not recognise the stack — fall through to the next.
            lastSkipped ??= report;
        }

        // With no probes, or none that report, the result is NotApplicable.
        return lastSkipped ?? ScaffoldRunReport.NotApplicable();
    }
}
