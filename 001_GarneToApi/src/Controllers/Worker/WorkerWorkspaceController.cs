/*
 * Exposes the open workspace over HTTP at worker/v1/workspaces, and each action hands its work to
 * the injected workspace service. Requests must pass the "agent-access" authorization policy and
 * the WorkerModeOnly filter before any action runs. Most actions turn a WorkerEndpointException
 * into a response through the inherited Error helper. Current and Close catch nothing, so any
 * exception they raise propagates. Open establishes the workspace that the other actions read from
 * and write to.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/workspaces")]
public sealed class WorkerWorkspaceController(ITransitionalWorkerWorkspaceService workspaces) : WorkerControllerSupport
{
    [HttpPost("open")]
    public ActionResult<OpenWorkspaceResponse> Open(OpenWorkspaceRequest request)
    {
        try
        {
            return Ok(workspaces.Open(request.WorkspaceRoot));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpGet("current")]
    public ActionResult<CurrentWorkspaceResponse> Current()
    {
        var current = workspaces.GetCurrent();
        // A null current workspace becomes a 404 carrying the request's trace identifier, so the
        // client can tell "nothing open" from a failure.
        return current is null
            ? NotFound(new ApiError("workspace_not_open", "No workspace is open.", HttpContext.TraceIdentifier))
            : Ok(current);
    }

    [HttpDelete("current")]
    public IActionResult Close()
    {
        workspaces.Close();
        // Returns 204 whether or not a workspace was open, so closing twice gives the same result.
        return NoContent();
    }

    [HttpGet("tree")]
    public ActionResult<WorkspaceTreeResponse> Tree([FromQuery] bool showTechnicalFiles = false)
    {
        try
        {
            // showTechnicalFiles is false unless the query string sets it.
            return Ok(workspaces.GetTree(showTechnicalFiles));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    /// <summary>
    /// The catch-all parameter lets relativePath contain slashes, so files/src/app/main.cs binds
    /// "src/app/main.cs".
    /// </summary>
    [HttpGet("files/{*relativePath}")]
    public ActionResult<WorkspaceFileResponse> FileContent(string relativePath)
    {
        try
        {
            return Ok(workspaces.ReadFile(relativePath));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpPost("save-file")]
    public IActionResult SaveFile(SaveWorkspaceFileRequest request)
    {
        try
        {
            // Both the content the client started from and its edited content are forwarded to the
            // service.
            workspaces.SaveFile(request.WorkspaceId, request.RelativePath, request.OriginalContent, request.Content);
            return NoContent();
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpGet("assets/{*relativePath}")]
    public ActionResult<WorkspaceAssetResponse> Asset(string relativePath)
    {
        try
        {
            var asset = workspaces.ReadAsset(relativePath);
            // A null asset maps to a 404 whose message covers both a missing file and one that
            // cannot be previewed.
            return asset is null
                ? NotFound(new ApiError("workspace_asset_not_found", "Workspace asset was not found or is not previewable.", HttpContext.TraceIdentifier))
                : Ok(asset);
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpPost("feedback-screenshots")]
    public ActionResult<SaveFeedbackScreenshotResponse> SaveFeedbackScreenshot(SaveFeedbackScreenshotRequest request)
    {
        try
        {
            return Ok(workspaces.SaveFeedbackScreenshot(request.DataUrl));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }

    [HttpPost("generated-images")]
    public ActionResult<SaveGeneratedImageResponse> SaveGeneratedImage(SaveGeneratedImageRequest request)
    {
        try
        {
            return Ok(workspaces.SaveGeneratedImage(request.DataUrl, request.FileName));
        }
        catch (WorkerEndpointException exception)
        {
            return Error(exception);
        }
    }
}

/// <summary>
/// Request body for save-file.
/// </summary>
public sealed record SaveWorkspaceFileRequest(string WorkspaceId, string RelativePath, string OriginalContent, string Content);
