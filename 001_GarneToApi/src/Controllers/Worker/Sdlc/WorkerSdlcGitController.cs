/*
 * Serves worker HTTP endpoints under worker/v1/sdlc for git status, install, URL probing, sign-in,
 * cloning, branch listing, creation and switching, and linking a project to a repository. Every
 * action except clone progress passes through RunAsync, which checks access, resolves the
 * workspace root, and turns known exceptions into error responses. Cloning returns at once with a
 * job from SdlcCloneJobs, which runs the clone in the background and records its progress by id.
 * The client then polls the progress endpoint with that id, which only finds jobs held by the same
 * SdlcCloneJobs instance that started them.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

public sealed record SdlcGitBranchRequest(string Name, string? From, bool Push);

public sealed record SdlcGitSwitchRequest(string Name);

/// <summary>
/// Clones run in the background. The client starts a clone and polls for it.
/// </summary>
public sealed record SdlcCloneJob(string Id, int Percent, bool Done, string? Error);

public sealed class SdlcCloneJobs
{
    private readonly ConcurrentDictionary<string, SdlcCloneJob> _jobs = new();

    /// <summary>
    /// Creates a job id, records it at 0%, then runs the clone on the thread pool, passing it a
    /// callback that records progress under that id.
    /// </summary>
    public SdlcCloneJob Start(Func<Action<int>, Task> clone)
    {
        var id = Guid.NewGuid().ToString("N");
        // Stored before the task starts, so Get finds the job even if polled the moment Start
        // returns.
        _jobs[id] = new SdlcCloneJob(id, 0, Done: false, Error: null);

        // Not awaited, so Start returns at once; the task catches its own exceptions and records
        // them on the job instead of losing them.
        _ = Task.Run(async () =>
        {
            try
            {
                // Progress never goes backwards: at 40, a report of 25 leaves 40 and a report of
                // 60 gives 60; the add branch recreates the entry if it is missing.
                await clone(percent =>
                    _jobs.AddOrUpdate(id,
                        _ => new SdlcCloneJob(id, percent, false, null),
                        (_, job) => job with { Percent = Math.Max(job.Percent, percent) }))
                    .ConfigureAwait(false);
                // Set regardless of the last reported value, so a successful clone always ends at
                // 100 and Done.
                _jobs[id] = new SdlcCloneJob(id, 100, Done: true, Error: null);
            }
            catch (Exception exception)
            {
                // Keeps the last recorded percent, so a failure at 37% reads as 37, Done, with the
                // exception message as Error.
                _jobs[id] = new SdlcCloneJob(id,
                    _jobs.TryGetValue(id, out var current) ? current.Percent : 0,
                    Done: true,
                    Error: exception.Message);
            }
        });

        // Read back from the store, so a fast clone may already show a percent above 0.
        return _jobs[id];
    }

    /// <summary>
    /// Returns null for an unknown id; CloneProgress turns that into 404.
    /// </summary>
    public SdlcCloneJob? Get(string id) => _jobs.TryGetValue(id, out var job) ? job : null;
}

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc")]
public sealed class WorkerSdlcGitController(
    ITransitionalWorkerWorkspaceService workspaces,
    SdlcProjectService projects,
    ISdlcAccess access,
    SdlcGit git,
    SdlcGitInstaller installer,
    SdlcCloneJobs clones) : WorkerControllerSupport
{
    private readonly ITransitionalWorkerWorkspaceService _workspaces = workspaces;
    private readonly SdlcProjectService _projects = projects;
    private readonly ISdlcAccess _access = access;
    private readonly SdlcGit _git = git;
    private readonly SdlcGitInstaller _installer = installer;
    private readonly SdlcCloneJobs _clones = clones;

    [HttpGet("git/status")]
    public Task<ActionResult> Status([FromQuery] string? workspaceId, CancellationToken cancellationToken) => RunAsync(workspaceId, async root =>
    {
        var version = await _git.VersionAsync(cancellationToken).ConfigureAwait(false);
        // With no git version, InspectAsync is skipped and only the can-clone flag is filled in.
        var folder = version is null
            ? new SdlcGitFolder(false, null, null, 0, SdlcGit.CanCloneInto(root))
            : await _git.InspectAsync(root, cancellationToken).ConfigureAwait(false);
        return (ActionResult)Ok(new SdlcGitStatus(version, folder, "https://git-scm.com/download/win"));
    });
    [HttpPost("git/install")]
    public Task<ActionResult> Install(CancellationToken cancellationToken) => RunAsync(null, async _ =>
        (ActionResult)Ok(await _installer.InstallAsync(cancellationToken).ConfigureAwait(false)));

    [HttpPost("git/probe")]
    public Task<ActionResult> Probe([FromBody] SdlcGitUrlRequest request, CancellationToken cancellationToken) =>
        RunAsync(null, async _ => (ActionResult)Ok(await _git.ProbeAsync(request.Url, cancellationToken).ConfigureAwait(false)));
    [HttpPost("git/sign-in")]
    public Task<ActionResult> SignIn([FromBody] SdlcGitUrlRequest request, CancellationToken cancellationToken) =>
        RunAsync(null, async _ => (ActionResult)Ok(await _git.SignInAsync(request.Url, cancellationToken).ConfigureAwait(false)));

    [HttpPost("git/clone")]
    public Task<ActionResult> Clone([FromQuery] string? workspaceId, [FromBody] SdlcGitUrlRequest request) =>
        RunAsync(workspaceId, root =>
        {
            // Checked before the job starts, so a refused folder comes back as 409; failures after
            // this point appear only in the job's Error.
            if (!SdlcGit.CanCloneInto(root))
            {
                throw new SdlcProjectException(
                    "This folder already holds files or a repository. Open an empty folder for the project, or use the open folder's repository.");
            }

            return Task.FromResult<ActionResult>(Ok(_clones.Start(
                progress => _git.CloneIntoAsync(root, request.Url, progress, CancellationToken.None))));
        });

    [HttpGet("git/clone/{id}")]
    public ActionResult<SdlcCloneJob> CloneProgress(string id) =>
        _clones.Get(id) is { } job ? Ok(job) : NotFound(new ApiError("clone_not_found", "No such clone.", HttpContext.TraceIdentifier));

    [HttpGet("git/branches")]
    public Task<ActionResult> Branches([FromQuery] string? workspaceId, CancellationToken cancellationToken) => RunAsync(workspaceId, async root =>
        (ActionResult)Ok(await _git.BranchesAsync(root, cancellationToken).ConfigureAwait(false)));

    [HttpPost("git/branches")]
    public Task<ActionResult> CreateBranch([FromQuery] string? workspaceId, [FromBody] SdlcGitBranchRequest request, CancellationToken cancellationToken) =>
        RunAsync(workspaceId, async root =>
        {
            await _git.CreateBranchAsync(root, request.Name, request.From, request.Push, cancellationToken).ConfigureAwait(false);
            // Returns the refreshed branch list, so the client sees the new branch without another
            // call.
            return (ActionResult)Ok(await _git.BranchesAsync(root, cancellationToken).ConfigureAwait(false));
        });

    [HttpPost("git/switch")]
    public Task<ActionResult> Switch([FromQuery] string? workspaceId, [FromBody] SdlcGitSwitchRequest request, CancellationToken cancellationToken) =>
        RunAsync(workspaceId, async root =>
        {
            await _git.SwitchAsync(root, request.Name, cancellationToken).ConfigureAwait(false);
            return (ActionResult)Ok(await _git.BranchesAsync(root, cancellationToken).ConfigureAwait(false));
        });

    [HttpPut("projects/{slug}/repository")]
    public Task<ActionResult> Connect([FromQuery] string? workspaceId, string slug, [FromBody] SdlcRepositoryRequest request, CancellationToken cancellationToken) =>
        RunAsync(workspaceId, async root =>
        {
            var view = await _projects.ConnectRepositoryAsync(root, slug, _git, request, cancellationToken).ConfigureAwait(false);
            return (ActionResult)Ok(view);
        });
    /// <summary>
    /// Checks access first, so an unavailable account gets 403 before any workspace is resolved;
    /// exceptions other than the three caught here propagate.
    /// </summary>
    private async Task<ActionResult> RunAsync(string? workspaceId, Func<string, Task<ActionResult>> action)
    {
        if (!_access.IsAvailable())
        {
            return StatusCode(StatusCodes.Status403Forbidden,
                new ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
        }

        try
        {
            // A null workspace id gives the action an empty root instead of calling RequireRoot.
            return await action(workspaceId is null ? string.Empty : _workspaces.RequireRoot(workspaceId)).ConfigureAwait(false);
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
        catch (SdlcProjectNotFoundException exception)
        {
            return StatusCode(StatusCodes.Status404NotFound, new ApiError("sdlc_project_not_found", exception.Message, HttpContext.TraceIdentifier));
        }
        catch (SdlcProjectException exception)
        {
            return StatusCode(StatusCodes.Status409Conflict, new ApiError("sdlc_rule", exception.Message, HttpContext.TraceIdentifier));
        }
    }
}
