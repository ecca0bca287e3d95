/*
 * HTTP endpoints under worker/v1/tasks that hand each call to the task service and turn its
 * results into responses. Most actions catch WorkerEndpointException and pass it to the base
 * class's Error. Where the service returns a record, the record is copied with CorrelationId set
 * to the request's trace identifier. The action-decision coordinator and surface-lease registry
 * are optional, so those two endpoints degrade rather than fail when they are absent. The events
 * endpoint streams newline-delimited JSON with periodic heartbeats.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Reporting;
using GarneTo.Contracts.Worker;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Controllers.Worker;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/tasks")]
public sealed class WorkerTaskController : WorkerControllerSupport
{
    private readonly ITransitionalWorkerTaskService _tasks;
    private readonly IWorkerCloudAccessTokenStore _tokenStore;
    /// <summary>
    /// Optional; when null, DecideAction answers 503 instead of submitting anything.
    /// </summary>
    private readonly ActionDecisionCoordinator? _actionDecisions;
    /// <summary>
    /// Optional; when null, ReleaseSurface does nothing but still answers 204.
    /// </summary>
    private readonly SurfaceLeaseRegistry? _surfaceLeases;

    public WorkerTaskController(
        ITransitionalWorkerTaskService tasks,
        IWorkerCloudAccessTokenStore tokenStore,
        ActionDecisionCoordinator? actionDecisions = null,
        SurfaceLeaseRegistry? surfaceLeases = null)
    {
        _tasks = tasks;
        _tokenStore = tokenStore;
        _actionDecisions = actionDecisions;
        _surfaceLeases = surfaceLeases;
    }

    [HttpPost]
    public async Task<ActionResult<WorkerTaskResponse>> Create(
        WorkerTaskCreateRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            // An absent header gives an empty string here, so the whitespace check below covers
            // both a missing and a blank header.
            var authorization = Request.Headers.Authorization.ToString();
            // The caller's own Authorization header wins; only when it is empty does the stored
            // worker token take its place.
            var task = await _tasks.CreateAsync(
                request,
                string.IsNullOrWhiteSpace(authorization) ? _tokenStore.GetValidToken() : authorization,
                cancellationToken);
            // Creation answers 202 Accepted rather than 200; the with-expression stamps the trace
            // identifier on a copy of the returned record.
            return Accepted(task with { CorrelationId = HttpContext.TraceIdentifier });
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpGet]
    public ActionResult<WorkerTaskListResponse> List([FromQuery] string? conversationId = null)
    {
        try
        {
            // Unlike the single-task endpoints, the list result is returned without a correlation
            // id.
            return Ok(_tasks.List(conversationId));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpGet("{taskId}")]
    public ActionResult<WorkerTaskResponse> Get(string taskId)
    {
        try
        {
            return Ok(_tasks.Get(taskId) with { CorrelationId = HttpContext.TraceIdentifier });
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpGet("{taskId}/report-snapshot")]
    [ProducesResponseType(typeof(UserReportSnapshot), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult<UserReportSnapshot> GetReportSnapshot(string taskId)
    {
        // There is no try/catch here, so a missing task is signalled by null and mapped to a 404
        // with an error code and message.
        var snapshot = _tasks.GetReportSnapshot(taskId);
        return snapshot is null
            ? NotFound(new { error = "task_not_found", message = "Task not found." })
            : Ok(snapshot);
    }

    [HttpPost("{taskId}/interject")]
    public ActionResult<WorkerTaskResponse> Interject(string taskId, WorkerTaskInterjectionRequest request)
    {
        try
        {
            return Ok(_tasks.Interject(taskId, request) with { CorrelationId = HttpContext.TraceIdentifier });
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpPost("{taskId}/approve")]
    public ActionResult<WorkerTaskControlResponse> Approve(string taskId, WorkerTaskDecisionRequest request)
    {
        // Approve, Reject, Cancel and Rollback all share the Decision helper for exception mapping
        // and correlation stamping.
        return Decision(() => _tasks.Approve(taskId, request));
    }

    [HttpPost("{taskId}/reject")]
    public ActionResult<WorkerTaskControlResponse> Reject(string taskId, WorkerTaskDecisionRequest request)
    {
        return Decision(() => _tasks.Reject(taskId, request));
    }

    [HttpPost("{taskId}/cancel")]
    public ActionResult<WorkerTaskControlResponse> Cancel(string taskId, WorkerTaskControlRequest request)
    {
        return Decision(() => _tasks.Cancel(taskId, request));
    }

    [HttpPost("{taskId}/rollback")]
    public ActionResult<WorkerTaskControlResponse> Rollback(string taskId, WorkerTaskControlRequest request)
    {
        return Decision(() => _tasks.Rollback(taskId, request));
    }

    /// <summary>
    /// Resolves a per-action prompt the agent loop is waiting on. A decision
    /// for an action that is not waiting here is <c>409 Conflict</c>.
    /// </summary>
    [HttpPost("{taskId}/actions/{actionId}/decision")]
    public ActionResult<WorkerActionDecisionResponse> DecideAction(
        string taskId,
        string actionId,
        WorkerActionDecisionRequest request)
    {
        if (_actionDecisions is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }

        // Both route values pass through RouteId before submission, while the response below
        // echoes the raw actionId from the route.
        var outcome = _actionDecisions.Submit(
            RouteId(taskId),
            RouteId(actionId),
            request.Decision,
            request.Grant,
            request.Feedback,
            request.ExcludedPromotionIds);
        // NotWaiting is checked first so a decision for an action nobody is waiting on yields 409
        // even when it is also malformed.
        if (outcome.Status == ActionDecisionSubmissionStatus.NotWaiting)
        {
            return Conflict(new { error = outcome.Error });
        }
        // Any other outcome without a recorded decision is treated as a bad request, not only the
        // Invalid status.
        if (outcome.Status == ActionDecisionSubmissionStatus.Invalid || outcome.Decision is null)
        {
            return BadRequest(new { error = outcome.Error });
        }

        var recorded = outcome.Decision;
        // The response reports what was actually recorded, including its source as the enum's
        // name, not what the request asked for.
        return Ok(new WorkerActionDecisionResponse(
            actionId,
            recorded.Approved,
            recorded.Source.ToString(),
            recorded.Feedback));
    }

    [HttpPost("{taskId}/surface/release")]
    public IActionResult ReleaseSurface(string taskId)
    {
        _surfaceLeases?.Release(taskId);
        return NoContent();
    }

    [HttpGet("{taskId}/events")]
    public async Task<IActionResult> Events(
        string taskId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Content type and cache headers must be set before the first write, because headers
            // are sent once the body starts.
            Response.ContentType = "application/x-ndjson";
            Response.Headers.CacheControl = "no-cache";

            // Heartbeat lines keep proxies and clients from timing the
            // connection out while a turn waits on a provider; consumers
            // skip the blank lines between newline-terminated task events.
            await EventStreamHeartbeat.PumpAsync(
                _tasks.StreamEvents(taskId, HttpContext.TraceIdentifier, cancellationToken),
                async item =>
                {
                    // Serialized with web defaults, so the stream's property names follow the same
                    // camelCase rules as other JSON bodies.
                    await Response.WriteAsync(JsonSerializer.Serialize(item, Json), cancellationToken);
                    await Response.WriteAsync("\n", cancellationToken);
                    // Flushing after each event makes it reach the client immediately instead of
                    // waiting in a buffer.
                    await Response.Body.FlushAsync(cancellationToken);
                },
                async () =>
                {
                    // A heartbeat is a bare newline, which readers skip because every real event
                    // is terminated by its own newline.
                    await Response.WriteAsync("\n", cancellationToken);
                    await Response.Body.FlushAsync(cancellationToken);
                },
                EventStreamHeartbeat.DefaultInterval,
                cancellationToken);
            // The body has already been written directly, so no further result content is
            // produced.
            return new EmptyResult();
        }
        catch (WorkerEndpointException exception) when (!Response.HasStarted)
        {
            // Reached only before any bytes are written; once streaming has started the filter
            // lets the exception propagate, since the status code can no longer change.
            return Error(exception);
        }
    }

    /// <summary>
    /// Runs the service call, stamps the trace identifier on its result, and maps
    /// WorkerEndpointException through Error.
    /// </summary>
    private ActionResult<WorkerTaskControlResponse> Decision(Func<WorkerTaskControlResponse> action)
    {
        try
        {
            return Ok(action() with { CorrelationId = HttpContext.TraceIdentifier });
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    /// <summary>
    /// Shared, immutable options for event serialization, created once for all requests.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
