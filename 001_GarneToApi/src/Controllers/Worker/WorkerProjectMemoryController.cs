using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent.Memory;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Project memories — per-workspace notes the assistant carries across
/// runs, served to the worker.
/// </summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/project-memory")]
public sealed class WorkerProjectMemoryController : ControllerBase
{
    private readonly IProjectMemoryStore store;

    public WorkerProjectMemoryController(IProjectMemoryStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// The memories currently stored for a workspace.
    /// </summary>
    [HttpGet]
    public ActionResult<IReadOnlyList<ProjectMemoryDto>> List([FromQuery] string workspaceRoot)
    {
        // An empty root would make the store look up an unnamed workspace, so it is rejected up
        // front.
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return BadRequest("workspaceRoot is required.");
        }
        return Ok(store.Load(workspaceRoot)
            .Select(entry => new ProjectMemoryDto(entry.Name, entry.Description, entry.Type, entry.Body))
            .ToArray());
    }

    /// <summary>
    /// Upsert one memory and return the refreshed list.
    /// </summary>
    [HttpPut]
    public ActionResult<IReadOnlyList<ProjectMemoryDto>> Save([FromBody] SaveProjectMemoryRequest request)
    {
        // Name rules come from FileProjectMemoryStore, so the check matches what the store can
        // write.
        if (string.IsNullOrWhiteSpace(request.WorkspaceRoot)
            || !FileProjectMemoryStore.IsValidName(request.Name)
            || string.IsNullOrWhiteSpace(request.Description)
            || string.IsNullOrWhiteSpace(request.Body)
            || !ProjectMemoryTypes.All.Contains(request.Type))
        {
            return BadRequest(
                "A memory needs a workspace, a kebab-case name, a description, a body and a type (user, feedback, project or reference).");
        }
        // Save always sends an "update" operation; whether it inserts or replaces is left to the
        // store.
        store.Apply(
            request.WorkspaceRoot,
            [new ProjectMemoryOperation("update", request.Name, request.Description, request.Type, request.Body)]);
        // Returning List reloads from the store, so the reply shows the stored state rather than
        // an echo of the request.
        return List(request.WorkspaceRoot);
    }

    /// <summary>
    /// Remove one memory by its kebab-case name and return the refreshed list.
    /// </summary>
    [HttpDelete("{name}")]
    public ActionResult<IReadOnlyList<ProjectMemoryDto>> Delete(string name, [FromQuery] string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !FileProjectMemoryStore.IsValidName(name))
        {
            return BadRequest("workspaceRoot and a valid memory name are required.");
        }
        // A delete only needs the name; the other fields are null because the store ignores them
        // for deletes.
        store.Apply(workspaceRoot, [new ProjectMemoryOperation("delete", name, null, null, null)]);
        return List(workspaceRoot);
    }

    /// <summary>One stored memory.</summary>
    public sealed record ProjectMemoryDto(string Name, string Description, string Type, string Body);

    /// <summary>The body of PUT worker/v1/project-memory.</summary>
    public sealed record SaveProjectMemoryRequest(
        string WorkspaceRoot,
        string Name,
        string Description,
        string? Type,
        string Body);
}
