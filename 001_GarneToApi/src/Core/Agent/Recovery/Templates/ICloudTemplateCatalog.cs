namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Reads the cloud scaffold catalog from local state, and knows how to fetch the ZIPs it lists.</summary>
public interface ICloudTemplateCatalog
{
    /// <summary>Reads the catalog from disk without touching the network — fast enough to call per request.</summary>
    Task<IReadOnlyList<CloudScaffoldPackage>> GetAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes the package's archive available on disk, downloading it if the catalog advertises
    /// one that is not already present. Returns whether the archive is available afterwards.
    /// </summary>
    Task<bool> EnsureLocalAsync(string id, CancellationToken cancellationToken = default);
}
