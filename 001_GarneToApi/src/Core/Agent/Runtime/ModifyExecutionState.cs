/*
 * Lists the states a modify request passes through. They run from the request and context
 * hydration, through the model call and parse, to a patch candidate being rejected with recovery
 * or accepted. Approval and application follow, then build and test validation, ending completed,
 * blocked or failed.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent.Runtime;

public enum ModifyExecutionState
{
    Requested,
    ContextHydrated,
    ModelCalled,
    ModelParsed,
    PatchCandidateCreated,
    PatchRejected,
    RecoverySelected,
    PatchAccepted,
    ApprovalRequired,
    PatchApplied,
    BuildValidationStarted,
    BuildValidationPassed,
    BuildValidationFailed,
    TestValidationStarted,
    TestValidationPassed,
    TestValidationFailed,
    Completed,
    Blocked,
    FailedValidation,
    FailedUnexpected
}
