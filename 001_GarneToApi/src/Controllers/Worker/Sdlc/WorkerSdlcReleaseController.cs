/*
 * Worker endpoints for an SDLC project's release stage: reading release setup and status, saving
 * setup, and starting background refresh and promotion jobs. Every action goes through Run, which
 * checks account availability, resolves the workspace root and turns SDLC exceptions into HTTP
 * error responses. Refresh and Promote do their checks synchronously, through Repository and the
 * project rules, so a rejected request fails before any job is queued. The queued job calls the
 * release provider, writes the result as a file in the project, and returns the updated project.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>
/// These attributes apply to every action; the two GET actions also carry a read permission
/// attribute.
/// </summary>
[ApiController, Authorize(Policy = "agent-access"), SdlcCloudAuthorize, SdlcPermission("work"), WorkerModeOnly, Route("worker/v1/sdlc/projects/{slug}/release")]
public sealed class WorkerSdlcReleaseController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access, SdlcReleaseProvider provider, SdlcStageJobs jobs) : WorkerControllerSupport
{
    [HttpGet("environments"), SdlcPermission("read")]
    public ActionResult Environments(string workspaceId, string slug) => Run(workspaceId, root => Ok(new { setup=projects.ReleaseSetup(root, slug), snapshot=projects.ReleaseSnapshot(root, slug) }));
    [HttpGet("history"), SdlcPermission("read")]
    public ActionResult History(string workspaceId, string slug) => Run(workspaceId, root => Ok(projects.ReleaseSnapshot(root, slug)));
    [HttpPost("setup")]
    public ActionResult Setup(string workspaceId, string slug, SdlcReleaseSetup request) => Run(workspaceId, root => Ok(projects.ConfigureRelease(root, slug, request)));
    [HttpPost("refresh")]
    public ActionResult Refresh(string workspaceId, string slug) => Run(workspaceId, root => { var repo = Repository(root, slug); var setup = projects.ReleaseSetup(root, slug) ?? throw new SdlcProjectException("Configure the release first."); return Accepted(jobs.Start(workspaceId, slug, async(progress,token)=>{var snap=await provider.RefreshAsync(root,repo.RemoteUrl,repo.WorkingBranch,setup,token);projects.SaveReleaseFile(root,slug,"release-status.json",snap);progress(100);return projects.Get(root,slug);})); });
    [HttpPost("promote")]
    public ActionResult Promote(string workspaceId, string slug, SdlcPromoteRequest request) => Run(workspaceId, root =>
    {
        var repo = Repository(root, slug); var project = projects.Get(root, slug).Project;
        var release = project.Stages.First(s => s.Kind == SdlcStageKind.Release);
        if (release.Status is not (SdlcStageStatus.InProgress or SdlcStageStatus.InReview)) throw new SdlcProjectException("Start the Release stage before promoting.");
        var setup = projects.ReleaseSetup(root, slug);
        // The requested environment must match a configured environment name exactly, using
        // ordinal string equality.
        if (setup is null || !setup.Environments.Any(env => env.Name == request.Environment)) throw new SdlcProjectException("Configure this environment before promoting.");
        if (!projects.NoHighBugs(root, slug)) throw new SdlcProjectException("Triage and verify all critical/high bugs before promoting.");
        // Only the exact name "production" triggers this UAT gate: with a UAT stage still
        // InReview, a production request is rejected while a staging request passes; a project
        // without a UAT stage is never blocked here.
        if (request.Environment == "production" && project.Stages.Any(s => s.Kind == SdlcStageKind.Uat && s.Status != SdlcStageStatus.Approved)) throw new SdlcProjectException("Approve UAT before requesting production promotion.");
        // The version is checked here, before the job is queued.
        SdlcReleaseProvider.ValidateVersion(request.Version);
        // The provider's receipt is stored as promotion-request.json; unlike Refresh, this job
        // reports no progress.
        return Accepted(jobs.Start(workspaceId, slug, async(_,token)=>{var receipt=await provider.PromoteAsync(root,repo.RemoteUrl,repo.WorkingBranch,request.Environment,request.Version,token);projects.SaveReleaseFile(root,slug,"promotion-request.json",receipt);return projects.Get(root,slug);}));
    });

    /// <summary>
    /// Resolves the project's repository: an unknown slug becomes 404 through Run, and a project
    /// without a repository or working branch becomes 409.
    /// </summary>
    SdlcRepository Repository(string root,string slug) { var project=projects.Get(root,slug)?.Project ?? throw new SdlcProjectNotFoundException(slug); projects.ReleaseSetup(root,slug); var repo=project.Repository ?? throw new SdlcProjectException("Connect a repository and working branch first."); if(repo.WorkingBranch is null) throw new SdlcProjectException("Connect a repository and working branch first."); SdlcReleaseProvider.Repository(repo.RemoteUrl); return repo; }
    ActionResult Run(string workspaceId, Func<string,ActionResult> action)
    {
        // Availability is checked before the workspace is resolved, so an unavailable account gets
        // 403 even for an unknown workspace.
        if (!access.IsAvailable()) return StatusCode(403,new GarneTo.Contracts.Common.ApiError("sdlc_not_available","SDLC projects are not available on this account.",HttpContext.TraceIdentifier));
        // Not-found exceptions become 404 and rule exceptions become 409 with their message;
        // endpoint errors go through the shared Error helper.
        try { return action(workspaces.RequireRoot(workspaceId)); }
        catch(WorkerEndpointException ex){return Error(ex);}catch(SdlcProjectNotFoundException ex){return NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_project_not_found",ex.Message,HttpContext.TraceIdentifier));}catch(SdlcProjectException ex){return Conflict(new GarneTo.Contracts.Common.ApiError("sdlc_rule",ex.Message,HttpContext.TraceIdentifier));}
    }
}
