/*
 * Defines the JSON request and response shapes for the agent API: approval decisions, audit
 * entries, background tasks, checkpoints, rollback, context budget and compression status,
 * conversation session state, evaluation runs and IDE selections. Each property except the two
 * marked JsonIgnore has an explicit JsonPropertyName, so the camelCase wire names stay fixed
 * whatever naming policy the serializer uses. The only behavior is
 * AgentBackgroundTaskKinds.Normalize, which maps free-form task-type strings onto five canonical
 * constants. Collections start as empty arrays and most strings as empty strings, so an object
 * built or deserialized without those values holds empty values rather than null, while nullable
 * properties mark values that may be absent.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Contracts;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Body of an approval decision; when the JSON omits pendingApprovalPatches the list stays an empty
/// array rather than null.
/// </summary>
public sealed class AgentApprovalDecisionRequest
{
    [JsonPropertyName("approvalId")]
    public string? ApprovalId { get; set; }

    [JsonPropertyName("pendingApprovalPatches")]
    public IReadOnlyList<PendingApprovalPatch> PendingApprovalPatches { get; set; } = Array.Empty<PendingApprovalPatch>();
}

/// <summary>
/// Audit record with init-only properties, so its values are fixed once the object is built or
/// deserialized.
/// </summary>
public sealed class AgentAuditEntry
{
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("eventType")]
    public string EventType { get; init; } = string.Empty;

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;
}

/// <summary>
/// Request to start a background task, combining the agent request with a task kind, optional
/// session, changed files and review options.
/// </summary>
public sealed class AgentBackgroundTaskRequest
{
    [JsonPropertyName("agentRequest")]
    public AgentRequest? AgentRequest { get; set; }

    [JsonPropertyName("taskType")]
    public string TaskType { get; set; } = AgentBackgroundTaskKinds.MultiFileExecution;

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("review")]
    public AgentReviewOptions? Review { get; set; }

    [JsonPropertyName("interactiveSurfaceExpected")]
    public bool InteractiveSurfaceExpected { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of both deserialization and serialization, so a client cannot
    /// supply it in the body; it has to be assigned in code after the request is read.
    /// </summary>
    [JsonIgnore]
    public Guid? UserId { get; set; }

    /// <summary>
    /// Also JsonIgnore, so it is never read from the request body and never written when the object
    /// is serialized; it must be set in code.
    /// </summary>
    [JsonIgnore]
    public string? CloudAccessToken { get; set; }
}

/// <summary>
/// Canonical task-kind strings; all are lowercase, which Normalize depends on because it lowercases
/// its input before matching.
/// </summary>
public static class AgentBackgroundTaskKinds
{
    public const string Planning = "planning";
    public const string MultiFileExecution = "multi-file execution";
    public const string Validation = "validation";
    public const string TestExecution = "test execution";
    public const string Indexing = "indexing";

    /// <summary>
    /// Maps any caller-supplied kind onto one of the five constants and never returns anything
    /// else; null, empty or whitespace-only input yields MultiFileExecution.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return MultiFileExecution;
        }

        // Input is trimmed and lowercased with the invariant culture before matching, so " Tests "
        // becomes "tests" and maps to "test execution", and "INDEX" becomes "index" and maps to
        // "indexing"; any unlisted value, such as "deploy", falls through to "multi-file
        // execution".
        return value.Trim().ToLowerInvariant() switch
        {
            Planning => Planning,
            MultiFileExecution or "multi_file_execution" or "multifile execution" or "multifile" => MultiFileExecution,
            Validation => Validation,
            TestExecution or "test_execution" or "tests" => TestExecution,
            Indexing or "index" => Indexing,
            _ => MultiFileExecution
        };
    }
}

/// <summary>
/// Force is false whenever the JSON leaves it out.
/// </summary>
public sealed class AgentRollbackRequest
{
    [JsonPropertyName("force")]
    public bool Force { get; set; }
}

/// <summary>
/// All fields are nullable, so an omitted files list arrives as null, which is distinct from an
/// explicitly empty list.
/// </summary>
public sealed class AgentCreateCheckpointRequest
{
    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; set; }

    [JsonPropertyName("files")]
    public IReadOnlyList<string>? Files { get; set; }
}

/// <summary>
/// FileCount is a separate field and is not computed from any list in this type.
/// </summary>
public sealed class AgentCheckpointCreatedResponse
{
    [JsonPropertyName("checkpointId")]
    public string CheckpointId { get; set; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }
}

/// <summary>
/// CompressionState defaults to "none"; the counts default to zero and the summary and checkpoint
/// id to null until set.
/// </summary>
public sealed class AgentCompressionStatus
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("compressionState")]
    public string CompressionState { get; set; } = "none";

    [JsonPropertyName("trigger")]
    public string Trigger { get; set; } = string.Empty;

    [JsonPropertyName("distilledFindingCount")]
    public int DistilledFindingCount { get; set; }

    [JsonPropertyName("archivedObservationCount")]
    public int ArchivedObservationCount { get; set; }

    [JsonPropertyName("activeFrontierSummary")]
    public string? ActiveFrontierSummary { get; set; }

    [JsonPropertyName("latestKnowledgeCheckpointId")]
    public string? LatestKnowledgeCheckpointId { get; set; }
}

/// <summary>
/// Status is preset to "conflict", so a conflict result serializes with that status unless an
/// initializer overrides it; the hashes are plain strings compared elsewhere.
/// </summary>
public sealed class AgentConflictResult
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "conflict";

    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    [JsonPropertyName("expectedHash")]
    public string ExpectedHash { get; init; } = string.Empty;

    [JsonPropertyName("actualHash")]
    public string ActualHash { get; init; } = string.Empty;
}

/// <summary>
/// Token figures are 64-bit counts; the nullable compressed, truncated, distilled and archived
/// values serialize as null until assigned. The state field here is serialized as
/// "compactionState", unlike "compressionState" in AgentCompressionStatus, and both default to
/// "none".
/// </summary>
public sealed class AgentContextBudgetStatus
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("totalBudget")]
    public long TotalBudget { get; set; }

    [JsonPropertyName("usedTokens")]
    public long UsedTokens { get; set; }

    [JsonPropertyName("reservedForOutput")]
    public long ReservedForOutput { get; set; }

    [JsonPropertyName("availableTokens")]
    public long AvailableTokens { get; set; }

    [JsonPropertyName("compressedTokens")]
    public long? CompressedTokens { get; set; }

    [JsonPropertyName("truncatedTokens")]
    public long? TruncatedTokens { get; set; }

    [JsonPropertyName("usageRatio")]
    public double UsageRatio { get; set; }

    [JsonPropertyName("compactionState")]
    public string CompactionState { get; set; } = "none";

    [JsonPropertyName("distilledFindingCount")]
    public int? DistilledFindingCount { get; set; }

    [JsonPropertyName("archivedObservationCount")]
    public int? ArchivedObservationCount { get; set; }
}

/// <summary>
/// Every field is nullable, so a continuation may name only some of its parent task, work item,
/// relation, artifact path and branch reason.
/// </summary>
public sealed class AgentContinuationContext
{
    [JsonPropertyName("parentTaskId")]
    public string? ParentTaskId { get; set; }

    [JsonPropertyName("workItemId")]
    public string? WorkItemId { get; set; }

    [JsonPropertyName("requestedRelation")]
    public AgentContinuationRelation? RequestedRelation { get; set; }

    [JsonPropertyName("artifactTargetPath")]
    public string? ArtifactTargetPath { get; set; }

    [JsonPropertyName("branchReason")]
    public string? BranchReason { get; set; }

    [JsonPropertyName("originTaskType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskType? OriginTaskType { get; set; }
}

/// <summary>
/// Snapshot of one conversation: the active task and work item ids, plus task states, run-state
/// snapshots and run history, each an empty array when absent.
/// </summary>
public sealed class AgentConversationSessionState
{
    [JsonPropertyName("conversationId")]
    public string ConversationId { get; set; } = string.Empty;

    [JsonPropertyName("activeTaskId")]
    public string? ActiveTaskId { get; set; }

    [JsonPropertyName("activeWorkItemId")]
    public string? ActiveWorkItemId { get; set; }

    [JsonPropertyName("tasks")]
    public IReadOnlyList<AgentBackgroundTaskState> Tasks { get; set; } = Array.Empty<AgentBackgroundTaskState>();

    [JsonPropertyName("taskRunStates")]
    public IReadOnlyList<AgentRunStateSnapshot> TaskRunStates { get; set; } = Array.Empty<AgentRunStateSnapshot>();

    [JsonPropertyName("runHistory")]
    public IReadOnlyList<AgentRunHistoryEntry> RunHistory { get; set; } = Array.Empty<AgentRunHistoryEntry>();
}

/// <summary>
/// ContinueOnFailure defaults to true, so a request that omits it keeps that setting on;
/// WorkspaceRoot may be null.
/// </summary>
public sealed class AgentEvaluationRequest
{
    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; init; }

    [JsonPropertyName("scenarios")]
    public IReadOnlyList<AgentEvaluationScenario> Scenarios { get; init; } = Array.Empty<AgentEvaluationScenario>();

    [JsonPropertyName("continueOnFailure")]
    public bool ContinueOnFailure { get; init; } = true;
}

/// <summary>
/// Id and ScenarioId are independent properties with wire names "id" and "scenarioId"; Id is
/// nullable while ScenarioId defaults to an empty string.
/// </summary>
public sealed class AgentEvaluationScenario
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("scenarioId")]
    public string ScenarioId { get; init; } = string.Empty;

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("relevantSections")]
    public IReadOnlyList<CodeContextSection> RelevantSections { get; init; } = Array.Empty<CodeContextSection>();

    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; init; } = Array.Empty<WorkspaceDiagnostic>();

    [JsonPropertyName("taskType")]
    public TaskType? TaskType { get; init; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; init; }

    [JsonPropertyName("useLocal")]
    public bool UseLocal { get; init; }

    [JsonPropertyName("assertions")]
    public AgentEvaluationAssertions Assertions { get; init; } = new();

    [JsonPropertyName("expectedOutcome")]
    public AgentEvaluationExpectedOutcome? ExpectedOutcome { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }
}

/// <summary>
/// The expectation flags are nullable bools, so null is distinct from an explicit false; the file
/// lists default to empty arrays.
/// </summary>
public sealed class AgentEvaluationAssertions
{
    [JsonPropertyName("expectedTestsPassing")]
    public bool? ExpectedTestsPassing { get; init; }

    [JsonPropertyName("expectedBuildPassed")]
    public bool? ExpectedBuildPassed { get; init; }

    [JsonPropertyName("expectedTestsPassed")]
    public bool? ExpectedTestsPassed { get; init; }

    [JsonPropertyName("expectedChangedFiles")]
    public IReadOnlyList<string> ExpectedChangedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("forbiddenChangedFiles")]
    public IReadOnlyList<string> ForbiddenChangedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("expectedDiagnosticsRemoved")]
    public IReadOnlyList<ExpectedDiagnosticAssertion> ExpectedDiagnosticsRemoved { get; init; } = Array.Empty<ExpectedDiagnosticAssertion>();

    [JsonPropertyName("allowAdditionalChangesWithinScope")]
    public bool AllowAdditionalChangesWithinScope { get; init; }

    [JsonPropertyName("allowedAdditionalChangedFiles")]
    public IReadOnlyList<string> AllowedAdditionalChangedFiles { get; init; } = Array.Empty<string>();
}

public sealed class ExpectedDiagnosticAssertion
{
    [JsonPropertyName("file")]
    public string? File { get; init; }

    [JsonPropertyName("code")]
    public string? Code { get; init; }

    [JsonPropertyName("messageContains")]
    public string? MessageContains { get; init; }
}

/// <summary>
/// Both outcomes are nullable, so a scenario can set one without the other.
/// </summary>
public sealed class AgentEvaluationExpectedOutcome
{
    [JsonPropertyName("buildPassed")]
    public bool? BuildPassed { get; init; }

    [JsonPropertyName("testsPassed")]
    public bool? TestsPassed { get; init; }
}

/// <summary>
/// Summary starts as a new instance, so a response built with only results still serializes a
/// summary object holding zero counts.
/// </summary>
public sealed class AgentEvaluationResponse
{
    [JsonPropertyName("results")]
    public IReadOnlyList<AgentEvaluationRunResult> Results { get; init; } = Array.Empty<AgentEvaluationRunResult>();

    [JsonPropertyName("summary")]
    public AgentEvaluationSummary Summary { get; init; } = new();
}

/// <summary>
/// Result of one scenario run. Success, build and test flags default to false, while the safety and
/// patch-quality flags default to true with risk level "low", so a result that never sets them
/// reports a pass at low risk.
/// </summary>
public sealed class AgentEvaluationRunResult
{
    [JsonPropertyName("scenarioId")]
    public string ScenarioId { get; init; } = string.Empty;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("buildPassed")]
    public bool BuildPassed { get; init; }

    [JsonPropertyName("testsPassed")]
    public bool TestsPassed { get; init; }

    [JsonPropertyName("latencyMs")]
    public long LatencyMs { get; init; }

    [JsonPropertyName("retries")]
    public int Retries { get; init; }

    [JsonPropertyName("approvalsRequired")]
    public int ApprovalsRequired { get; init; }

    [JsonPropertyName("filesChanged")]
    public IReadOnlyList<string> FilesChanged { get; init; } = Array.Empty<string>();

    [JsonPropertyName("unexpectedFilesChanged")]
    public IReadOnlyList<string> UnexpectedFilesChanged { get; init; } = Array.Empty<string>();

    [JsonPropertyName("tokenUsage")]
    public AgentEvaluationTokenUsage TokenUsage { get; init; } = new();

    [JsonPropertyName("safetyPassed")]
    public bool SafetyPassed { get; init; } = true;

    [JsonPropertyName("safetyRiskLevel")]
    public string SafetyRiskLevel { get; init; } = "low";

    [JsonPropertyName("patchQualityScore")]
    public double? PatchQualityScore { get; init; }

    [JsonPropertyName("patchQualityPassed")]
    public bool PatchQualityPassed { get; init; } = true;

    [JsonPropertyName("patchQualityRiskLevel")]
    public string PatchQualityRiskLevel { get; init; } = "low";

    [JsonPropertyName("parserFailureDetected")]
    public bool ParserFailureDetected { get; init; }

    [JsonPropertyName("errors")]
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    [JsonPropertyName("assertions")]
    public IReadOnlyList<AgentEvaluationAssertionResult> Assertions { get; init; } = Array.Empty<AgentEvaluationAssertionResult>();
}

/// <summary>
/// Prompt and completion token counts as 32-bit integers.
/// </summary>
public sealed class AgentEvaluationTokenUsage
{
    [JsonPropertyName("prompt")]
    public int Prompt { get; init; }

    [JsonPropertyName("completion")]
    public int Completion { get; init; }
}

/// <summary>
/// Aggregate counts are plain properties set by whoever builds the summary; nothing here derives
/// them from a list of results.
/// </summary>
public sealed class AgentEvaluationSummary
{
    [JsonPropertyName("totalScenarios")]
    public int TotalScenarios { get; init; }

    [JsonPropertyName("passedScenarios")]
    public int PassedScenarios { get; init; }

    [JsonPropertyName("failedScenarios")]
    public int FailedScenarios { get; init; }

    [JsonPropertyName("totalLatencyMs")]
    public long TotalLatencyMs { get; init; }

    [JsonPropertyName("totalRetries")]
    public int TotalRetries { get; init; }

    [JsonPropertyName("totalPromptTokens")]
    public int TotalPromptTokens { get; init; }

    [JsonPropertyName("totalCompletionTokens")]
    public int TotalCompletionTokens { get; init; }

    [JsonPropertyName("humanSummary")]
    public string HumanSummary { get; init; } = string.Empty;
}

/// <summary>
/// Running flag, current step number and approved file paths; the list is empty when unset.
/// </summary>
public sealed class AgentExecutionState
{
    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("currentStep")]
    public int CurrentStep { get; set; }

    [JsonPropertyName("approvedFiles")]
    public IReadOnlyList<string> ApprovedFiles { get; set; } = Array.Empty<string>();
}

/// <summary>
/// AttemptsRemaining is nullable, so an unknown count serializes as null instead of zero.
/// </summary>
public sealed class AgentFailureRecoverySummary
{
    [JsonPropertyName("attempted")]
    public bool Attempted { get; set; }

    [JsonPropertyName("nextAction")]
    public string? NextAction { get; set; }

    [JsonPropertyName("attemptsRemaining")]
    public int? AttemptsRemaining { get; set; }
}

/// <summary>
/// Selection bounds are four integers with no range checks here, and Content is nullable so a
/// selection can be sent without its text.
/// </summary>
public sealed class AgentIdeSelectionContext
{
    [JsonPropertyName("startLine")]
    public int StartLine { get; set; }

    [JsonPropertyName("startColumn")]
    public int StartColumn { get; set; }

    [JsonPropertyName("endLine")]
    public int EndLine { get; set; }

    [JsonPropertyName("endColumn")]
    public int EndColumn { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }
}
