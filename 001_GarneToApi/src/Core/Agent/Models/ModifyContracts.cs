/*
 * Defines the JSON shape for a model's edit response: a list of search-and-replace edits plus an
 * optional reason for making no change. Only "edits" and "no_change_reason" are mapped to JSON.
 * Every other property is marked JsonIgnore and can only be set through init, so it carries diff,
 * anchor, line-count, conflict, patch-quality and validation-source data alongside the parsed
 * edits without reaching the wire format.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Edits is a positional parameter, so deserialization binds the "edits" key through the
/// constructor.
/// </summary>
public sealed record ModifyResult(
    [property: JsonPropertyName("edits")]
    IReadOnlyList<ModifyEdit> Edits)
    : IAgentExecutionResult
{
    [property: JsonPropertyName("no_change_reason")]
    public string? NoChangeReason { get; init; }

    /// <summary>
    /// Diff defaults to an empty string rather than null when no diff is assigned.
    /// </summary>
    [JsonIgnore]
    public string Diff { get; init; } = string.Empty;

    [JsonIgnore]
    public bool IsPartialUpdate { get; init; }

    [JsonIgnore]
    public string? PartialUpdateContent { get; init; }

    [JsonIgnore]
    public bool FallbackRequired { get; init; }

    [JsonIgnore]
    public string? FallbackReason { get; init; }

    [JsonIgnore]
    public string? DiffGenerationError { get; init; }

    [JsonIgnore]
    public bool NoChangesDetected { get; init; }

    [JsonIgnore]
    public bool UsedFullSectionFallback { get; init; }

    [JsonIgnore]
    public string? SourcePurpose { get; init; }

    [JsonIgnore]
    public string? TargetMemberName { get; init; }

    [JsonIgnore]
    public bool ExactAnchorMatch { get; init; }

    [JsonIgnore]
    public string? AnchorStrategy { get; init; }

    /// <summary>
    /// Defaults to 0 when no anchor confidence is set.
    /// </summary>
    [JsonIgnore]
    public double AnchorConfidence { get; init; }

    [JsonIgnore]
    public bool HasStructureMismatch { get; init; }

    [JsonIgnore]
    public bool HasDuplicatedBlocks { get; init; }

    [JsonIgnore]
    public int OriginalLineCount { get; init; }

    [JsonIgnore]
    public int UpdatedLineCount { get; init; }

    [JsonIgnore]
    public int DiffLineCount { get; init; }

    [JsonIgnore]
    public int ChangedOldLineCount { get; init; }

    [JsonIgnore]
    public int ChangedNewLineCount { get; init; }

    [JsonIgnore]
    public int FileLineCount { get; init; }

    [JsonIgnore]
    public GarneTo.Api.Contracts.Models.AgentConflictResult? Conflict { get; init; }

    [JsonIgnore]
    public GarneTo.Api.Contracts.Models.PatchQualityScore? PatchQuality { get; init; }

    [JsonIgnore]
    public bool RequiresExplicitReview { get; init; }

    [JsonIgnore]
    public string? ValidationSourcePath { get; init; }

    [JsonIgnore]
    public string? ValidationSourcePurpose { get; init; }

    [JsonIgnore]
    public int? ValidationSourceStartLine { get; init; }

    [JsonIgnore]
    public int? ValidationSourceEndLine { get; init; }

    [JsonIgnore]
    public string? ValidationSourceContent { get; init; }

    /// <summary>
    /// Content is fixed to an empty string whatever the edits contain.
    /// </summary>
    [JsonIgnore]
    public string Content => string.Empty;
}

/// <summary>
/// Each edit names its target file, the text to search for and the replacement; these keys are
/// camelCase, unlike the snake_case no_change_reason.
/// </summary>
public sealed record ModifyEdit
{
    [JsonPropertyName("targetPath")]
    public string TargetPath { get; init; }

    [JsonPropertyName("search")]
    public string Search { get; init; }

    [JsonPropertyName("replace")]
    public string Replace { get; init; }
}
