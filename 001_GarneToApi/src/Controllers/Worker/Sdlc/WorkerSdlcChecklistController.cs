/*
 * Serves reading and signing a project stage's exit-criteria checklist, handing both to
 * SdlcProjectService once the workspace root is resolved. Both actions go through Run, which
 * checks SDLC availability, resolves the root from workspaceId and turns known exceptions into
 * HTTP errors. The signer comes from SdlcCloudAuthorizeAttribute.Actor, given the request context
 * and the optional By field.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>Sign (or withdraw) one exit-criteria checklist item.</summary>
public sealed record SdlcChecklistSignRequest(
    string ItemId, string Revision, bool Signed, string? By);

/// <summary>Checklist sign-off for a project's stage.</summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}/stages/{key}/checklist")]
[SdlcCloudAuthorize, SdlcPermission("criterion")]
public sealed class WorkerSdlcChecklistController : WorkerControllerSupport
{
    private readonly ITransitionalWorkerWorkspaceService _workspaces;
    private readonly SdlcProjectService _projects;
    private readonly ISdlcAccess _access;

    public WorkerSdlcChecklistController(
        ITransitionalWorkerWorkspaceService workspaces,
        SdlcProjectService projects,
        ISdlcAccess access)
    {
        _workspaces = workspaces; _projects = projects; _access = access;
    }

    [HttpGet, SdlcPermission("read")]
    public ActionResult Read(string workspaceId, string slug, string key)
        => Run(workspaceId, root => Ok(_projects.ReadChecklist(root, slug, key)));

    /// <summary>
    /// Signed set to false withdraws the item's sign-off; the Revision value goes to SignChecklist
    /// unchanged.
    /// </summary>
    [HttpPost]
    public ActionResult Sign(string workspaceId, string slug, string key,
        [FromBody] SdlcChecklistSignRequest request)
        => Run(workspaceId, root => Ok(_projects.SignChecklist(root, slug, key,
            request.ItemId, request.Revision, request.Signed,
            SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.By))));

    private ActionResult Run(string workspaceId, Func<string, ActionResult> action)
    {
        // Availability is checked before the workspace is resolved, so an account without SDLC
        // access gets 403 even when workspaceId would fail.
        if (!_access.IsAvailable())
            return StatusCode(StatusCodes.Status403Forbidden, new ApiError("sdlc_not_available",
                "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
        // Only these three exception types are mapped; any other exception escapes Run unchanged.
        try { return action(_workspaces.RequireRoot(workspaceId)); }
        catch (WorkerEndpointException error) { return Error(error); }
        catch (SdlcProjectNotFoundException error)
        {
            return NotFound(new ApiError("sdlc_project_not_found", error.Message, HttpContext.TraceIdentifier));
        }
        catch (SdlcProjectException error)
        {
            // SdlcProjectException cases that reach this handler are reported as rule violations,
            // with 409 Conflict and the exception's own message.
            return Conflict(new ApiError("sdlc_rule", error.Message, HttpContext.TraceIdentifier));
        }
    }
}
