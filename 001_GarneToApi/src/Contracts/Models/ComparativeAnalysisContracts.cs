/*
 * Defines the JSON response for a comparative analysis: a report plus a list of export artifacts.
 * The report nests a tally of data sources, per-agent comparisons against a baseline agent, ranked
 * insight lists (categories, failure types, cost sinks, workflow friction) and a human summary
 * whose string lists use the same names as those insight lists. Every type is sealed with
 * init-only properties, so each instance is built once with an object initializer. Wire names come
 * from the JsonPropertyName attributes rather than the C# names. Collections default to empty
 * arrays and nested objects to new instances, so a response serialized with nothing set has no
 * null members.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Top-level payload. When no artifacts are supplied, Exports serializes as an empty list rather
/// than null.
/// </summary>
public sealed class ComparativeAnalysisResponse
{
    [JsonPropertyName("report")]
    public ComparativeAnalysisReport Report { get; init; } = new();

    [JsonPropertyName("exports")]
    public IReadOnlyList<ComparativeExportArtifact> Exports { get; init; } = Array.Empty<ComparativeExportArtifact>();
}

public sealed class ComparativeAnalysisReport
{
    /// <summary>
    /// Defaults to the clock at construction, so an instance built without setting it records when
    /// the object was created, not when it was serialized.
    /// </summary>
    [JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset GeneratedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("sources")]
    public ComparativeDataSources Sources { get; init; } = new();

    [JsonPropertyName("agentComparisons")]
    public IReadOnlyList<ComparativeAgentComparison> AgentComparisons { get; init; } = Array.Empty<ComparativeAgentComparison>();

    [JsonPropertyName("strongestCategories")]
    public IReadOnlyList<ComparativeCategoryInsight> StrongestCategories { get; init; } = Array.Empty<ComparativeCategoryInsight>();

    [JsonPropertyName("weakestCategories")]
    public IReadOnlyList<ComparativeCategoryInsight> WeakestCategories { get; init; } = Array.Empty<ComparativeCategoryInsight>();

    [JsonPropertyName("topRecurringFailureTypes")]
    public IReadOnlyList<ComparativeFailureTypeInsight> TopRecurringFailureTypes { get; init; } = Array.Empty<ComparativeFailureTypeInsight>();

    [JsonPropertyName("biggestCostSinks")]
    public IReadOnlyList<ComparativeCostSinkInsight> BiggestCostSinks { get; init; } = Array.Empty<ComparativeCostSinkInsight>();

    [JsonPropertyName("highestFrictionWorkflows")]
    public IReadOnlyList<ComparativeWorkflowFrictionInsight> HighestFrictionWorkflows { get; init; } = Array.Empty<ComparativeWorkflowFrictionInsight>();

    [JsonPropertyName("humanSummary")]
    public ComparativeHumanSummary HumanSummary { get; init; } = new();
}

/// <summary>
/// All three counts default to 0, so an unset count and a real zero look the same on the wire.
/// </summary>
public sealed class ComparativeDataSources
{
    [JsonPropertyName("benchmarkRuns")]
    public int BenchmarkRuns { get; init; }

    [JsonPropertyName("pilotRuns")]
    public int PilotRuns { get; init; }

    [JsonPropertyName("replayBundles")]
    public int ReplayBundles { get; init; }
}

/// <summary>
/// Metrics for one agent beside a named baseline agent. The delta fields are stored values, not
/// computed here, so they agree with the rate fields only if the producer sets both consistently.
/// </summary>
public sealed class ComparativeAgentComparison
{
    [JsonPropertyName("agent")]
    public string Agent { get; init; } = string.Empty;

    [JsonPropertyName("baselineAgent")]
    public string BaselineAgent { get; init; } = string.Empty;

    [JsonPropertyName("scenarioCount")]
    public int ScenarioCount { get; init; }

    [JsonPropertyName("successRate")]
    public double SuccessRate { get; init; }

    [JsonPropertyName("successDeltaVsBaseline")]
    public double SuccessDeltaVsBaseline { get; init; }

    /// <summary>
    /// Latency average and delta are whole milliseconds held in long, while token average and delta
    /// are double, so token averages keep a fractional part and latency values do not.
    /// </summary>
    [JsonPropertyName("avgLatencyMs")]
    public long AvgLatencyMs { get; init; }

    [JsonPropertyName("latencyDeltaMsVsBaseline")]
    public long LatencyDeltaMsVsBaseline { get; init; }

    [JsonPropertyName("avgTotalTokens")]
    public double AvgTotalTokens { get; init; }

    [JsonPropertyName("tokenDeltaVsBaseline")]
    public double TokenDeltaVsBaseline { get; init; }

    [JsonPropertyName("buildPassRate")]
    public double BuildPassRate { get; init; }

    [JsonPropertyName("testPassRate")]
    public double TestPassRate { get; init; }

    [JsonPropertyName("unexpectedFileTouchRate")]
    public double UnexpectedFileTouchRate { get; init; }

    [JsonPropertyName("approvalBurden")]
    public double ApprovalBurden { get; init; }
}

public sealed class ComparativeCategoryInsight
{
    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("agent")]
    public string Agent { get; init; } = string.Empty;

    [JsonPropertyName("scenarioCount")]
    public int ScenarioCount { get; init; }

    [JsonPropertyName("successRate")]
    public double SuccessRate { get; init; }

    [JsonPropertyName("baselineSuccessRate")]
    public double BaselineSuccessRate { get; init; }

    [JsonPropertyName("successDeltaVsBaseline")]
    public double SuccessDeltaVsBaseline { get; init; }
}

public sealed class ComparativeFailureTypeInsight
{
    [JsonPropertyName("failureType")]
    public string FailureType { get; init; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; init; }

    /// <summary>
    /// Plain strings naming where the failure type was seen; empty when not set.
    /// </summary>
    [JsonPropertyName("sources")]
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
}

public sealed class ComparativeCostSinkInsight
{
    [JsonPropertyName("workflow")]
    public string Workflow { get; init; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("runCount")]
    public int RunCount { get; init; }

    /// <summary>
    /// Token totals are int while TotalLatencyMs is long, so token sums are bounded by int.MaxValue
    /// (about 2.1 billion) whereas latency sums have the wider range.
    /// </summary>
    [JsonPropertyName("totalPromptTokens")]
    public int TotalPromptTokens { get; init; }

    [JsonPropertyName("totalCompletionTokens")]
    public int TotalCompletionTokens { get; init; }

    [JsonPropertyName("totalTokens")]
    public int TotalTokens { get; init; }

    [JsonPropertyName("totalLatencyMs")]
    public long TotalLatencyMs { get; init; }
}

/// <summary>
/// FrictionScore is stored alongside FailureRate, AvgApprovals and AvgRetries rather than derived
/// from them here, so nothing in this type keeps it consistent with those inputs.
/// </summary>
public sealed class ComparativeWorkflowFrictionInsight
{
    [JsonPropertyName("workflow")]
    public string Workflow { get; init; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("runCount")]
    public int RunCount { get; init; }

    [JsonPropertyName("failureRate")]
    public double FailureRate { get; init; }

    [JsonPropertyName("avgApprovals")]
    public double AvgApprovals { get; init; }

    [JsonPropertyName("avgRetries")]
    public double AvgRetries { get; init; }

    [JsonPropertyName("frictionScore")]
    public double FrictionScore { get; init; }
}

/// <summary>
/// Text form of the report's insights: each list holds display strings under the same JSON names as
/// the structured lists in ComparativeAnalysisReport, plus a free-text Summary.
/// </summary>
public sealed class ComparativeHumanSummary
{
    [JsonPropertyName("strongestCategories")]
    public IReadOnlyList<string> StrongestCategories { get; init; } = Array.Empty<string>();

    [JsonPropertyName("weakestCategories")]
    public IReadOnlyList<string> WeakestCategories { get; init; } = Array.Empty<string>();

    [JsonPropertyName("topRecurringFailureTypes")]
    public IReadOnlyList<string> TopRecurringFailureTypes { get; init; } = Array.Empty<string>();

    [JsonPropertyName("biggestCostSinks")]
    public IReadOnlyList<string> BiggestCostSinks { get; init; } = Array.Empty<string>();

    [JsonPropertyName("highestFrictionWorkflows")]
    public IReadOnlyList<string> HighestFrictionWorkflows { get; init; } = Array.Empty<string>();

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;
}

public sealed class ComparativeExportArtifact
{
    /// <summary>
    /// No converter is attached here, so whether the enum is written as a name or a number depends
    /// on the serializer options in use.
    /// </summary>
    [JsonPropertyName("format")]
    public ComparativeExportFormat Format { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;
}
