namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Result of distilling raw investigation state into compact, actionable knowledge.
/// Contains only what matters for continuing or resuming work.
/// </summary>
public sealed record DistilledKnowledgeState
{
    /// <summary>
    /// Defaults to a new 32-character hex id without dashes, so each instance gets a distinct id
    /// unless one is assigned.
    /// </summary>
    public string KnowledgeId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset DistilledAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string SourceTaskId { get; init; } = string.Empty;
    public string SourceSessionId { get; init; } = string.Empty;

    // Validated findings — what the agent actually knows
    public IReadOnlyList<ValidatedFindingRecord> ValidatedFindings { get; init; } = Array.Empty<ValidatedFindingRecord>();

    // Rejected hypotheses — what the agent ruled out and why
    public IReadOnlyList<RejectedHypothesisRecord> RejectedHypotheses { get; init; } = Array.Empty<RejectedHypothesisRecord>();

    // Open questions — what the agent still doesn't know
    public IReadOnlyList<OpenQuestionRecord> OpenQuestions { get; init; } = Array.Empty<OpenQuestionRecord>();

    // Recommended next actions
    public IReadOnlyList<RecommendedActionRecord> RecommendedNextActions { get; init; } = Array.Empty<RecommendedActionRecord>();

    // Coverage state
    public IReadOnlyList<CoverageFrontierRecord> CoverageFrontier { get; init; } = Array.Empty<CoverageFrontierRecord>();

    // Confidence
    public double OverallConfidence { get; init; }
    /// <summary>
    /// The name implies a percent, but nothing in this record checks the scale or range.
    /// </summary>
    public double ScopeCoveragePercent { get; init; }

    // Summary (a working summary for the next prompt window)
    public string WorkingSummary { get; init; } = string.Empty;

    /// <summary>
    /// CoverageFrontier, the confidence values and WorkingSummary are ignored, so a state that
    /// holds only a summary or a frontier still counts as empty.
    /// </summary>
    public bool IsEmpty
    {
        get =>
            ValidatedFindings.Count == 0 &&
            RejectedHypotheses.Count == 0 &&
            OpenQuestions.Count == 0 &&
            RecommendedNextActions.Count == 0;
    }
}

public sealed record ValidatedFindingRecord
{
    public string File { get; init; } = string.Empty;
    public string Finding { get; init; } = string.Empty;
    /// <summary>
    /// No range is enforced on this value here.
    /// </summary>
    public double Confidence { get; init; }
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// Both values are optional and their ordering is not checked here; null means no line range
    /// was recorded.
    /// </summary>
    public int? StartLine { get; init; }
    public int? EndLine { get; init; }
    public bool IsVerified { get; init; }
    public string? VerificationNote { get; init; }
}

public sealed record RejectedHypothesisRecord
{
    public string Statement { get; init; } = string.Empty;
    public string RejectionReason { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> EvidenceFiles { get; init; } = Array.Empty<string>();
}
