/*
 * Turns worker task requests into background agent runs and reports on them. CreateAsync validates
 * the prompt, model settings and optional artifact flow, records conversation context, builds an
 * AgentBackgroundTaskRequest and enqueues it on the runner. It then remembers the workspace,
 * conversation and creation time in an in-memory dictionary keyed by the runner's task id. Get,
 * List, Interject, the approval decisions and Cancel ask the runner for current state and, where
 * they return a task, merge it with that metadata through Map, which also translates runner status
 * strings into worker statuses. Rollback requires a checkpoint before delegating, StreamEvents
 * wraps each runner event in a numbered envelope, and run listings come from the run history
 * service rather than the runner.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Contracts.Reporting;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Migration-safe bridge to the existing LLM agent loop.
/// </summary>
public sealed class TransitionalWorkerTaskService : ITransitionalWorkerTaskService
{
    private readonly IAgentBackgroundTaskRunner _runner;
    private readonly ITransitionalWorkerWorkspaceService _workspaces;
    private readonly ITransitionalWorkerRunHistoryService _runHistory;
    private readonly ICheckpointManager _checkpointManager;
    private readonly IRollbackManager _rollbackManager;
    private readonly IConversationContextService _conversationContext;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional: when it is null, own-key requests still run, but Select is skipped and ApiKey
    /// stays null because both calls use null-conditional access.
    /// </summary>
    private readonly GarneTo.Api.Infrastructure.LLM.IWorkerByokCredentialStore? _providerCredentials;
    private readonly GarneTo.Api.Core.Agent.Documents.IArtifactFlowResolver? _artifactFlows;
    /// <summary>
    /// Filled only by CreateAsync, keyed case-insensitively so a task id in any casing finds its
    /// entry; tasks this instance did not create get fallback values from Metadata.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskMetadata> _metadata = new(StringComparer.OrdinalIgnoreCase);

    public TransitionalWorkerTaskService(
        IAgentBackgroundTaskRunner runner,
        ITransitionalWorkerWorkspaceService workspaces,
        ITransitionalWorkerRunHistoryService runHistory,
        ICheckpointManager checkpointManager,
        IRollbackManager rollbackManager,
        IConversationContextService conversationContext,
        TimeProvider timeProvider,
        IWorkerByokCredentialStore? providerCredentials = null,
        GarneTo.Api.Core.Agent.Documents.IArtifactFlowResolver? artifactFlows = null)
    {
        _runner = runner;
        _workspaces = workspaces;
        _runHistory = runHistory;
        _checkpointManager = checkpointManager;
        _rollbackManager = rollbackManager;
        _conversationContext = conversationContext;
        _timeProvider = timeProvider;
        _providerCredentials = providerCredentials;
        _artifactFlows = artifactFlows;
    }

    /// <summary>
    /// Overload without a conversation context service; it passes
    /// NullConversationContextService.Instance, so the conversation recording step in CreateAsync
    /// goes to that instance.
    /// </summary>
    public TransitionalWorkerTaskService(
        IAgentBackgroundTaskRunner runner,
        ITransitionalWorkerWorkspaceService workspaces,
        ITransitionalWorkerRunHistoryService runHistory,
        ICheckpointManager checkpointManager,
        IRollbackManager rollbackManager,
        TimeProvider timeProvider,
        IWorkerByokCredentialStore? providerCredentials = null,
        GarneTo.Api.Core.Agent.Documents.IArtifactFlowResolver? artifactFlows = null)
        : this(
            runner,
            workspaces,
            runHistory,
            checkpointManager,
            rollbackManager,
            NullConversationContextService.Instance,
            timeProvider,
            providerCredentials,
            artifactFlows)
    {
    }

    /// <summary>
    /// Blocks on the async path with no cancellation; GetAwaiter().GetResult() rethrows the
    /// original exception, so callers see WorkerEndpointException itself rather than an
    /// AggregateException.
    /// </summary>
    public WorkerTaskResponse Create(WorkerTaskCreateRequest request, string accessToken)
        => CreateAsync(request, accessToken, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<WorkerTaskResponse> CreateAsync(
        WorkerTaskCreateRequest request,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Checked before any workspace lookup, conversation recording or enqueue, so a blank
        // prompt causes no side effects.
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            throw new WorkerEndpointException(400, "prompt_required", "Task prompt is required.");
        }

        ModelSettingsValidator.Validate(request.ModelSettings);

        // This root is reused for artifact flow resolution, conversation compaction and the agent
        // request context.
        var workspaceRoot = _workspaces.RequireRoot(request.WorkspaceId);
        ArtifactDestinationPolicy? artifactDestination = null;
        // A request that names an artifact flow is rejected rather than run without one when no
        // resolver is registered.
        if (request.ArtifactFlow is { } flow)
        {
            if (_artifactFlows is null)
            {
                throw new WorkerEndpointException(
                    400, "invalid_artifact_flow",
                    "No feature handles artifact flows in this worker.");
            }

            try
            {
                artifactDestination = _artifactFlows.Resolve(
                    workspaceRoot, request.ConversationId, flow);
            }
            catch (GarneTo.Api.Core.Agent.Documents.ArtifactFlowRejectedException ex)
            {
                // Resolver rejections keep their message but are reported as a 400 with the same
                // error code as the missing-resolver case.
                throw new WorkerEndpointException(400, "invalid_artifact_flow", ex.Message);
            }
        }
        // Runs before the enqueue, so if recording or compaction throws, no task is created.
        if (!string.IsNullOrWhiteSpace(request.ConversationId))
        {
            await _conversationContext.RecordAndCompactIfNeededAsync(
                request.ConversationId,
                workspaceRoot,
                forceCompaction: false,
                cancellationToken);
        }

        // API-key mode selects the stored local provider before the agent loop.
        if (request.ProviderSelection?.UseOwnKey == true)
        {
            _providerCredentials?.Select(request.ProviderSelection.ProviderId);
        }

        // Parsing rules here: OriginalInput falls back to Prompt, both task type fields parse
        // case-insensitively and become null (or no Continuation) when they do not parse, Mode
        // keeps the raw string while ExecutionMode holds the resolved enum, ApiKey is looked up
        // only for own-key selections, and blank design document paths are dropped.
        var taskRequest = new AgentBackgroundTaskRequest
        {
            TaskType = AgentBackgroundTaskKinds.Normalize(request.TaskType),
            SessionId = request.ConversationId,
            CloudAccessToken = NormalizeBearer(accessToken),
            InteractiveSurfaceExpected = request.InteractiveSurfaceExpected,
            AgentRequest = new AgentRequest
            {
                Input = request.Prompt,
                OriginalInput = string.IsNullOrWhiteSpace(request.OriginalPrompt)
                    ? request.Prompt
                    : request.OriginalPrompt,
                SuppressUserMessage = request.SuppressUserMessage,
                SessionId = request.ConversationId,
                TaskType = Enum.TryParse<TaskType>(request.RequestTaskType, true, out var requestTaskType)
                    ? requestTaskType
                    : null,
                TargetPath = request.TargetRelativePath,
                ArtifactDestination = artifactDestination,
                Mode = request.ExecutionMode,
                ExecutionMode = ResolveExecutionMode(request.ExecutionMode, request.Mode),
                ExperienceMode = request.Mode,
                ProviderSelection = request.ProviderSelection is null ? null : new AgentProviderSelection
                {
                    ProviderId = request.ProviderSelection.ProviderId,
                    UseOwnKey = request.ProviderSelection.UseOwnKey,
                    ModelId = request.ProviderSelection.ModelId,
                    ApiKey = request.ProviderSelection.UseOwnKey
                        ? _providerCredentials?.Get(request.ProviderSelection.ProviderId)
                        : null
                },
                ModelSettings = MapModelSettings(request.ModelSettings, _providerCredentials),
                TemplateId = request.TemplateId,
                AppDepth = request.AppDepth,
                DesignDocuments = request.DesignDocuments?.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray()
                    ?? Array.Empty<string>(),
                Continuation = Enum.TryParse<TaskType>(request.OriginTaskType, true, out var originTaskType)
                    ? new AgentContinuationContext { OriginTaskType = originTaskType }
                    : null,
                Images = request.Images?.Select(image => new AgentImageAttachment
                {
                    Id = image.Id,
                    Base64 = image.Base64,
                    MimeType = image.MimeType,
                    Name = image.Name
                }).ToArray() ?? Array.Empty<AgentImageAttachment>(),
                Stream = true,
                Context = new AgentRequestContext { WorkspaceRoot = workspaceRoot },
                RelevantSections = request.EditorSelection is null
                    ? Array.Empty<CodeContextSection>()
                    : new[]
                    {
                        new CodeContextSection
                        {
                            // Path may be null when no target path was sent. StartLine is clamped
                            // to at least 1 and EndLine to at least that start; for example
                            // StartLine 0 and EndLine -3 become 1 and 1, and a 10,000-character
                            // selection keeps only its first 4000 characters.
                            Path = request.TargetRelativePath,
                            Purpose = "Current editor selection",
                            StartLine = Math.Max(1, request.EditorSelection.StartLine),
                            EndLine = Math.Max(Math.Max(1, request.EditorSelection.StartLine), request.EditorSelection.EndLine),
                            Content = request.EditorSelection.Text[..Math.Min(request.EditorSelection.Text.Length, 4000)],
                            Source = "editor_selection"
                        }
                    },
                ConversationMessages = Array.Empty<AgentConversationMessage>()
            }
        };

        AgentBackgroundTaskState state;
        try
        {
            // The runner signals a refused request with InvalidOperationException, which becomes a
            // 400 task_rejected carrying the runner's message.
            state = _runner.Enqueue(taskRequest);
        }
        catch (InvalidOperationException ex)
        {
            throw new WorkerEndpointException(400, "task_rejected", ex.Message);
        }

        // Creation time is taken after the enqueue succeeds; the entry is stored under the
        // runner-issued id, replacing any earlier entry with that id.
        var createdAt = _timeProvider.GetUtcNow();
        _metadata[state.TaskId] = new TaskMetadata(request.WorkspaceId, request.ConversationId, createdAt);
        return Map(state, _metadata[state.TaskId]);
    }

    private static AgentModelSettings? MapModelSettings(
        WorkerModelSettings? settings,
        IWorkerByokCredentialStore? credentials)
        => WorkerModelSettingsMapper.Map(settings, credentials);

    public WorkerTaskResponse Get(string taskId)
    {
        // A 404 comes only from the runner not knowing the task; missing local metadata falls back
        // instead of failing.
        var state = _runner.GetState(taskId)
            ?? throw new WorkerEndpointException(404, "task_not_found", "Task not found.");
        return Map(state, Metadata(taskId));
    }

    /// <summary>
    /// Passes the runner's snapshot through unchanged, including null.
    /// </summary>
    public UserReportSnapshot? GetReportSnapshot(string taskId)
        => _runner.GetReportSnapshot(taskId);

    public WorkerTaskListResponse List(string? conversationId)
    {
        // With a conversation id (trimmed) the runner chooses the tasks; without one only tasks
        // created through this instance are listed, and ids the runner returns null for are
        // filtered out below.
        IEnumerable<AgentBackgroundTaskState?> states = !string.IsNullOrWhiteSpace(conversationId)
            ? _runner.GetStatesByConversation(conversationId.Trim())
            : _metadata.Keys.Select(_runner.GetState);

        return new WorkerTaskListResponse(states
            .Where(state => state is not null)
            .Select(state => Map(state!, Metadata(state!.TaskId)))
            .ToArray());
    }

    public WorkerTaskResponse Interject(string taskId, WorkerTaskInterjectionRequest request)
    {
        // Either a false result or a null state counts as rejection; the runner's error text is
        // used when it gives one.
        if (!_runner.TryInterject(taskId, request.Message, out var state, out var error) || state is null)
        {
            throw new WorkerEndpointException(409, "interjection_rejected", error ?? "Task cannot accept an interjection.");
        }

        return Map(state, Metadata(taskId));
    }

    public WorkerTaskControlResponse Approve(string taskId, WorkerTaskDecisionRequest request)
        => Decide(taskId, request.ApprovalId, approve: true);

    public WorkerTaskControlResponse Reject(string taskId, WorkerTaskDecisionRequest request)
        => Decide(taskId, request.ApprovalId, approve: false);

    public WorkerTaskControlResponse Cancel(string taskId, WorkerTaskControlRequest request)
    {
        // The runner reports unknown and already finished tasks the same way, so both become 404.
        if (!_runner.TryCancel(taskId, out var state) || state is null)
        {
            throw new WorkerEndpointException(404, "task_not_found", "Task was not found or is already complete.");
        }

        // Status comes from the state the runner returned from the cancel call.
        return new WorkerTaskControlResponse(taskId, MapStatus(state.Status), true);
    }

    public WorkerTaskControlResponse Rollback(string taskId, WorkerTaskControlRequest request)
    {
        // Checked first so a task without checkpoints gets a specific 409 instead of reaching the
        // rollback manager.
        if (_checkpointManager.GetLatest(taskId) is null)
        {
            throw new WorkerEndpointException(409, "checkpoint_not_found", "No checkpoint is available for this task.");
        }

        try
        {
            // A null request body means no force.
            var result = _rollbackManager.Rollback(taskId, request?.Force ?? false);
            // The rollback result goes back as JSON in Details, using the shared web serializer
            // options.
            var details = System.Text.Json.JsonSerializer.SerializeToElement(result, Json);
            return new WorkerTaskControlResponse(taskId, "rolled_back", true, Details: details);
        }
        catch (InvalidOperationException ex)
        {
            throw new WorkerEndpointException(409, "rollback_failed", ex.Message);
        }
    }

    public async IAsyncEnumerable<WorkerTaskEvent> StreamEvents(
        string taskId,
        string correlationId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // As an async iterator, this check and its 404 run when enumeration starts, not when the
        // method is called.
        if (!_runner.Exists(taskId))
        {
            throw new WorkerEndpointException(404, "task_not_found", "Task not found.");
        }

        // Numbering restarts at 1 for each stream; every envelope gets schema version 1, a new id
        // and the time it was emitted rather than a time taken from the event.
        long sequence = 0;
        await foreach (var item in _runner.StreamEventsAsync(taskId, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return new WorkerTaskEvent(
                1,
                ++sequence,
                Guid.NewGuid().ToString("N"),
                taskId,
                NormalizeEventType(item),
                _timeProvider.GetUtcNow(),
                correlationId,
                System.Text.Json.JsonSerializer.SerializeToElement(item, Json));
        }
    }

    /// <summary>Shared execution histories are application persistence, not a per-worker runner list.</summary>
    public async Task<WorkerRunListResponse> ListRuns(CancellationToken cancellationToken)
    {
        // With no current workspace the history service receives a null root.
        var workspace = _workspaces.GetCurrent();
        var history = await _runHistory.List(workspace?.WorkspaceRoot, cancellationToken);
        return new WorkerRunListResponse(history.Select(MapRun).ToArray());
    }

    public async Task<WorkerRunSummary> GetRun(string runId, CancellationToken cancellationToken)
    {
        // Loads the full run list and matches on either RunId or TaskId, ignoring case; the first
        // match wins, and because MapRun falls back to the task id, a task id also finds runs
        // without their own id.
        var list = await ListRuns(cancellationToken);
        return list.Runs.FirstOrDefault(run =>
                   string.Equals(run.RunId, runId, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(run.TaskId, runId, StringComparison.OrdinalIgnoreCase))
               ?? throw new WorkerEndpointException(404, "run_not_found", "Run not found.");
    }

    private WorkerTaskControlResponse Decide(string taskId, string approvalId, bool approve)
    {
        // Both branches share the state and error out variables, so the checks below apply to
        // approve and reject alike.
        var accepted = approve
            ? _runner.TryApprove(taskId, approvalId, out var state, out var error)
            : _runner.TryReject(taskId, approvalId, out state, out error);
        if (!accepted || state is null)
        {
            throw new WorkerEndpointException(409, "decision_rejected", error ?? "Task is not awaiting this decision.");
        }

        return new WorkerTaskControlResponse(taskId, MapStatus(state.Status), true);
    }

    /// <summary>
    /// UpdatedAt is the time of mapping and CorrelationId is always empty; Result and PendingAction
    /// are serialized to camel-cased JSON elements only when present.
    /// </summary>
    private WorkerTaskResponse Map(AgentBackgroundTaskState state, TaskMetadata metadata)
        => new(
            state.TaskId,
            metadata.WorkspaceId,
            MapStatus(state.Status),
            state.CurrentStep,
            metadata.ConversationId,
            metadata.CreatedAtUtc,
            _timeProvider.GetUtcNow(),
            CorrelationId: string.Empty,
            TaskType: state.TaskType,
            Progress: state.Progress,
            Error: state.Error,
            Result: state.Response is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(state.Response, Json),
            PendingAction: state.PendingAction is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(state.PendingAction, Json));

    /// <summary>
    /// For tasks not created here, the workspace id is the current workspace's (or empty), there is
    /// no conversation, and the creation time is the moment of the query.
    /// </summary>
    private TaskMetadata Metadata(string taskId)
        => _metadata.TryGetValue(taskId, out var value)
            ? value
            : new TaskMetadata(_workspaces.GetCurrent()?.WorkspaceId ?? string.Empty, null, _timeProvider.GetUtcNow());

    /// <summary>
    /// Matching is exact and case-sensitive, and every unlisted value, null included, maps to
    /// "running"; for example "failedMaxAttempts" becomes "failed" and "Completed" becomes
    /// "running".
    /// </summary>
    internal static string MapStatus(string status) => status switch
    {
        "approvalRequired" => "awaiting_approval",
        "clarificationRequired" => "clarification_required",
        "paused" => "paused",
        "completed" => "completed",
        "cancelled" => "cancelled",
        "failedValidation" or "failed" or "blocked" or "failedMaxAttempts" => "failed",
        "queued" => "queued",
        _ => "running"
    };

    /// <summary>
    /// Several completion spellings collapse to "completed", "content" becomes "narration", and any
    /// unknown type is reported as "status".
    /// </summary>
    private static string NormalizeEventType(AgentStreamEvent value) => value.Type switch
    {
        "content" => "narration",
        "error" => "failed",
        "done" or "complete" or "completed" => "completed",
        "approval_required" => "approval_required",
        _ => "status"
    };

    /// <summary>
    /// An explicit mode wins when it parses (trimmed, case-insensitive; Enum.TryParse also accepts
    /// numeric text); otherwise an experience mode of "simple" in any casing, for example " Simple
    /// ", selects AutomatedWorkspaceEdit, and anything else yields null.
    /// </summary>
    internal static ExecutionPolicyMode? ResolveExecutionMode(string? requestedMode, string? experienceMode)
    {
        if (Enum.TryParse<ExecutionPolicyMode>(requestedMode?.Trim(), true, out var explicitMode))
        {
            return explicitMode;
        }

        return string.Equals(experienceMode?.Trim(), "simple", StringComparison.OrdinalIgnoreCase)
            ? ExecutionPolicyMode.AutomatedWorkspaceEdit
            : null;
    }

    private static string? NormalizeBearer(string? authorization)
    {
        // Blank input becomes null; the prefix check ignores case, so "bearer  abc " yields "abc",
        // while a value of just "Bearer " yields an empty string rather than null.
        if (string.IsNullOrWhiteSpace(authorization)) return null;
        return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization[7..].Trim()
            : authorization.Trim();
    }

    /// <summary>
    /// A run without its own id uses the task id. A run that kept no start time (a session-only
    /// entry) starts at its last update.
    /// </summary>
    private static WorkerRunSummary MapRun(AgentRunHistoryEntry history) => new(
        RunId: history.RunId ?? history.TaskId,
        TaskId: history.TaskId,
        Status: history.IsCompleted ? "completed" : history.IsFailed ? "failed" : "running",
        StartedAtUtc: history.StartedAtUtc ?? history.LastUpdatedUtc,
        CompletedAtUtc: history.IsRunning ? null : history.LastUpdatedUtc,
        ConversationId: history.ConversationId,
        Objective: history.Objective,
        WorkItemId: history.WorkItemId,
        Stage: history.Stage,
        StatusMessage: history.StatusMessage,
        CheckpointCount: history.CheckpointCount,
        CommandCount: history.CommandCount,
        LatestCheckpointId: history.LatestCheckpointId);

    /// <summary>
    /// Web defaults give camel-cased property names and case-insensitive reading, shared by every
    /// serialization in this class.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Local facts the runner state does not carry, kept per task by CreateAsync.
    /// </summary>
    private sealed record TaskMetadata(string WorkspaceId, string? ConversationId, DateTimeOffset CreatedAtUtc);
}
