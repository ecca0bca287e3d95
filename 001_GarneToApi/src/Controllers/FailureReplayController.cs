/*
 * Serves failure replay bundles over HTTP: clients list bundle summaries, fetch one bundle by id,
 * rerun a replay, or export. Every call is delegated to the single injected replay service.
 * GetBundle reports absence as 404, while the replay and export actions report any thrown
 * exception as 400 with its message. Listing has no error handling of its own.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Controllers;

[ApiController]
[Route("api/agent/replay")]
public sealed class FailureReplayController : ControllerBase
{
    private readonly IFailureReplayService _failureReplayService;

    public FailureReplayController(IFailureReplayService failureReplayService)
    {
        _failureReplayService = failureReplayService;
    }

    [HttpGet("bundles")]
    [ProducesResponseType(typeof(IReadOnlyList<FailureReplayBundleSummary>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<FailureReplayBundleSummary>> ListBundles([FromQuery] string? sessionId = null)
    {
        // A missing sessionId query value arrives as null and is handed on unchanged, and the
        // result is returned as 200 even when the list is empty.
        return Ok(_failureReplayService.ListBundles(sessionId));
    }

    [HttpGet("bundles/{bundleId}")]
    [ProducesResponseType(typeof(FailureReplayBundle), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<FailureReplayBundle> GetBundle([FromRoute] string bundleId)
    {
        var bundle = _failureReplayService.GetBundle(bundleId);
        // A null from the service is the only not-found signal, and the fixed message does not
        // echo the requested bundleId.
        if (bundle is null)
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Replay bundle not found.",
                Diff = null,
            });
        }

        return Ok(bundle);
    }

    [HttpPost("run")]
    [ProducesResponseType(typeof(FailureReplayRunResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<FailureReplayRunResponse>> Replay([FromBody] FailureReplayRunRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Replay is the only async action here and passes on the request's cancellation token;
            // Export below runs synchronously.
            var response = await _failureReplayService.ReplayAsync(request, cancellationToken);
            return Ok(response);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }

    [HttpPost("export")]
    [ProducesResponseType(typeof(FailureReplayExportResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<FailureReplayExportResponse> Export([FromBody] FailureReplayExportRequest request)
    {
        try
        {
            var response = _failureReplayService.Export(request);
            return Ok(response);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }
}
