/*
 * Records for parts of a distillation result: open questions, recommended actions and coverage
 * frontier entries. Each one has a single Required key string, and its other properties default to
 * empty, null or a fixed text.
 */
using System.ComponentModel.DataAnnotations;

namespace GarneTo.Api.Core.Agent.Compression;

public sealed record OpenQuestionRecord
{
    [Required]
    public string Question { get; init; } = string.Empty;

    public string Context { get; init; } = string.Empty;

    public string? SuggestedApproach { get; init; }
}

public sealed record RecommendedActionRecord
{
    [Required]
    public string Action { get; init; } = string.Empty;

    /// <summary>
    /// Priority defaults to "medium" when it is not set. The code does not limit it to any fixed
    /// set of values.
    /// </summary>
    public string Priority { get; init; } = "medium";

    public string Rationale { get; init; } = string.Empty;
}

public sealed record CoverageFrontierRecord
{
    [Required]
    public string Area { get; init; } = string.Empty;

    /// <summary>
    /// "explored" | "unexplored" | "inferred" | "blocked"
    /// </summary>
    public string Status { get; init; } = "unexplored";

    public string? Prerequisites { get; init; }
}
