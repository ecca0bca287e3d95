/*
 * Asynchronously produces a text summary from a conversation summary request.
 */
namespace GarneTo.Api.Core.Agent.Context;

public interface IConversationSummarizer
{
    Task<string> SummarizeAsync(
        ConversationSummaryRequest request,
        CancellationToken cancellationToken = default);
}
