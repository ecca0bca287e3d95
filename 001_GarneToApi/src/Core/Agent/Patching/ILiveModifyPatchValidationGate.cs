/*
 * Validates a modify result against its intent and returns a validation result.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Patching;

public interface ILiveModifyPatchValidationGate
{
    LiveModifyPatchValidationResult Validate(
        AgentIntent intent,
        ModifyResult modifyResult);
}
