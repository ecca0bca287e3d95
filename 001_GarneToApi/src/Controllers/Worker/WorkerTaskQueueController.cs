/*
 * HTTP endpoints for a per-conversation task queue under worker/v1/conversations/queue. Every
 * action first resolves a queue key from sessionId and workspaceRoot, answering 400 when sessionId
 * is blank. After that, each call goes to the queue, and a false result from Move, Finish or
 * AcknowledgeCompletion becomes 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Interjection;

namespace GarneTo.Api.Controllers.Worker;

[ApiController, WorkerModeOnly, Authorize(Policy = "agent-access"), Route("worker/v1/conversations/queue")]
public sealed class WorkerTaskQueueController(IConversationTaskQueue queue, ISessionContextKeyResolver sessionContextKeys) : ControllerBase
{
    [HttpGet]
    public IActionResult List([FromQuery] string? sessionId, [FromQuery] string? workspaceRoot)
    {
        var key = Key(sessionId, workspaceRoot);
        // A blank sessionId is rejected before the queue is touched; workspaceRoot may be null and
        // is still passed to the resolver.
        return key == null ? BadRequest("sessionId is required.") : Ok(queue.List(key));
    }
    [HttpPost]
    public IActionResult Add([FromBody] TaskQueueAddRequest request)
    {
        var key = Key(request.SessionId, request.WorkspaceRoot);
        if (key == null) return BadRequest("sessionId is required.");
        // The key is validated before the text, so a request missing both reports the sessionId
        // error.
        return string.IsNullOrWhiteSpace(request.Text) ? BadRequest("text is required.") : Ok(queue.Add(key, request.Text, request.Placement));
    }
    [HttpPost("next")]
    public IActionResult Next([FromBody] TaskQueueRequest request)
    {
        var key = Key(request.SessionId, request.WorkspaceRoot);
        if (key == null) return BadRequest("sessionId is required.");
        // StartNext yields null when nothing can start, which becomes 204 No Content rather than
        // an error.
        var task = queue.StartNext(key);
        return task == null ? NoContent() : Ok(task);
    }
    [HttpPost("{id}/move")]
    public IActionResult Move(string id, [FromBody] TaskQueueMoveRequest request)
    {
        var key = Key(request.SessionId, request.WorkspaceRoot);
        if (key == null) return BadRequest("sessionId is required.");
        // On success the whole updated queue is returned so the client can redraw the order in one
        // response.
        return queue.Move(key, id, request.Placement) ? Ok(queue.List(key)) : NotFound();
    }
    [HttpPost("{id}/finish")]
    public IActionResult Finish(string id, [FromBody] TaskQueueFinishRequest request)
    {
        var key = Key(request.SessionId, request.WorkspaceRoot);
        if (key == null) return BadRequest("sessionId is required.");
        // The state is checked against the final states before the queue is asked to finish
        // anything.
        if (!QueuedTaskStates.IsFinal(request.State)) return BadRequest("state must be done, failed or cancelled.");
        return queue.Finish(key, id, request.State) ? Ok(queue.List(key)) : NotFound();
    }
    [HttpPost("{id}/receipt")]
    public IActionResult Receipt(string id, [FromBody] TaskQueueReceiptRequest request)
    {
        var key = Key(request.SessionId, request.WorkspaceRoot);
        if (key == null) return BadRequest("sessionId is required.");
        // Only the three literal surface names are accepted; any other value, including different
        // casing, is a 400.
        if (request.Consumer is not ("cli" or "desktop" or "vscode")) return BadRequest("Unknown delivery surface.");
        return queue.AcknowledgeCompletion(key, id, request.Consumer) ? Ok() : NotFound();
    }
    /// <summary>
    /// Returns null for a blank sessionId, which every action treats as the 400 case.
    /// </summary>
    private string? Key(string? sessionId, string? workspaceRoot)
        => string.IsNullOrWhiteSpace(sessionId) ? null : sessionContextKeys.Resolve(sessionId, workspaceRoot);
}

/// <summary>
/// Unlike the other request records, session and workspace are declared nullable here.
/// </summary>
public sealed record TaskQueueReceiptRequest(string? SessionId, string? WorkspaceRoot, string Consumer);
