/*
 * Describes how thorough an investigation must be. It sets the minimum files and coverage areas, a
 * confidence floor, the required evidence areas, and pass and read limits. ToMode maps the
 * fine-grained depth onto a coarser investigation mode.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record InvestigationContract
{
    /// <summary>
    /// Shared default: MaxPasses is 1, MinimumConfidence is 0.7, every minimum is zero and no
    /// evidence areas are required.
    /// </summary>
    public static readonly InvestigationContract Empty = new();

    public InvestigationIntent Intent { get; init; }
    public InvestigationDepth Depth { get; init; }
    public int MinFilesVisited { get; init; }
    public int MinCoverageAreas { get; init; }
    public int MaxPasses { get; init; } = 1;
    public double MinimumConfidence { get; init; } = 0.7;
    public bool RequireRepresentativeCoverage { get; init; }
    public IReadOnlyList<string> RequiredEvidenceAreas { get; init; } = Array.Empty<string>();
    public int MaxFilesRead { get; init; }
    public bool CoversWholeProject { get; init; }

    public InvestigationMode ToMode()
    {
        // None and Targeted both map to Quick, and RepositoryAudit and Exhaustive both map to
        // Architectural. Any depth not listed falls back to Standard.
        return Depth switch
        {
            InvestigationDepth.None => InvestigationMode.Quick,
            InvestigationDepth.Targeted => InvestigationMode.Quick,
            InvestigationDepth.Contextual => InvestigationMode.Standard,
            InvestigationDepth.Structural => InvestigationMode.Deep,
            InvestigationDepth.RepositoryAudit => InvestigationMode.Architectural,
            InvestigationDepth.Exhaustive => InvestigationMode.Architectural,
            _ => InvestigationMode.Standard
        };
    }
}
