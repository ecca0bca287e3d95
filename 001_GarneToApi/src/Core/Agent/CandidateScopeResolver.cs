/*
 * Records that hold the candidate paths chosen for a task: primary and fallback path lists, plus
 * ranked entries with domain, score and reasons.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record CandidateScopeSelection(
    TaskDomainClassification TaskDomain,
    IReadOnlyList<string> PrimaryCandidates,
    IReadOnlyList<string> FallbackCandidates,
    IReadOnlyList<CandidateScopeEntry> RankedCandidates);

public sealed record CandidateScopeEntry(
    string Path,
    WorkspaceDomain Domain,
    int Score,
    IReadOnlyList<string> Reasons);
