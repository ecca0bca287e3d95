/*
 * Serves a workspace's SDLC projects over HTTP: listing, creating and reading them, managing their
 * input files and links, reading artifacts, chat overlays and stage conversations, and moving
 * stages through start, submit, criterion checks, change requests and date or delivery changes.
 * Every action goes through Run, which checks account access, resolves the workspace id to a root
 * with the workspace service and passes that root to the action. Stage changes go through Change,
 * which hands a mutator to SdlcProjectService.Change and returns the updated view. User-breakable
 * rules come back as 409 and missing projects as 404.
 */
namespace GarneTo.Api.Controllers.Worker.Sdlc;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Worker;

/// <summary>
/// Body for RecordRun; TaskId is looked up in the task service before the completed run is
/// recorded.
/// </summary>
public sealed record SdlcRunRecord(string TaskId, string Status);
/// <summary>
/// Body for Archive; Archived is passed unchanged to SetArchived.
/// </summary>
public sealed record SdlcArchiveRequest(bool Archived);

/// <summary>A workspace's Projects — the desktop renders stages, criteria and
/// approvals from these, and criterion checks go through here so the stage
/// can't close around an unmet one.</summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects")]
[SdlcCloudAuthorize]
[SdlcPermission("plan")]
public sealed class WorkerSdlcController : WorkerControllerSupport
{
    private readonly ITransitionalWorkerWorkspaceService workspaces;
    private readonly SdlcProjectService projects;
    private readonly ISdlcAccess access;
    /// <summary>
    /// Optional; when no log is registered, StageConversation falls back to
    /// NullConversationLog.Instance so the endpoint still answers.
    /// </summary>
    private readonly IConversationLog? conversationLog;

    public WorkerSdlcController(
        ITransitionalWorkerWorkspaceService workspaces,
        SdlcProjectService projects,
        ISdlcAccess access,
        IConversationLog? conversationLog = null)
    {
        this.workspaces = workspaces;
        this.projects = projects;
        this.access = access;
        this.conversationLog = conversationLog;
    }

    [HttpGet("{slug}/stages/{key}/conversation")]
    [SdlcPermission("read")]
    public ActionResult StageConversation(string workspaceId, string slug, string key) => Run(workspaceId, root =>
    {
        var log = conversationLog ?? NullConversationLog.Instance;
        // The session id is resolved from a key built from slug and stage, e.g. slug "alpha" and
        // key "design" give "sdlc-alpha-design", resolved against the workspace root.
        var sessionId = new SessionContextKeyResolver().Resolve("sdlc-" + slug + "-" + key, root);
        log.IsProjectConversation(sessionId);
        // Restore and Mirror run before the read below, which then returns entries from id 0,
        // capped at 5000.
        ProjectConversationAudit.Restore(log, root, slug, key);
        ProjectConversationAudit.Mirror(log, sessionId, new ProjectConversationOwner(root, slug, key));
        return Ok(ConversationLogDisplayProjection.Read(log, sessionId, afterEntryId: 0, max: 5000));
    });

    [HttpGet]
    public ActionResult<IReadOnlyList<SdlcProjectView>> List([FromQuery] string workspaceId, bool includeArchived = false) =>
        Run(workspaceId, root => Ok(projects.List(root, includeArchived)));

    [HttpPut("{slug}/archive")]
    [SdlcPermission("plan")]
    [SdlcArchiveOperation]
    public ActionResult Archive(string workspaceId, string slug, SdlcArchiveRequest request, [FromServices] ITransitionalWorkerTaskService? tasks = null) =>
        Run(workspaceId, root =>
        {
            // The active-task check covers the whole workspace, not just this project, and runs
            // whether Archived is true or false; without a task service it is skipped.
            if (tasks is not null && tasks.List().Tasks.Any(task => task.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(task.Status)))
            {
                throw new SdlcProjectException("Wait or stop the active task before archiving the project.");
            }
            return Ok(projects.SetArchived(root, slug, request.Archived));
        });

    [HttpPost("{slug}/stages/{key}/work-ready")]
    [SdlcPermission("work")]
    public ActionResult WorkReady(string workspaceId, string slug, string key, [FromServices] ITransitionalWorkerTaskService tasks, [FromServices] SdlcStageJobs jobs) => Run(workspaceId, root =>
    {
        // No SDLC document is generated or replaced by this endpoint.
        var project = projects.Get(root, slug)?.Project;
        // A missing project gives a null stage here, so both cases end in the same "Stage not
        // found." rule error.
        var stage = project?.Stages.FirstOrDefault(s => s.Key == key);
        if (stage is null) throw new SdlcProjectException("Stage not found.");
        if (stage.Status is not SdlcStageStatus.InProgress)
            throw new SdlcProjectException("Start or reopen this stage before sending work.");
        // Either a running stage job or any active task in the workspace blocks new work, giving a
        // 409 through Run.
        if (jobs.IsBusy(workspaceId) || tasks.List().Tasks.Any(task => task.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(task.Status)))
            throw new SdlcProjectException("The workspace is already in use. Wait for its current task or stage operation.");
        // Nothing is changed; the response only confirms that the stage can take work now.
        return Ok(new { ready = true });
    });

    [HttpGet("{slug}/stages/{key}/brief")]
    [SdlcPermission("work")]
    public ActionResult StageBrief(string workspaceId, string slug, string key) => Run(workspaceId, root =>
    {
        var brief = projects.StageBrief(root, slug, key);
        // Only these four fields of the brief are sent to the client.
        return Ok(new { brief.Brief, brief.DesignDocuments, brief.DocumentWritten, brief.DesignProgress });
    });

    [HttpGet("{slug}/stages/{key}/chat-overlay")]
    [SdlcPermission("read")]
    public ActionResult GetChatOverlay([FromQuery] string workspaceId, string slug, string key) =>
        Run(workspaceId, root => Ok(projects.GetChatOverlay(root, slug, key)));

    [HttpGet("{slug}/inputs")]
    [SdlcPermission("read")]
    public ActionResult Inputs(string workspaceId, string slug) => Run(workspaceId, root => Ok(projects.ListInputs(root, slug)));

    [HttpPost("{slug}/inputs/base64")]
    [Consumes("application/json")]
    [RequestSizeLimit(36_000_000)]
    [SdlcPermission("work")]
    public ActionResult Upload(string workspaceId, string slug, SdlcInputUpload request) => Run(workspaceId, root =>
    {
        // The JSON path checks the encoded length: 35,000,000 base64 characters decode to about
        // 26,250,000 bytes, and the 36,000,000-byte request limit leaves room for the rest of the
        // JSON body.
        if (request.Base64.Length > 35_000_000) throw new SdlcProjectException("Input is too large.");
        byte[] bytes;
        // Malformed base64 becomes a 409 rule error instead of an unhandled FormatException.
        try { bytes = Convert.FromBase64String(request.Base64); }
        catch (FormatException) { throw new SdlcProjectException("Input is not valid base64."); }
        projects.AddInput(root, slug, request.Name, bytes);
        return Ok(projects.ListInputs(root, slug));
    });

    [HttpPost("{slug}/inputs")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(27_000_000)]
    [SdlcPermission("work")]
    public ActionResult UploadMultipart(string workspaceId, string slug, IFormFile file) => Run(workspaceId, root =>
    {
        // Multipart uploads are checked by their declared length against MaxInputBytes before
        // being read; the 27,000,000-byte request limit leaves room for the multipart framing.
        if (file.Length > SdlcProjectService.MaxInputBytes) throw new SdlcProjectException("Each input file must be 25 MB or smaller.");
        using var stream = file.OpenReadStream();
        using var memory = new MemoryStream();
        // The whole file is buffered in memory because AddInput takes a byte array.
        stream.CopyTo(memory);
        projects.AddInput(root, slug, file.FileName, memory.ToArray());
        return Ok(projects.ListInputs(root, slug));
    });

    [HttpDelete("{slug}/inputs/{name}")]
    [SdlcPermission("work")]
    public ActionResult DeleteInput(string workspaceId, string slug, string name) => Run(workspaceId, root =>
    {
        // Like the other input endpoints, this returns the updated input list so the client can
        // refresh in one call.
        projects.DeleteInput(root, slug, name);
        return Ok(projects.ListInputs(root, slug));
    });

    [HttpPost("{slug}/inputs/links")]
    [SdlcPermission("work")]
    public ActionResult AddLink(string workspaceId, string slug, SdlcInputLink request) => Run(workspaceId, root =>
    {
        projects.AddInputLink(root, slug, request.Url, request.Title);
        return Ok(projects.ListInputs(root, slug));
    });

    [HttpGet("{slug}/stages/{key}/artifact")]
    [SdlcPermission("read")]
    public ActionResult Artifact(string workspaceId, string slug, string key) =>
        Run(workspaceId, root => Ok(projects.ReadArtifact(root, slug, key)));

    [HttpPost("{slug}/stages/{key}/runs")]
    [SdlcPermission("work")]
    public ActionResult RecordRun(string workspaceId, string slug, string key, SdlcRunRecord request, [FromServices] ITransitionalWorkerTaskService tasks) =>
        Run(workspaceId, root =>
        {
            var task = tasks.Get(request.TaskId);
            // The workspace id is passed along with the task so the service can relate the run to
            // this workspace.
            return Ok(projects.RecordCompletedStageTask(root, slug, key, workspaceId, task));
        });

    [HttpPut("{slug}/stages/{key}/chat-overlay")]
    [SdlcPermission("work")]
    [RequestSizeLimit(8_000_000)]
    public ActionResult SaveChatOverlay([FromQuery] string workspaceId, string slug, string key, SdlcChatOverlayWrite request) =>
        Run(workspaceId, root => Ok(projects.SaveChatOverlay(root, slug, key, request)));

    [HttpPost]
    [SdlcPermission("create")]
    public ActionResult<SdlcProjectView> Create([FromQuery] string workspaceId, SdlcProjectRequest request) =>
        Run(workspaceId, root => StatusCode(StatusCodes.Status201Created, projects.Create(root, request)));

    [HttpGet("{slug}")]
    [SdlcPermission("read")]
    public ActionResult<SdlcProjectView> Get([FromQuery] string workspaceId, string slug) => Run(workspaceId, root =>
    {
        var view = projects.Get(root, slug);
        // A null view is answered here as 404 with the slug in the message, matching the error
        // code Run uses for SdlcProjectNotFoundException.
        return view is null
            ? NotFound(new GarneTo.Contracts.Common.ApiError(
                "sdlc_project_not_found", $"There is no project {slug} in this workspace.", HttpContext.TraceIdentifier))
            : Ok(view);
    });

    [HttpPost("{slug}/stages/{key}/start")]
    [SdlcPermission("work")]
    public ActionResult<SdlcProjectView> Start([FromQuery] string workspaceId, string slug, string key) =>
        Change(workspaceId, slug, (project, now) => SdlcStageFlow.Start(project, key, now));

    [HttpPost("{slug}/stages/{key}/submit")]
    [SdlcPermission("work")]
    public ActionResult<SdlcProjectView> Submit([FromQuery] string workspaceId, string slug, string key) =>
        Change(workspaceId, slug, (project, now) => SdlcStageFlow.SubmitForReview(project, key, now));

    [HttpPost("{slug}/stages/{key}/criteria/{criterionId}")]
    [SdlcPermission("criterion")]
    public ActionResult<SdlcProjectView> CheckCriterion([FromQuery] string workspaceId, string slug, string key, string criterionId, SdlcCriterionRequest request) =>
        Change(workspaceId, slug, (project, now) =>
            SdlcStageFlow.CheckCriterion(project, key, criterionId, request.Met, SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.By), request.Evidence, now));

    // Approval is human-only and is not exposed as an endpoint.
    [NonAction]
    public ActionResult<SdlcProjectView> Approve([FromQuery] string workspaceId, string slug, string key, SdlcApproveRequest request) =>
        Change(workspaceId, slug, (project, now) => SdlcStageFlow.Approve(project, key, request.Approver, now, request.OverrideReason));

    [HttpPost("{slug}/stages/{key}/request-changes")]
    [SdlcPermission("work")]
    public ActionResult<SdlcProjectView> RequestChanges([FromQuery] string workspaceId, string slug, string key, SdlcPersonRequest request) =>
        Change(workspaceId, slug, (project, now) =>
            SdlcStageFlow.RequestChanges(project, key, SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.By), now));

    /// <summary>
    /// With no method-level permission, this and ChangeDelivery are guarded only by the class-level
    /// plan permission.
    /// </summary>
    [HttpPut("{slug}/stages/{key}/planned-finish")]
    public ActionResult<SdlcProjectView> ChangePlannedFinish([FromQuery] string workspaceId, string slug, string key, SdlcPlannedFinishRequest request) =>
        Change(workspaceId, slug, (project, now) =>
            SdlcStageFlow.ChangePlannedFinish(project, key, request.PlannedFinish, SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.By), request.Reason, now));

    [HttpPut("{slug}/delivery")]
    public ActionResult<SdlcProjectView> ChangeDelivery([FromQuery] string workspaceId, string slug, SdlcDeliveryRequest request) =>
        Change(workspaceId, slug, (project, now) =>
            SdlcStageFlow.ChangeDelivery(project, request.Delivery, SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.By), request.Reason, now));

    /// <summary>
    /// The mutator receives the loaded project and a time from the service; the service's returned
    /// view is sent as 200, and rule failures thrown inside the mutator reach Run's handlers.
    /// </summary>
    private ActionResult<SdlcProjectView> Change(string workspaceId, string slug, Action<SdlcProject, DateTimeOffset> change) =>
        Run(workspaceId, root => Ok(projects.Change(root, slug, change)));

    /// <summary>The rules a user can break show as 409 with their own rule
    /// message, not 500.</summary>
    private ActionResult Run(string workspaceId, Func<string, ActionResult> action)
    {
        // Access is checked before the workspace is resolved, so an account without SDLC gets 403
        // even for an unknown workspace id.
        if (!access.IsAvailable())
        {
            return StatusCode(StatusCodes.Status403Forbidden, new GarneTo.Contracts.Common.ApiError(
                "sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
        }
        try
        {
            // RequireRoot runs inside the try, so its own WorkerEndpointException is mapped by
            // Error like any thrown from the action.
            return action(workspaces.RequireRoot(workspaceId));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
        catch (SdlcProjectNotFoundException exception)
        {
            // This handler sits above the 409 one; exceptions other than these three types escape
            // Run unchanged.
            return StatusCode(StatusCodes.Status404NotFound, new GarneTo.Contracts.Common.ApiError(
                "sdlc_project_not_found", exception.Message, HttpContext.TraceIdentifier));
        }
        catch (SdlcProjectException exception)
        {
            return StatusCode(StatusCodes.Status409Conflict, new GarneTo.Contracts.Common.ApiError(
                "sdlc_rule", exception.Message, HttpContext.TraceIdentifier));
        }
    }
}
