/*
 * Supplies the conversation token budget from configured options. Both methods ignore mode and
 * task type and read the same MaxConversationTokens value. One returns that value, and the other
 * formats it with thousands separators for display.
 */
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Context;

public sealed class ConversationBudgetResolver : IConversationBudgetResolver
{
    private readonly ConversationBudgetOptions _options;

    public ConversationBudgetResolver(IOptions<ConversationBudgetOptions> options)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public int Resolve(string? mode, TaskType taskType)
    {
        return _options.MaxConversationTokens;
    }

    public string DescribeConversationBudget(string? mode, TaskType taskType)
    {
        int tokens = _options.MaxConversationTokens;
        return $"Conversation Budget ({tokens:N0} tokens)";
    }
}
