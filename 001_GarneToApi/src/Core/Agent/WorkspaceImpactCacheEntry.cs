/*
 * Cached impact data: impacted file paths, an optional analysis and a dependency impact set.
 * Non-nullable members default to empty.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceImpactCacheEntry
{
    public IReadOnlyList<string> ImpactedFiles { get; init; } = Array.Empty<string>();

    public ImpactAnalysisResult? ImpactAnalysis { get; init; }

    public DependencyImpactSet DependencyImpact { get; init; } = new();
}
