namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>The result of one build check. A skip says nothing about the code.</summary>
public sealed record ScaffoldCheckResult(
    string Label,
    ScaffoldCheckStatus Status,
    string? Detail,
    IReadOnlyList<string> Errors)
{
    public bool TimedOut { get; init; }

    public ScaffoldCheckComponent Component { get; init; }

    public bool Reused { get; init; }

    /// <summary>The bounded transcript of a failing check's output.</summary>
    public string DiagnosticOutput { get; init; } = string.Empty;

    public bool DiagnosticOutputComplete { get; init; } = true;
}

/// <summary>
/// The checks a build verification ran. <see cref="Verified"/> is false when nothing could be
/// checked, which is never the same as a pass.
/// </summary>
public sealed class ScaffoldVerificationReport(
    IReadOnlyList<ScaffoldCheckResult> checks,
    bool verified = true,
    bool affectsRepairBudget = false)
{
    public IReadOnlyList<ScaffoldCheckResult> Checks { get; } = checks;

    public bool Verified { get; } = verified;

    /// <summary>Whether this verdict came from a re-check after a repair.</summary>
    public bool AffectsRepairBudget { get; } = affectsRepairBudget;

    public bool AnyFailed => Checks.Any(check => check.Status == ScaffoldCheckStatus.Failed);

    /// <summary>Verified, nothing failed, and at least one check actually passed.</summary>
    public bool AllPassed => Verified && !AnyFailed && Checks.Any(check => check.Status == ScaffoldCheckStatus.Passed);

    public string Summarize()
    {
        if (!Verified || Checks.Count == 0)
        {
            return "The build was not verified: no build check applies to these files.";
        }

        return string.Join('\n', Checks.Select(check => check.Status switch
        {
            ScaffoldCheckStatus.Passed => $"✓ {check.Label}",
            ScaffoldCheckStatus.Skipped => $"– {check.Label} skipped: {check.Detail}",
            _ => $"✗ {check.Label} ({check.Detail})"
                 + string.Concat(check.Errors.Select(error => "\n    " + error)),
        }));
    }
}
