/*
 * Runs stage approvals as background jobs held in an in-memory registry, so the HTTP request
 * returns 202 with a job snapshot that the client then polls. SdlcStageJobs allows one unfinished
 * job per workspace and 16 unfinished jobs in total. Each job reports progress through a callback
 * and ends with either the project view or the exception message. Approve validates the approval
 * synchronously, then starts a job that calls ApproveAsync; it passes a cloud sign-off recorder
 * only for projects linked to a cloud project. Progress looks up a job by id and checks that it
 * belongs to the same workspace and slug.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Worker;
using System.Collections.Concurrent;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>A snapshot of a background stage job; Project is set once it is done without error, Data carries an operation's own result.</summary>
public sealed record SdlcStageJob(string Id, int Percent, bool Done, SdlcProjectView? Project, string? Error, System.Text.Json.JsonElement? Data);

public sealed class SdlcStageJobs
{
    /// <summary>
    /// Workspace and slug are stored beside each snapshot so the busy checks can filter by
    /// workspace and Get can refuse ids from another project. Snapshots are immutable records that
    /// are replaced whole.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Workspace, string Slug, SdlcStageJob Job)> _jobs = new();
    private readonly object startGate = new();

    /// <summary>
    /// Reads without taking startGate, so a job may start or finish right after this returns.
    /// </summary>
    public bool IsBusy(string workspace) => _jobs.Values.Any(entry => entry.Workspace == workspace && !entry.Job.Done);

    public SdlcStageJob Start(string workspace, string slug, Func<Action<int>, CancellationToken, Task<SdlcProjectView>> operation, TimeSpan? budget = null, Func<System.Text.Json.JsonElement?>? data = null)
    {
        lock (startGate)
        {
            // The workspace check and job insertion are serialized so concurrent approvals
            // cannot both pass before either token is registered.
            if (_jobs.Values.Any(entry => entry.Workspace == workspace && !entry.Job.Done)) throw new SdlcProjectException("Another SDLC operation is already using this workspace. Wait for it to finish.");
            // The 16-job cap counts unfinished jobs across all workspaces. The pruning below
            // removes finished entries beyond 200 in dictionary enumeration order, not by age. For
            // example, with 230 entries of which only 10 are done, just those 10 are removed.
            if (_jobs.Values.Count(entry => !entry.Job.Done) >= 16) throw new SdlcProjectException("Too many approval operations are already running.");
            // Storage is intentionally bounded; only finished jobs are removed.
            foreach (var pair in _jobs.Where(pair => pair.Value.Job.Done).Take(Math.Max(0, _jobs.Count - 200)))
                _jobs.TryRemove(pair.Key, out _);
            var id = Guid.NewGuid().ToString("N"); // Stage approval can be slow; jobs keep the browser request short.
            var initial = new SdlcStageJob(id, 0, false, null, null, null);
            // The entry is inserted before the task starts, so the busy checks and Get see the job
            // at once.
            _jobs[id] = (workspace, slug, initial);
            _ = Task.Run(async () =>
            {
                // The default budget is three minutes, counted from when the task body runs. The
                // token is handed to the operation, which must observe it.
                using var timeout = new CancellationTokenSource(budget ?? TimeSpan.FromMinutes(3));
                try
                {
                    // Only Percent changes on the update path. The add path re-inserts the initial
                    // snapshot if the entry has been pruned meanwhile.
                    var project = await operation(percent => _jobs.AddOrUpdate(id, _ => (workspace, slug, initial), (_, current) => (workspace, slug, current.Job with { Percent = percent })), timeout.Token);
                    // Percent is forced to 100. Data is evaluated only after the operation
                    // succeeds; if it throws, the catch below records the job as failed.
                    _jobs[id] = (workspace, slug, new SdlcStageJob(id, 100, true, project, null, data?.Invoke()));
                }
                catch (Exception ex)
                {
                    // A failure keeps the last reported percent and clears Project and Data.
                    // Because the operation is invoked inside the task, exceptions it throws
                    // synchronously and timeout cancellations also end up here.
                    _jobs[id] = (workspace, slug, new SdlcStageJob(id, _jobs[id].Job.Percent, true, null, ex.Message, null));
                }
            });
            // The snapshot is returned before the job makes progress, so the caller always sees 0
            // percent and Done false.
            return initial;
        }
    }

    /// <summary>
    /// An unknown id, a pruned id, and an id from another workspace or slug all give null.
    /// </summary>
    public SdlcStageJob? Get(string workspace, string slug, string id) =>
        _jobs.TryGetValue(id, out var entry) && entry.Workspace == workspace && entry.Slug == slug ? entry.Job : null;
}

[ApiController, WorkerModeOnly, Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}")]
[SdlcCloudAuthorize, SdlcPermission("approve")]
public sealed class WorkerSdlcApprovalController : WorkerControllerSupport
{
    private ITransitionalWorkerWorkspaceService Workspaces { get; }
    private SdlcProjectService Projects { get; }
    private ISdlcAccess Access { get; }
    private SdlcGit Git { get; }
    /// <summary>
    /// Approval and bug-fix jobs go through the same injected registry, so they block each other
    /// per workspace.
    /// </summary>
    private readonly SdlcStageJobs _jobs;
    public WorkerSdlcApprovalController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access, SdlcGit git, SdlcStageJobs jobs)
    { Workspaces = workspaces; Projects = projects; Access = access; Git = git; this._jobs = jobs; }

    [HttpPost("stages/{key}/approve")]
    public ActionResult Approve(string workspaceId, string slug, string key, SdlcApproveRequest request, [FromServices] SdlcCloudClient? cloud = null, [FromServices] ITransitionalWorkerTaskService? tasks = null)
    {
        // This check runs before the try, so an unavailable account always gets 403.
        if (!Access.IsAvailable()) return Unavailable();
        try
        {
            var root = Workspaces.RequireRoot(workspaceId);
            // When no task service is injected, this active-task check is skipped.
            if (tasks?.List(null).Tasks.Any(task => task.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(task.Status)) == true) throw new SdlcProjectException("Wait for the active task before approving and committing its stage.");
            var actor = SdlcCloudAuthorizeAttribute.Actor(HttpContext, request.Approver);
            // Null when the request carries no cloud identity.
            var actorId = (HttpContext.Items["sdlc-cloud-identity"] as SdlcCloudIdentity)?.UserId;
            // The project is loaded here so that CloudProjectId decides below whether a sign-off
            // is recorded.
            var project = Projects.Get(root, slug)?.Project ?? throw new SdlcProjectNotFoundException(slug);
            // Rule failures surface now as a 409 instead of as a failed job.
            Projects.ValidateApproval(root, slug, key, actor, request.OverrideReason, actorId);
            // Called with the commit by ApproveAsync for cloud-linked projects; it returns the
            // sign-off receipt.
            async Task<SdlcCloudApprovalReceipt> RecordAsync(string commit, CancellationToken token)
            {
                if (cloud is null || project.CloudProjectId is not { } id) throw new SdlcProjectException("The shared-project approval service is unavailable.");
                var identity = await cloud.AuthorizeAsync(id, "approve", key, token);
                // The project is re-read to get the stage's current ApprovalRevision and
                // LastRunAt. Single throws if the key is gone.
                var stage = Projects.Get(root, slug)!.Project.Stages.Single(s => s.Key == key);
                // The same project, stage, revision, user, commit and last run always hash to the
                // same hex request id. The idempotency key below uses only the stage key and
                // revision.
                var requestId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{id}:{key}:{stage.ApprovalRevision}:{identity.UserId}:{commit}:{stage.LastRunAt}")));
                // Only the ids of met acceptance criteria are sent.
                var data = await cloud.SendAsync(HttpMethod.Post, $"/api/projects/{id}/sign-offs", new { stageKey = key, idempotencyKey = $"{key}:{stage.ApprovalRevision}", metCriterionIds = stage.Acceptance.Where(c => c.Met).Select(c => c.Id).ToArray(), overrideReason = request.OverrideReason, commit, requestId }, token);
                return new(data.GetProperty("id").GetGuid(), data.GetProperty("userId").GetGuid(), identity.Name, data.GetProperty("at").GetDateTimeOffset());
            }
            // Busy or cap refusals from Start are SdlcProjectException and become 409 responses.
            return Accepted(_jobs.Start(workspaceId, slug, (progress, token) =>
            {
                // A task may have started since the first check. Here the refusal becomes the
                // job's Error rather than a 409.
                if (tasks?.List(null).Tasks.Any(task => task.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(task.Status)) == true) throw new SdlcProjectException("Wait for the active task before approving and committing its stage.");
                return Projects.ApproveAsync(root, slug, key, actor, request.OverrideReason, Git, progress, token, project.CloudProjectId is null ? null : RecordAsync, actorId);
            }));
        }
        catch (WorkerEndpointException ex) { return Error(ex); }
        catch (SdlcProjectNotFoundException ex) { return NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_project_not_found", ex.Message, HttpContext.TraceIdentifier)); }
        catch (SdlcProjectException ex) { return Conflict(new GarneTo.Contracts.Common.ApiError("sdlc_rule", ex.Message, HttpContext.TraceIdentifier)); }
    }

    /// <summary>
    /// Both routes serve the same job registry and return a job snapshot to poll.
    /// </summary>
    [HttpGet("approval-jobs/{id}"), HttpGet("stage-jobs/{id}"), SdlcPermission("read")]
    public ActionResult Progress(string workspaceId, string slug, string id)
    {
        if (!Access.IsAvailable()) return Unavailable();
        try { Workspaces.RequireRoot(workspaceId); return _jobs.Get(workspaceId, slug, id) is { } job ? Ok(job) : NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_job_not_found", "Approval status is unavailable. Refresh the project before retrying; the worker may have restarted.", HttpContext.TraceIdentifier)); }
        catch (WorkerEndpointException ex) { return Error(ex); }
    }
    private ActionResult Unavailable() => StatusCode(403, new GarneTo.Contracts.Common.ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
}
