/*
 * Exposes worker-mode HTTP endpoints under worker/v1, all behind the agent-access policy. The
 * endpoints list provider models, test provider connections, report provider health and read task
 * runs. Provider and health endpoints forward to injected services and wrap the results in Ok. The
 * run endpoints fetch a run summary from the task service. The details endpoint then passes that
 * summary to WorkerRunDetailsReader, which finds the run's conversation in the conversation log
 * and rebuilds its event stream and final outcome, throwing a 404 WorkerEndpointException when
 * nothing persisted is found.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/providers")]
public sealed class WorkerProviderController : ControllerBase
{
    private readonly IProviderConnectionTestService providerTests;
    private readonly ModelProviderRegistry modelRegistry;

    public WorkerProviderController(IProviderConnectionTestService providerTests, ModelProviderRegistry modelRegistry)
    {
        this.providerTests = providerTests;
        this.modelRegistry = modelRegistry;
    }

    [HttpGet("models")]
    public ActionResult<IReadOnlyList<WorkerProviderModel>> Models([FromQuery] string providerId)
    {
        // A missing or whitespace-only providerId is rejected with 400 before any registry lookup,
        // so the Trim calls below never see null.
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return BadRequest("providerId is required.");
        }

        // A profile is listed only if ByokEligible is set, it supports text generation or
        // streaming, and its Provider equals the trimmed id ignoring case; for example, " local "
        // matches a profile whose Provider is "Local". Zero matches returns an empty array with
        // 200, not 404.
        var models = modelRegistry.GetProfiles()
            .Where(profile => profile.ByokEligible
                && (profile.Capabilities.Contains(ModelCapability.TextGeneration)
                    || profile.Capabilities.Contains(ModelCapability.Streaming))
                && string.Equals(profile.Provider, providerId.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(profile => new WorkerProviderModel(
                profile.ModelId,
                profile.EffectiveDisplayName,
                profile.MaxContextTokens,
                profile.MaxOutputTokens,
                profile.Capabilities.Contains(ModelCapability.Vision),
                profile.Capabilities.Contains(ModelCapability.Reasoning),
                profile.Pricing.InputPerMillion,
                profile.Pricing.OutputPerMillion))
            .ToArray();
        return Ok(models);
    }

    [HttpPost("test")]
    public async Task<ActionResult<ProviderConnectionTestResult>> Test(
        ProviderConnectionTestRequest request,
        CancellationToken cancellationToken)
    {
        // The test result is returned with 200 whatever it contains; this action adds no error
        // mapping of its own.
        var result = await providerTests.TestAsync(request, cancellationToken);
        return Ok(result);
    }
}

/// <summary>
/// The two booleans come from the Vision and Reasoning capabilities, and both prices are copied
/// from the profile's per-million pricing.
/// </summary>
public sealed record WorkerProviderModel(
    string ModelId,
    string DisplayName,
    int MaxContextTokens,
    int MaxOutputTokens,
    bool SupportsVision,
    bool SupportsReasoning,
    double InputPricePerMillion,
    double OutputPricePerMillion);

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/provider-health")]
public sealed class WorkerProviderHealthController : ControllerBase
{
    private readonly ProviderHealthMonitor health;
    public WorkerProviderHealthController(ProviderHealthMonitor health) { this.health = health; }
    /// <summary>
    /// Each request returns a fresh snapshot from health.Current(), wrapped with 200 even when it
    /// holds no problems.
    /// </summary>
    [HttpGet]
    public ActionResult<ProviderHealthResponse> Get() => Ok(new ProviderHealthResponse(health.Current()));
}

public sealed record ProviderHealthResponse(IReadOnlyList<ProviderProblem> Problems);

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/runs")]
public sealed class WorkerRunController : WorkerControllerSupport
{
    private readonly ITransitionalWorkerTaskService tasks;
    private readonly IWorkerRunDetailsReader details;

    public WorkerRunController(ITransitionalWorkerTaskService tasks, IWorkerRunDetailsReader details)
    {
        this.tasks = tasks;
        this.details = details;
    }

    [HttpGet]
    public async Task<ActionResult<WorkerRunListResponse>> List(CancellationToken cancellationToken)
    {
        // Each run action catches WorkerEndpointException and turns it into a response through the
        // inherited Error helper; any other exception propagates.
        try { return Ok(await tasks.ListRuns(cancellationToken)); }
        catch (WorkerEndpointException exception) { return Error(exception); }
    }

    [HttpGet("{runId}")]
    public async Task<ActionResult<WorkerRunSummary>> Get(string runId, CancellationToken cancellationToken)
    {
        try { return Ok(await tasks.GetRun(runId, cancellationToken)); }
        catch (WorkerEndpointException exception) { return Error(exception); }
    }

    [HttpGet("{runId}/details")]
    public async Task<ActionResult<WorkerRunDetailsResponse>> Details(
        string runId,
        CancellationToken cancellationToken)
    {
        // GetRun must succeed first because its summary supplies the conversation and task ids the
        // reader needs; the reader's own not-found exception is caught by the same handler.
        try { return Ok(details.Read(await tasks.GetRun(runId, cancellationToken))); }
        catch (WorkerEndpointException exception) { return Error(exception); }
    }
}

public sealed class WorkerRunDetailsReader : IWorkerRunDetailsReader
{
    private readonly GarneTo.Api.Core.Agent.Persistence.IConversationLog conversationLog;
    private readonly GarneTo.Api.Core.Agent.ISessionContextKeyResolver contextKeys;
    private readonly ITransitionalWorkerWorkspaceService workspaces;

    public WorkerRunDetailsReader(
        GarneTo.Api.Core.Agent.Persistence.IConversationLog conversationLog,
        GarneTo.Api.Core.Agent.ISessionContextKeyResolver contextKeys,
        ITransitionalWorkerWorkspaceService workspaces)
    {
        this.conversationLog = conversationLog;
        this.contextKeys = contextKeys;
        this.workspaces = workspaces;
    }

    public WorkerRunDetailsResponse Read(WorkerRunSummary run)
    {
        // With no current workspace, workspaceRoot is null and the resolver is called with null.
        var workspaceRoot = workspaces.GetCurrent()?.WorkspaceRoot;
        var conversationKey = contextKeys.Resolve(run.ConversationId, workspaceRoot);
        // Fallback when the resolver yields nothing: only the items List returns for max 500 are
        // searched for one whose SessionId equals the run's ConversationId ignoring case, and that
        // item's key is used.
        if (string.IsNullOrWhiteSpace(conversationKey))
        {
            conversationKey = conversationLog.List(max: 500)
                .FirstOrDefault(item => string.Equals(item.SessionId, run.ConversationId, StringComparison.OrdinalIgnoreCase))
                ?.ConversationKey;
        }
        if (string.IsNullOrWhiteSpace(conversationKey)) throw new WorkerEndpointException(404, "run_details_not_found", "Persisted run details were not found.");

        // Up to 5000 entries are read and kept only when their TaskId matches this run, since one
        // conversation can hold entries for several tasks.
        var entries = conversationLog.Read(conversationKey!, max: 5000)
            .Where(entry => string.Equals(entry.TaskId, run.TaskId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Only Event entries with a payload become events, and Sequence is renumbered from 1 in
        // that filtered order, so three matching entries get 1, 2 and 3 whatever their original
        // positions. Clone lets each payload outlive the entry's underlying JSON document.
        var events = entries
            .Where(entry => entry.Kind == ConversationEntryKind.Event && entry.Payload.HasValue)
            .Select((entry, index) => new WorkerTaskEvent(
                ProtocolVersion: 1,
                Sequence: index + 1,
                EventId: $"archive-{entry.EntryId}",
                TaskId: run.TaskId,
                EventType: EventType(entry.Payload!.Value),
                TimestampUtc: entry.AtUtc,
                CorrelationId: string.Empty,
                Payload: entry.Payload.Value.Clone()))
            .ToArray();
        // If several TaskOutcome entries exist, the last one wins.
        var outcome = entries.LastOrDefault(entry => entry.Kind == ConversationEntryKind.TaskOutcome)?.Content;
        // Details count as missing only when there are neither events nor a non-blank outcome;
        // either one alone is enough to return a response.
        if (events.Length == 0 && string.IsNullOrWhiteSpace(outcome))
        {
            throw new WorkerEndpointException(404, "run_details_not_found", "Persisted run details were not found.");
        }

        return new WorkerRunDetailsResponse(run, events, outcome);
    }

    private static string EventType(JsonElement payload)
    {
        // Failure checks run first, so a payload with type "content" and eventName "task_failed"
        // maps to failed. A payload matching no rule becomes narration when its type is content,
        // and status otherwise.
        var type = String(payload, "type");
        var action = String(payload, "eventName");
        if (type == "error" || action == "task_failed") return "failed";
        if (type is "done" or "complete" or "completed" || action == "task_completed") return "completed";
        if (action == "action_approval_required") return "approval_required";
        return type == "content" ? "narration" : "status";
    }

    /// <summary>
    /// Returns null unless the payload is an object whose named property holds a JSON string, so
    /// missing fields or non-string values never match the comparisons in EventType.
    /// </summary>
    private static string? String(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
}
