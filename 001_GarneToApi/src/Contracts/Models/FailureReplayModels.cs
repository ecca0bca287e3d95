/*
 * Defines the JSON shapes for capturing an agent run and replaying it. A bundle holds the prompt,
 * scope, plan, diagnostics, edits, the canonical request and response envelopes, model settings,
 * failure facts, an optional file snapshot, and the first request and result. Run requests and
 * responses pair that first result with a replay result of the same type and a divergence summary.
 * Summary and export types list bundles and carry exported text. Every type is sealed with
 * init-only properties, and an absent JSON key falls back to the property's initializer.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Nested objects default to fresh instances, so a bundle read without them still has non-null
/// ModelConfig, Failure, OriginalRequest and OriginalResult, while Snapshot, CanonicalRequest and
/// CanonicalResponse stay null when absent.
/// </summary>
public sealed class FailureReplayBundle
{
    [JsonPropertyName("bundleId")]
    public string BundleId { get; init; } = string.Empty;

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string? TaskId { get; init; }

    /// <summary>
    /// The task type is kept as a string here, while ModelConfig and OriginalRequest hold it as the
    /// nullable TaskType enum.
    /// </summary>
    [JsonPropertyName("taskType")]
    public string TaskType { get; init; } = string.Empty;

    /// <summary>
    /// The initializer runs at construction, so a bundle deserialized without this key gets the
    /// time it was read rather than a stored time; the snapshot and summary timestamps work the
    /// same way.
    /// </summary>
    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("plan")]
    public IReadOnlyList<PlanStep> Plan { get; init; } = Array.Empty<PlanStep>();

    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; init; } = Array.Empty<WorkspaceDiagnostic>();

    [JsonPropertyName("edits")]
    public IReadOnlyList<FailureReplayEditRecord> Edits { get; init; } = Array.Empty<FailureReplayEditRecord>();

    [JsonPropertyName("canonicalRequest")]
    public CanonicalRequestEnvelope? CanonicalRequest { get; init; }

    [JsonPropertyName("canonicalResponse")]
    public CanonicalResponseEnvelope? CanonicalResponse { get; init; }

    [JsonPropertyName("modelConfig")]
    public FailureReplayModelConfig ModelConfig { get; init; } = new();

    /// <summary>
    /// The policy mode is free text defaulting to "unspecified", whereas ModelConfig.ExecutionMode
    /// uses the ExecutionPolicyMode enum.
    /// </summary>
    [JsonPropertyName("policyMode")]
    public string PolicyMode { get; init; } = "unspecified";

    [JsonPropertyName("failure")]
    public FailureReplayFailureInfo Failure { get; init; } = new();

    [JsonPropertyName("snapshot")]
    public FailureReplaySnapshotInfo? Snapshot { get; init; }

    [JsonPropertyName("originalRequest")]
    public FailureReplayRequestSnapshot OriginalRequest { get; init; } = new();

    [JsonPropertyName("originalResult")]
    public FailureReplayRunResult OriginalResult { get; init; } = new();
}

/// <summary>
/// Old and new changed-line counts are stored as two fields rather than one total, and Diff may be
/// null.
/// </summary>
public sealed class FailureReplayEditRecord
{
    [JsonPropertyName("targetPath")]
    public string TargetPath { get; init; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; init; } = string.Empty;

    [JsonPropertyName("diff")]
    public string? Diff { get; init; }

    [JsonPropertyName("changedOldLineCount")]
    public int ChangedOldLineCount { get; init; }

    [JsonPropertyName("changedNewLineCount")]
    public int ChangedNewLineCount { get; init; }

    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; init; }
}

public sealed class FailureReplayModelConfig
{
    [JsonPropertyName("model")]
    public string? Model { get; init; }

    /// <summary>
    /// Provider falls back to a fixed provider name when absent, and TaskType and ExecutionMode
    /// stay null unless given.
    /// </summary>
    [JsonPropertyName("provider")]
    public string Provider { get; init; } = "deepseek";

    [JsonPropertyName("taskType")]
    public TaskType? TaskType { get; init; }

    [JsonPropertyName("executionMode")]
    public ExecutionPolicyMode? ExecutionMode { get; init; }

    [JsonPropertyName("useLocal")]
    public bool UseLocal { get; init; }

    [JsonPropertyName("stream")]
    public bool Stream { get; init; }
}

/// <summary>
/// IsFailure and IsInteresting are independent flags, so a record can be interesting without being
/// a failure; InterestingReasons defaults to empty.
/// </summary>
public sealed class FailureReplayFailureInfo
{
    [JsonPropertyName("isFailure")]
    public bool IsFailure { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("errorType")]
    public string? ErrorType { get; init; }

    [JsonPropertyName("isInteresting")]
    public bool IsInteresting { get; init; }

    [JsonPropertyName("interestingReasons")]
    public IReadOnlyList<string> InterestingReasons { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Input and OriginalInput are separate strings, and Context defaults to a new AgentRequestContext,
/// so it is not null after default construction.
/// </summary>
public sealed class FailureReplayRequestSnapshot
{
    [JsonPropertyName("input")]
    public string Input { get; init; } = string.Empty;

    [JsonPropertyName("originalInput")]
    public string OriginalInput { get; init; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; init; }

    [JsonPropertyName("taskType")]
    public TaskType? TaskType { get; init; }

    [JsonPropertyName("executionMode")]
    public ExecutionPolicyMode? ExecutionMode { get; init; }

    [JsonPropertyName("context")]
    public AgentRequestContext Context { get; init; } = new();

    [JsonPropertyName("steps")]
    public IReadOnlyList<PlanStep> Steps { get; init; } = Array.Empty<PlanStep>();

    [JsonPropertyName("relevantSections")]
    public IReadOnlyList<CodeContextSection> RelevantSections { get; init; } = Array.Empty<CodeContextSection>();
}

/// <summary>
/// RootHash is a single string for the whole snapshot, beside one entry per file.
/// </summary>
public sealed class FailureReplaySnapshotInfo
{
    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("rootHash")]
    public string RootHash { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<FailureReplayFileSnapshot> Files { get; init; } = Array.Empty<FailureReplayFileSnapshot>();
}

/// <summary>
/// Existed defaults to true, so an entry without that key counts as a file that was present;
/// Content is nullable, and Sha256 is an empty string unless set.
/// </summary>
public sealed class FailureReplayFileSnapshot
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("existed")]
    public bool Existed { get; init; } = true;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string? Content { get; init; }
}

/// <summary>
/// Carries a few bundle fields for listing, with the failure reason flattened to one nullable
/// string instead of the nested failure object.
/// </summary>
public sealed class FailureReplayBundleSummary
{
    [JsonPropertyName("bundleId")]
    public string BundleId { get; init; } = string.Empty;

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("taskType")]
    public string TaskType { get; init; } = string.Empty;

    [JsonPropertyName("isFailure")]
    public bool IsFailure { get; init; }

    [JsonPropertyName("isInteresting")]
    public bool IsInteresting { get; init; }

    [JsonPropertyName("failureReason")]
    public string? FailureReason { get; init; }
}

/// <summary>
/// Target has no initializer, so an absent target takes the enum's default value, while Mode falls
/// back to FullRun.
/// </summary>
public sealed class FailureReplayRunRequest
{
    [JsonPropertyName("bundleId")]
    public string BundleId { get; init; } = string.Empty;

    [JsonPropertyName("target")]
    public FailureReplayTarget Target { get; init; }

    [JsonPropertyName("mode")]
    public FailureReplayMode Mode { get; init; } = FailureReplayMode.FullRun;
}

/// <summary>
/// OriginalResult and ReplayResult share one type, so the two runs line up field by field, and
/// Divergence carries the comparison outcome.
/// </summary>
public sealed class FailureReplayRunResponse
{
    [JsonPropertyName("mode")]
    public FailureReplayMode Mode { get; init; }

    [JsonPropertyName("target")]
    public FailureReplayTarget Target { get; init; }

    [JsonPropertyName("bundleId")]
    public string BundleId { get; init; } = string.Empty;

    [JsonPropertyName("originalResult")]
    public FailureReplayRunResult OriginalResult { get; init; } = new();

    [JsonPropertyName("replayResult")]
    public FailureReplayRunResult ReplayResult { get; init; } = new();

    [JsonPropertyName("divergence")]
    public FailureReplayDivergenceSummary Divergence { get; init; } = new();
}

/// <summary>
/// BuildPassed and TestsPassed are nullable, which gives a third state besides true and false;
/// token counts, retries and latency default to zero, and latency is held as a long in
/// milliseconds.
/// </summary>
public sealed class FailureReplayRunResult
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("failureReason")]
    public string? FailureReason { get; init; }

    [JsonPropertyName("planStepCount")]
    public int PlanStepCount { get; init; }

    [JsonPropertyName("editCount")]
    public int EditCount { get; init; }

    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    [JsonPropertyName("responseType")]
    public string ResponseType { get; init; } = string.Empty;

    [JsonPropertyName("buildPassed")]
    public bool? BuildPassed { get; init; }

    [JsonPropertyName("testsPassed")]
    public bool? TestsPassed { get; init; }

    [JsonPropertyName("promptTokens")]
    public int PromptTokens { get; init; }

    [JsonPropertyName("completionTokens")]
    public int CompletionTokens { get; init; }

    [JsonPropertyName("retries")]
    public int Retries { get; init; }

    [JsonPropertyName("latencyMs")]
    public long LatencyMs { get; init; }

    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; init; }
}

/// <summary>
/// HasDivergence is stored rather than computed from Reasons or ChangedFields, so the flag and the
/// lists are set independently.
/// </summary>
public sealed class FailureReplayDivergenceSummary
{
    [JsonPropertyName("hasDivergence")]
    public bool HasDivergence { get; init; }

    [JsonPropertyName("reasons")]
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    [JsonPropertyName("changedFields")]
    public IReadOnlyList<string> ChangedFields { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Bundles are picked by an id list and an optional session id; Formats defaults to a single Json
/// value, and IncludeSnapshots defaults to false.
/// </summary>
public sealed class FailureReplayExportRequest
{
    [JsonPropertyName("bundleIds")]
    public IReadOnlyList<string> BundleIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; init; }

    [JsonPropertyName("formats")]
    public IReadOnlyList<FailureReplayExportFormat> Formats { get; init; } = new[] { FailureReplayExportFormat.Json };

    [JsonPropertyName("includeSnapshots")]
    public bool IncludeSnapshots { get; init; }
}

/// <summary>
/// Each artifact carries its content as one string, with a name and a content type beside its
/// format.
/// </summary>
public sealed class FailureReplayExportArtifact
{
    [JsonPropertyName("format")]
    public FailureReplayExportFormat Format { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// BundleCount is a separate field and is not derived from Exports.
/// </summary>
public sealed class FailureReplayExportResponse
{
    [JsonPropertyName("bundleCount")]
    public int BundleCount { get; init; }

    [JsonPropertyName("exports")]
    public IReadOnlyList<FailureReplayExportArtifact> Exports { get; init; } = Array.Empty<FailureReplayExportArtifact>();
}
