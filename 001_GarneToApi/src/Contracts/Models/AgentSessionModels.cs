/*
 * Defines the fixed vocabulary that agent session payloads share. String constant sets cover audit
 * events, background task statuses, investigation stop reasons, review workflow states, proof
 * verdicts, not-applied reasons, outcome checks and system steps. Enums cover stages, status
 * events, review actions, continuation, user actions, benchmarks, failure replay and pilot
 * feedback. Each enum here carries JsonStringEnumConverter, so it travels in JSON as its member
 * name rather than its number. Because the constants are raw strings, callers match them only by
 * exact value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Values are snake_case, unlike most other constant sets here. Renaming a value breaks any
/// comparison against the old string, because nothing ties callers to the constant.
/// </summary>
public static class AgentAuditEventTypes
{
    public const string PromptReceived = "prompt_received";
    public const string ScopeResolved = "scope_resolved";
    public const string FilesSelected = "files_selected";
    public const string PlanGenerated = "plan_generated";
    public const string EditsProposed = "edits_proposed";
    public const string EditsApplied = "edits_applied";
    public const string ValidationResult = "validation_result";
    public const string BuildResult = "build_result";
    public const string TestResult = "test_result";
    public const string ApprovalRecorded = "approval_recorded";
    public const string RejectionRecorded = "rejection_recorded";
    public const string PolicyBlocked = "policy_blocked";
    public const string ToolUse = "tool_use";
    public const string PolicyEvaluation = "policy_evaluation";
    public const string ApplyState = "apply_state";
}

/// <summary>
/// Casing is mixed: single words are lower case, while FailedValidation, FailedMaxAttempts,
/// ApprovalRequired and ClarificationRequired are camelCase. Compare through these constants rather
/// than retyping a literal.
/// </summary>
public static class AgentBackgroundTaskStatuses
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Blocked = "blocked";
    /// <summary>
    /// Failed, FailedValidation and FailedMaxAttempts are three separate strings, so a check for
    /// "failed" does not match the other two.
    /// </summary>
    public const string FailedValidation = "failedValidation";
    public const string FailedMaxAttempts = "failedMaxAttempts";
    public const string ApprovalRequired = "approvalRequired";
    public const string ClarificationRequired = "clarificationRequired";
    public const string Cancelled = "cancelled";
    public const string Paused = "paused";
}

/// <summary>
/// The converter writes member names as declared, for example "LlmExecution". Renaming a member
/// therefore changes the JSON, while reordering members changes only the underlying numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentStage
{
    Received,
    IntentDetection,
    TaskClassification,
    ContextResolution,
    Investigation,
    InvestigationComplete,
    Planning,
    PromptConstruction,
    LlmExecution,
    DiffGeneration,
    ApprovalRequired,
    WaitingForApproval,
    PatchApplication,
    Validation,
    Build,
    Test,
    Recovery,
    RecoveryRequired,
    TimedOut,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// ApprovalRequired here serializes as "ApprovalRequired".
/// AgentBackgroundTaskStatuses.ApprovalRequired is "approvalRequired", so the two never compare
/// equal as strings.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentStatusEventType
{
    Status,
    Progress,
    Finding,
    Decision,
    ToolStarted,
    ToolCompleted,
    DiffReady,
    ApprovalRequired,
    Waiting,
    Warning,
    Error,
    Recovery,
    Completed
}

/// <summary>
/// Underlying values run 0 to 4 in declared order, from Trace to Error.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentStatusSeverity
{
    Trace,
    Info,
    Success,
    Warning,
    Error
}

/// <summary>Exact stop reasons an investigation may report. Neither the worker nor
/// the extension invents a reason — each maps to one of these constants.</summary>
public static class InvestigationStopReasons
{
    /// <summary>
    /// Stop reasons are camelCase strings, in the same style as the background task statuses that
    /// follow the first word.
    /// </summary>
    public const string ProviderStopped = "providerStopped";
    public const string TimedOut = "timedOut";
    public const string CauseNotConfirmed = "causeNotConfirmed";
    public const string EvidenceNotVerified = "evidenceNotVerified";
    public const string SearchLimitReached = "searchLimitReached";
    public const string InvestigationFailed = "investigationFailed";
    public const string NotEnoughEvidence = "notEnoughEvidence";
}

/// <summary>
/// Completed here is "completed", the same string as AgentBackgroundTaskStatuses.Completed. A bare
/// value therefore cannot tell which set it came from, while AwaitingReview uses snake_case.
/// </summary>
public static class AgentReviewWorkflowStatuses
{
    public const string Disabled = "disabled";
    public const string Idle = "idle";
    public const string AwaitingReview = "awaiting_review";
    public const string Completed = "completed";
}

/// <summary>
/// Six review actions, set against only three decision kinds in AgentReviewDecisionKind below.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentReviewAction
{
    ApproveStep,
    ApproveFile,
    ApproveAllInScope,
    Reject,
    RegenerateCurrentFileOnly,
    RequestNarrowerChange
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentReviewDecisionKind
{
    Approved,
    Rejected,
    Regenerated
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentContinuationRelation
{
    NewTask,
    ActiveContinuation,
    ArtifactUpdate,
    BranchFromPrior,
    ClarificationResponse,
    NarrowedContinuation
}

/// <summary>
/// None is member 0, so a default or uninitialized UserActionType reads as None.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserActionType
{
    None,
    ApproveDiff,
    RejectDiff,
    Clarify,
    Retry,
    Continue,
    ApprovePermission
}

/// <summary>
/// Three verdicts in camelCase; CouldNotRun is its own value, distinct from Refuted.
/// </summary>
public static class ProofVerdicts
{
    public const string Holds = "holds";
    public const string Refuted = "refuted";
    public const string CouldNotRun = "couldNotRun";
}

/// <summary>
/// Reasons are camelCase strings, matched only by exact value.
/// </summary>
public static class NotAppliedReasons
{
    public const string Unverified = "unverified";
    public const string OutsideTestsScope = "outsideTestsScope";
    public const string NoTestFramework = "noTestFramework";
    public const string TestSetupDeclined = "testSetupDeclined";
    public const string TestInstallFailed = "testInstallFailed";
    public const string AnswerOnly = "answerOnly";
}

/// <summary>
/// Build, AppStart and UnitTest share their strings with SystemStepKinds, so a bare string such as
/// "build" appears in both sets.
/// </summary>
public static class OutcomeCheckKinds
{
    public const string Build = "build";
    public const string AppStart = "appStart";
    public const string Behaviour = "behaviour";
    public const string ProvenInCopy = "provenInCopy";
    public const string OwnTest = "ownTest";
    public const string UnitTest = "unitTest";
}

/// <summary>
/// Failed is "failed", the same text as AgentBackgroundTaskStatuses.Failed and
/// SystemStepOutcomes.Failed.
/// </summary>
public static class OutcomeCheckResults
{
    public const string Passed = "passed";
    public const string Failed = "failed";
    public const string NotRun = "notRun";
    public const string Unproven = "unproven";
    public const string Partial = "partial";
}

/// <summary>
/// All values are camelCase. Build ("build") and AppBuild ("appBuild") are separate kinds, as are
/// Compile, BuildChecks and BuildPreflight, so match the exact constant you need.
/// </summary>
public static class SystemStepKinds
{
    public const string Proof = "proof";
    public const string DependenciesUnchanged = "dependenciesUnchanged";
    public const string BuildReused = "buildReused";
    public const string Compile = "compile";
    public const string Build = "build";
    public const string AppStart = "appStart";
    public const string Document = "document";
    public const string DocumentReadBack = "documentReadBack";
    public const string DocumentCreate = "documentCreate";
    public const string DocumentEdit = "documentEdit";
    public const string DesignReview = "designReview";
    public const string FeatureAdded = "featureAdded";
    public const string AppBuild = "appBuild";
    public const string ArchitectureDesign = "architectureDesign";
    public const string BuildChecks = "buildChecks";
    public const string FailingTest = "failingTest";
    public const string ReproductionScript = "reproductionScript";
    public const string TryInCopy = "tryInCopy";
    public const string CopyProject = "copyProject";
    public const string ExistingTestsBefore = "existingTestsBefore";
    public const string RunInCopy = "runInCopy";
    public const string ExistingTestsInCopy = "existingTestsInCopy";
    public const string ReproducingTest = "reproducingTest";
    public const string OwnTestRemoved = "ownTestRemoved";
    public const string ChangeUndone = "changeUndone";
    public const string TestJudgement = "testJudgement";
    public const string CorrectedTest = "correctedTest";
    public const string AffectedTests = "affectedTests";
    public const string SymptomCheck = "symptomCheck";
    public const string Checkpoint = "checkpoint";
    public const string GitPlan = "gitPlan";
    public const string GitRun = "gitRun";
    public const string GitPull = "gitPull";
    public const string GitCommit = "gitCommit";
    public const string GitPush = "gitPush";
    public const string ProjectFiles = "projectFiles";
    public const string TestSetup = "testSetup";
    public const string TestEnvironment = "testEnvironment";
    public const string DependencyInstall = "dependencyInstall";
    public const string UnitTest = "unitTest";
    public const string TestsFoundBugs = "testsFoundBugs";
    public const string BuildFailing = "buildFailing";
    public const string ModelRetry = "modelRetry";
    public const string MessageNotApplied = "messageNotApplied";
    public const string BuildFailureCause = "buildFailureCause";
    public const string ValidationBlocked = "validationBlocked";
    public const string InstructionsApplied = "instructionsApplied";
    public const string MemoryUsed = "memoryUsed";
    public const string MemoryKept = "memoryKept";
    public const string BuildPreflight = "buildPreflight";
    public const string BrokerExecution = "brokerExecution";
    public const string Retry = "retry";
}

/// <summary>The outcome a step carries in its data — rendered as the line's
/// status word (running, passed, failed, corrected, done, skipped).</summary>
public static class SystemStepOutcomes
{
    /// <summary>
    /// Running and Failed repeat strings used by AgentBackgroundTaskStatuses, so a bare string does
    /// not show which set it came from.
    /// </summary>
    public const string Running = "running";
    public const string Passed = "passed";
    public const string Failed = "failed";
    public const string Corrected = "corrected";
    public const string Done = "done";
    public const string Skipped = "skipped";
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GoldenTaskCategory
{
    SingleFileEdit,
    MultiFileDependencyChange,
    RenameUpdateUsages,
    BuildFix,
    TestFix,
    ConfigTextEdit,
    DiagnosticsDrivenFix
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BenchmarkTargetType
{
    GarneTo,
    ManualBaseline,
    ExternalImport
}

/// <summary>
/// BenchmarkExportFormat, ComparativeExportFormat, FailureReplayExportFormat and PilotExportFormat
/// are separate types with the same two members. They are not assignable to one another, yet all
/// serialize to "Json" or "Csv".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BenchmarkExportFormat
{
    Json,
    Csv
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ComparativeExportFormat
{
    Json,
    Csv
}

/// <summary>
/// Four replay modes, with FullRun as the last member (value 3) and PlanningOnly as the default
/// (value 0).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FailureReplayMode
{
    PlanningOnly,
    ExecutionOnly,
    ValidationOnly,
    FullRun
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FailureReplayTarget
{
    CurrentCode,
    OriginalSnapshot
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FailureReplayExportFormat
{
    Json,
    Csv
}

/// <summary>
/// None is member 0, so an unset category reads as None rather than Other.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PilotFeedbackIssueCategory
{
    None,
    Correctness,
    Scope,
    Performance,
    Reliability,
    DiffQuality,
    UserExperience,
    Other
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PilotFeedbackRating
{
    ThumbsUp,
    ThumbsDown
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PilotExportFormat
{
    Json,
    Csv
}
