using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// One compiler run: whether it succeeded, how many errors and warnings it produced,
/// its output and exit code, and the project it built.
/// </summary>
public sealed class BuildValidationSummary
{
    /// <summary>
    /// Success is stored next to the counts and the exit code, not computed from them, so it is
    /// worth checking them against each other rather than assuming they agree.
    /// </summary>
    public bool Success { get; init; }
    public int ErrorCount { get; init; }
    public int WarningCount { get; init; }
    public string? Output { get; init; }
    /// <summary>
    /// Null when no process exit code was captured, as opposed to zero for a clean exit.
    /// </summary>
    public int? ExitCode { get; init; }
    public string? TargetProject { get; init; }
}
