namespace GarneTo.Api.Core.Agent.Recovery;

using GarneTo.Api.Core.Agent.Runtime;

/// <summary>
/// Evaluates state-machine failures and returns a bounded recovery decision.
/// Each failure type has an explicit max retry count; exceeding it produces a terminal StopBlocked.
/// </summary>
public sealed class RecoveryPolicyService : IRecoveryPolicyService
{
    /// <inheritdoc />
    public RecoveryDecision Decide(AgentFailureDetails failure, int priorAttemptsForFailure)
    {
        return failure.FailureType switch
        {
            AgentFailureType.NoOpPatch =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Previous edit was a no-op; regenerate with strict non-no-op constraints.",
                    "The first patch did not change the file. Regenerating with stricter constraints.",
                    maxRetries: 3,
                    priorAttemptsForFailure,
                    "Do not return identical search and replace.",
                    "Modify only approved target files."),

            AgentFailureType.PatchAnchorNotFound =>
                BuildRetryDecision(
                    AgentNextActionType.ReadFile,
                    "Patch anchor was not found; re-read file and regenerate patch from current content.",
                    "I could not match the edit anchor. Re-reading the file before regenerating.",
                    maxRetries: 3,
                    priorAttemptsForFailure,
                    "Re-read latest file content before patch generation."),

            AgentFailureType.ContextMismatch =>
                BuildRetryDecision(
                    AgentNextActionType.ReadFile,
                    "Patch context mismatched current file shape; re-read file and regenerate using current method signatures.",
                    "The edit did not match the current file shape. Re-reading file context before regenerating.",
                    maxRetries: 3,
                    priorAttemptsForFailure,
                    "Use the current file method shape exactly.",
                    "Do not invent symbols, methods, or frameworks that are not present."),

            AgentFailureType.InventedSymbolViolation =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Model introduced out-of-context symbols; regenerate patch without new dependencies or signature changes.",
                    "The model introduced symbols not present in the current file. Regenerating with stricter constraints.",
                    maxRetries: 2,
                    priorAttemptsForFailure,
                    "Do not introduce symbols not present in CURRENT_FILE_CONTEXT.",
                    "Prefer in-method logging edits and avoid constructor/signature changes."),

            AgentFailureType.PatchValidationFailed =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Patch validation failed; regenerate patch or request clarification if ambiguity remains.",
                    "The patch failed validation. Regenerating a corrected patch.",
                    maxRetries: 3,
                    priorAttemptsForFailure),

            AgentFailureType.ScopeViolation =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Patch violated approved scope; regenerate within approved file boundaries.",
                    "The patch went outside allowed scope. Regenerating within approved files.",
                    maxRetries: 2,
                    priorAttemptsForFailure,
                    "Do not edit files outside approved scope."),

            AgentFailureType.LlmInvalidJson =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Model returned invalid JSON; retry JSON repair only.",
                    "The model output was invalid JSON. Retrying with strict JSON-only output.",
                    maxRetries: 2,
                    priorAttemptsForFailure,
                    "Return valid typed JSON only."),

            AgentFailureType.LlmReasoningOnlyResponse =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Model produced reasoning without final patch JSON; retry once with a non-reasoning patch-generation model.",
                    "The model produced reasoning but no final patch. Retrying with a patch-generation model.",
                    maxRetries: 1,
                    priorAttemptsForFailure,
                    "Use final JSON only.",
                    "Use non-reasoning model for patch generation."),

            AgentFailureType.LlmOutputTruncated =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Model output was truncated before final patch JSON; retry once with reduced prompt and non-reasoning patch-generation model.",
                    "The model output was truncated. Retrying with a patch-generation model.",
                    maxRetries: 1,
                    priorAttemptsForFailure,
                    "Use final JSON only.",
                    "Use non-reasoning model for patch generation.",
                    "Reduce response size and keep edits minimal."),

            AgentFailureType.BuildFailed =>
                BuildRetryDecision(
                    AgentNextActionType.GeneratePatch,
                    "Build failed; parse diagnostics and create corrective patch.",
                    "Build failed. Creating a corrective patch from diagnostics.",
                    maxRetries: 3,
                    priorAttemptsForFailure),

            AgentFailureType.TestFailed =>
                BuildRetryDecision(
                    AgentNextActionType.GeneratePatch,
                    "Tests failed; parse failures and create corrective patch.",
                    "Tests failed. Creating a corrective patch from failing tests.",
                    maxRetries: 3,
                    priorAttemptsForFailure),

            AgentFailureType.CommandFailed =>
                BuildRetryDecision(
                    AgentNextActionType.RunCommand,
                    "Command failed; diagnose command and retry once when safe.",
                    "Command failed. Diagnosing and retrying once where safe.",
                    maxRetries: 1,
                    priorAttemptsForFailure),

            AgentFailureType.UserApprovalTimeout =>
                new RecoveryDecision
                {
                    NextAction = AgentNextActionType.StopBlocked,
                    Reason = "User approval timed out; task is blocked and resumable.",
                    UserVisibleMessage = "Approval timed out. Task is blocked and can be resumed.",
                    IsTerminal = true,
                    MaxRetriesForFailure = 0
                },

            AgentFailureType.InvestigationTimeout =>
                new RecoveryDecision
                {
                    NextAction = AgentNextActionType.StopBlocked,
                    Reason = "Investigation deadline expired; a checkpoint was saved so the run is resumable.",
                    UserVisibleMessage = "I ran out of time investigating before I could finish. Progress was saved — you can resume, or narrow the request to a specific file or area.",
                    IsTerminal = true,
                    MaxRetriesForFailure = 0
                },

            AgentFailureType.ContextInsufficient =>
                BuildRetryDecision(
                    AgentNextActionType.SearchFiles,
                    "Context insufficient; search/index workspace before continuing.",
                    "I need more repository context. Scanning workspace before continuing.",
                    maxRetries: 2,
                    priorAttemptsForFailure),

            AgentFailureType.AmbiguousRequest =>
                new RecoveryDecision
                {
                    NextAction = AgentNextActionType.AskUserClarification,
                    Reason = "Request is ambiguous and requires user clarification.",
                    UserVisibleMessage = "I need clarification to proceed safely.",
                    IsTerminal = false,
                    MaxRetriesForFailure = 0
                },

            AgentFailureType.PolicyDenied =>
                new RecoveryDecision
                {
                    NextAction = AgentNextActionType.StopBlocked,
                    Reason = "Policy denied execution.",
                    UserVisibleMessage = "Policy denied this action.",
                    IsTerminal = true,
                    MaxRetriesForFailure = 0
                },

            _ =>
                BuildRetryDecision(
                    AgentNextActionType.RegeneratePatch,
                    "Unknown failure; attempt bounded recovery.",
                    "An unknown failure occurred. Attempting one bounded recovery.",
                    maxRetries: 1,
                    priorAttemptsForFailure)
        };
    }

    private static RecoveryDecision BuildRetryDecision(
        AgentNextActionType action,
        string reason,
        string userVisibleMessage,
        int maxRetries,
        int priorAttemptsForFailure,
        params string[] constraints)
    {
        if (priorAttemptsForFailure >= maxRetries)
        {
            return new RecoveryDecision
            {
                NextAction = AgentNextActionType.StopBlocked,
                Reason = $"Retry limit reached for failure type. Last reason: {reason}",
                UserVisibleMessage = "Recovery retry limit reached; task is now blocked.",
                IsTerminal = true,
                MaxRetriesForFailure = maxRetries
            };
        }

        return new RecoveryDecision
        {
            NextAction = action,
            Reason = reason,
            UserVisibleMessage = userVisibleMessage,
            IsTerminal = false,
            MaxRetriesForFailure = maxRetries,
            Constraints = constraints.Where(c => !string.IsNullOrWhiteSpace(c)).ToList()
        };
    }
}
