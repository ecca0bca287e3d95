/*
 * Returns retrieved code chunks for a retrieval request, and IsConfigured reports the provider's
 * setup separately from searching.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IEmbeddingCodeSearchProvider
{
    bool IsConfigured { get; }

    IReadOnlyList<CodebaseRetrievedChunk> Search(CodebaseRetrievalRequest request);
}
