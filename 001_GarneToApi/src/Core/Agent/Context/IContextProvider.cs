/*
 * Supplies one category's context items and a token estimate, and can try to compress them toward
 * a target.
 */
namespace GarneTo.Api.Core.Agent.Context;

public interface IContextProvider
{
    ContextCategory Category { get; }

    string ProviderName { get; }

    int GetEstimatedTokens();

    IReadOnlyList<ContextItem> GetItems();

    bool TryCompress(int targetTokens, out IReadOnlyList<ContextItem> compressed);
}
