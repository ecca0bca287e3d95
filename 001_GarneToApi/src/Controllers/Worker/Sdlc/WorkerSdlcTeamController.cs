/*
 * Exposes the worker's SDLC team endpoints, most of which relay a request to the cloud API and
 * return its JSON unchanged. Before relaying, they translate a local project slug in a workspace
 * into that project's cloud id. Every action runs through Forward, which checks that SDLC access
 * is available and turns known exceptions into HTTP errors. Connect, Owner and SetApprovers also
 * write to the local project record, copying cloud ids and member display names into it.
 * Notifications first pushes queued project facts to the cloud and then fetches the notification
 * list.
 */
namespace GarneTo.Api.Controllers.Worker.Sdlc;

using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc")]
public sealed class WorkerSdlcTeamController : WorkerControllerSupport {
    private readonly ITransitionalWorkerWorkspaceService workspaces;
    private readonly SdlcProjectService projects;
    private readonly ISdlcAccess access;
    private readonly SdlcCloudClient cloud;

    public WorkerSdlcTeamController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access, SdlcCloudClient cloud) {
        this.workspaces = workspaces;
        this.projects = projects;
        this.access = access;
        this.cloud = cloud;
    }

    [HttpGet("cloud/organization")]
    public Task<ActionResult> Organization(CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Get, "/api/organizations/me", cancellationToken: ct));

    [HttpGet("cloud/notifications")]
    public Task<ActionResult> Notifications(CancellationToken ct) => Forward(async () => {
        // The linked source caps the whole sync loop at eight seconds while still honouring the
        // caller's cancellation; the final fetch uses ct, so it is not bound by this cap.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds(8));
        // With no current workspace, the sync is skipped and only the organization notifications
        // are fetched.
        if (workspaces.GetCurrent() is { } workspace) {
            // Only projects already connected to the cloud are synced, at most the first 20
            // returned by List.
            foreach (var view in projects.List(workspace.WorkspaceRoot).Where(v => v.Project.CloudProjectId != null).Take(20)) {
                // An access failure here propagates through Forward and fails the whole request
                // with the cloud's status, so no notifications are returned.
                var identity = await cloud.AuthorizeAsync(view.Project.CloudProjectId!.Value, "read", cancellationToken: budget.Token);
                // Viewer and Stakeholder roles are skipped; every other role queues the current
                // project facts and flushes them before the list is read.
                if (identity.Role is not "Viewer" and not "Stakeholder") {
                    projects.QueueCurrentProjectFacts(workspace.WorkspaceRoot, view.Project.Slug);
                    await projects.FlushCloudNotificationsAsync(workspace.WorkspaceRoot, view.Project.Slug, cloud, budget.Token);
                }
            }
        }
        // If the budget expires earlier, the resulting OperationCanceledException becomes a 504 in
        // Forward, and its message tells the caller that pending notifications stay queued.
        return await cloud.SendAsync(HttpMethod.Get, "/api/organizations/notifications", cancellationToken: ct);
    });

    [HttpPost("cloud/notifications/{id:guid}/read")]
    public Task<ActionResult> ReadNotification(Guid id, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Post, $"/api/organizations/notifications/{id}/read", cancellationToken: ct));

    [HttpPut("cloud/notification-preferences")]
    public Task<ActionResult> Preferences(SdlcTeamPreference request, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Put, "/api/organizations/notification-preferences", request, ct));

    [HttpPost("projects/{slug}/cloud/connect")]
    public Task<ActionResult> Connect(string workspaceId, string slug, SdlcCloudConnection request, CancellationToken ct) =>
        Forward(async () => {
            // An unknown slug gives 404, while an already connected project gives 409 through
            // SdlcProjectException.
            var root = workspaces.RequireRoot(workspaceId);
            var project = projects.Get(root, slug)?.Project ?? throw new SdlcProjectNotFoundException(slug);
            if (project.CloudProjectId != null) throw new SdlcProjectException("This project already has a Cloud identity.");
            // A caller-supplied ProjectId is used as is; otherwise the project is registered, and
            // a null result there means no active organization.
            var id = request.ProjectId ?? await cloud.RegisterProjectAsync(project, ct) ?? throw new SdlcProjectException("An active organization is required to share the project.");
            // Authorization for "plan" runs before the local change, so the cloud id is stored
            // only once this call returns; the returned identity's Name becomes the project
            // Manager.
            var identity = await cloud.AuthorizeAsync(id, "plan", cancellationToken: ct);
            projects.Change(root, slug, (current, _) => { current.CloudProjectId = id; current.Manager = identity.Name; });
            return JsonSerializer.SerializeToElement(new { projectId = id });
        });

    [HttpGet("projects/{slug}/cloud/team")]
    public Task<ActionResult> Team(string workspaceId, string slug, CancellationToken ct) =>
        Forward(async () => await cloud.SendAsync(HttpMethod.Get, $"/api/projects/{Project(workspaceId, slug)}/members", cancellationToken: ct));

    [HttpPost("projects/{slug}/cloud/permission")]
    public Task<ActionResult> Permission(string workspaceId, string slug, SdlcLocalPermission request, CancellationToken ct) =>
        Forward(async () => JsonSerializer.SerializeToElement(await cloud.AuthorizeAsync(Project(workspaceId, slug), request.Action, request.StageKey, ct), new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    [HttpGet("projects/{slug}/cloud/invite-candidates")]
    public Task<ActionResult> Candidates(string workspaceId, string slug, string q, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Get, $"/api/projects/{Project(workspaceId, slug)}/invite-candidates?q={Uri.EscapeDataString(q)}", cancellationToken: ct));

    [HttpGet("projects/{slug}/cloud/invites")]
    public Task<ActionResult> Invites(string workspaceId, string slug, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Get, $"/api/projects/{Project(workspaceId, slug)}/invites", cancellationToken: ct));

    [HttpPost("projects/{slug}/cloud/invites")]
    public Task<ActionResult> Invite(string workspaceId, string slug, SdlcTeamInvite request, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Post, $"/api/projects/{Project(workspaceId, slug)}/invites", request, ct));

    [HttpPost("projects/{slug}/cloud/invites/{id:guid}/resend")]
    public Task<ActionResult> Resend(string workspaceId, string slug, Guid id, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Post, $"/api/projects/{Project(workspaceId, slug)}/invites/{id}/resend", cancellationToken: ct));

    [HttpDelete("projects/{slug}/cloud/invites/{id:guid}")]
    public Task<ActionResult> Revoke(string workspaceId, string slug, Guid id, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Delete, $"/api/projects/{Project(workspaceId, slug)}/invites/{id}", cancellationToken: ct));

    [HttpPut("projects/{slug}/cloud/members/{id:guid}")]
    public Task<ActionResult> Member(string workspaceId, string slug, Guid id, SdlcTeamRole request, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Put, $"/api/projects/{Project(workspaceId, slug)}/members/{id}", request, ct));

    [HttpGet("projects/{slug}/cloud/approvers")]
    public Task<ActionResult> Approvers(string workspaceId, string slug, CancellationToken ct) =>
        Forward(() => cloud.SendAsync(HttpMethod.Get, $"/api/projects/{Project(workspaceId, slug)}/approvers", cancellationToken: ct));

    [HttpPut("projects/{slug}/cloud/stages/{key}/owner")]
    public Task<ActionResult> Owner(string workspaceId, string slug, string key, SdlcTeamOwner request, CancellationToken ct) =>
        Forward(async () => {
            // Project throws before any cloud call if the project is missing or not yet connected.
            var id = Project(workspaceId, slug);
            // The result is discarded; the call only lets a caller without "plan" permission fail
            // before any local change.
            await cloud.AuthorizeAsync(id, "plan", cancellationToken: ct);
            var members = await cloud.SendAsync(HttpMethod.Get, $"/api/projects/{id}/members", cancellationToken: ct);
            // With no matching member, FirstOrDefault yields a default JsonElement whose ValueKind
            // is Undefined, which the next check rejects.
            var member = request.UserId.HasValue ? members.EnumerateArray().FirstOrDefault(m => m.GetProperty("id").GetGuid() == request.UserId.Value) : default;
            // A null UserId clears the owner; a UserId that is not a project member is refused
            // with 409.
            if (request.UserId != null && member.ValueKind != JsonValueKind.Object) throw new SdlcProjectException("Choose a project member as owner.");
            projects.Change(workspaces.RequireRoot(workspaceId), slug, (project, _) => {
                // Single requires the key to match exactly one stage of the project.
                var stage = project.Stages.Single(s => s.Key == key);
                stage.OwnerUserId = request.UserId;
                stage.Owner = request.UserId is null ? null : member.GetProperty("displayName").GetString();
            });
            return JsonSerializer.SerializeToElement(new { ok = true });
        });

    [HttpPut("projects/{slug}/cloud/stages/{key}/approvers")]
    public Task<ActionResult> SetApprovers(string workspaceId, string slug, string key, SdlcTeamApprovers request, CancellationToken ct) =>
        Forward(async () => {
            var id = Project(workspaceId, slug);
            // The cloud update happens first, and its response is what this action returns.
            var result = await cloud.SendAsync(HttpMethod.Put, $"/api/projects/{id}/stages/{Uri.EscapeDataString(key)}/approvers", request, ct);
            var members = await cloud.SendAsync(HttpMethod.Get, $"/api/projects/{id}/members", cancellationToken: ct);
            // Names come only from ids found in the member list, so an unknown id adds no name;
            // with Users [a, a, b] and both a and b as members, names holds one entry for each.
            var names = members.EnumerateArray().Where(member => request.Users.Contains(member.GetProperty("id").GetGuid())).Select(member => member.GetProperty("displayName").GetString()).ToList();
            projects.Change(workspaces.RequireRoot(workspaceId), slug, (project, _) => {
                var stage = project.Stages.Single(s => s.Key == key);
                stage.Approvers = names;
                // Ids are deduplicated here, so the example above stores [a, b] and the two lists
                // can differ in length when ids are unknown.
                stage.ApproverUserIds = request.Users.Distinct().ToList();
                // Clearing sign-offs and bumping ApprovalRevision means that approvals given under
                // the previous approver set are no longer kept.
                stage.SignOffs.Clear();
                stage.ApprovalRevision++;
            });
            return result;
        });

    /// <summary>
    /// A missing project and an unconnected one both raise SdlcProjectException, so both come back
    /// as 409, not 404.
    /// </summary>
    private Guid Project(string workspace, string slug) =>
        projects.Get(workspaces.RequireRoot(workspace), slug)?.Project.CloudProjectId ?? throw new SdlcProjectException("Connect the project to its organization first.");

    private async Task<ActionResult> Forward(Func<Task<JsonElement>> action) {
        // The availability check runs before the action delegate, so an unavailable account
        // triggers no cloud call and no local change.
        if (!access.IsAvailable()) return StatusCode(403, new GarneTo.Contracts.Common.ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
        // Each exception type maps to its own status: cloud access uses the status carried by the
        // exception, a missing project gives 404, a rule break gives 409, and any cancellation,
        // whether from the eight-second budget or from the client, gives 504.
        try { return Ok(await action()); }
        catch (SdlcCloudAccessException exception) { return StatusCode(exception.Status, new GarneTo.Contracts.Common.ApiError("sdlc_cloud_access", exception.Message, HttpContext.TraceIdentifier)); }
        catch (WorkerEndpointException exception) { return Error(exception); }
        catch (SdlcProjectNotFoundException exception) { return NotFound(new GarneTo.Contracts.Common.ApiError("sdlc_project_not_found", exception.Message, HttpContext.TraceIdentifier)); }
        catch (SdlcProjectException exception) { return Conflict(new GarneTo.Contracts.Common.ApiError("sdlc_rule", exception.Message, HttpContext.TraceIdentifier)); }
        catch (OperationCanceledException) { return StatusCode(504, new GarneTo.Contracts.Common.ApiError("sdlc_cloud_timeout", "Cloud synchronization timed out; pending notifications remain queued.", HttpContext.TraceIdentifier)); }
    }
}
