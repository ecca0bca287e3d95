using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Context;

public interface IConversationContextService
{
    /// <summary>
    /// The result is nullable, so callers must handle null for a session and workspace pair.
    /// </summary>
    Task<ConversationContextStatus?> GetStatusAsync(
        string sessionId,
        string? workspaceRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// forceCompaction defaults to false. Setting it asks for compaction even when it would not
    /// otherwise be needed.
    /// </summary>
    Task<ConversationContextUpdateResult?> RecordAndCompactIfNeededAsync(
        string sessionId,
        string? workspaceRoot,
        bool forceCompaction = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts a continuation of the session's conversation. newSessionId may be supplied or left
    /// null.
    /// </summary>
    Task<ConversationRolloverResult?> RolloverAsync(
        string sessionId,
        string? workspaceRoot,
        string? newSessionId = null,
        CancellationToken cancellationToken = default);

    // Forget a session's stored conversation (destructive).
    Task<bool> DeleteAsync(
        string sessionId,
        string? workspaceRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes every stored conversation.
    /// </summary>
    Task<int> DeleteAllAsync(CancellationToken cancellationToken = default);
}
