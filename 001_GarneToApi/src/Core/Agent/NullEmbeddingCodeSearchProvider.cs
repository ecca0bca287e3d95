/*
 * An embedding search provider that does nothing: it reports itself unconfigured and returns no
 * chunks for any request.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class NullEmbeddingCodeSearchProvider : IEmbeddingCodeSearchProvider
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static readonly NullEmbeddingCodeSearchProvider Instance = new();

    private NullEmbeddingCodeSearchProvider()
    {
    }

    public bool IsConfigured => false;

    public IReadOnlyList<CodebaseRetrievedChunk> Search(CodebaseRetrievalRequest request) => [];
}
