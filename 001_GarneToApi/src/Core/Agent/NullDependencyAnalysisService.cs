/*
 * Dependency analysis that reports no dependents. The required paths from PlanningTargetResolver
 * become the primary files, and plan steps come back in the order given.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullDependencyAnalysisService : IDependencyAnalysisService
{
    public static readonly NullDependencyAnalysisService Instance = new();

    private NullDependencyAnalysisService() { }

    public DependencyImpactSet AnalyzeImpact(AgentIntent intent) => new()
    {
        PrimaryFiles = PlanningTargetResolver.GetRequiredPaths(intent),
        DependentFiles = Array.Empty<string>(),
        Reasoning = Array.Empty<DependencyImpactReason>()
    };

    /// <summary>
    /// A null step list becomes an empty array; otherwise the same list is returned.
    /// </summary>
    public IReadOnlyList<PlanStep> OrderForExecution(IReadOnlyList<PlanStep> steps)
        => steps ?? Array.Empty<PlanStep>();
}
