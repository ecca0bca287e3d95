/*
 * Records what an investigation actually covered and checks that record against a contract's
 * thresholds.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record InvestigationCoverageSnapshot(
    int FilesVisited,
    int CoverageAreaCount,
    double Confidence,
    IReadOnlyList<string> CoveredAreas)
{
    public static readonly InvestigationCoverageSnapshot Empty = new(0, 0, 0, Array.Empty<string>());

    public bool MeetsContract(InvestigationContract contract)
    {
        // A None depth accepts any coverage, even Empty. Otherwise each minimum is checked in
        // turn, and the first shortfall fails.
        if (contract.Depth == InvestigationDepth.None) return true;
        if (FilesVisited < contract.MinFilesVisited) return false;
        if (CoverageAreaCount < contract.MinCoverageAreas) return false;
        if (Confidence < contract.MinimumConfidence) return false;
        if (contract.RequiredEvidenceAreas.Count == 0) return true;
        // Area names match ignoring case, so a required "Startup" is met by a covered "startup".
        var covered = new HashSet<string>(CoveredAreas, StringComparer.OrdinalIgnoreCase);
        return contract.RequiredEvidenceAreas.All(covered.Contains);
    }
}
