/*
 * Exposes bug tracking for a project: list, metrics, create, edit, fix start, fix commit and
 * verification. Every action goes through Run, which checks account access, resolves the workspace
 * root and maps exceptions to 403, 404 or 409 responses. Marking a bug fixed commits through a
 * background job in the shared SdlcStageJobs registry, so it competes with stage approvals for the
 * workspace.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker.Sdlc;
/// <summary>
/// Body for Verify; StageKey is passed on to VerifyBug as is.
/// </summary>
public sealed record SdlcVerifyBugRequest(string StageKey);
/// <summary>
/// Write actions use the class-level work permission, while List and Metrics declare read.
/// </summary>
[ApiController, WorkerModeOnly, Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}/bugs"), SdlcCloudAuthorize, SdlcPermission("work")]
public sealed class WorkerSdlcBugsController : WorkerControllerSupport
{
    private ITransitionalWorkerWorkspaceService Workspaces { get; }
    private SdlcProjectService Projects { get; }
    private ISdlcAccess Access { get; }
    private ITransitionalWorkerTaskService Tasks { get; }
    public WorkerSdlcBugsController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access, ITransitionalWorkerTaskService tasks) { Workspaces = workspaces; Projects = projects; Access = access; this.Tasks = tasks; }
    [HttpGet, SdlcPermission("read")] public ActionResult List(string workspaceId, string slug) => Run(workspaceId, root => Ok(Projects.ListBugs(root, slug)));
    [HttpGet("metrics"), SdlcPermission("read")] public ActionResult Metrics(string workspaceId, string slug) => Run(workspaceId, root => Ok(Projects.BugMetrics(root, slug)));
    [HttpPost] public ActionResult Create(string workspaceId, string slug, SdlcBugDraft request) => Run(workspaceId, root => Ok(Projects.CreateBug(root, slug, request)));
    [HttpPut("{id}")] public ActionResult Edit(string workspaceId, string slug, string id, SdlcBugDraft request) => Run(workspaceId, root => Ok(Projects.EditBug(root, slug, id, request)));
    [HttpPost("{id}/fix-started")] public ActionResult StartFix(string workspaceId, string slug, string id) => Run(workspaceId, root => Ok(Projects.StartBugFix(root, slug, id)));
    /// <summary>
    /// Returns 202 with a job snapshot. Refusals to start the job surface as 409 through Run.
    /// </summary>
    [HttpPost("{id}/fixed")] public ActionResult Fixed(string workspaceId, string slug, string id, SdlcItemTaskRequest request, [FromServices] SdlcGit git, [FromServices] SdlcStageJobs jobs) => Run(workspaceId, root =>
    {
        // Any active task in the workspace blocks the commit. The same check runs again inside
        // the job because a task may start in between.
        if (Tasks.List(null).Tasks.Any(b => b.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(b.Status))) throw new SdlcProjectException("Wait for the active task before committing the fix.");
        // The task is fetched before the job starts and read again inside the job, so the commit
        // uses its state at commit time.
        var task = Tasks.Get(request.TaskId); return Accepted(jobs.Start(workspaceId, slug, (_, ct) =>
        {
            // A failure of this repeated check becomes the job's Error, because by then the
            // request has already returned.
            if (Tasks.List(null).Tasks.Any(b => b.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(b.Status))) throw new SdlcProjectException("Wait for the active task before committing the fix.");
            // The progress callback is ignored, so the job stays at 0 percent until it finishes at
            // 100 or fails.
            return Projects.CommitBugFixAsync(root, slug, id, workspaceId, Tasks.Get(request.TaskId), git, ct);
        }));
    });
    [HttpPost("{id}/verify")] public ActionResult Verify(string workspaceId, string slug, string id, SdlcVerifyBugRequest request) => Run(workspaceId, root => Ok(Projects.VerifyBug(root, slug, id, request.StageKey)));
    /// <summary>
    /// Exceptions are caught only while the action runs synchronously. Failures inside a started
    /// job are reported through its snapshot instead.
    /// </summary>
    private ActionResult Run(string workspaceId, Func<string, ActionResult> action) { if (!Access.IsAvailable()) return StatusCode(403, new GarneTo.Contracts.Common.ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier)); try { return action(Workspaces.RequireRoot(workspaceId)); } catch (WorkerEndpointException ex) { return Error(ex); } catch (SdlcProjectNotFoundException ex) { return NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_project_not_found", ex.Message, HttpContext.TraceIdentifier)); } catch (SdlcProjectException ex) { return Conflict(new GarneTo.Contracts.Common.ApiError("sdlc_rule", ex.Message, HttpContext.TraceIdentifier)); } }
}
