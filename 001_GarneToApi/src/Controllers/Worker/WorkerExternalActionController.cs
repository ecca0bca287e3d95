using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent.Approval;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Worker-facing endpoints of the external actions approval flow:
/// submitting an action, deciding on a pending one, and releasing the
/// conversation's approval surface.
/// </summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/approval/actions")]
public sealed class WorkerExternalActionController : WorkerControllerSupport
{
    private readonly ExternalActionApprovalService externalActions;
    private readonly ActionDecisionCoordinator decisions;
    private readonly ITransitionalWorkerWorkspaceService workspaces;

    public WorkerExternalActionController(
        ExternalActionApprovalService actions,
        ActionDecisionCoordinator decisions,
        ITransitionalWorkerWorkspaceService workspaces)
    {
        this.externalActions = actions;
        this.decisions = decisions;
        this.workspaces = workspaces;
    }

    /// <summary>
    /// Submit an external action for the current workspace. A pending
    /// result is answered with 202 Accepted, any other result with 200;
    /// an invalid request yields a 400 validation error.
    /// </summary>
    [HttpPost]
    public ActionResult<ExternalActionApprovalResult> Create(
        [FromBody] ExternalActionApprovalRequest request)
    {
        try
        {
            // With no current workspace the action is still created, with an empty root rather
            // than a null one.
            string workspaceRoot = workspaces.GetCurrent()?.WorkspaceRoot ?? string.Empty;
            ExternalActionApprovalResult result = externalActions.Create(request, workspaceRoot);
            // A result still pending means the user has not decided yet, so 202 tells the worker
            // to wait for a decision instead of treating the action as done.
            return result.Pending ? Accepted(result) : Ok(result);
        }
        catch (ArgumentException ex)
        {
            return Error(new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "invalid_action_request",
                ex.Message));
        }
    }

    /// <summary>
    /// Apply a user decision on a pending external action. 409 when the
    /// decision conflicts with the action's state; 400 for an invalid
    /// request.
    /// </summary>
    [HttpPost("{actionId}/decision")]
    public ActionResult<ExternalActionDecisionResult> Decide(
        string actionId,
        [FromBody] ExternalActionDecisionRequest request)
    {
        try
        {
            // The coordinator is handed in so the service can route the decision; the route id
            // passes through RouteId before lookup.
            return Ok(externalActions.Decide(RouteId(actionId), request, decisions));
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Releases the external-action surface of a conversation.
    /// </summary>
    [HttpPost("surface/release")]
    public IActionResult Release([FromBody] ExternalActionSurfaceReleaseRequest request)
    {
        // No check on ConversationId here, so an empty or unknown id reaches the service as is;
        // the reply is always 204.
        externalActions.ReleaseConversation(request.ConversationId);
        return NoContent();
    }
}

/// <summary>
/// Body of the request that releases a conversation's external-action surface.
/// </summary>
public sealed record ExternalActionSurfaceReleaseRequest(string ConversationId);
