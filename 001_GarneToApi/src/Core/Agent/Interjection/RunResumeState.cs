namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// What a run leaves behind when it is interrupted — for instance by an
/// interjection — so that the next run for the same session and workspace can
/// pick up from the last completed unit of work instead of starting again from
/// the original objective.
///
/// <para>Holds how much of the plan was finished, how many scaffold stages ran,
/// and the objective that work was derived from.</para>
/// </summary>
public sealed record RunResumeState
{
    /// <summary>
    /// Where this state applies — a run for a different workspace or session
    /// must not resume it. Both are needed; one alone is not enough (the same
    /// workspace can be reached from two sessions).
    /// </summary>
    public required string SessionId { get; init; }
    /// <summary>
    /// The store matches this after trimming and ignoring case, so paths that differ only in case
    /// or in surrounding spaces count as the same workspace.
    /// </summary>
    public required string WorkspaceRoot { get; init; }

    /// <summary>
    /// "planning", "scaffolding" or "execution" — the phase the run was in when
    /// it was interrupted.
    /// </summary>
    public required string Phase { get; init; }

    /// <summary>
    /// The objective every derived artifact — the plan, the scaffold, the code
    /// requirements — was produced from.
    /// </summary>
    public required string Objective { get; init; }

    /// <summary>
    /// How many leading plan steps already completed. <c>null</c> when the
    /// interruption happened somewhere a count is not meaningful (for instance
    /// during planning itself, before there was a plan to count).
    /// </summary>
    public int? CompletedPlanSteps { get; init; }

    /// <summary>
    /// How many leading scaffold stages already completed.
    /// </summary>
    public int? CompletedScaffoldStages { get; init; }

    /// <summary>
    /// Guidance the interrupted run received but never got to act on.
    /// </summary>
    public IReadOnlyList<string> PendingNotes { get; init; } = [];

    /// <summary>
    /// Set to the time the record is created, not when Save is called, unless the creator supplies
    /// a value.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;
}
