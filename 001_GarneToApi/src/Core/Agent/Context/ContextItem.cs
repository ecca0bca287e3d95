/*
 * An init-only record for one piece of context: its text, estimated token count, importance score,
 * required flag and string metadata.
 */
using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent.Context;

public sealed record ContextItem
{
    public string Id { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    public int EstimatedTokens { get; init; }

    /// <summary>
    /// Defaults to 1 when not set; nothing here checks its range.
    /// </summary>
    public double ImportanceScore { get; init; } = 1;

    public bool IsRequired { get; init; }

    /// <summary>
    /// Copies made with a with-expression share this same dictionary instance.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new();
}
