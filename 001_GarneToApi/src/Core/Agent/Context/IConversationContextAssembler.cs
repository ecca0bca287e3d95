/*
 * Builds conversation context for a key within a token budget; tool work is left out unless asked
 * for.
 */
namespace GarneTo.Api.Core.Agent.Context;

public interface IConversationContextAssembler
{
    AssembledConversationContext Assemble(
        string conversationKey,
        int tokenBudget,
        bool includeToolWork = false);
}
