using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

/// <summary>
/// Immutable request for one patch. String members default to empty and list members to empty
/// arrays, so unset values are never null; the optional ones are nullable.
/// </summary>
public sealed record PatchIntent
{
    public string WorkspaceRoot { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string Objective { get; init; } = string.Empty;

    public string OriginalUserRequest { get; init; } = string.Empty;

    public IReadOnlyList<string> UserConstraints { get; init; } = Array.Empty<string>();

    public TaskType TaskType { get; init; }

    public string? Language { get; init; }

    public string? ActiveFile { get; init; }

    public string? SelectedText { get; init; }

    /// <summary>
    /// Nullable so that a missing selection differs from a zero line number; the end line is
    /// likewise optional.
    /// </summary>
    public int? SelectionStartLine { get; init; }

    public int? SelectionEndLine { get; init; }

    /// <summary>
    /// Hash of the target file as seen before this change was requested.
    /// </summary>
    public string? TargetHashBefore { get; init; }

    public IReadOnlyList<CodeContextSection> RelevantSections { get; init; } = Array.Empty<CodeContextSection>();

    public IReadOnlyList<string> RootCauseSites { get; init; } = Array.Empty<string>();

    public bool LargeImplementation { get; init; }

    public bool ContinuesOtherWork { get; init; }

    public string? EstablishedCause { get; init; }

    public string? EstablishedTestPath { get; init; }

    /// <summary>
    /// Preferred target-side semantic operations. Used for JIT-resolved structural patches
    /// and compound code changes without legacy edit script conversion.
    /// </summary>
    public IReadOnlyList<PatchOperation>? StructuredOperations { get; init; }

    /// <summary>
    /// Legacy exact string edits. Retained for plain-text target paths where structural
    /// anchors do not exist or are not needed. Code targets should use <see cref="StructuredOperations"/>.
    /// </summary>
    public IReadOnlyList<LegacyModifyEdit>? LegacyEdits { get; init; }

    /// <summary>
    /// Carried as a flag only; this record enforces no approval step itself.
    /// </summary>
    public bool RequireApproval { get; init; }

    public bool WholeFileRewriteAuthorized { get; init; }

    public bool ApplyCompletedFeatures { get; init; }

    public string? ModelChangeOperation { get; init; }

    /// <summary>
    /// Session identifier used for plan persistence. Populated from the execute orchestrator.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Task identifier used for automatic plan resolution. Populated from the execute orchestrator.
    /// </summary>
    public string TaskId { get; init; } = string.Empty;

    /// <summary>
    /// Optional planning artifact produced by the change planner or a prior execution iteration.
    /// Drives just-in-time planning: when populated, the engine executes the next bounded
    /// operation batch from the plan instead of planning directly from the user's request.
    /// </summary>
    public ChangePlan? ChangePlan { get; init; }

    /// <summary>
    /// The specific change plan operations that the next patch must implement. Populated from the
    /// relevant tasked entry in <see cref="ChangePlan"/>. When empty, the engine falls back to
    /// deriving a bounded batch from <see cref="RootCauseSites"/> and <see cref="RelevantSections"/>.
    /// </summary>
    public IReadOnlyList<ChangePlanOperation> OperationBatch { get; init; } = Array.Empty<ChangePlanOperation>();

    /// <summary>
    /// The single withheld coverage obligation being completed while
    /// <see cref="OperationBatch"/> contains only its declared ancestors. Ordinary
    /// compound tasks leave this null.
    /// </summary>
    public ChangePlanOperation? CurrentOperation { get; init; }

    /// <summary>
    /// Nullable, so ordinary tasks can leave it unset.
    /// </summary>
    public ChangePlanCoverageRequirement? CoverageRequirement { get; init; }

    public IReadOnlyList<string> AllowedStrategyList { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When set, this content stands in for what would be read from the target file.
    /// </summary>
    public string? SourceContentOverride { get; init; }

    /// <summary>
    /// Hash for the overriding content; set it together with the override.
    /// </summary>
    public string? SourceContentHashOverride { get; init; }

    public bool RequiresPlanning { get; init; }

    /// <summary>
    /// Optional position of the batch in the sequence; nullable so a run with no batches leaves it
    /// unset.
    /// </summary>
    public int? BatchIndex { get; init; }

    public int? TotalBatches { get; init; }

    /// <summary>
    /// Defaults to empty, which is the state of a first batch with nothing done before it.
    /// </summary>
    public IReadOnlyList<ChangePlanOperation> CompletedPriorOperations { get; init; } = Array.Empty<ChangePlanOperation>();
}
