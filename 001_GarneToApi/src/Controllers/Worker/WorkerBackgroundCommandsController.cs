/*
 * Exposes HTTP endpoints over a BackgroundProcessManager for background shell commands. Callers
 * can list every command split into running and finished, read the tail of a command's output, or
 * stop a command by its handle. Each endpoint is gated by the worker-mode filter and the
 * agent-access policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent.Tools.Shell;

namespace GarneTo.Api.Controllers.Worker;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/background-commands")]
public sealed class WorkerBackgroundCommandsController
    : ControllerBase
{
    private readonly BackgroundProcessManager _processes;

    public WorkerBackgroundCommandsController(
        BackgroundProcessManager processes)
    {
        _processes = processes;
    }

    [HttpGet]
    public ActionResult<WorkerBackgroundCommandListResponse> List()
    {
        // Each process is projected once, so IsRunning is read only once per process. The two
        // filters below therefore put every command into exactly one of the two lists, even if a
        // process exits during the request.
        var commands = _processes.ListAll()
            .Select(process => new WorkerBackgroundCommand(
                process.Handle,
                process.Label,
                process.Command,
                process.WorkingDirectory,
                process.IsRunning,
                process.ExitCode,
                process.StartedAt,
                process.ExitedAt,
                process.ElapsedSeconds,
                process.SilentSeconds,
                process.TerminationReason.ToString()))
            .ToArray();

        return Ok(new WorkerBackgroundCommandListResponse(
            commands.Where(command => command.IsRunning).ToArray(),
            commands.Where(command => !command.IsRunning).ToArray()));
    }

    /// <summary>
    /// The maxChars value is clamped to the range 500 to 200,000. For example, 100 becomes 500, and
    /// 1,000,000 becomes 200,000. When it is omitted, 20,000 characters are returned.
    /// </summary>
    [HttpGet("{handle}/output")]
    public ActionResult<WorkerBackgroundCommandOutput> Output(
        string handle,
        [FromQuery] int maxChars = 20_000)
    {
        BackgroundProcess? process = _processes.FindAnywhere(handle);
        // An unknown handle returns 404 with the code command_not_found, which is the same body
        // Stop uses.
        if (process is null)
        {
            return NotFound(new
            {
                code = "command_not_found",
                message = "No background command with that handle."
            });
        }

        // Status fields come from the snapshot, but the output is read from the process itself
        // afterwards, so the two reads are separate.
        BackgroundProcessSnapshot snapshot = process.Snapshot();
        return Ok(new WorkerBackgroundCommandOutput(
            snapshot.Handle,
            snapshot.IsRunning,
            snapshot.ExitCode,
            snapshot.ElapsedSeconds,
            process.ReadTail(Math.Clamp(maxChars, 500, 200_000))));
    }

    [HttpPost("{handle}/stop")]
    public ActionResult<WorkerBackgroundCommandOutput> Stop(string handle)
    {
        BackgroundProcess? process = _processes.FindAnywhere(handle);
        if (process is null)
        {
            return NotFound(new
            {
                code = "command_not_found",
                message = "No background command with that handle."
            });
        }

        // The snapshot is taken after Kill, so the response shows the state once the stop was
        // requested. The tail length is fixed at 4,000 characters and is not caller-controlled.
        process.Kill(BackgroundTerminationReason.User);
        BackgroundProcessSnapshot snapshot = process.Snapshot();
        return Ok(new WorkerBackgroundCommandOutput(
            snapshot.Handle,
            snapshot.IsRunning,
            snapshot.ExitCode,
            snapshot.ElapsedSeconds,
            process.ReadTail(4_000)));
    }
}

/// <summary>
/// The list response separates commands by the IsRunning value captured during projection.
/// </summary>
public sealed record WorkerBackgroundCommandListResponse(
    IReadOnlyList<WorkerBackgroundCommand> Running,
    IReadOnlyList<WorkerBackgroundCommand> Finished);

public sealed record WorkerBackgroundCommand(
    string Handle,
    string Label,
    string Command,
    string WorkingDirectory,
    bool IsRunning,
    int? ExitCode,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int ElapsedSeconds,
    int SilentSeconds,
    string TerminationReason);

public sealed record WorkerBackgroundCommandOutput(
    string Handle,
    bool IsRunning,
    int? ExitCode,
    int ElapsedSeconds,
    string Output);
