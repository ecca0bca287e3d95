/*
 * Decides whether an intent needs impact analysis and, as a separate call, performs that analysis.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IImpactAnalysisService
{
    bool RequiresImpactAnalysis(AgentIntent intent);

    ImpactAnalysisResult Analyze(AgentIntent intent);
}
