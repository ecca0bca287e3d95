/*
 * Describes a comparative analysis request as JSON. It can embed a benchmark request or an
 * existing benchmark result, point at a corpus, a preferred baseline agent or a replay session,
 * and select pilot and replay data by id. Properties are init-only and list fields start empty.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class ComparativeAnalysisRequest
{
    [JsonPropertyName("benchmarkRequest")]
    public BenchmarkRunRequest? BenchmarkRequest { get; init; }

    [JsonPropertyName("benchmarkResult")]
    public BenchmarkRunResponse? BenchmarkResult { get; init; }

    [JsonPropertyName("corpusPath")]
    public string? CorpusPath { get; init; }

    [JsonPropertyName("preferredBaselineAgent")]
    public string? PreferredBaselineAgent { get; init; }

    [JsonPropertyName("replaySessionId")]
    public string? ReplaySessionId { get; init; }

    /// <summary>
    /// Both include flags default to true, so a request that omits them reads as true.
    /// </summary>
    [JsonPropertyName("includePilotData")]
    public bool IncludePilotData { get; init; } = true;

    [JsonPropertyName("includeReplayData")]
    public bool IncludeReplayData { get; init; } = true;

    [JsonPropertyName("pilotSessionIds")]
    public IReadOnlyList<string> PilotSessionIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("replayBundleIds")]
    public IReadOnlyList<string> ReplayBundleIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Starts empty when the JSON gives no formats.
    /// </summary>
    [JsonPropertyName("exportFormats")]
    public IReadOnlyList<ComparativeExportFormat> ExportFormats { get; init; } = Array.Empty<ComparativeExportFormat>();
}
