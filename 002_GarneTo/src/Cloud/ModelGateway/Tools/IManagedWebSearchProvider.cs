namespace GarneTo.Cloud.ModelGateway.Tools;

public interface IManagedWebSearchProvider
{
    /// <summary>Stable provider identity used when building canonical ModelGateway facts.</summary>
    string Name { get; }

    bool IsAvailable { get; }

    /// <summary>
    /// The signature allows a null result, so callers must handle it.
    /// </summary>
    Task<ManagedWebSearchResult?> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default);
}
