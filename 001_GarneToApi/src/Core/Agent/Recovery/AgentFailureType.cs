namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// NoOpPatch is zero, so an unset failure reads as NoOpPatch, not Unknown. ProviderStopped follows
/// Unknown, and member order fixes the integer values.
/// </summary>
public enum AgentFailureType
{
    NoOpPatch,
    PatchAnchorNotFound,
    AmbiguousPatchAnchor,
    ContextMismatch,
    InventedSymbolViolation,
    PatchValidationFailed,
    PatchPreviewFailed,
    PatchApplyDenied,
    StaleFileHash,
    UnsupportedPatchOperation,
    LowConfidenceFuzzyMatch,
    ScopeViolation,
    LlmInvalidJson,
    LlmEmptyResponse,
    LlmRefusedOrIncomplete,
    LlmReasoningOnlyResponse,
    LlmOutputTruncated,
    BuildFailed,
    TestFailed,
    CommandFailed,
    ToolTimeout,
    UserApprovalTimeout,
    InvestigationTimeout,
    AmbiguousRequest,
    ContextInsufficient,
    PolicyDenied,
    WorkspaceDirty,
    SecretDetected,
    AmbiguousTargetFile,
    PartialPatchPreview,
    PatchCoverageFailed,
    ChangePlanRequiresClarification,
    FullRewriteRequiresExplicitApproval,
    NoChangeNeeded,
    SuggestedCleanup,
    Unknown,

    /// <summary>
    /// The provider stopped responding mid-attempt.
    /// </summary>
    ProviderStopped,

    /// <summary>
    /// Every patch strategy was tried on a complete plan and none produced a preview.
    /// </summary>
    AllPatchStrategiesFailed,
}
