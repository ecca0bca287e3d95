/*
 * Asynchronously builds a change plan result from a patch intent.
 */
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Nlp;
using GarneTo;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

public interface IChangePlanner
{
    Task<ChangePlanResult> BuildPlanAsync(
        PatchIntent intent,
        CancellationToken cancellationToken);
}
