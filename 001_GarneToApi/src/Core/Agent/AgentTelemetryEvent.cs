using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Structured telemetry event emitted by the agent pipeline.
/// </summary>
public sealed record AgentTelemetryEvent
{
    /// <summary>Event type identifier, e.g. "GenerationCompleted", "ParseFailed", "PromptRetry".</summary>
    [System.Text.Json.Serialization.JsonPropertyName("eventName")]
    public string EventName { get; init; } = string.Empty;

    /// <summary>Session identifier grouping all events for one user request.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("sessionId")]
    public string SessionId { get; init; }

    /// <summary>Task type of the request.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("taskType")]
    public TaskType? TaskType { get; init; }

    /// <summary>Prompt type used for the generation call.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("promptType")]
    public PromptType? PromptType { get; init; }

    /// <summary>Identifier of the prompt template used.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("templateId")]
    public string? TemplateId { get; init; }

    /// <summary>Retry attempt number.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("attempt")]
    public int? Attempt { get; init; }

    /// <summary>Token count of the outgoing prompt.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("promptTokenCount")]
    public int? PromptTokenCount { get; init; }

    /// <summary>Token count of the received completion.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("completionTokenCount")]
    public int? CompletionTokenCount { get; init; }

    /// <summary>Finish reason reported by the provider (e.g. "stop", "length").</summary>
    [System.Text.Json.Serialization.JsonPropertyName("finishReason")]
    public string? FinishReason { get; init; }

    /// <summary>Observed model latency for the generation call in milliseconds.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("latencyMs")]
    public long? LatencyMs { get; init; }

    /// <summary>Whether the parser rejected the completion.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("parseFailed")]
    public bool ParseFailed { get; init; }

    /// <summary>Human-readable parse failure reason if any.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("parseFailureReason")]
    public string? ParseFailureReason { get; init; }

    /// <summary>Retry reason code.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("retryReason")]
    public string? RetryReason { get; init; }

    /// <summary>Whether the validator rejected the edit set.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("validationFailed")]
    public bool ValidationFailed { get; init; }

    /// <summary>Validation issues found if any.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("validationIssues")]
    public IReadOnlyList<string> ValidationIssues { get; init; } = Array.Empty<string>();

    /// <summary>Files resolved for the current task.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("fileResolverOutput")]
    public IReadOnlyList<string> FileResolverOutput { get; init; } = Array.Empty<string>();

    /// <summary>Raw plan output size.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("plannerOutputSize")]
    public int? PlannerOutputSize { get; init; }

    /// <summary>Number of plan steps proposed by the planner.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("plannerStepCount")]
    public int? PlannerStepCount { get; init; }

    /// <summary>Number of file edits generated from the plan.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("editCount")]
    public int? EditCount { get; init; }

    /// <summary>Optional label for the output mode.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("responseMode")]
    public string? ResponseMode { get; init; }

    /// <summary>Anomaly markers raised for the output.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("anomalyFlags")]
    public IReadOnlyList<string> AnomalyFlags { get; init; } = Array.Empty<string>();

    /// <summary>Query used for code retrieval.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("retrievalQuery")]
    public string? RetrievalQuery { get; init; }

    /// <summary>Retrieved file paths.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("retrievedFiles")]
    public IReadOnlyList<string> RetrievedFiles { get; init; } = Array.Empty<string>();

    /// <summary>Retrieval scores matching RetrievedFiles ordering.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("retrievalScores")]
    public IReadOnlyList<double> RetrievalScores { get; init; } = Array.Empty<double>();

    /// <summary>Files selected for direct context.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("selectedContext")]
    public IReadOnlyList<string> SelectedContext { get; init; } = Array.Empty<string>();

    /// <summary>Retrieval tokens consumed for selected file payloads.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("retrievalTokenBudgetUsed")]
    public int? RetrievalTokenBudgetUsed { get; init; }

    /// <summary>Tokens allocated to the assembled context block.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("contextAllocatedTokens")]
    public int? ContextAllocatedTokens { get; init; }

    /// <summary>Maximum allowed tokens for the assembled context.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("contextTotalBudget")]
    public int? ContextTotalBudget { get; init; }

    /// <summary>Estimated tokens saved by compression.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("contextCompressedTokens")]
    public int? ContextCompressedTokens { get; init; }

    /// <summary>Estimated tokens removed by truncation.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("contextTruncatedTokens")]
    public int? ContextTruncatedTokens { get; init; }

    /// <summary>Number of context categories ranked.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("contextCategoryCount")]
    public int? ContextCategoryCount { get; init; }

    /// <summary>Memory lookups that returned a cached value.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("memoryHits")]
    public int? MemoryHits { get; init; }

    /// <summary>Memory lookups that had no cached value.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("memoryMisses")]
    public int? MemoryMisses { get; init; }

    /// <summary>Number of cached facts held in the session memory.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("memoryFactCount")]
    public int? MemoryFactCount { get; init; }
}
