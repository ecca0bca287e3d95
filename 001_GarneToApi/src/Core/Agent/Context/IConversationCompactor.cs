/*
 * Compacts the stored conversation for a key asynchronously, returning a compaction result.
 */
namespace GarneTo.Api.Core.Agent.Context;

public interface IConversationCompactor
{
    Task<ConversationCompactionResult> CompactAsync(
        string conversationKey,
        CancellationToken cancellationToken = default);
}
