/*
 * Defines the vocabulary of the agent runtime loop. It names the next actions a decision can take,
 * from reading and searching files through patching, building, testing and checkpoints to
 * completing or stopping blocked. It also names the statuses a runtime session moves through, from
 * Created and Running to completed, blocked, failed, cancelled or policy-denied ends. The loop
 * contract itself only validates a decision against the session state.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent.Runtime;

public enum AgentNextActionType
{
    ReadFile,
    SearchFiles,
    BuildWorkspaceIndex,
    CreatePlan,
    UpdatePlan,
    GeneratePatch,
    RegeneratePatch,
    ValidatePatch,
    ApplyPatch,
    RunCommand,
    RunBuild,
    RunTests,
    InspectGitStatus,
    CreateCheckpoint,
    RollbackCheckpoint,
    DeterministicAstFallback,
    InspectCandidateFiles,
    ApplyToAllRelevantCandidates,
    UseActiveEditorTarget,
    UseExplicitTargetPath,
    SuggestCleanup,
    AskUserClarification,
    RequestApproval,
    Complete,
    StopBlocked
}

public enum AgentRuntimeStatus
{
    Created,
    Running,
    Completed,
    Blocked,
    FailedMaxAttempts,
    Cancelled,
    PolicyDenied
}

public interface IAgentRuntimeLoop
{
    AgentDecisionResult ValidateDecision(AgentDecision decision, AgentSessionState state);
}
