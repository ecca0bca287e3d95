/*
 * Sets and gets Byok keys per provider id and selects a current provider.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public interface IByokCredentialAccessor
{
    string CurrentProviderId { get; }

    void Select(string providerId);

    void Set(string providerId, string apiKey);

    string Get(string providerId);
}
