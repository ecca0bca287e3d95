/*
 * Describes a benchmark run as JSON. The request picks a corpus, workspace, scenarios, categories,
 * targets and export formats, and each target names an agent and may carry an imported set of
 * per-scenario results. The response returns per-scenario results tagged with scenario and agent,
 * scorecards that each name an agent, a text summary and export artifacts. Imported results and
 * run results share most fields, so a change to one shape usually needs the same change in the
 * other. All properties are init-only and lists start empty.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class BenchmarkRunRequest
{
    [JsonPropertyName("corpusPath")]
    public string? CorpusPath { get; init; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; init; }

    [JsonPropertyName("scenarioIds")]
    public IReadOnlyList<string> ScenarioIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("categories")]
    public IReadOnlyList<GoldenTaskCategory> Categories { get; init; } = Array.Empty<GoldenTaskCategory>();

    /// <summary>
    /// Defaults to true, so a request that omits continueOnFailure reads as true.
    /// </summary>
    [JsonPropertyName("continueOnFailure")]
    public bool ContinueOnFailure { get; init; } = true;

    [JsonPropertyName("targets")]
    public IReadOnlyList<BenchmarkTargetRequest> Targets { get; init; } = Array.Empty<BenchmarkTargetRequest>();

    [JsonPropertyName("exportFormats")]
    public IReadOnlyList<BenchmarkExportFormat> ExportFormats { get; init; } = Array.Empty<BenchmarkExportFormat>();
}

/// <summary>
/// Each target has a type, an agent name that starts empty, and optional imported results.
/// </summary>
public sealed class BenchmarkTargetRequest
{
    [JsonPropertyName("targetType")]
    public BenchmarkTargetType TargetType { get; init; }

    [JsonPropertyName("agentName")]
    public string AgentName { get; init; } = string.Empty;

    /// <summary>
    /// Null unless the target carries ready-made per-scenario results.
    /// </summary>
    [JsonPropertyName("importedRun")]
    public BenchmarkImportedRun? ImportedRun { get; init; }
}

public sealed class BenchmarkImportedRun
{
    [JsonPropertyName("results")]
    public IReadOnlyList<BenchmarkImportedScenarioResult> Results { get; init; } = Array.Empty<BenchmarkImportedScenarioResult>();
}

public sealed class BenchmarkImportedScenarioResult
{
    [JsonPropertyName("scenarioId")]
    public string ScenarioId { get; init; } = string.Empty;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    /// <summary>
    /// Stored as a long: an int would top out at 2,147,483,647 ms, about 24.8 days.
    /// </summary>
    [JsonPropertyName("latencyMs")]
    public long LatencyMs { get; init; }

    [JsonPropertyName("retries")]
    public int Retries { get; init; }

    [JsonPropertyName("approvalsRequired")]
    public int ApprovalsRequired { get; init; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("unexpectedFilesChanged")]
    public IReadOnlyList<string> UnexpectedFilesChanged { get; init; } = Array.Empty<string>();

    /// <summary>
    /// BuildPassed and TestsPassed default to true, so an imported result that leaves them out
    /// reads as passing.
    /// </summary>
    [JsonPropertyName("buildPassed")]
    public bool BuildPassed { get; init; } = true;

    [JsonPropertyName("testsPassed")]
    public bool TestsPassed { get; init; } = true;

    /// <summary>
    /// Each instance gets its own newly constructed token-usage object, so an omitted tokenUsage is
    /// not null and no two results share one.
    /// </summary>
    [JsonPropertyName("tokenUsage")]
    public AgentEvaluationTokenUsage TokenUsage { get; init; } = new();

    [JsonPropertyName("regressionFlags")]
    public IReadOnlyList<string> RegressionFlags { get; init; } = Array.Empty<string>();
}

public sealed class BenchmarkRunResponse
{
    [JsonPropertyName("results")]
    public IReadOnlyList<BenchmarkScenarioRunResult> Results { get; init; } = Array.Empty<BenchmarkScenarioRunResult>();

    [JsonPropertyName("scorecards")]
    public IReadOnlyList<BenchmarkScorecard> Scorecards { get; init; } = Array.Empty<BenchmarkScorecard>();

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("exports")]
    public IReadOnlyList<BenchmarkExportArtifact> Exports { get; init; } = Array.Empty<BenchmarkExportArtifact>();
}

/// <summary>
/// Unlike the imported shape, BuildPassed and TestsPassed here default to false.
/// </summary>
public sealed class BenchmarkScenarioRunResult
{
    [JsonPropertyName("scenarioId")]
    public string ScenarioId { get; init; } = string.Empty;

    [JsonPropertyName("agent")]
    public string Agent { get; init; } = string.Empty;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("buildPassed")]
    public bool BuildPassed { get; init; }

    [JsonPropertyName("testsPassed")]
    public bool TestsPassed { get; init; }

    /// <summary>
    /// Latency is a long here too, matching the imported shape.
    /// </summary>
    [JsonPropertyName("latencyMs")]
    public long LatencyMs { get; init; }

    [JsonPropertyName("retries")]
    public int Retries { get; init; }

    [JsonPropertyName("approvalsRequired")]
    public int ApprovalsRequired { get; init; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("unexpectedFilesChanged")]
    public IReadOnlyList<string> UnexpectedFilesChanged { get; init; } = Array.Empty<string>();

    [JsonPropertyName("tokenUsage")]
    public AgentEvaluationTokenUsage TokenUsage { get; init; } = new();

    [JsonPropertyName("regressionFlags")]
    public IReadOnlyList<string> RegressionFlags { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Rates, average token cost and the unexpected-file-touch rate are doubles, while average latency
/// is whole milliseconds in a long.
/// </summary>
public sealed class BenchmarkScorecard
{
    [JsonPropertyName("agent")]
    public string Agent { get; init; } = string.Empty;

    [JsonPropertyName("successRate")]
    public double SuccessRate { get; init; }

    [JsonPropertyName("buildPassRate")]
    public double BuildPassRate { get; init; }

    [JsonPropertyName("testPassRate")]
    public double TestPassRate { get; init; }

    [JsonPropertyName("avgLatencyMs")]
    public long AvgLatencyMs { get; init; }

    [JsonPropertyName("avgTokenCost")]
    public double AvgTokenCost { get; init; }

    [JsonPropertyName("unexpectedFileTouchRate")]
    public double UnexpectedFileTouchRate { get; init; }

    [JsonPropertyName("totalScenarios")]
    public int TotalScenarios { get; init; }
}
