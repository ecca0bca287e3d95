/*
 * Defines one response envelope: a request id, mode and status, a list of blocks, optional
 * artifacts for a plan, diff, approval and summary, and details with a rationale, logs and debug
 * strings. Every property is settable, and apart from the optional artifacts and rationale, the
 * nested objects and lists start non-null, so code can fill the envelope in step by step. Unset
 * string fields fall back to failure or "not_run" values.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class CanonicalResponseEnvelope
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Mode and status start as "error" and "failed", so an envelope that is never updated reports
    /// a failure.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "error";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "failed";

    [JsonPropertyName("blocks")]
    public IReadOnlyList<CanonicalResponseBlock> Blocks { get; set; } = Array.Empty<CanonicalResponseBlock>();

    [JsonPropertyName("artifacts")]
    public CanonicalResponseArtifacts Artifacts { get; set; } = new();

    [JsonPropertyName("details")]
    public CanonicalResponseDetails Details { get; set; } = new();
}

public sealed class CanonicalResponseArtifacts
{
    /// <summary>
    /// Each artifact stays null unless the response includes that kind.
    /// </summary>
    [JsonPropertyName("plan")]
    public CanonicalPlanArtifact? Plan { get; set; }

    [JsonPropertyName("diff")]
    public CanonicalDiffArtifact? Diff { get; set; }

    [JsonPropertyName("approval")]
    public CanonicalApprovalArtifact? Approval { get; set; }

    [JsonPropertyName("summary")]
    public CanonicalSummaryArtifact? Summary { get; set; }
}

public sealed class CanonicalPlanArtifact
{
    [JsonPropertyName("steps")]
    public IReadOnlyList<CanonicalPlanStepArtifact> Steps { get; set; } = Array.Empty<CanonicalPlanStepArtifact>();
}

/// <summary>
/// A step starts with action "generate", empty text fields and a fresh prompt object.
/// </summary>
public sealed class CanonicalPlanStepArtifact
{
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonPropertyName("prompt")]
    public PlanStepExecutionPrompt Prompt { get; set; } = new();

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = "generate";

    [JsonPropertyName("context")]
    public string Context { get; set; } = string.Empty;
}

public sealed class CanonicalDiffArtifact
{
    [JsonPropertyName("diff")]
    public string Diff { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; set; } = Array.Empty<string>();
}

/// <summary>
/// FilesChanged and Retries are counts, not lists; build and test status read "not_run" until set.
/// </summary>
public sealed class CanonicalSummaryArtifact
{
    [JsonPropertyName("filesChanged")]
    public int FilesChanged { get; set; }

    [JsonPropertyName("retries")]
    public int Retries { get; set; }

    [JsonPropertyName("buildStatus")]
    public string BuildStatus { get; set; } = "not_run";

    [JsonPropertyName("testStatus")]
    public string TestStatus { get; set; } = "not_run";
}

public sealed class CanonicalResponseDetails
{
    [JsonPropertyName("rationale")]
    public AgentRationale? Rationale { get; set; }

    [JsonPropertyName("logs")]
    public IReadOnlyList<string> Logs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Starts as an empty dictionary but is typed read-only, so callers change it by assigning a
    /// new dictionary.
    /// </summary>
    [JsonPropertyName("debug")]
    public IReadOnlyDictionary<string, string> Debug { get; set; } = new Dictionary<string, string>();
}
