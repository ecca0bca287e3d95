using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// A point-in-time snapshot of the current session state, incorporating continuation context.
/// </summary>
public sealed record SessionStateSnapshot
{
    /// <summary>
    /// Immutable record, so copies made with "with" expressions leave the original snapshot
    /// unchanged.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    public string? ActiveObjective { get; init; }

    public string? WorkItemId { get; init; }

    /// <summary>
    /// Collections default to empty arrays rather than null, so consumers can enumerate without
    /// null checks.
    /// </summary>
    public IReadOnlyList<ArtifactLineageRecord> Artifacts { get; init; } = Array.Empty<ArtifactLineageRecord>();

    /// <summary>
    /// Defaults to a full (active) continuation, whereas SessionContextRecord.ContinuationMode takes
    /// the enum's default value.
    /// </summary>
    public ContinuationMode ContinuationMode { get; init; } = ContinuationMode.ActiveContinuation;

    public ContextBudgetSnapshot? ContextBudget { get; init; }

    /// <summary>
    /// The nullable counters and flags separate "not reported" (null) from a reported zero or
    /// false.
    /// </summary>
    public int? ConversationBudgetTokens { get; init; }

    public string CompressionState { get; init; } = "none";

    public int? DistilledFindingCount { get; init; }

    public int? ArchivedObservationCount { get; init; }

    public string ActiveFrontierSummary { get; init; } = string.Empty;

    public ActionAwareness.AgentActionAwarenessSummary? ActionAwareness { get; init; }

    public string? LastActionFailureType { get; init; }

    /// <summary>
    /// Nullable here, unlike the plain bool on SessionContextRecord, so a snapshot can omit the
    /// verification result.
    /// </summary>
    public bool? LastVerificationPassed { get; init; }

    public IReadOnlyList<string> CompletedChangeSummary { get; init; } =  Array.Empty<string>();

    public IReadOnlyList<string> RemainingIssueSummary { get; init; } =  Array.Empty<string>();

    public string RepositoryPlanSummary { get; init; } = string.Empty;

    public IReadOnlyList<string> CoveredArchitectureAreas { get; init; } =  Array.Empty<string>();

    public IReadOnlyList<string> UnresolvedArchitectureAreas { get; init; } =  Array.Empty<string>();

    public IReadOnlyList<InvestigationAreaCoverageEntry> ArchitectureCoverageEntries { get; init; } = Array.Empty<InvestigationAreaCoverageEntry>();

    public string RepositorySnapshotSummary { get; init; } = string.Empty;
}

/// <summary>
/// Lightweight access to the identity fields of an active work item.
/// </summary>
public sealed record WorkItemIdentity
{
    /// <summary>The unique identifier for the work item.</summary>
    public string WorkItemId { get; init; } = string.Empty;

    /// <summary>The session identifier this work item is bound to.</summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>The root objective associated with this work item.</summary>
    public string? RootObjective { get; init; }

    /// <summary>The path of the primary artifact being worked on, if any.</summary>
    public string? ActiveArtifactPath { get; init; }
}
