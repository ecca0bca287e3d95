/*
 * Worker endpoints for an SDLC project's report: reading it, regenerating it, and previewing a
 * single artifact file by path. Every action runs through Run, which returns 403 when SDLC is
 * unavailable, resolves the workspace root, and maps not-found and rule exceptions to 404 and 409.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

[ApiController, Authorize(Policy = "agent-access"), SdlcCloudAuthorize, SdlcPermission("read"), WorkerModeOnly, Route("worker/v1/sdlc/projects/{slug}/report")]
public sealed class WorkerSdlcReportController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access) : WorkerControllerSupport
{
	[HttpGet] public ActionResult Read(string workspaceId, string slug) => Run(workspaceId, root => Ok(projects.ReadReport(root, slug)));
	/// <summary>
	/// Regenerate is a POST yet needs only the class-level read permission, since no action here
	/// declares its own.
	/// </summary>
	[HttpPost] public ActionResult Regenerate(string workspaceId, string slug) => Run(workspaceId, root => Ok(projects.RegenerateReport(root, slug)));
	/// <summary>
	/// The path comes from the query string and is passed to ReadArtifactPreview as given.
	/// </summary>
	[HttpGet("file")] public ActionResult FileContent(string workspaceId, string slug, string path) => Run(workspaceId, root => Ok(projects.ReadArtifactPreview(root, slug, path)));
	ActionResult Run(string workspaceId, Func<string, ActionResult> action)
	{
		if (!access.IsAvailable()) return StatusCode(403, new GarneTo.Contracts.Common.ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
		try { return action(workspaces.RequireRoot(workspaceId)); }
		catch(WorkerEndpointException ex){return Error(ex);}catch(SdlcProjectNotFoundException ex){return NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_project_not_found",ex.Message,HttpContext.TraceIdentifier));}catch(SdlcProjectException ex){return Conflict(new GarneTo.Contracts.Common.ApiError("sdlc_rule",ex.Message,HttpContext.TraceIdentifier));}
	}
}
