using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Keeps this instance's scaffold template catalog in step with the server-owned packages.
///
/// Once the refresh window has passed, the next request re-reads the catalog and reconciles
/// every package against it: adds what is new, re-downloads what the server's packageVersion
/// says changed, and removes what the server no longer lists. The in-flight request always
/// sees the local catalog as it was before the sync began.
///
/// <see cref="EnsureAvailableAsync"/> exists for scaffolding: if the download task has already
/// finished the disk is re-read so a newly synced template is picked up immediately; if it is
/// still running the caller proceeds with the local catalog and does not block.
///
/// A failed refresh never blocks scaffolding — the local catalog stays usable.
/// </summary>
public interface IScaffoldTemplateRemoteSync
{
    /// <summary>
    /// Reconciles the local catalog against the server once the refresh window passes; a failure
    /// leaves the local catalog usable.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// If the background download task has completed, re-reads the disk so a newly synced
    /// template is visible to the current scaffolding request without waiting for the next
    /// startup sync. Does nothing if synchronization is still running.
    /// </summary>
    Task EnsureAvailableAsync(string templateId, CancellationToken cancellationToken = default);
}
