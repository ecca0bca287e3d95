/*
 * Carries an execution policy as one JSON object: numeric change limits, a mode, permission flags,
 * a scope string and three file lists, all set once through init accessors. A flag missing from
 * the JSON reads as false, a missing limit as zero and a missing list as empty.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class ExecutionPolicySummary
{
    /// <summary>
    /// The limits are plain ints, and this type checks no range on them.
    /// </summary>
    [JsonPropertyName("maxFilesChanged")]
    public int MaxFilesChanged { get; init; }

    [JsonPropertyName("maxLinesChangedPerFile")]
    public int MaxLinesChangedPerFile { get; init; }

    [JsonPropertyName("maxTotalLinesChanged")]
    public int MaxTotalLinesChanged { get; init; }

    [JsonPropertyName("maxRepairPasses")]
    public int MaxRepairPasses { get; init; }

    /// <summary>
    /// When the key is absent, the mode stays ConservativePatch through its initializer.
    /// </summary>
    [JsonPropertyName("mode")]
    public ExecutionPolicyMode Mode { get; init; } = ExecutionPolicyMode.ConservativePatch;

    [JsonPropertyName("allowApply")]
    public bool AllowApply { get; init; }

    [JsonPropertyName("allowRepairLoop")]
    public bool AllowRepairLoop { get; init; }

    [JsonPropertyName("allowCommands")]
    public bool AllowCommands { get; init; }

    [JsonPropertyName("allowTests")]
    public bool AllowTests { get; init; }

    [JsonPropertyName("allowBuildValidation")]
    public bool AllowBuildValidation { get; init; }

    [JsonPropertyName("canGeneratePreview")]
    public bool CanGeneratePreview { get; init; }

    [JsonPropertyName("canApplyChanges")]
    public bool CanApplyChanges { get; init; }

    [JsonPropertyName("canWrite")]
    public bool CanWrite { get; init; }

    /// <summary>
    /// Unlike the lists below, the scope is free text that falls back to "resolved_scope" when
    /// absent.
    /// </summary>
    [JsonPropertyName("allowedFileScope")]
    public string AllowedFileScope { get; init; } = "resolved_scope";

    [JsonPropertyName("scopedFiles")]
    public IReadOnlyList<string> ScopedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("readableFiles")]
    public IReadOnlyList<string> ReadableFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("writableFiles")]
    public IReadOnlyList<string> WritableFiles { get; init; } = Array.Empty<string>();
}
