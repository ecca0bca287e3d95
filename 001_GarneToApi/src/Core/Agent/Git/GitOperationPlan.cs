namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// The proposed Git operation plan.
/// </summary>
public sealed record GitOperationPlan
{
    /// <summary>
    /// The branch the repository is actually on right now — assessment
    /// target for mutating plans (Git Tab Group-1 premise safety gate).
    /// </summary>
    public string AssessmentTarget { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to empty so consumers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<GitPlannedCommand> Commands { get; init; } = Array.Empty<GitPlannedCommand>();

    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// When set, the plan asks the user a question instead of proposing commands to run.
    /// </summary>
    public bool NeedsClarification { get; init; }
}
