using System.ComponentModel.DataAnnotations;
using GarneTo.Api.Core.Agent.RepositoryAwareness;

namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Structured input for a standalone investigation distillation call.
///
/// This record captures everything the distillation LLM needs to synthesize
/// exploration work into durable, compacted knowledge. It is intentionally
/// separated from the main agent transcript — the distillation is a standalone
/// reasoning pass, not a hidden continuation of the build loop.
/// </summary>
public sealed record InvestigationDistillationInput
{
    /// <summary>
    /// Task ID this distillation belongs to.
    /// </summary>
    [Required]
    public string TaskId { get; init; } = string.Empty;

    /// <summary>
    /// Session ID (conversation/thread ID) associated with this task.
    /// </summary>
    [Required]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Evidence extracted from the repository by the explorer during exploration.
    /// Empty if no explorer findings are available.
    /// </summary>
    public IReadOnlyList<InvestigationEvidence> Evidence { get; init; } = Array.Empty<InvestigationEvidence>();

    /// <summary>
    /// Behavioral hypotheses formed during exploration.
    /// </summary>
    public IReadOnlyList<InvestigationHypothesis> Hypotheses { get; init; } = Array.Empty<InvestigationHypothesis>();

    /// <summary>
    /// Raw observation strings (tool outputs, file reads, search results)
    /// that triggered this compression. These are preserved in the archive
    /// but need to be summarized for the LLM.
    /// </summary>
    public IReadOnlyList<string> Observations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Paths visited during exploration.
    /// </summary>
    public IReadOnlyList<string> VisitedPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unresolved coverage areas still identified as unexplored.
    /// </summary>
    public IReadOnlyList<string> UnresolvedCoverageAreas { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Frontier summary from the exploration ledger (what areas remain).
    /// </summary>
    public string FrontierSummary { get; init; } = string.Empty;

    /// <summary>
    /// Operator-facing execution summary from the current task state.
    /// This is the operational layer the operator manages.
    /// </summary>
    public string CompactExecutionSummary { get; init; } = string.Empty;

    /// <summary>
    /// Architecture coverage areas that have been explored.
    /// </summary>
    public IReadOnlyList<string> CoveredArchitectureAreas { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Area coverage entries with evidence tiers.
    /// </summary>
    public IReadOnlyList<InvestigationAreaCoverageEntry> AreaCoverageEntries { get; init; } = Array.Empty<InvestigationAreaCoverageEntry>();

    /// <summary>
    /// Repository plan summary from RepositoryPlanBuilder.
    /// </summary>
    public string RepositoryPlanSummary { get; init; } = string.Empty;
}
