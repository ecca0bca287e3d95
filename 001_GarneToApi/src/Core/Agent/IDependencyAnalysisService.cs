/*
 * Computes a DependencyImpactSet for an intent and returns the given plan steps as a list ordered
 * for execution.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IDependencyAnalysisService
{
    DependencyImpactSet AnalyzeImpact(AgentIntent intent);

    IReadOnlyList<PlanStep> OrderForExecution(IReadOnlyList<PlanStep> steps);
}
