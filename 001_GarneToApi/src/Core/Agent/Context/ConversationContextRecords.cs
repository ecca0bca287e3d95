using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Prompt history for one conversation: pinned items and the latest summary first, then the newest
/// entries that fit; LastEntryId is the last log entry read.
/// </summary>
public sealed record AssembledConversationContext(
    IReadOnlyList<AgentConversationMessage> Messages,
    string? Summary,
    IReadOnlyList<string> PinnedItems,
    long LastEntryId);

/// <summary>The entries to summarize, and the summary they extend (null the first time).</summary>
public sealed record ConversationSummaryRequest(
    string ConversationKey,
    ConversationEntry? PreviousSummary,
    IReadOnlyList<ConversationEntry> Entries);

/// <summary>
/// Not compacted with no failure reason means there was nothing to compact; a failure reason means
/// compaction was tried and failed.
/// </summary>
public sealed record ConversationCompactionResult(
    bool Compacted,
    string? FailureReason = null,
    long CoveredThroughEntryId = 0);

/// <summary>The conversation a rollover started, and the memory it carried forward.</summary>
public sealed class ConversationRolloverResult
{
    public string SourceConversationId { get; init; } = string.Empty;
    public string NewSessionId { get; init; } = string.Empty;
    public string NewConversationId { get; init; } = string.Empty;
    public string HandoffMemoryId { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public ConversationContextStatus? ContextStatus { get; init; }
}
