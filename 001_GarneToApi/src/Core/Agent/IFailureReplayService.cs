/*
 * Captures a request and its response into a replay bundle, looks bundles up by id, lists bundle
 * summaries, replays a bundle asynchronously and exports bundles.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IFailureReplayService
{
    bool IsEnabled { get; }

    /// <summary>
    /// Only request and response are required; force defaults to false.
    /// </summary>
    FailureReplayBundle Capture(
        AgentRequest request,
        AgentResponse response,
        string? taskId = null,
        string? taskType = null,
        string? failureReason = null,
        bool force = false);

    /// <summary>
    /// The return is nullable, so callers must handle an id that yields no bundle.
    /// </summary>
    FailureReplayBundle? GetBundle(string bundleId);

    IReadOnlyList<FailureReplayBundleSummary> ListBundles(string? sessionId = null);

    Task<FailureReplayRunResponse> ReplayAsync(
        FailureReplayRunRequest request,
        CancellationToken cancellationToken = default);

    FailureReplayExportResponse Export(FailureReplayExportRequest request);
}
