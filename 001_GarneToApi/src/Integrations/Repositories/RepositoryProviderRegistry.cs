/*
 * Chooses which registered repository provider serves a repository's metadata.
 */
namespace GarneTo.Api.Integrations.Repositories;

public sealed class RepositoryProviderRegistry
{
    private readonly IReadOnlyList<IRepositoryProvider> _providers;

    public RepositoryProviderRegistry(IEnumerable<IRepositoryProvider> providers)
    {
        _providers = providers.ToArray();
    }

    public IRepositoryProvider Resolve(RepositoryMetadata metadata)
    {
        // The first provider that accepts the metadata wins, so registration order settles
        // overlaps; no match throws.
        return _providers.FirstOrDefault(provider => provider.CanHandle(metadata))
            ?? throw new InvalidOperationException($"No repository provider is registered for '{metadata.Provider}'.");
    }
}
