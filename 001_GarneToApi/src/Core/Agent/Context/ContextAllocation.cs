namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Token budget for a context category.
/// </summary>
public sealed record ContextBudget
{
    /// <summary>Category of context.</summary>
    public required ContextCategory Category { get; init; }

    /// <summary>Maximum tokens allocated to this category.</summary>
    public required int MaxTokens { get; init; }

    /// <summary>Priority — higher values are preserved over lower ones when budget is tight.</summary>
    public required int Priority { get; init; }

    /// <summary>If true, this category is included in full even when it exceeds the budget.</summary>
    public bool IsRequired { get; init; }

    /// <summary>Importance score (0.0–1.0). Influences eviction decisions when budget is exceeded.</summary>
    public double ImportanceScore { get; init; } = 1.0;
}

/// <summary>
/// Allocation result for a single context category.
/// </summary>
public sealed record ContextAllocation
{
    /// <summary>Context category.</summary>
    public required ContextCategory Category { get; init; }

    /// <summary>Allocated token count after prioritization and compression.</summary>
    public required int AllocatedTokens { get; init; }

    /// <summary>Requested token count before allocation.</summary>
    public required int RequestedTokens { get; init; }

    /// <summary>Whether the allocation was truncated to fit.</summary>
    public bool Truncated { get; init; }

    /// <summary>Reason for truncation, if applicable.</summary>
    public string? TruncationReason { get; init; }

    /// <summary>Whether content was compressed (summarized/collapsed) during allocation.</summary>
    public bool Compressed { get; init; }

    /// <summary>Original token count before any compression.</summary>
    public int OriginalTokens { get; init; }
}
