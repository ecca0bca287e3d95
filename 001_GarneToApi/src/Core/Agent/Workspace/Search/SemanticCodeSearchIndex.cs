namespace GarneTo.Api.Core.Agent.Workspace.Search;

/// <summary>
/// Provider-independent seam for a future embedding/vector store. It intentionally ships without
/// an OpenAI/Anthropic/Google dependency; callers that are not connected to an embedding service
/// can keep using the keyword index and ignore this implementation safely.
/// </summary>
public sealed class SemanticCodeSearchIndex : ICodeSearchIndex
{
    public void Build(
        string workspaceRoot,
        IReadOnlyList<string> filePaths,
        Symbols.SymbolGraph? symbolGraph = null,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Semantic code search is a provider-independent extension point and has not been configured with a vector store.");
    }

    public IReadOnlyList<CodeSearchResult> Search(string objective, int maxResults = 20)
    {
        throw new NotSupportedException("Semantic code search is a provider-independent extension point and has not been configured with a vector store.");
    }
}
