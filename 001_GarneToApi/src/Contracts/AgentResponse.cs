/*
 * Describes the agent's reply as it is written to JSON: a type and content, the files and patches
 * involved, and many optional reports on plan, validation, tests, review, safety, checkpoints and
 * build resolution. Most properties pin their wire name with JsonPropertyName; the rest take their
 * name from the C# property under whatever naming policy the serializer options apply. Properties
 * marked JsonIgnore stay on the server side only, and several nullable reports are left out of the
 * output entirely when null. Non-null lists and nested objects start as empty values, so a reply
 * built with only a few fields set still serializes with them present.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Contracts;

public sealed class AgentResponse
{
    /// <summary>
    /// Defaults to "error", so a response whose code never sets Type reaches the client as an
    /// error.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "error";

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("pendingApprovalPatches")]
    public IReadOnlyList<PendingApprovalPatch> PendingApprovalPatches { get; set; } = Array.Empty<PendingApprovalPatch>();

    /// <summary>
    /// Excluded from JSON in both directions, so this flag only passes between server code and
    /// never reaches the client.
    /// </summary>
    [JsonIgnore]
    public bool AlreadyDone { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    /// <summary>
    /// No JsonPropertyName here or on the failure fields below, so their JSON names depend on the
    /// serializer's naming policy rather than being fixed.
    /// </summary>
    public string? Summary { get; set; }

    public string? FailureStage { get; set; }

    public string? FailureReason { get; set; }

    public string? FailureCategory { get; set; }

    public string? FailureDiagnosticNext { get; set; }

    public string? FailureExceptionType { get; set; }

    public string? FailureReachedPhase { get; set; }

    /// <summary>
    /// The reproducing test result and the change diagnosis below it are JsonIgnore, so they stay
    /// inside the server and are never sent to the client.
    /// </summary>
    [JsonIgnore]
    public Core.Agent.TestGeneration.RedGateResult? ReproducingTest { get; set; }

    [JsonIgnore]
    public string? ChangeDiagnosis { get; set; }

    /// <summary>
    /// Plan starts as an empty array and is written even when nothing fills it, while Steps further
    /// down is nullable, so the two can differ for the same response.
    /// </summary>
    [JsonPropertyName("plan")]
    public IReadOnlyList<PlanStep> Plan { get; set; } = Array.Empty<PlanStep>();

    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; set; } = Array.Empty<string>();

    /// <summary>
    /// ExecutionState and Metadata are created up front, so they serialize as objects rather than
    /// null even when nothing fills them.
    /// </summary>
    [JsonPropertyName("executionState")]
    public AgentExecutionState ExecutionState { get; set; } = new();

    [JsonPropertyName("clarificationOptions")]
    public IReadOnlyList<ClarificationOption> ClarificationOptions { get; set; } = Array.Empty<ClarificationOption>();

    [JsonPropertyName("metadata")]
    public ResponseMetadata Metadata { get; set; } = new();

    [JsonPropertyName("auditTrail")]
    public IReadOnlyList<AgentAuditEntry> AuditTrail { get; set; } = Array.Empty<AgentAuditEntry>();

    [JsonPropertyName("perFileResults")]
    public IReadOnlyList<PerFileExecutionResult> PerFileResults { get; set; } = Array.Empty<PerFileExecutionResult>();

    [JsonPropertyName("plannedOperations")]
    public IReadOnlyList<ChangePlanOperationSummary> PlannedOperations { get; set; } = Array.Empty<ChangePlanOperationSummary>();

    [JsonPropertyName("completedOperations")]
    public IReadOnlyList<string> CompletedOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("pendingOperations")]
    public IReadOnlyList<string> PendingOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("userVisibleMessage")]
    public string? UserVisibleMessage { get; set; }

    public string? IncompleteWork { get; set; }

    /// <summary>
    /// WhenWritingNull drops Outcome from the JSON when it is null instead of writing a null value;
    /// Noticed and Findings below follow the same rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentRunOutcome? Outcome { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AgentNoticedIssue>? Noticed { get; set; }

    public string? IncompleteWorkObjective { get; set; }

    /// <summary>
    /// Carries both an explicit wire name and WhenWritingNull, so it appears as
    /// incompleteWorkTaskType only when set and is omitted otherwise.
    /// </summary>
    [JsonPropertyName("incompleteWorkTaskType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IncompleteWorkTaskType { get; set; }

    /// <summary>
    /// The attempt count and the two flags after it are nullable, so null means the value was not
    /// reported, as distinct from zero or false.
    /// </summary>
    [JsonPropertyName("attemptCount")]
    public int? AttemptCount { get; set; }

    [JsonPropertyName("maxAttemptsReached")]
    public bool? MaxAttemptsReached { get; set; }

    [JsonPropertyName("canRetry")]
    public bool? CanRetry { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("validation")]
    public ValidationSummary? Validation { get; set; }

    [JsonPropertyName("testImpact")]
    public TestImpactSummary? TestImpact { get; set; }

    [JsonPropertyName("tests")]
    public TestSummary? Tests { get; set; }

    [JsonPropertyName("conflict")]
    public AgentConflictResult? Conflict { get; set; }

    [JsonPropertyName("autonomousRun")]
    public AutonomousRunSummary? AutonomousRun { get; set; }

    [JsonPropertyName("review")]
    public CodeReviewSummary? Review { get; set; }

    [JsonPropertyName("prSummary")]
    public AgentPrSummary? PrSummary { get; set; }

    [JsonPropertyName("reviewerSummary")]
    public AgentReviewerSummary? ReviewerSummary { get; set; }

    [JsonPropertyName("reviewModeOutput")]
    public AgentReviewModeOutput? ReviewModeOutput { get; set; }

    [JsonPropertyName("safety")]
    public AgentSafetyResult? Safety { get; set; }

    [JsonPropertyName("patchQuality")]
    public PatchQualityScore? PatchQuality { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentInvestigationFindings? Findings { get; set; }

    /// <summary>
    /// A plain bool, so it is serialized every time and reads false unless code sets it.
    /// </summary>
    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; set; }

    [JsonPropertyName("recovery")]
    public AgentFailureRecoverySummary? Recovery { get; set; }

    [JsonPropertyName("timelineAvailable")]
    public bool TimelineAvailable { get; set; }

    [JsonPropertyName("rollbackAvailable")]
    public bool RollbackAvailable { get; set; }

    [JsonPropertyName("approvalId")]
    public string? ApprovalId { get; set; }

    [JsonPropertyName("rationale")]
    public AgentRationale? Rationale { get; set; }

    [JsonPropertyName("executionPolicy")]
    public ExecutionPolicySummary? ExecutionPolicy { get; set; }

    [JsonPropertyName("checkpointId")]
    public string? CheckpointId { get; set; }

    [JsonPropertyName("checkpointSummary")]
    public string? CheckpointSummary { get; set; }

    [JsonPropertyName("checkpointFileCount")]
    public int? CheckpointFileCount { get; set; }

    [JsonPropertyName("checkpointTimestamp")]
    public string? CheckpointTimestamp { get; set; }

    [JsonPropertyName("clarificationKind")]
    public string? ClarificationKind { get; set; }

    [JsonPropertyName("allowFreeTextChoice")]
    public bool AllowFreeTextChoice { get; set; }

    [JsonPropertyName("targetResolution")]
    public TargetResolutionResult? TargetResolution { get; set; }

    [JsonPropertyName("targetFileIdentity")]
    public TargetFileIdentity? TargetFileIdentity { get; set; }

    [JsonPropertyName("coverage")]
    public PatchCoverageSummary? Coverage { get; set; }

    [JsonPropertyName("patchCoverageReport")]
    public PatchCoverageReportSummary? PatchCoverageReport { get; set; }

    [JsonPropertyName("diffStats")]
    public DiffStatsSummary? DiffStats { get; set; }

    [JsonPropertyName("applyMode")]
    public string? ApplyMode { get; set; }

    /// <summary>
    /// Alias with no storage of its own: getting or setting it reads or writes FileWritePerformed.
    /// Both properties are serialized, so the JSON holds fileWritten and fileWritePerformed with
    /// the same value; when reading, whichever key appears later wins.
    /// </summary>
    [JsonPropertyName("fileWritten")]
    public bool? FileWritten { get => FileWritePerformed; set => FileWritePerformed = value; }

    [JsonPropertyName("fileWritePerformed")]
    public bool? FileWritePerformed { get; set; }

    [JsonPropertyName("diff")]
    public string? Diff { get; set; }

    [JsonPropertyName("batchExecution")]
    public PatchBatchExecutionSummary? BatchExecution { get; set; }

    [JsonPropertyName("steps")]
    public IReadOnlyList<PlanStep>? Steps { get; set; }

    [JsonPropertyName("results")]
    public IReadOnlyList<PlanStepResult>? Results { get; set; }

    /// <summary>
    /// Defaults to 0 and is written every time, so an unset confidence cannot be told apart on the
    /// wire from a real zero.
    /// </summary>
    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("resolvedTaskType")]
    public Core.Agent.Models.TaskType? ResolvedTaskType { get; set; }

    [JsonPropertyName("requiresPlan")]
    public bool RequiresPlan { get; set; }

    [JsonPropertyName("needsClarification")]
    public bool NeedsClarification { get; set; }

    [JsonPropertyName("clarificationMessage")]
    public string? ClarificationMessage { get; set; }

    [JsonPropertyName("canonical")]
    public CanonicalResponseEnvelope? Canonical { get; set; }

    /// <summary>How a run command resolved: what it ran, or why it could not run.</summary>
    public Core.Agent.Build.BuildExecutionResolution? ExecutionResolution { get; set; }

    /// <summary>
    /// Preflight and the fields after it have no JsonPropertyName, so their JSON names follow the
    /// serializer's naming policy, like ExecutionResolution above.
    /// </summary>
    public Core.Agent.Build.BuildPreflightResult? Preflight { get; set; }

    public string? FailedTool { get; set; }

    public string? RecommendedTool { get; set; }

    public Core.Agent.BuildFixProposal? BuildFixProposal { get; set; }

    public IReadOnlyList<string>? BuildFixHistory { get; set; }
}
