/*
 * Code search index: Build indexes the listed files under a workspace root, optionally with a
 * symbol graph and cancellation, and Search queries by objective with maxResults defaulting to 20.
 */
using GarneTo.Api.Core.Agent.Workspace.Symbols;

namespace GarneTo.Api.Core.Agent.Workspace.Search;

public interface ICodeSearchIndex
{
    IReadOnlyList<CodeSearchResult> Search(string objective, int maxResults = 20);

    void Build(
        string workspaceRoot,
        IReadOnlyList<string> filePaths,
        SymbolGraph? symbolGraph = null,
        CancellationToken cancellationToken = default);
}
