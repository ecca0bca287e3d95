/*
 * Takes a request, its intent and a modify result, and asynchronously plans and previews a patch
 * from them.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public interface IModifyPatchEngineBridge
{
    Task<ModifyPatchEngineBridgeResult> PlanAndPreviewAsync(
        AgentRequest request,
        AgentIntent intent,
        ModifyResult modifyResult,
        CancellationToken cancellationToken);
}
