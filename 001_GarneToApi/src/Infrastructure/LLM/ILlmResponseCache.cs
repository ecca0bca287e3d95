/*
 * Caches provider responses per provider id and request; TryGet follows the out-parameter pattern
 * and Store adds an entry.
 */
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public interface ILlmResponseCache
{
    bool TryGet(string providerId, LlmExecutionRequest request, out LlmProviderResponse response);

    void Store(string providerId, LlmExecutionRequest request, LlmProviderResponse response);
}
