/*
 * Defines request and result shapes for reviewing and evaluating agent runs. They cover a decision
 * on a step or file, a prompt interjected into a running task, assertion results, code review
 * findings, test impact reasons, validation errors and benchmark export artifacts. The rest are
 * canonical response blocks, approval artifacts and optimization savings. The types hold data
 * only, with no methods.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class AgentReviewOptions
{
}

public sealed class AgentReviewPendingRequest
{
}

public sealed class AgentReviewHistoryEntry
{
}

/// <summary>
/// The user's decision on one step or file of a run under review (api/agent/tasks/{taskId}/review).
/// </summary>
public sealed class AgentReviewDecisionRequest
{
    /// <summary>
    /// File and Reason are optional, and StepIndex is a plain int. An absent "stepIndex" reads as
    /// 0, the same as an explicit 0.
    /// </summary>
    [JsonPropertyName("action")]
    public AgentReviewAction Action { get; set; }

    [JsonPropertyName("file")]
    public string? File { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("stepIndex")]
    public int StepIndex { get; set; }
}

/// <summary>
/// A message the user adds to a running task (api/agent/tasks/{taskId}/interject).
/// </summary>
public sealed class AgentInterjectionRequest
{
    /// <summary>
    /// Prompt defaults to empty rather than null when the field is missing.
    /// </summary>
    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = string.Empty;
}

public sealed class AgentEvaluationAssertionResult
{
    /// <summary>
    /// Both properties are init-only, so a result is fixed once created.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
}

public sealed class CodeReviewFinding
{
    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    /// <summary>
    /// Line is nullable, so a finding can apply to a whole file. Severity and Category are free
    /// text with no set of allowed values here.
    /// </summary>
    [JsonPropertyName("line")]
    public int? Line { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public sealed class TestImpactReason
{
    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Unlike WorkspaceDiagnostic, File is nullable here. Line and Column are plain ints that read as 0
/// when absent.
/// </summary>
public sealed class ValidationDiagnosticError
{
    [JsonPropertyName("file")]
    public string? File { get; set; }

    [JsonPropertyName("line")]
    public int Line { get; set; }

    [JsonPropertyName("column")]
    public int Column { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

/// <summary>
/// Has the same shape as PilotExportArtifact; only the type of Format differs.
/// </summary>
public sealed class BenchmarkExportArtifact
{
    [JsonPropertyName("format")]
    public BenchmarkExportFormat Format { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// Covers several kinds of block with one shape. Apart from Type, every field is nullable, so a
/// block carries only the fields it fills. Rows is a list of rows, each a list of strings.
/// </summary>
public sealed class CanonicalResponseBlock
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("style")]
    public string? Style { get; set; }

    [JsonPropertyName("items")]
    public IReadOnlyList<string>? Items { get; set; }

    [JsonPropertyName("columns")]
    public IReadOnlyList<string>? Columns { get; set; }

    [JsonPropertyName("rows")]
    public IReadOnlyList<IReadOnlyList<string>>? Rows { get; set; }
}

public sealed class CanonicalApprovalArtifact
{
    /// <summary>
    /// Required reads as false when absent, so an approval artifact missing the field does not ask
    /// for approval.
    /// </summary>
    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public sealed class EffectivePromptSummary
{
}

/// <summary>
/// The counts are ints, but LatencySavingsMs is a long. All three are init-only.
/// </summary>
public sealed class OptimizationMetrics
{
    [JsonPropertyName("llmCallsSaved")]
    public int LlmCallsSaved { get; init; }

    [JsonPropertyName("estimatedTokenSavings")]
    public int EstimatedTokenSavings { get; init; }

    [JsonPropertyName("latencySavingsMs")]
    public long LatencySavingsMs { get; init; }
}
