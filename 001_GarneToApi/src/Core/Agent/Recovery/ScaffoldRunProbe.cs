using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>Whether a check ran, was not applicable, or could not run at all — the
/// three cases the plan's verdict has to tell apart rather than fold together.</summary>
public enum ScaffoldRunStatus
{
    /// <summary>
    /// Ran means the check executed; its pass or fail sits in the check status, not here.
    /// </summary>
    Ran,
    NotApplicable,
    ToolUnavailable,
}

/// <summary>Which part of the app a check result describes.</summary>
public enum ScaffoldCheckComponent
{
    Project,
    Frontend,
    Backend,
}

/// <summary>
/// Outcome of a single check once it ran; Skipped is distinct from a failure.
/// </summary>
public enum ScaffoldCheckStatus
{
    Passed,
    Failed,
    Skipped,
}
