/*
 * Stores Byok keys by provider id, lists the known ids, and tracks an active provider set through
 * makeActive or Select.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public interface IWorkerByokCredentialStore
{
    IReadOnlyList<string> ProviderIds { get; }

    string ActiveProviderId { get; }

    void Set(string providerId, string apiKey, bool makeActive);

    string Get(string providerId);

    void Select(string providerId);
}
