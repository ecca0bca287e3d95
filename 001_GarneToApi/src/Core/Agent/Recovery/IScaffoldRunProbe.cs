using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Proves — or fails to prove — that a just-built app's checks pass, without
/// any model call, because the verdict has to exist before the model is ever
/// asked to look at it.
/// </summary>
public interface IScaffoldRunProbe
{
    /// <param name="onProgress">
    /// Receives a terminal line as a tool's output arrives and the probe's own
    /// milestones as they happen, so the run can show both as it works instead of
    /// after it returns. Null changes nothing.
    /// </param>
    /// <param name="contractEndpoints">
    /// The API endpoints the request contract names for this app. Every one is
    /// executed against the running backend along with the app's own test suite,
    /// so an endpoint the app reports but nothing calls fails the run rather than
    /// passing. Null or empty executes nothing extra.
    /// </param>
    Task<ScaffoldRunReport> ProbeAsync(
        string workspaceRoot,
        CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null,
        IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints = null);
}
