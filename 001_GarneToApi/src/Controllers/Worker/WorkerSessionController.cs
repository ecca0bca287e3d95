/*
 * An ASP.NET Core controller under worker/v1 exposes worker-local endpoints: a health probe,
 * storage of a short-lived cloud access token and provider API keys, and reads and changes of
 * conversation state. The token and credential endpoints write to injected stores, and the status
 * endpoint reads those same stores back. Some conversation endpoints hand the session id and
 * workspace root straight to the context service. Others first turn them into a persisted key
 * through the session key resolver, then act on the conversation log or the client reconciler.
 * Every endpoint except health is under the class-level agent-access authorization policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Worker-only session controller. Only served in worker mode (<see cref="WorkerModeOnlyAttribute"/>).
/// </summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1")]
public sealed class WorkerSessionController : ControllerBase
{
    private readonly IWorkerCloudAccessTokenStore tokenStore;
    private readonly IOptions<CloudGatewayOptions> cloudOptions;
    private readonly IConversationContextService conversationContextService;
    private readonly ISessionContextKeyResolver sessionContextKeys;
    private readonly IConversationLog _conversationLog;
    /// <summary>
    /// The reconciler alone stays nullable; when it is absent, saving messages skips reconciliation
    /// but still answers 204.
    /// </summary>
    private readonly IConversationClientReconciler? _clientReconciler;
    private readonly IWorkerByokCredentialStore _providerCredentials;

    public WorkerSessionController(
        IWorkerCloudAccessTokenStore tokenStore,
        IOptions<CloudGatewayOptions> cloudOptions,
        IConversationContextService conversationContextService,
        ISessionContextKeyResolver sessionContextKeys,
        IConversationLog? conversationLog = null,
        IConversationClientReconciler? clientReconciler = null,
        IWorkerByokCredentialStore? providerCredentials = null)
    {
        this.tokenStore = tokenStore;
        this.cloudOptions = cloudOptions;
        this.conversationContextService = conversationContextService;
        this.sessionContextKeys = sessionContextKeys;
        // Missing optional services are replaced with defaults, so later code calls the log and
        // the credential store without null checks.
        _conversationLog = conversationLog ?? NullConversationLog.Instance;
        _clientReconciler = clientReconciler;
        _providerCredentials = providerCredentials ?? new InMemoryWorkerByokCredentialStore();
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level policy for this action only. The response carries a
    /// fixed "ready" and 1, the assembly version or "unknown", the process id, a null field, the
    /// cloud gateway state and the trace id.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("health")]
    public ActionResult<WorkerHealthResponse> Health() => Ok(new WorkerHealthResponse(
        "ready",
        1,
        typeof(WorkerSessionController).Assembly.GetName().Version?.ToString() ?? "unknown",
        Environment.ProcessId,
        null,
        cloudOptions.Value.Enabled ? "configured" : "disabled",
        HttpContext.TraceIdentifier));

    [HttpPost("session/token")]
    public ActionResult<WorkerSessionTokenResponse> SetToken(WorkerSessionTokenRequest request)
    {
        // The token store decides validity; a false result becomes a 400 ApiError carrying the
        // request trace id. On success the expiry is echoed from the request, not read back from
        // the store.
        if (!tokenStore.Set(request.AccessToken, request.ExpiresAtUtc))
        {
            return BadRequest(new ApiError(Code: "invalid_access_token", Message: "A non-expired short-lived access token is required.", TraceId: HttpContext.TraceIdentifier));
        }

        return Ok(new WorkerSessionTokenResponse(Accepted: true, ExpiresAtUtc: request.ExpiresAtUtc));
    }

    [HttpGet("session/status")]
    public ActionResult<WorkerSessionStatusResponse> GetTokenStatus()
    {
        // Availability means GetValidToken returned non-null, so a stored but rejected token shows
        // as unavailable and its expiry is reported as null.
        var hasToken = tokenStore.GetValidToken() is not null;
        return Ok(new WorkerSessionStatusResponse(
            Available: hasToken,
            ExpiresAtUtc: hasToken ? tokenStore.ExpiresAtUtc : null,
            ProviderIds: _providerCredentials.ProviderIds,
            ActiveProviderId: _providerCredentials.ActiveProviderId));
    }

    // Stores a provider API key in the worker's credential store. The key itself is not returned.
    [HttpPost("session/providers")]
    public ActionResult<WorkerProviderCredentialResponse> SetProviderCredential(WorkerProviderCredentialRequest request)
    {
        // Only the provider id is checked here; the API key and MakeActive flag go to the store
        // unchecked.
        if (string.IsNullOrWhiteSpace(request.ProviderId))
        {
            return BadRequest(new ApiError(Code: "provider_required", Message: "Provider id is required.", TraceId: HttpContext.TraceIdentifier));
        }

        _providerCredentials.Set(request.ProviderId, request.ApiKey, request.MakeActive);
        // Configured reflects what the store now holds for the provider after Set, so it is read back
        // rather than taken from the request. The id is echoed trimmed, matching how the store is
        // expected to key it.
        var status = _providerCredentials.Get(request.ProviderId);
        return Ok(new WorkerProviderCredentialResponse(Accepted: true, ProviderId: request.ProviderId.Trim(), Configured: status is not null, ActiveProviderId: _providerCredentials.ActiveProviderId));
    }

    // Explicit worker local conversation context endpoints. These operate on the
    // worker's own persisted session store.
    [HttpGet("conversations/context-status")]
    public async Task<ActionResult<ConversationContextStatus>> GetConversationContextStatus(
        [FromQuery] string sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // Conversation endpoints answer a blank sessionId with a plain-string 400, not the
        // ApiError shape the token and provider endpoints use; a null workspaceRoot is passed
        // through unchanged.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return BadRequest("sessionId is required.");
        }

        var status = await conversationContextService.GetStatusAsync(sessionId, workspaceRoot, cancellationToken);
        return Ok(status);
    }

    [HttpPost("conversations/compact")]
    public async Task<ActionResult<ConversationContextStatus>> CompactConversation(
        [FromBody] CompactConversationRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.SessionId))
        {
            return BadRequest("sessionId is required.");
        }

        // forceCompaction is true, so an explicit request compacts even when the service would not
        // judge it needed; only the Status part of the result is returned.
        var result = await conversationContextService.RecordAndCompactIfNeededAsync(
            request.SessionId,
            request.WorkspaceRoot,
            forceCompaction: true,
            cancellationToken);

        return Ok(result.Status);
    }

    [HttpPost("conversations/rollover")]
    public async Task<ActionResult<ConversationRolloverResult>> RolloverConversation(
        [FromBody] RolloverConversationRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.SessionId))
        {
            return BadRequest("sessionId is required.");
        }

        var result = await conversationContextService.RolloverAsync(
            request.SessionId,
            request.WorkspaceRoot,
            request.NewSessionId,
            cancellationToken);

        return Ok(result);
    }

    [HttpPost("conversations/messages")]
    public IActionResult SaveConversationMessages([FromBody] SaveConversationTranscriptRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SessionId))
        {
            return BadRequest("sessionId is required.");
        }

        // A null Messages list counts as empty, and messages with null content are dropped before
        // both the title choice and reconciliation.
        var messages = (request.Messages ?? Array.Empty<SaveConversationTranscriptMessage>())
            .Where(message => message.Content is not null)
            .ToArray();
        var persisted = sessionContextKeys.Resolve(request.SessionId, request.WorkspaceRoot);
        // The title comes from the first message whose role matches "user" in any case and whose
        // content is not blank. With none, it is "Conversation". A 200-character first user
        // message yields its first 80 characters as the title.
        var firstUser = messages.FirstOrDefault(message =>
            message.Role.Equals("user", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(message.Content));
        var title = firstUser?.Content ?? "Conversation";
        // The reconciler receives the resolved persisted key as well as the raw session id and
        // workspace root. It also gets every remaining message, including blank ones and those
        // whose role is not user.
        _clientReconciler?.Reconcile(
            persisted,
            messages.Select(message => new ConversationClientEntry(
                    message.Role,
                    message.Content,
                    message.Id,
                    message.Kind,
                    message.At,
                    message.Metadata)).ToArray() ?? Array.Empty<ConversationClientEntry>(),
            request.SessionId,
            request.WorkspaceRoot,
            title.Length > 80 ? title[..80] : title);

        return NoContent();
    }

    // Display-log read for one session: entries after afterEntryId, bounded by max.
    [HttpGet("conversations/log")]
    public ActionResult<object> GetConversationLog(
        [FromQuery] string sessionId,
        [FromQuery] string? workspaceRoot,
        [FromQuery] long afterEntryId = 0,
        [FromQuery] int max = 500)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return BadRequest("sessionId is required.");
        }

        // A session whose key does not resolve reads as an empty array, not 404. Defaults
        // afterEntryId 0 and max 500 go straight to the display projection.
        var resolved = sessionContextKeys.Resolve(sessionId, workspaceRoot);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return Ok(Array.Empty<object>());
        }

        var entries = ConversationLogDisplayProjection.Read(_conversationLog, resolved, afterEntryId, max);
        return Ok(entries);
    }

    // Worker local: delete a single conversation. 204 on success, 404 if nothing was deleted.
    [HttpDelete("conversations")]
    public async Task<IActionResult> DeleteConversation(
        [FromQuery] string sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return BadRequest("sessionId is required.");
        }

        // The service's boolean result maps directly to 204 when something was deleted and 404
        // when nothing was.
        var deleted = await conversationContextService.DeleteAsync(sessionId, workspaceRoot, cancellationToken);
        return deleted ? NoContent() : NotFound();
    }

    // Worker local: move a conversation between workspaces. Reports Conflict when the
    // conversation log refuses the move.
    public sealed record MoveConversationRequest(string SessionId, string? FromWorkspaceRoot, string ToWorkspaceRoot);

    [HttpPost("conversations/move")]
    public IActionResult MoveConversation([FromBody] MoveConversationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(request.ToWorkspaceRoot))
        {
            return BadRequest("sessionId and toWorkspaceRoot are required.");
        }

        // Both keys are resolved from the same session id with different roots, and a null
        // FromWorkspaceRoot goes to the resolver as is. A blank key on either side returns 404
        // before the log is touched; a refused move returns 409.
        var fromKey = sessionContextKeys.Resolve(request.SessionId, request.FromWorkspaceRoot);
        var toKey = sessionContextKeys.Resolve(request.SessionId, request.ToWorkspaceRoot);
        if (string.IsNullOrWhiteSpace(fromKey) || string.IsNullOrWhiteSpace(toKey))
        {
            return NotFound();
        }

        if (!_conversationLog.Move(fromKey, toKey, request.ToWorkspaceRoot))
        {
            return Conflict();
        }

        return NoContent();
    }

    // Worker local: delete the whole local conversation store. Returns deleted count.
    [HttpDelete("conversations/all")]
    public async Task<ActionResult<object>> DeleteAllConversations(CancellationToken cancellationToken)
    {
        // The count comes back in an anonymous object, serialized as a single "deleted" property.
        var count = await conversationContextService.DeleteAllAsync(cancellationToken);
        return Ok(new { deleted = count });
    }
}
