using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Offers a buffered and a streaming call over the same request type.
/// </summary>
public interface ILLMProvider
{
    Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default);

    /// <summary>The model every call is pinned to; "default" when each request or the adapter picks it.</summary>
    string GetModel() => "default";
}
