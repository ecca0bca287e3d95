/*
 * Serves an agent's SDLC work-item endpoints for one workspace: listing, creating and editing
 * items, proposing items from the design artifact, and queuing git and pull-request steps as
 * background jobs. Every action goes through Run or RunAsync, which checks account availability,
 * resolves the workspace root and maps project exceptions to 404, 409 or 504 responses. Start,
 * Complete, VerifyIntegration and PullRequestStatus call RequireIdle once before queuing and again
 * when the job runs, because a workspace task can become active in between. The pull-request jobs
 * fill a captured payload and give jobs.Start a delegate that returns it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

public sealed record SdlcItemTaskRequest(string TaskId);
/// <summary>
/// A null Url means the pull request is created through SdlcPullRequests, and a given Url is
/// recorded as an existing pull request.
/// </summary>
public sealed record SdlcItemPrRequest(string? Url = null);

// Agent loop: propose -> start -> bind its task -> open PR -> record its URL.
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}/work-items")]
[SdlcCloudAuthorize]
[SdlcPermission("work")]
public sealed class WorkerSdlcWorkItemsController(
    ITransitionalWorkerWorkspaceService workspaces,
    SdlcProjectService projects,
    ISdlcAccess access,
    SdlcGit git,
    SdlcStageJobs jobs,
    ITransitionalWorkerTaskService tasks,
    SdlcPullRequests pullRequests,
    SdlcModelReview model) : WorkerControllerSupport
{
    [HttpGet]
    [SdlcPermission("read")]
    public ActionResult List(string workspaceId, string slug)
        => Run(workspaceId, root => Ok(projects.ListWorkItems(root, slug)));

    /// <summary>
    /// Create and Edit share SaveWorkItem, and a null id is what marks a new item.
    /// </summary>
    [HttpPost]
    public ActionResult Create(string workspaceId, string slug, SdlcWorkItemDraft request)
        => Run(workspaceId, root => Ok(projects.SaveWorkItem(root, slug, null, request)));

    [HttpPut("{id}")]
    public ActionResult Edit(string workspaceId, string slug, string id, SdlcWorkItemDraft request)
        => Run(workspaceId, root => Ok(projects.SaveWorkItem(root, slug, id, request)));

    // A model round over the design stage; its proposals are returned
    // without being persisted.
    [HttpPost("propose")]
    public Task<ActionResult> Propose(string workspaceId, string slug, SdlcVerificationRequest request,
        CancellationToken token) => RunAsync(workspaceId, async root =>
    {
        // A missing project becomes SdlcProjectNotFoundException (404 via RunAsync), and a project
        // without a design stage becomes a 409.
        var project = projects.Get(root, slug)?.Project ?? throw new SdlcProjectNotFoundException(slug);
        var design = project.Stages.FirstOrDefault(value => value.Kind == SdlcStageKind.Design)
            ?? throw new SdlcProjectException("The project has no design stage.");
        var artifact = projects.ReadArtifact(root, slug, design.Key);
        // Proposals are built only from the design artifact's content, with the provider chosen by
        // ExecuteAsync; if the token is cancelled, RunAsync answers 504.
        var proposals = await model.ExecuteAsync(User, root, request, (provider, ct) =>
            SdlcWorkItems.ProposeAsync(artifact.Content, provider, ct), token);
        return Ok(proposals);
    });

    [HttpPost("{id}/start")]
    public ActionResult Start(string workspaceId, string slug, string id)
        => Run(workspaceId, root =>
        {
            // Provision and checkout are one step, so refuse before either.
            RequireIdle(workspaceId);
            return Accepted(jobs.Start(workspaceId, slug, async (_, token) =>
            {
                // The check is repeated when the job runs, because a task may have become active
                // after the request's check.
                RequireIdle(workspaceId);
                await projects.StartWorkItemAsync(root, slug, id, git, token);
                return projects.Get(root, slug);
            }));
        });

    // Binding needs a real task, so the check lives with it in this seam.
    [HttpPost("{id}/task")]
    public ActionResult BindTask(string workspaceId, string slug, string id, SdlcItemTaskRequest request)
        => Run(workspaceId, root => Ok(projects.BindWorkItemTask(
            root, slug, id, workspaceId, tasks.Get(request.TaskId))));

    [HttpPost("{id}/complete")]
    public ActionResult Complete(string workspaceId, string slug, string id, SdlcItemTaskRequest request)
        => Run(workspaceId, root =>
        {
            // Commits and may remove the worktree, so active tasks must go first.
            RequireIdle(workspaceId);
            // The task is looked up in the request, so anything it throws is mapped by RunAsync
            // instead of surfacing inside the job.
            var task = tasks.Get(request.TaskId);
            return Accepted(jobs.Start(workspaceId, slug, async (_, token) =>
            {
                RequireIdle(workspaceId);
                await projects.CompleteWorkItemAsync(root, slug, id, workspaceId, task, git, token);
                return projects.Get(root, slug);
            }));
        });

    [HttpPost("{id}/pull-request")]
    public ActionResult PullRequest(string workspaceId, string slug, string id, SdlcItemPrRequest request)
        => Run(workspaceId, root =>
        {
            var repository = projects.Get(root, slug)?.Project
                             ?? throw new SdlcProjectNotFoundException(slug);
            var item = projects.ReadWorkItem(root, slug, id);
            // Only an item in "in-review" status that has a branch can get a pull request; any
            // other item is a 409.
            if (item.Status != "in-review" || item.Branch is null)
            {
                throw new SdlcProjectException("Complete the item before opening a pull request.");
            }
            var remote = repository.Repository ?? throw new SdlcProjectException("Connect a repository first.");
            // Creation can fail, so keep the failure (and any URL) in the result.
            System.Text.Json.JsonElement? payload = null;
            return Accepted(jobs.Start(workspaceId, slug, async (_, token) =>
            {
                // For example, with Url null the pull request targets PullRequestsInto, or
                // WorkingBranch when that is null. With a given Url the outcome is Created=true
                // and carries that URL, so it is recorded without calling CreateAsync.
                var outcome = request.Url is null
                    ? await pullRequests.CreateAsync(root, remote.RemoteUrl,
                        remote.PullRequestsInto ?? remote.WorkingBranch, item.Branch,
                        item.Title, item.Description, token)
                    : new SdlcPullRequestResult(true, request.Url);
                // A failed creation is not recorded on the item, but its outcome is still
                // serialized into the payload below.
                if (outcome.Created)
                {
                    projects.RecordPullRequest(root, slug, id, outcome.Url);
                }
                // Web defaults give camelCase property names in the payload.
                payload = System.Text.Json.JsonSerializer.SerializeToElement(
                    outcome, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                return projects.Get(root, slug);
            }, null, () => payload));
        });

    // Permission "plan" is an always-safe local check on the item's branch.
    [HttpPost("{id}/verify-integration")]
    [SdlcPermission("plan")]
    public ActionResult VerifyIntegration(string workspaceId, string slug, string id)
        => Run(workspaceId, root =>
        {
            RequireIdle(workspaceId);
            return Accepted(jobs.Start(workspaceId, slug, async (_, token) =>
            {
                RequireIdle(workspaceId);
                await projects.VerifyDirectIntegrationAsync(root, slug, id, git, token);
                return projects.Get(root, slug);
            }));
        });

    [HttpPost("{id}/pull-request/status")]
    public ActionResult PullRequestStatus(string workspaceId, string slug, string id)
        => Run(workspaceId, root =>
        {
            // The item is read before queuing, so an unknown item or a missing Pr fails the
            // request directly instead of the job.
            var item = projects.ReadWorkItem(root, slug, id);
            if (item.Pr is null)
            {
                throw new SdlcProjectException("Record the pull request first.");
            }
            RequireIdle(workspaceId);
            System.Text.Json.JsonElement? payload = null;
            return Accepted(jobs.Start(workspaceId, slug, async (_, token) =>
            {
                RequireIdle(workspaceId);
                var state = await pullRequests.ReadAsync(root, item.Pr, token);
                // Only a merged pull request triggers the local update; every state is still
                // applied to the item below.
                if (state.State == "MERGED")
                {
                    var remote = projects.Get(root, slug).Project.Repository!;
                    var folder = await git.InspectAsync(root, token);
                    // The fast-forward happens only when the root's checked-out branch is the
                    // working branch and an origin exists; otherwise the local checkout is left as
                    // it is.
                    if (folder.Branch == remote.WorkingBranch && folder.Origin is not null)
                    {
                        // HEAD is compared before and after the fast-forward. If the branch was
                        // already up to date, HEAD is unchanged and the test facts are kept.
                        var before = await git.HeadAsync(root, token);
                        await git.FastForwardAsync(root, remote.WorkingBranch, token);
                        if (before != await git.HeadAsync(root, token))
                        {
                            projects.InvalidateTestFacts(root, slug);
                        }
                    }
                }
                // The state is applied after any fast-forward, so a failed fast-forward leaves the
                // item's pull-request state unchanged.
                projects.ApplyPullRequestState(root, slug, id, state);
                payload = System.Text.Json.JsonSerializer.SerializeToElement(
                    state, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                return projects.Get(root, slug);
            }, null, () => payload));
        });

    /// <summary>
    /// Any task in this workspace whose status SdlcTaskFacts counts as active blocks the operation
    /// with a 409; tasks of other workspaces are ignored.
    /// </summary>
    private void RequireIdle(string workspaceId)
    {
        if (tasks.List(null).Tasks.Any(task =>
                task.WorkspaceId == workspaceId && SdlcTaskFacts.IsActive(task.Status)))
        {
            throw new SdlcProjectException(
                "A task is still using this workspace. Wait or stop it before changing or committing branches.");
        }
    }

    /// <summary>
    /// The wrapped action is synchronous and Task.FromResult is already complete, so RunAsync
    /// finishes without awaiting anything pending and GetResult does not block. Exceptions thrown
    /// by the action still reach RunAsync's catches.
    /// </summary>
    private ActionResult Run(string workspaceId, Func<string, ActionResult> action)
        => RunAsync(workspaceId, root => Task.FromResult(action(root))).GetAwaiter().GetResult();

    private async Task<ActionResult> RunAsync(string workspaceId, Func<string, Task<ActionResult>> action)
    {
        if (!access.IsAvailable())
        {
            return StatusCode(StatusCodes.Status403Forbidden,
                new ApiError("sdlc_not_available", "SDLC projects are not available on this account.",
                    HttpContext.TraceIdentifier));
        }
        try
        {
            // RequireRoot runs inside the try, so an unknown workspace is mapped through Error
            // like the action's own failures.
            return await action(workspaces.RequireRoot(workspaceId));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
        catch (SdlcProjectNotFoundException exception)
        {
            return NotFound(new ApiError("sdlc_project_not_found", exception.Message, HttpContext.TraceIdentifier));
        }
        catch (SdlcProjectException exception)
        {
            return Conflict(new ApiError("sdlc_rule", exception.Message, HttpContext.TraceIdentifier));
        }
        catch (OperationCanceledException)
        {
            // A cancelled token, such as the one passed into Propose, becomes a 504 instead of an
            // unhandled exception.
            return StatusCode(StatusCodes.Status504GatewayTimeout,
                new ApiError("sdlc_timeout", "The operation timed out; refresh before retrying.",
                    HttpContext.TraceIdentifier));
        }
    }
}
