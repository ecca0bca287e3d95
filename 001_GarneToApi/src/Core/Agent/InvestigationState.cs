/*
 * Immutable records that together describe one investigation: its objective and questions, its
 * findings, the next planned action and why, the progress on a question, and references to
 * observations produced by tools. Every member is set at construction or through init, so changing
 * a state means building a new instance.
 */
namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Only Id, Tool, Message and Path are required; a reference counts as succeeded unless told
/// otherwise, and the hash and attempt stay null when not supplied.
/// </summary>
public sealed record InvestigationObservationReference(
    string Id,
    string Tool,
    string Message,
    string Path,
    bool Succeeded = true,
    string? ContentHash = null,
    InvestigationToolAttempt? Attempt = null);

public sealed record InvestigationNextAction(
    string QuestionId,
    string Purpose,
    string ExpectedDecisionValue);

public sealed record InvestigationActionBasis(
    string[] ObservationIds,
    string DiscoveryReason,
    string[] OutcomeDecisions,
    bool ExpandsScope);

public sealed record InvestigationProgress(
    string QuestionId,
    string[] ObservationIds,
    InvestigationProgressKind Outcome,
    string Explanation);

/// <summary>
/// Record equality compares these arrays by reference, so two states holding separate arrays with
/// the same contents are not equal.
/// </summary>
public sealed record InvestigationState
{
    public int Version { get; init; } = 1;

    public string Objective { get; init; } = "";

    /// <summary>
    /// Array members start empty rather than null, so a default state can be enumerated without
    /// null checks.
    /// </summary>
    public string[] AcceptanceConditions { get; init; } = Array.Empty<string>();

    public InvestigationQuestion[] Questions { get; init; } = Array.Empty<InvestigationQuestion>();

    public string? ActiveQuestionId { get; init; }

    public InvestigationFinding[] Findings { get; init; } = Array.Empty<InvestigationFinding>();

    public string[] Assumptions { get; init; } = Array.Empty<string>();

    public string[] Blockers { get; init; } = Array.Empty<string>();

    public InvestigationNextAction? NextAction { get; init; }

    /// <summary>
    /// Readiness has no initializer, so a new state holds its type's default value.
    /// </summary>
    public InvestigationReadiness Readiness { get; init; }

    public InvestigationActionBasis? ActionBasis { get; init; }

    public InvestigationProgress? Progress { get; init; }

    public InvestigationHandoff? Handoff { get; init; }

    public InvestigationObservationReference[] EvidenceSources { get; init; } =
        Array.Empty<InvestigationObservationReference>();
}
