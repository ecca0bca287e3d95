/*
 * Immutable data records for context compression: an evaluation context describing a run's size
 * and state, the decision made from it, the request carrying observations and investigation
 * findings to condense, and the result reporting what was distilled and archived. Every property
 * is init-only, so values are set once through object initializers or copied with 'with'
 * expressions.
 */
namespace GarneTo.Api.Core.Agent.Compression;

public sealed record CompressionEvaluationContext
{
    public string TaskId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public int IterationCount { get; init; }
    public int ObservationCount { get; init; }
    public int EstimatedTokenCount { get; init; }
    public int RequestBudgetThreshold { get; init; }
    public bool IsPhaseCompletion { get; init; }
    public int ContextWindowTokens { get; init; }
    public CompressionTrigger Trigger { get; init; }
    /// <summary>
    /// Defaults to the literal "none", unlike the other string properties, which default to empty.
    /// </summary>
    public string CurrentCompressionState { get; init; } = "none";
    public int EvidenceCount { get; init; }
    public int HypothesisCount { get; init; }
}

public sealed record CompressionDecision
{
    public bool ShouldCompress { get; init; }
    public CompressionTrigger Trigger { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed record CompressionRequest
{
    public string TaskId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string Objective { get; init; } = string.Empty;
    /// <summary>
    /// Each collection defaults to an empty collection expression, so an unset list reads as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> Observations { get; init; } = [];
    public IReadOnlyList<InvestigationEvidence> Evidence { get; init; } = [];
    public IReadOnlyList<InvestigationHypothesis> Hypotheses { get; init; } = [];
    public IReadOnlyList<string> VisitedPaths { get; init; } = [];
    public IReadOnlyList<string> UnresolvedCoverageAreas { get; init; } = [];
    public string FrontierSummary { get; init; } = string.Empty;
    public string CompactExecutionSummary { get; init; } = string.Empty;
    public CompressionTrigger Trigger { get; init; }
}

public sealed record CompressionResult
{
    public bool Success { get; init; }
    /// <summary>
    /// These three stay null unless set, and nothing in the record ties them to Success.
    /// </summary>
    public DistilledKnowledgeState? DistilledKnowledge { get; init; }
    public CompressionArchiveManifest? ArchiveManifest { get; init; }
    public string? CheckpointId { get; init; }
    public int ArchivedObservationCount { get; init; }
    public int DistilledFindingCount { get; init; }
    public string Summary { get; init; } = string.Empty;
}
