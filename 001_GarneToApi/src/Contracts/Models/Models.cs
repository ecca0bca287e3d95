/*
 * Defines the JSON contracts for release-readiness gating, repository index snapshots,
 * per-response run metadata and target resolution. Each is a plain data holder, and the
 * JsonPropertyName attributes fix the wire names, so renaming a C# property does not change the
 * JSON. Collection and nested-object properties start as empty arrays or new instances, so a
 * payload that omits them deserializes to empty values rather than null. The positional records
 * carry no attributes, so their JSON names follow whatever serializer options the caller uses.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record ProofProbe(string File, string Command);

public sealed record ProofExecution(string Command, int ExitCode, double DurationMs);

public sealed record ProofInteraction(string Kind, int ProcessId, double DurationMs);

/// <summary>
/// Input to a readiness run. When scenarioIds or categories are omitted they stay empty arrays, and
/// continueOnFailure stays true. A null Thresholds lets the consumer supply its own limits.
/// </summary>
public sealed class ReleaseReadinessRequest
{
    [JsonPropertyName("corpusPath")]
    public string? CorpusPath { get; init; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; init; }

    [JsonPropertyName("scenarioIds")]
    public IReadOnlyList<string> ScenarioIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("categories")]
    public IReadOnlyList<GoldenTaskCategory> Categories { get; init; } = Array.Empty<GoldenTaskCategory>();

    [JsonPropertyName("continueOnFailure")]
    public bool ContinueOnFailure { get; init; } = true;

    [JsonPropertyName("thresholds")]
    public ReleaseGateThresholds? Thresholds { get; init; }
}

/// <summary>
/// Limits for the gate. The rates are fractions, so the default 0.95 means 95 percent and 0.01
/// means 1 percent. These defaults apply only when a field is missing from the JSON. A supplied 0
/// for maximumUnexpectedFileChanges is the same as the default.
/// </summary>
public sealed class ReleaseGateThresholds
{
    [JsonPropertyName("minimumSuccessRate")]
    public double MinimumSuccessRate { get; init; } = 0.95;

    [JsonPropertyName("maximumUnexpectedFileChanges")]
    public int MaximumUnexpectedFileChanges { get; init; } = 0;

    [JsonPropertyName("maximumParserFailureRate")]
    public double MaximumParserFailureRate { get; init; } = 0.01;

    [JsonPropertyName("maximumRetryRate")]
    public double MaximumRetryRate { get; init; } = 0.25;
}

/// <summary>
/// Measured values, paired by name with the thresholds: successRate with minimumSuccessRate,
/// parserFailureRate with maximumParserFailureRate, and so on. Latency totals are long, while token
/// totals are int.
/// </summary>
public sealed class ReleaseGateSignals
{
    [JsonPropertyName("totalScenarios")]
    public int TotalScenarios { get; init; }

    [JsonPropertyName("successRate")]
    public double SuccessRate { get; init; }

    [JsonPropertyName("unexpectedFileChanges")]
    public int UnexpectedFileChanges { get; init; }

    [JsonPropertyName("parserFailureRate")]
    public double ParserFailureRate { get; init; }

    [JsonPropertyName("retryRate")]
    public double RetryRate { get; init; }

    [JsonPropertyName("buildFailureCount")]
    public int BuildFailureCount { get; init; }

    [JsonPropertyName("testFailureCount")]
    public int TestFailureCount { get; init; }

    [JsonPropertyName("safetyFailureCount")]
    public int SafetyFailureCount { get; init; }

    [JsonPropertyName("patchQualityFailureCount")]
    public int PatchQualityFailureCount { get; init; }

    [JsonPropertyName("totalLatencyMs")]
    public long TotalLatencyMs { get; init; }

    [JsonPropertyName("averageLatencyMs")]
    public long AverageLatencyMs { get; init; }

    [JsonPropertyName("totalPromptTokens")]
    public int TotalPromptTokens { get; init; }

    [JsonPropertyName("totalCompletionTokens")]
    public int TotalCompletionTokens { get; init; }
}

/// <summary>
/// Outcome of a readiness run. Thresholds, Signals and EvaluationSummary start as new instances, so
/// a decision built without them still serializes each as an object rather than null.
/// </summary>
public sealed class ReleaseReadinessDecision
{
    [JsonPropertyName("ready")]
    public bool Ready { get; init; }

    [JsonPropertyName("blockingIssues")]
    public IReadOnlyList<string> BlockingIssues { get; init; } = Array.Empty<string>();

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("thresholds")]
    public ReleaseGateThresholds Thresholds { get; init; } = new();

    [JsonPropertyName("signals")]
    public ReleaseGateSignals Signals { get; init; } = new();

    [JsonPropertyName("evaluationSummary")]
    public AgentEvaluationSummary EvaluationSummary { get; init; } = new();
}

/// <summary>
/// A point-in-time view of an indexed repository. Files carry per-file symbol names and
/// dependencies as strings. Symbols and Edges form a graph keyed by symbolId and file path.
/// </summary>
public sealed class RepositoryIndexSnapshot
{
    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; init; }

    [JsonPropertyName("rootPath")]
    public string RootPath { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<RepositoryIndexFileEntry> Files { get; init; } = Array.Empty<RepositoryIndexFileEntry>();

    [JsonPropertyName("symbols")]
    public IReadOnlyList<RepositoryGraphSymbolEntry> Symbols { get; init; } = Array.Empty<RepositoryGraphSymbolEntry>();

    [JsonPropertyName("edges")]
    public IReadOnlyList<RepositoryGraphEdgeEntry> Edges { get; init; } = Array.Empty<RepositoryGraphEdgeEntry>();
}

/// <summary>
/// Symbols, Imports and DependsOn are plain string lists with no link to RepositoryGraphSymbolEntry
/// beyond matching text.
/// </summary>
public sealed class RepositoryIndexFileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("fileType")]
    public string FileType { get; init; } = string.Empty;

    [JsonPropertyName("symbols")]
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();

    [JsonPropertyName("imports")]
    public IReadOnlyList<string> Imports { get; init; } = Array.Empty<string>();

    [JsonPropertyName("dependsOn")]
    public IReadOnlyList<string> DependsOn { get; init; } = Array.Empty<string>();
}

/// <summary>
/// StartLine and EndLine default to 0 when absent, so 0 cannot be read as a real position without
/// checking.
/// </summary>
public sealed class RepositoryGraphSymbolEntry
{
    [JsonPropertyName("symbolId")]
    public string SymbolId { get; init; } = string.Empty;

    [JsonPropertyName("filePath")]
    public string FilePath { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("symbolType")]
    public string SymbolType { get; init; } = string.Empty;

    [JsonPropertyName("containerName")]
    public string? ContainerName { get; init; }

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }

    [JsonPropertyName("startLine")]
    public int StartLine { get; init; }

    [JsonPropertyName("endLine")]
    public int EndLine { get; init; }
}

/// <summary>
/// FromSymbolId is nullable, so an edge can originate from a file as a whole. ToSymbol is a name
/// string, not a symbolId.
/// </summary>
public sealed class RepositoryGraphEdgeEntry
{
    [JsonPropertyName("fromSymbolId")]
    public string? FromSymbolId { get; init; }

    [JsonPropertyName("fromFile")]
    public string FromFile { get; init; } = string.Empty;

    [JsonPropertyName("toFile")]
    public string ToFile { get; init; } = string.Empty;

    [JsonPropertyName("toSymbol")]
    public string ToSymbol { get; init; } = string.Empty;

    [JsonPropertyName("edgeType")]
    public string EdgeType { get; init; } = string.Empty;
}

/// <summary>
/// Wire names mix snake_case and camelCase, and clients must use them exactly as written. Nullable
/// init properties without JsonIgnore are still written as null.
/// </summary>
public sealed class ResponseMetadata
{
    [JsonPropertyName("tokens_used")]
    public int TokensUsed { get; init; }

    [JsonPropertyName("prompt_tokens_used")]
    public int PromptTokensUsed { get; init; }

    [JsonPropertyName("completion_tokens_used")]
    public int CompletionTokensUsed { get; init; }

    [JsonPropertyName("retry_count")]
    public int RetryCount { get; init; }

    [JsonPropertyName("execution_time")]
    public long ExecutionTime { get; init; }

    [JsonPropertyName("diff_fallback_used")]
    public bool DiffFallbackUsed { get; init; }

    [JsonPropertyName("diff_source_purpose")]
    public string? DiffSourcePurpose { get; init; }

    [JsonPropertyName("anchor_strategy")]
    public string? AnchorStrategy { get; init; }

    [JsonPropertyName("anchor_confidence")]
    public double? AnchorConfidence { get; init; }

    [JsonPropertyName("patch_quality")]
    public PatchQualityScore? PatchQuality { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonPropertyName("continuation_mode")]
    public string? ContinuationMode { get; init; }

    [JsonPropertyName("prompt_summary")]
    public EffectivePromptSummary? PromptSummary { get; init; }

    [JsonPropertyName("tool_scope")]
    public ModeExecutionSummary? ToolScope { get; init; }

    [JsonPropertyName("workflow")]
    public WorkflowExecutionSummary? Workflow { get; init; }

    /// <summary>
    /// Unlike the init-only fields, this property and the two below use set, so they can be
    /// attached after construction. WhenWritingNull leaves each key out of the output entirely when
    /// it has no value.
    /// </summary>
    [JsonPropertyName("proofMetrics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProofRunMetrics? ProofMetrics { get; set; }

    [JsonPropertyName("subInvestigations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GarneTo.Api.Core.Agent.SubInvestigationUsage? SubInvestigations { get; set; }

    [JsonPropertyName("phaseWallTime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RunPhaseWallTime? PhaseWallTime { get; set; }

    /// <summary>
    /// Starts as a new instance, so it is serialized as an object even when nothing fills it.
    /// </summary>
    [JsonPropertyName("optimization")]
    public OptimizationMetrics Optimization { get; init; } = new();

    [JsonPropertyName("context_budget")]
    public GarneTo.Api.Core.Agent.Context.ContextBudgetSnapshot? ContextBudget { get; init; }
}

/// <summary>
/// All phase durations are in milliseconds. No relation between TotalMs and the other phases is
/// enforced here.
/// </summary>
public sealed record RunPhaseWallTime(
    double TotalMs,
    double ModelMs,
    double BuildMs,
    double InstallMs,
    double TestsMs,
    double ProofMs,
    double IdleMs);

/// <summary>
/// ResolutionMode is a free string that defaults to "SingleCandidate" when unset. SelectedTarget is
/// not checked against Candidates.
/// </summary>
public sealed class TargetResolutionResult
{
    [JsonPropertyName("requestedName")]
    public string RequestedName { get; init; } = string.Empty;

    [JsonPropertyName("resolutionMode")]
    public string ResolutionMode { get; init; } = "SingleCandidate";

    [JsonPropertyName("selectedTarget")]
    public string SelectedTarget { get; init; } = string.Empty;

    [JsonPropertyName("candidates")]
    public IReadOnlyList<TargetResolutionCandidate> Candidates { get; init; } = Array.Empty<TargetResolutionCandidate>();
}

/// <summary>
/// Risk is a free string that defaults to "Low". The JSON key "class" maps to the Class property
/// because a C# property cannot be named with that keyword. Recommended is a per-candidate flag,
/// and nothing here limits how many candidates may set it.
/// </summary>
public sealed class TargetResolutionCandidate
{
    [JsonPropertyName("recommended")]
    public bool Recommended { get; init; }

    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("namespace")]
    public string Namespace { get; init; } = string.Empty;

    [JsonPropertyName("class")]
    public string Class { get; init; } = string.Empty;

    [JsonPropertyName("methods")]
    public IReadOnlyList<string> Methods { get; init; } = Array.Empty<string>();

    [JsonPropertyName("risk")]
    public string Risk { get; init; } = "Low";
}
