using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Exceptions;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// The planner receives the full target source along with the intent and the request's own words.
/// </summary>
public interface IBroadModifyOperationPlanner
{
    // originalUserRequest is the request's own words, and they deliberately accompany
    // the intent's statement rather than being duplicated into it: the intent stays "normalized
    // and typed", while the planner gets to see what was actually asked.
    Task<BroadModifyOperationPlanResult> PlanAsync(
        PatchIntent intent,
        string originalUserRequest,
        string fullTargetSource,
        CancellationToken cancellationToken);
}
