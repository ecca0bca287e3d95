/*
 * Starts a background test run for one SDLC stage of a workspace project. The request first checks
 * account availability, resolves the workspace root, reads the stage's review artifacts and checks
 * the stage's status. The run itself is queued through SdlcStageJobs, and the request returns 202
 * at once.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

// Authorized stage test run.
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}/stages/{key}/run-tests")]
[SdlcCloudAuthorize]
[SdlcPermission("work")]
public sealed class WorkerSdlcTestsController(
    ITransitionalWorkerWorkspaceService workspaces,
    SdlcProjectService projects,
    ISdlcAccess access,
    IServiceScopeFactory scopes,
    SdlcStageJobs jobs) : WorkerControllerSupport
{
    [HttpPost]
    public ActionResult Start(string workspaceId, string slug, string key)
    {
        if (!access.IsAvailable())
        {
            return StatusCode(StatusCodes.Status403Forbidden,
                new ApiError("sdlc_not_available", "SDLC projects are not available on this account.",
                    HttpContext.TraceIdentifier));
        }

        try
        {
            var root = workspaces.RequireRoot(workspaceId);
            // The result is discarded, so this call matters only for its side effects or
            // exceptions, which the catches below turn into 404 or 409 before any job is queued.
            _ = projects.ReadReviewArtifacts(root, slug, key);
            var stage = projects.Get(root, slug).Project.Stages.Single(s => s.Key == key);
            // A stage that is NotStarted or Approved is refused with 409 through the
            // SdlcProjectException catch; any other status may run tests.
            if (stage.Status is SdlcStageStatus.NotStarted or SdlcStageStatus.Approved)
            {
                throw new SdlcProjectException(
                    "Start or reopen this stage before running tests.");
            }
            return Accepted(jobs.Start(workspaceId, slug, async (progress, token) =>
            {
                // The delegate runs inside the job, which can outlast this request, so
                // SdlcTestRuns is resolved from a fresh scope that is disposed when the run
                // returns.
                using var scope = scopes.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<SdlcTestRuns>()
                    .RunAsync(root, slug, key, progress, token);
            }, TimeSpan.FromMinutes(15), null));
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
    }
}
