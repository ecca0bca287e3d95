/*
 * Serves the agent's HTTP API under api/agent. It covers direct runs (a single JSON reply, or a
 * stream of newline-delimited JSON events), background tasks (enqueue, poll, cancel, interject,
 * review, approve, reject, event streams), the server-side conversation log, session and run state
 * with a context-budget risk view, checkpoints with rollback, and read-only admin models. Most
 * actions first turn a raw sessionId plus workspaceRoot into a scoped key with the session key
 * resolver, then hand off to a service. The constructor replaces most missing optional services
 * with shared Null instances or locally built defaults. Failures are usually reported as an
 * AgentResponse whose Type is "error".
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Protection;
using GarneTo.Api.Core.Agent.Prompts;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Resume;
using GarneTo.Api.Core.Agent.RunLedger;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Core.Agent.Status;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Enterprise.Policy;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Infrastructure.Billing;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Controllers;

/// <summary>
/// Every action inherits the "agent-access" authorization policy and the api/agent prefix. Actions
/// that also declare a route starting with "/" are reachable at that absolute /worker/v1 path too.
/// Each of those also carries WorkerModeOnly.
/// </summary>
[ApiController]
[Authorize(Policy = "agent-access")]
[Route("api/agent")]
public sealed class AgentController : ControllerBase
{
    /// <summary>
    /// Web defaults put camelCase property names on the wire. The task event stream and
    /// WriteStreamEventAsync share this one static instance, so both streams serialize events the
    /// same way and the serializer can reuse its cached type metadata.
    /// </summary>
    private static readonly JsonSerializerOptions StreamJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IAgentOrchestrator _orchestrator;
    private readonly IAgentExecutionStateService _executionStateService;
    private readonly ICursorEditService _cursorEditService;
    private readonly IInlineSuggestionService _inlineSuggestionService;
    private readonly IWorkspaceExecutionContextAccessor _workspaceExecutionContextAccessor;
    private readonly ISessionContextKeyResolver _sessionContextKeyResolver;
    /// <summary>
    /// This field can hold null even though its type is not nullable, because the constructor
    /// assigns it with the null-forgiving operator. GetRunRiskState tests it for null before
    /// calling it.
    /// </summary>
    private readonly IContextBudgetTracker _contextBudgetTracker;
    private readonly IConversationLog _conversationLog;
    /// <summary>
    /// This field can also hold null when no reconciler is registered. SaveConversationMessages
    /// calls it through the null-conditional operator, so in that case a save writes nothing but
    /// still answers 200.
    /// </summary>
    private readonly IConversationClientReconciler _conversationClientReconciler;
    private readonly IConversationContextService _conversationContextService;
    private readonly ISessionContextEngine _sessionContextEngine;
    private readonly IAgentBackgroundTaskRunner _backgroundTaskRunner;
    private readonly IAgentAuditTrailService _auditTrailService;
    private readonly IAgentOptimizationPolicyService _optimizationPolicyService;
    private readonly IPilotModeService _pilotModeService;
    private readonly IFailureReplayService _failureReplayService;
    private readonly IAgentTimelineService _timelineService;
    private readonly ITargetFileIdentityService _targetFileIdentityService;
    private readonly IPatchApplicationEngine _patchApplicationEngine;
    private readonly ILLMTraceWriter _traceWriter;
    private readonly IResourceProtectionQueryService _protectionQueryService;
    private readonly IPromptComposer _promptComposer;
    private readonly IContextBudgetPolicyResolver _contextBudgetPolicyResolver;
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly IAgentRunStateStore _runStateStore;
    private readonly ICompressionArchiveStore _compressionArchiveStore;
    private readonly IAgentRunLedger _runLedger;
    private readonly IApprovalDurabilityStore _approvalDurabilityStore;
    private readonly IAgentResumeSnapshotService _resumeSnapshotService;
    private readonly IValidationStateStore _validationStateStore;
    private readonly ScaffoldBuildVerifier _scaffoldBuildVerifier;
    /// <summary>
    /// Stays null when no repair loop is registered. TryVerifyAppliedBuild then only verifies the
    /// build and makes no repair attempts.
    /// </summary>
    private readonly ScaffoldBuildRepairLoop? _scaffoldBuildRepairLoop;
    private readonly ICheckpointManager _checkpointManager;
    private readonly IRollbackManager _rollbackManager;
    private readonly IAgentRunUsageTracker _usageTracker;
    private readonly ILogger<AgentController> _logger;
    /// <summary>
    /// Stays null when no tester is registered. TestProviderConnection checks for that and answers
    /// 503 instead of calling it.
    /// </summary>
    private readonly IProviderConnectionTestService? _providerConnectionTestService;
    /// <summary>
    /// Holds the bound options value or a default-constructed instance. GetUsage raises both of its
    /// numbers to at least 1 before dividing by them.
    /// </summary>
    private readonly ManagedCreditsOptions _managedCredits;

    /// <summary>
    /// Everything after logger is optional. Each missing optional service is swapped for a Null
    /// Instance or a concrete default built here. After construction, only four fields can be null:
    /// the repair loop, the provider tester, the budget tracker and the client reconciler.
    /// </summary>
    public AgentController(
        IAgentOrchestrator orchestrator,
        IAgentExecutionStateService executionStateService,
        ICursorEditService cursorEditService,
        IInlineSuggestionService inlineSuggestionService,
        IWorkspaceExecutionContextAccessor workspaceExecutionContextAccessor,
        ISessionContextKeyResolver sessionContextKeyResolver,
        ISessionContextEngine sessionContextEngine,
        IAgentBackgroundTaskRunner backgroundTaskRunner,
        IAgentAuditTrailService auditTrailService,
        IAgentOptimizationPolicyService optimizationPolicyService,
        IPilotModeService pilotModeService,
        IFailureReplayService failureReplayService,
        IAgentTimelineService timelineService,
        IPatchApplicationEngine patchApplicationEngine,
        ILLMTraceWriter traceWriter,
        ILogger<AgentController> logger,
        ITargetFileIdentityService? targetFileIdentityService = null,
        IResourceProtectionQueryService? protectionQueryService = null,
        IPromptComposer? promptComposer = null,
        IContextBudgetPolicyResolver? contextBudgetPolicyResolver = null,
        IEnterprisePolicyService? enterprisePolicyService = null,
        IAgentRunStateStore? runStateStore = null,
        ICompressionArchiveStore? compressionArchiveStore = null,
        IAgentRunLedger? runLedger = null,
        IApprovalDurabilityStore? approvalDurabilityStore = null,
        IAgentResumeSnapshotService? resumeSnapshotService = null,
        IValidationStateStore? validationStateStore = null,
        ScaffoldBuildVerifier? scaffoldBuildVerifier = null,
        ScaffoldBuildRepairLoop? scaffoldBuildRepairLoop = null,
        ICheckpointManager? checkpointManager = null,
        IRollbackManager? rollbackManager = null,
        IAgentRunUsageTracker? usageTracker = null,
        IProviderConnectionTestService? providerConnectionTestService = null,
        IOptions<ManagedCreditsOptions>? managedCreditsOptions = null,
        IContextBudgetTracker? contextBudgetTracker = null,
        IConversationContextService? conversationContextService = null,
        IConversationClientReconciler? conversationClientReconciler = null,
        IConversationLog? conversationLog = null)
    {
        // The null-forgiving operator only silences the compiler. A missing tracker is stored as
        // null, not replaced.
        _contextBudgetTracker = contextBudgetTracker!;
        _conversationLog = conversationLog ?? NullConversationLog.Instance;
        _conversationClientReconciler = conversationClientReconciler!;
        _conversationContextService = conversationContextService ?? NullConversationContextService.Instance;
        _managedCredits = managedCreditsOptions?.Value ?? new ManagedCreditsOptions();
        _orchestrator = orchestrator;
        _executionStateService = executionStateService;
        _cursorEditService = cursorEditService;
        _inlineSuggestionService = inlineSuggestionService;
        _workspaceExecutionContextAccessor = workspaceExecutionContextAccessor;
        _sessionContextKeyResolver = sessionContextKeyResolver;
        _sessionContextEngine = sessionContextEngine;
        _backgroundTaskRunner = backgroundTaskRunner;
        _auditTrailService = auditTrailService;
        _optimizationPolicyService = optimizationPolicyService;
        _pilotModeService = pilotModeService;
        _failureReplayService = failureReplayService;
        _timelineService = timelineService;
        _patchApplicationEngine = patchApplicationEngine;
        // The default identity service wraps the injected workspace execution context accessor in
        // a WorkspacePathResolver. ResolveFileDebug uses whichever service ends up here.
        _targetFileIdentityService = targetFileIdentityService
            ?? new TargetFileIdentityService(new WorkspacePathResolver(_workspaceExecutionContextAccessor));
        _protectionQueryService = protectionQueryService ?? NullResourceProtectionQueryService.Instance;
        _promptComposer = promptComposer ?? NullPromptComposer.Instance;
        _contextBudgetPolicyResolver = contextBudgetPolicyResolver ?? NullContextBudgetPolicyResolver.Instance;
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _runStateStore = runStateStore ?? NullAgentRunStateStore.Instance;
        _compressionArchiveStore = compressionArchiveStore ?? NullCompressionArchiveStore.Instance;
        _runLedger = runLedger ?? NullAgentRunLedger.Instance;
        _approvalDurabilityStore = approvalDurabilityStore ?? NullApprovalDurabilityStore.Instance;
        _resumeSnapshotService = resumeSnapshotService ?? NullAgentResumeSnapshotService.Instance;
        _validationStateStore = validationStateStore ?? NullValidationStateStore.Instance;
        // The default verifier runs build commands through a ProcessBuildCommandRunner. It is used
        // whenever no repair loop is present.
        _scaffoldBuildVerifier = scaffoldBuildVerifier
            ?? new ScaffoldBuildVerifier(new ProcessBuildCommandRunner());
        _scaffoldBuildRepairLoop = scaffoldBuildRepairLoop;
        // The checkpoint manager must be assigned before the rollback manager, because the default
        // rollback manager is built from this field.
        _checkpointManager = checkpointManager
            ?? new CheckpointManager();
        // The default rollback manager wraps _checkpointManager, whichever instance that turned
        // out to be. That way RollbackTask's GetLatest check, CreateCheckpoint and the rollback
        // itself all work against the same checkpoint store.
        _rollbackManager = rollbackManager
            ?? new RollbackManager(_checkpointManager);
        _usageTracker = usageTracker ?? NullAgentRunUsageTracker.Instance;
        _traceWriter = traceWriter;
        _logger = logger;
        _providerConnectionTestService = providerConnectionTestService;
        _logger.LogInformation(
            "AgentController initialized with dependencies.");
    }

    [HttpPost("providers/test")]
    [ProducesResponseType(typeof(GarneTo.Api.Contracts.ProviderConnectionTestResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(GarneTo.Api.Contracts.ProviderConnectionTestResult), StatusCodes.Status503ServiceUnavailable)]
    public async Task<ActionResult<GarneTo.Api.Contracts.ProviderConnectionTestResult>> TestProviderConnection(
        [FromBody] GarneTo.Api.Contracts.ProviderConnectionTestRequest request,
        CancellationToken cancellationToken)
    {
        // With no tester registered, the action still returns a ProviderConnectionTestResult body,
        // echoing ProviderId and Model from the request with Models null. Clients can therefore
        // parse one shape for both outcomes; only the status code differs.
        if (_providerConnectionTestService is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new GarneTo.Api.Contracts.ProviderConnectionTestResult(
                    Status: "failed",
                    Code: "endpoint",
                    Message: "Provider connection testing is unavailable in this build.",
                    ProviderId: request.ProviderId,
                    Model: request.Model,
                    Models: null));
        }

        // Whatever the service returns goes out as 200, including a test that reports failure.
        // Only the missing-service case uses 503.
        var result = await _providerConnectionTestService.TestAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpPost("tasks")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status202Accepted)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentBackgroundTaskState>> EnqueueTask(
        [FromBody] AgentBackgroundTaskRequest request,
        CancellationToken cancellationToken)
    {
        // The workspace root comes only from the inner agent request's context. The session id
        // prefers the outer request's value and falls back to the inner one.
        var workspaceRoot = request.AgentRequest?.Context?.WorkspaceRoot;
        var rawSessionId = request.SessionId ?? request.AgentRequest?.SessionId;
        // Both the outer and inner session ids are overwritten with the scoped key before Enqueue.
        // GetConversationTaskStates later queries the runner by the same resolved key.
        var scopedSessionId = _sessionContextKeyResolver.Resolve(rawSessionId, workspaceRoot);
        request.SessionId = scopedSessionId;
        if (request.AgentRequest is not null)
        {
            request.AgentRequest.SessionId = scopedSessionId;
        }

        // UserId is set from the authenticated NameIdentifier claim only when that claim parses as
        // a Guid. Otherwise whatever UserId the request body carried is kept unchanged.
        var authenticatedSubject = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (Guid.TryParse(authenticatedSubject, out var workerUserId))
        {
            request.UserId = workerUserId;
        }

        _logger.LogInformation(
            "Background task enqueue request received. taskType={TaskType} workspaceRoot={WorkspaceRoot} scopedSessionId={ScopedSessionId}",
            request.TaskType,
            workspaceRoot ?? "<none>",
            scopedSessionId ?? "<none>");
        _logger.LogInformation(
            "Enqueue API payload. taskType={TaskType} targetPath={TargetPath} relevantSections={RelevantSections} steps={Steps}",
            request.AgentRequest?.TaskType,
            request.AgentRequest?.TargetPath ?? "<none>",
            request.AgentRequest?.RelevantSections?.Count ?? 0,
            request.AgentRequest?.Steps?.Count ?? 0);

        // Record the conversation (compacting if needed) before the background run begins.
        await _conversationContextService.RecordAndCompactIfNeededAsync(
            rawSessionId,
            workspaceRoot,
            forceCompaction: false,
            cancellationToken);

        // Drop the client-supplied conversation history before enqueueing.
        if (request.AgentRequest is not null)
        {
            // The recording call above receives the raw session id and root, not the scoped key.
            // It has already completed by this point, so it sees the request as received. The
            // runner then gets an empty list, not null.
            request.AgentRequest.ConversationMessages = [];
        }

        try
        {
            // Enqueue returns the task's initial state. The 202 carries it so the client can poll
            // tasks/{taskId} or stream its events. An InvalidOperationException comes back as a
            // 400 with its message, but the conversation recorded above stays recorded. Other
            // exception types propagate out of the action.
            var state = _backgroundTaskRunner.Enqueue(request);
            return Accepted(state);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null
            });
        }
    }

    [HttpGet("conversations")]
    [HttpGet("/worker/v1/conversations")]
    [WorkerModeOnly]
    public ActionResult<object> ListConversations([FromQuery] int? limit)
    {
        // A null, zero or negative limit falls back to 100: limit=0 gives 100, limit=25 gives 25.
        // No upper cap is applied here.
        var take = limit is > 0 ? limit.Value : 100;
        var summaries = _conversationLog.List(take);

        // Each summary is projected into an anonymous object, so only these five fields reach the
        // client.
        return Ok(summaries.Select(summary => new
        {
            sessionId = summary.SessionId,
            workspaceRoot = summary.WorkspaceRoot,
            title = summary.Title,
            entryCount = summary.EntryCount,
            updatedAt = summary.UpdatedAtUtc
        }));
    }

    [HttpGet("conversations/messages")]
    [HttpGet("/worker/v1/conversations/messages")]
    [WorkerModeOnly]
    public ActionResult<object> GetConversationMessages([FromQuery] string? sessionId, [FromQuery] string? workspaceRoot)
    {
        var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);
        if (string.IsNullOrWhiteSpace(scopedSessionId))
        {
            // A blank scoped key returns an empty JSON array rather than 404, so a client sees "no
            // session" the same as "no messages".
            return Ok(System.Array.Empty<object>());
        }

        // Reads from the server-side conversation log, not from anything the client sent. The
        // projection shapes the stored entries for display.
        var serverDurable = ConversationLogDisplayProjection.Read(_conversationLog, scopedSessionId);

        return Ok(serverDurable);
    }

    /// <summary>
    /// Reconciles the client's current conversation snapshot into the durable server conversation log.
    /// </summary>
    [HttpPost("conversations/messages")]
    [WorkerModeOnly]
    public ActionResult SaveConversationMessages([FromBody] SaveConversationTranscriptRequest request)
    {
        var scopedSessionId = _sessionContextKeyResolver.Resolve(request.SessionId, request.WorkspaceRoot);
        // A missing session key or a null message list is acknowledged with 200, and nothing is
        // written.
        if (string.IsNullOrWhiteSpace(scopedSessionId) || request.Messages is null)
        {
            return Ok();
        }

        // seed only decides whether anything is saved and what the title is. The reconciler below
        // still receives every message in the request, including roles outside these four and
        // blank ones.
        var seed = request.Messages
            .Where(m => m.Role is "user" or "assistant" or "tool" or "tool_result"
                        && !string.IsNullOrWhiteSpace(m.Content))
            .ToList();
        // A request whose messages are all blank, or all of other roles, writes nothing and still
        // gets 200.
        if (seed.Count == 0)
        {
            return Ok();
        }

        // The title is the first user message. If there is none, it is the first seed message of
        // any of the four roles.
        var title = seed
            .FirstOrDefault(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content))?.Content
            ?? seed.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Content))?.Content
            ?? "Conversation";
        // A 120-character opening prompt becomes its first 80 characters. After this cut, the
        // length test at the reconciler call finds nothing longer than 80 and passes the title
        // through unchanged.
        if (title.Length > 80)
        {
            title = title[..80];
        }

        // Each request message is copied field for field into a ConversationClientEntry, keeping
        // id, kind, timestamp and metadata. The reconciler gets the scoped key plus the raw
        // session id and workspace root.
        _conversationClientReconciler?.Reconcile(
            scopedSessionId,
            request.Messages.Select(m => new ConversationClientEntry(m.Role, m.Content, m.Id, m.Kind, m.At, m.Metadata)).ToArray(),
            request.SessionId,
            request.WorkspaceRoot,
            title is { Length: > 80 } ? title[..80] : title);

        return Ok();
    }

    [HttpGet("conversations/context-status")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(ConversationContextStatus), StatusCodes.Status200OK)]
    public async Task<ActionResult<ConversationContextStatus>> GetConversationContextStatus(
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // The raw session id and root are passed straight to the context service; this action does
        // no key resolution of its own.
        var status = await _conversationContextService.GetStatusAsync(sessionId, workspaceRoot, cancellationToken);
        return Ok(status);
    }

    [HttpPost("conversations/compact")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(ConversationContextStatus), StatusCodes.Status200OK)]
    public async Task<ActionResult<ConversationContextStatus>> CompactConversation(
        [FromBody] CompactConversationRequest request,
        CancellationToken cancellationToken)
    {
        // forceCompaction: true asks for compaction regardless of need, unlike the enqueue path,
        // which passes false. Only the resulting status is returned to the client.
        var result = await _conversationContextService.RecordAndCompactIfNeededAsync(
            request.SessionId,
            request.WorkspaceRoot,
            forceCompaction: true,
            cancellationToken);

        return Ok(result.Status);
    }

    [HttpPost("conversations/rollover")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(ConversationRolloverResult), StatusCodes.Status200OK)]
    public async Task<ActionResult<ConversationRolloverResult>> RolloverConversation(
        [FromBody] RolloverConversationRequest request,
        CancellationToken cancellationToken)
    {
        // The raw ids, including the requested new session id, are passed through, and the
        // service's result is returned unchanged.
        var result = await _conversationContextService.RolloverAsync(
            request.SessionId,
            request.WorkspaceRoot,
            request.NewSessionId,
            cancellationToken);

        return Ok(result);
    }

    [HttpGet("tasks/{taskId}")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> GetTaskState([FromRoute] string taskId)
    {
        var state = _backgroundTaskRunner.GetState(taskId);
        if (state is null)
        {
            // An unknown task id gets 404 with an error AgentResponse body rather than an empty
            // 404.
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        return Ok(state);
    }

    [HttpGet("usage")]
    [HttpGet("/worker/v1/usage")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(AgentUsageSummary), StatusCodes.Status200OK)]
    public ActionResult<AgentUsageSummary> GetUsage()
    {
        // Both options are raised to at least 1. creditsTotal stays a positive cap, and
        // tokensPerCredit can never be zero in the division below.
        var creditsTotal = Math.Max(1, _managedCredits.AnonymousCreditsTotal);
        var tokensPerCredit = Math.Max(1, _managedCredits.TokensPerCredit);
        // Usage is read twice, once for all calls and once for managed calls only. The difference
        // between the two totals is reported as ByokTokensUsed.
        var usage = _usageTracker.GetTotalUsage();
        var managedUsage = _usageTracker.GetTotalUsage(managedOnly: true);

        // Credits are charged on managed tokens only, rounded up and capped at the total. For
        // example, 2,500 managed tokens at 1,000 tokens per credit gives ceil(2.5) = 3 credits,
        // which is reported as 2 if the total is 2. With 4,000 total tokens and 2,500 managed,
        // ByokTokensUsed is 1,500; Max(0, …) keeps it from going negative if the two reads
        // disagree.
        return Ok(new AgentUsageSummary
        {
            LlmCalls = usage.LlmCalls,
            TokensUsed = usage.TotalTokens,
            ManagedTokensUsed = managedUsage.TotalTokens,
            ByokTokensUsed = Math.Max(0, usage.TotalTokens - managedUsage.TotalTokens),
            CreditsUsed = Math.Min(creditsTotal, (int)Math.Ceiling((double)managedUsage.TotalTokens / tokensPerCredit)),
            CreditsTotal = creditsTotal
        });
    }

    [HttpGet("tasks")]
    [ProducesResponseType(typeof(AgentConversationSessionState), StatusCodes.Status200OK)]
    public async Task<ActionResult<AgentConversationSessionState>> GetConversationTaskStates(
        [FromQuery] string sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);
        // A blank scoped key yields no tasks and no session. The action still answers 200 with
        // empty lists.
        var tasks = string.IsNullOrWhiteSpace(scopedSessionId)
            ? Array.Empty<AgentBackgroundTaskState>()
            : _backgroundTaskRunner.GetStatesByConversation(scopedSessionId);

        var session = string.IsNullOrWhiteSpace(scopedSessionId)
            ? null
            : await _sessionContextEngine.GetContextBySessionIdAsync(scopedSessionId, cancellationToken);

        // The active task is the first one, in the runner's order, whose status is none of
        // completed, failed or cancelled, compared case-insensitively. If every task has finished,
        // ActiveTaskId falls back to the first task, and to null when there are no tasks.
        var activeTask = tasks.FirstOrDefault(task =>
            !string.Equals(task.Status, "completed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(task.Status, "failed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(task.Status, "cancelled", StringComparison.OrdinalIgnoreCase));

        // A task with no stored run state gets a placeholder snapshot holding only its TaskId.
        // This keeps TaskRunStates one-to-one with Tasks.
        var taskRunStates = tasks
            .Select(task => _runStateStore.Get(task.TaskId) ?? new AgentRunStateSnapshot { TaskId = task.TaskId })
            .ToArray();

        // History entries are built per task id. Entries that come back with a blank TaskId are
        // dropped, so RunHistory can be shorter than Tasks.
        var runHistory = taskRunStates
            .Select(snapshot => _runStateStore.BuildHistoryEntry(snapshot.TaskId))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.TaskId))
            .ToArray();

        // ConversationId prefers the scoped key, then the trimmed raw id, then an empty string.
        return Ok(new AgentConversationSessionState
        {
            ConversationId = scopedSessionId ?? sessionId?.Trim() ?? string.Empty,
            ActiveTaskId = activeTask?.TaskId ?? tasks.FirstOrDefault()?.TaskId,
            ActiveWorkItemId = session?.ActiveWorkItemId,
            Tasks = tasks,
            TaskRunStates = taskRunStates,
            RunHistory = runHistory
        });
    }

    [HttpPost("tasks/{taskId}/cancel")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> CancelTask([FromRoute] string taskId)
    {
        // A refused cancel maps to 404 whether the task is unknown or already finished. Review,
        // approve and reject, by contrast, separate 404 from 400.
        if (!_backgroundTaskRunner.TryCancel(taskId, out var state) || state is null)
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found or already completed.",
                Diff = null
            });
        }

        return Ok(state);
    }

    [HttpPost("tasks/{taskId}/interject")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> InterjectTask(
        [FromRoute] string taskId,
        [FromBody] AgentInterjectionRequest request)
    {
        // A missing body or a blank prompt is rejected with 400 before the runner is consulted.
        if (request is null || string.IsNullOrWhiteSpace(request.Prompt))
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "Interjection prompt is required.",
                Diff = null
            });
        }

        // Every refusal from the runner becomes a 404, carrying the runner's reason when it gives
        // one.
        if (!_backgroundTaskRunner.TryInterject(taskId, request.Prompt, out var state, out var reason) || state is null)
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = string.IsNullOrWhiteSpace(reason) ? "Task not found or already completed." : reason,
                Diff = null
            });
        }

        return Ok(state);
    }

    [HttpPost("tasks/{taskId}/review")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> SubmitReviewDecision(
        [FromRoute] string taskId,
        [FromBody] AgentReviewDecisionRequest request)
    {
        // Existence is checked first so an unknown task gets 404. Any refusal for a known task is
        // a 400 with the runner's reason, or a default message.
        if (!_backgroundTaskRunner.Exists(taskId))
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        if (!_backgroundTaskRunner.TrySubmitReviewDecision(taskId, request, out var state, out var reason) || state is null)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = string.IsNullOrWhiteSpace(reason) ? "Unable to accept review decision." : reason,
                Diff = null
            });
        }

        return Ok(state);
    }

    [HttpPost("tasks/{taskId}/approve")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> ApproveTask(
        [FromRoute] string taskId,
        [FromBody] AgentApprovalDecisionRequest request)
    {
        // The approval id is logged as "<null>" when the body or its ApprovalId is missing. The
        // request still proceeds, and the runner decides what a missing id means.
        _logger.LogInformation(
            "Approval API request received. taskId={TaskId} approvalId={ApprovalId}",
            taskId,
            request?.ApprovalId ?? "<null>");

        if (!_backgroundTaskRunner.Exists(taskId))
        {
            // A task the runner does not know has no server-side approval record, so the patches
            // the client carries are not applied.
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        // Only the approval id goes to the runner. The patches carried in the body are not handed
        // to it here.
        if (!_backgroundTaskRunner.TryApprove(taskId, request?.ApprovalId, out var state, out var reason) || state is null)
        {
            _logger.LogWarning(
                "Approval API request failed. taskId={TaskId} approvalId={ApprovalId} reason={Reason}",
                taskId,
                request?.ApprovalId ?? "<null>",
                reason ?? "<null>");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = string.IsNullOrWhiteSpace(reason) ? "Unable to approve task." : reason,
                Diff = null
            });
        }

        // The decision becomes durable only after the runner accepted it. The client's pending
        // patches and the runner's message (or, failing that, its content) are stored with it. A
        // refused approval leaves no record.
        _approvalDurabilityStore.RecordDecision(
            taskId,
            request?.ApprovalId,
            "approved",
            request?.PendingApprovalPatches ?? [],
            state.Response?.Message ?? state.Response?.Content);

        return Ok(state);
    }

    /// <summary>
    /// Applies client-supplied patches itself through the patch application engine, not through the
    /// runner, then builds a completed or blocked task state. It returns false only when input is
    /// missing: no approval id, or no usable patch. An apply failure still returns true with a
    /// blocked state, so callers must read state.Status. Patches are applied in order and the first
    /// failure stops the loop; files written by earlier patches stay written and are listed in
    /// ChangedFiles.
    /// </summary>
    private bool TryApproveDirect(
        string taskId,
        AgentApprovalDecisionRequest? request,
        out AgentBackgroundTaskState? state,
        out string? reason)
    {
        // state is assigned on every path, so it is never null when the method returns.
        state = new AgentBackgroundTaskState();
        reason = null;
        // A whitespace-only approval id counts as missing. Otherwise the id is trimmed before
        // being used in generated patch ids and in the durable record.
        var approvalId = string.IsNullOrWhiteSpace(request?.ApprovalId) ? string.Empty : request!.ApprovalId.Trim();
        if (string.IsNullOrWhiteSpace(approvalId))
        {
            reason = "Approval action is missing required data.";
            return false;
        }

        // Nulls are removed before Select, so the generated index counts only non-null patches.
        // For example, the third non-null patch of approval "a1" with no PatchId gets
        // "a1:patch:2". A patch missing its own task or approval id inherits the route's task id
        // or this approval id. Patches lacking a workspace root, target path, original hash or
        // proposed content are then discarded.
        var approvedPatches = request?.PendingApprovalPatches?
            .Where(patch => patch is not null)
            .Select((patch, index) => new ApprovedPatch
            {
                TaskId = string.IsNullOrWhiteSpace(patch.TaskId) ? taskId : patch.TaskId,
                ApprovalId = string.IsNullOrWhiteSpace(patch.ApprovalId) ? approvalId : patch.ApprovalId,
                PatchId = string.IsNullOrWhiteSpace(patch.PatchId) ? $"{approvalId}:patch:{index}" : patch.PatchId,
                WorkspaceRoot = patch.WorkspaceRoot,
                TargetPath = patch.TargetPath,
                OriginalHash = patch.OriginalHash,
                ProposedHash = patch.ProposedHash,
                ProposedContent = patch.ProposedContent,
                Diff = patch.Diff
            })
            .Where(patch => !string.IsNullOrWhiteSpace(patch.WorkspaceRoot)
                && !string.IsNullOrWhiteSpace(patch.TargetPath)
                && !string.IsNullOrWhiteSpace(patch.OriginalHash)
                && !string.IsNullOrWhiteSpace(patch.ProposedContent))
            .ToArray() ?? Array.Empty<ApprovedPatch>();

        // If no patch survives the filters, the method reports "Task not found." and returns
        // false.
        if (approvedPatches.Length == 0)
        {
            reason = "Task not found.";
            return false;
        }

        var changedFiles = new List<string>();
        foreach (var approvedPatch in approvedPatches)
        {
            // The async apply is waited on synchronously with CancellationToken.None, so a request
            // cancellation cannot interrupt a patch part-way through.
            var result = _patchApplicationEngine.ApplyApprovedAsync(approvedPatch, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!result.Applied)
            {
                var message = string.IsNullOrWhiteSpace(result.FailureMessage)
                    ? "Failed to apply approved patch."
                    : result.FailureMessage;
                // CurrentStep separates a stale original hash ("approval_apply_conflict") from
                // every other failure ("approval_apply_failed"). A missing failure type is
                // reported as PatchValidationFailed. FileWritePerformed is true only if an earlier
                // patch in this loop was already applied.
                state = new AgentBackgroundTaskState
                {
                    TaskId = taskId,
                    TaskType = "multi-file execution",
                    Status = "blocked",
                    CurrentStep = result.FailureType == AgentFailureType.StaleFileHash ? "approval_apply_conflict" : "approval_apply_failed",
                    Progress = 100,
                    Error = message,
                    Response = new AgentResponse
                    {
                        Type = "error",
                        TaskId = taskId,
                        Status = AgentTaskStatus.Blocked.ToString(),
                        FailureType = (result.FailureType ?? AgentFailureType.PatchValidationFailed).ToString(),
                        Message = message,
                        UserVisibleMessage = message,
                        Content = message,
                        FileWritePerformed = changedFiles.Count > 0,
                        FileWritten = changedFiles.Count > 0,
                        ChangedFiles = changedFiles.ToArray(),
                        TimelineAvailable = true,
                        RollbackAvailable = false
                    }
                };
                reason = message;
                // The failed attempt is made durable as "apply_failed", together with the client's
                // patches and the failure message, before returning.
                _approvalDurabilityStore.RecordDecision(
                    taskId,
                    approvalId,
                    "apply_failed",
                    request?.PendingApprovalPatches ?? [],
                    message);
                return true;
            }

            // The engine's own changed-file list is preferred. When it reports none, the patch's
            // target path stands in for it.
            if (result.ChangedFiles.Count > 0)
            {
                changedFiles.AddRange(result.ChangedFiles);
            }
            else if (!string.IsNullOrWhiteSpace(approvedPatch.TargetPath))
            {
                changedFiles.Add(approvedPatch.TargetPath);
            }
        }

        // Blank paths are removed and duplicates merged case-insensitively, so "src/A.cs" and
        // "src/a.cs" count once.
        var changedFileList = changedFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With one file the message names it; with more it gives the count, so three distinct
        // files yield "…applied to 3 files."
        var content = changedFileList.Length switch
        {
            0 => "Approved changes were applied.",
            1 => $"Approved changes were applied to {changedFileList[0]}.",
            _ => $"Approved changes were applied to {changedFileList.Length} files."
        };

        // Build verification runs once, after every patch has applied. A non-blank verdict is
        // appended after an empty line; null leaves the message unchanged.
        var buildVerificationSummary = TryVerifyAppliedBuild(approvedPatches, changedFileList);
        if (!string.IsNullOrWhiteSpace(buildVerificationSummary))
        {
            content = $"{content}\n\n{buildVerificationSummary}";
        }

        // A successful direct apply reports FileWritePerformed and FileWritten as true and
        // RollbackAvailable as false.
        state = new AgentBackgroundTaskState
        {
            TaskId = taskId,
            TaskType = "multi-file execution",
            Status = "completed",
            CurrentStep = "approval applied",
            Progress = 100,
            Response = new AgentResponse
            {
                Type = "modify",
                TaskId = taskId,
                Status = AgentTaskStatus.Completed.ToString(),
                Message = content,
                UserVisibleMessage = content,
                Content = content,
                FileWritePerformed = true,
                FileWritten = true,
                ChangedFiles = changedFileList,
                TimelineAvailable = true,
                RollbackAvailable = false
            }
        };

        // Recorded as "approved_direct", distinct from the "approved" written by ApproveTask. The
        // durable records therefore show which path applied the change.
        _approvalDurabilityStore.RecordDecision(
            taskId,
            approvalId,
            "approved_direct",
            request?.PendingApprovalPatches ?? [],
            content);
        return true;
    }

    /// <summary>
    /// Post-apply verification for approved edits: detect the build toolchain of the
    /// affected workspace and, when repairs are needed and a repair agent is wired in,
    /// re-engage the build-repair agent (bounded). Returns a human-readable verdict line,
    /// or null when nothing was built or verification could not run.
    /// </summary>
    private string? TryVerifyAppliedBuild(
        IReadOnlyList<ApprovedPatch> approvedPatches,
        IReadOnlyList<string> changedFiles)
    {
        try
        {
            // Only the first non-blank workspace root among the patches is built. Patches under
            // any other root are not verified.
            var workspaceRoot = approvedPatches
                .Select(patch => patch.WorkspaceRoot)
                .FirstOrDefault(root => !string.IsNullOrWhiteSpace(root));
            // A root that does not exist as a directory on this host yields no verdict.
            if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            {
                return null;
            }

            // The planner turns the changed files into a build file set. An empty plan means no
            // build step applies to these files, so there is nothing to report.
            var buildFiles = ScaffoldBuildPlanner.ResolveBuildFileSet(workspaceRoot, changedFiles);
            if (ScaffoldBuildPlanner.Plan(buildFiles).Count == 0)
            {
                return null;
            }

            // A single 12-minute token covers the whole verify-and-repair pass. If it expires, the
            // resulting exception is caught below and the method returns null.
            using var verificationCts = new CancellationTokenSource(TimeSpan.FromMinutes(12));
            if (_scaffoldBuildRepairLoop is not null)
            {
                // When a repair loop is present, at most two repair attempts are allowed. The
                // loop's summary becomes the verdict whether the build ends up passing or not.
                var repairOutcome = _scaffoldBuildRepairLoop
                    .VerifyAndRepairAsync(
                        workspaceRoot,
                        buildFiles,
                        maxRepairAttempts: 2,
                        verificationCts.Token)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                _logger.LogInformation(
                    "Scaffold build verify+repair finished. checks={Checks} allPassed={AllPassed} repairs={Repairs}",
                    repairOutcome.Verification.Checks.Count,
                    repairOutcome.Verification.AllPassed,
                    repairOutcome.RepairAttempts);
                return repairOutcome.Summarize();
            }

            // Without a repair loop, the build is verified once, and its summary is returned for a
            // pass or a failure alike.
            var verification = _scaffoldBuildVerifier
                .VerifyAsync(
                    workspaceRoot,
                    buildFiles,
                    verificationCts.Token)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            _logger.LogInformation(
                "Scaffold build verification finished. checks={Checks} allPassed={AllPassed} anyFailed={AnyFailed}",
                verification.Checks.Count,
                verification.AllPassed,
                verification.AnyFailed);
            return verification.Summarize();
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout, is logged and swallowed, so an already applied
            // change is still reported as applied, just without a build verdict.
            _logger.LogWarning(
                ex,
                "Scaffold build verification failed; reporting apply without a build verdict.");
            return null;
        }
    }

    [HttpPost("tasks/{taskId}/reject")]
    [ProducesResponseType(typeof(AgentBackgroundTaskState), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<AgentBackgroundTaskState> RejectTask(
        [FromRoute] string taskId,
        [FromBody] AgentApprovalDecisionRequest request)
    {
        if (!_backgroundTaskRunner.Exists(taskId))
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        // As with approval, only the approval id goes to the runner. A refusal for a known task is
        // a 400.
        if (!_backgroundTaskRunner.TryReject(taskId, request?.ApprovalId, out var state, out var reason) || state is null)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = string.IsNullOrWhiteSpace(reason) ? "Unable to reject task." : reason,
                Diff = null
            });
        }

        // Rejections are recorded like approvals, only after the runner accepted them, and under
        // the decision "rejected".
        _approvalDurabilityStore.RecordDecision(
            taskId,
            request?.ApprovalId,
            "rejected",
            request?.PendingApprovalPatches ?? [],
            state.Response?.Message ?? state.Response?.Content);

        return Ok(state);
    }

    [HttpGet("tasks/{taskId}/events")]
    [ProducesResponseType(typeof(IReadOnlyList<AgentTimelineEvent>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<IReadOnlyList<AgentTimelineEvent>> GetTaskTimelineEvents([FromRoute] string taskId)
    {
        if (!_backgroundTaskRunner.Exists(taskId))
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        // Returns the events recorded so far as one list. The streaming action below delivers them
        // live instead.
        return Ok(_timelineService.GetEvents(taskId));
    }

    [HttpGet("runs/{streamId}/ledger")]
    [ProducesResponseType(typeof(IReadOnlyList<AgentRunLedgerEntry>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<AgentRunLedgerEntry>> GetRunLedger([FromRoute] string streamId, [FromQuery] int maxEntries = 500)
    {
        // A blank stream id answers 200 with an empty list instead of an error.
        if (string.IsNullOrWhiteSpace(streamId))
        {
            return Ok(Array.Empty<AgentRunLedgerEntry>());
        }

        // maxEntries is clamped to 1 through 2000 (default 500), so 0 becomes 1 and 5000 becomes
        // 2000.
        var entries = _runLedger.GetEntries(streamId, Math.Clamp(maxEntries, 1, 2000));
        return Ok(entries);
    }

    [HttpGet("resume-snapshot")]
    [ProducesResponseType(typeof(AgentResumeSnapshot), StatusCodes.Status200OK)]
    public async Task<ActionResult<AgentResumeSnapshot>> GetResumeSnapshot(
        [FromQuery] string? taskId,
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // All three inputs are optional and are passed raw. Choosing what to resume from them is
        // left to the snapshot service.
        var snapshot = await _resumeSnapshotService.BuildAsync(taskId, sessionId, workspaceRoot, cancellationToken);
        return Ok(snapshot);
    }

    [HttpGet("approvals/{taskId}")]
    [ProducesResponseType(typeof(IReadOnlyList<DurableApprovalRecord>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<DurableApprovalRecord>> GetApprovalRecords([FromRoute] string taskId)
    {
        // No existence check is made. An unknown task id gets whatever the durability store
        // returns for it, with status 200.
        return Ok(_approvalDurabilityStore.GetRecords(taskId));
    }

    [HttpGet("validation-state/{streamId}")]
    [ProducesResponseType(typeof(ValidationRunState), StatusCodes.Status200OK)]
    public ActionResult<ValidationRunState> GetValidationState([FromRoute] string streamId)
    {
        // The stream id goes straight to the store without validation.
        return Ok(_validationStateStore.GetState(streamId));
    }

    [HttpGet("tasks/{taskId}/events/stream")]
    public async Task<IActionResult> StreamTaskTimelineEvents(
        [FromRoute] string taskId,
        [FromQuery] DateTimeOffset? since,
        CancellationToken cancellationToken)
    {
        // Existence is checked before any header is touched. Once the first event is written, the
        // status is fixed at 200 and a 404 can no longer be sent.
        if (!_backgroundTaskRunner.Exists(taskId))
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Task not found.",
                Diff = null
            });
        }

        // Status and headers are set before the first write. no-cache keeps intermediaries from
        // holding back a response that is meant to be read line by line.
        Response.StatusCode = StatusCodes.Status200OK;
        Response.ContentType = "application/x-ndjson; charset=utf-8";
        Response.Headers.CacheControl = "no-cache";

        // Each event becomes one JSON line followed by "\n", and the flush after each one pushes
        // it to the client instead of buffering. The request token is passed to the enumerator and
        // to every write.
        await foreach (var streamEvent in _backgroundTaskRunner.StreamEventsAsync(taskId, cancellationToken))
        {
            var payload = JsonSerializer.Serialize(streamEvent, StreamJsonOptions);
            await Response.WriteAsync(payload + "\n", cancellationToken);
            await Response.Body.FlushAsync(cancellationToken);
        }

        // The body has already been written directly, and EmptyResult keeps MVC from writing
        // anything more.
        return new EmptyResult();
    }

    [HttpGet("debug/resolve-file")]
    [ProducesResponseType(typeof(TargetFileIdentity), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<TargetFileIdentity> ResolveFileDebug(
        [FromQuery] string workspaceRoot,
        [FromQuery] string targetPath)
    {
        // Both parameters are required. A blank either one gets 400 before any path resolution.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(targetPath))
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "workspaceRoot and targetPath are required.",
                Diff = null
            });
        }

        // The resolved identity is returned as the service produces it. This is the injected
        // service or the default built in the constructor.
        var resolved = _targetFileIdentityService.Resolve(workspaceRoot, targetPath);
        return Ok(resolved);
    }

    /// <summary>
    /// Deprecated compatibility endpoint. Canonical scope resolution is owned by
    /// orchestration entry points (/run and /tasks), so this no longer executes
    /// resolution directly.
    /// </summary>
    [Obsolete("Deprecated. Scope resolution is canonicalized in /api/agent/run and background task orchestration.")]
    [HttpPost("resolve")]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status410Gone)]
    public ActionResult<AgentResponse> Resolve([FromBody] AgentScopeResolutionRequest request)
    {
        _logger.LogWarning(
            "Deprecated /resolve endpoint called. sessionId={SessionId} workspaceRoot={WorkspaceRoot}",
            request.SessionId ?? "<none>",
            request.Context?.WorkspaceRoot ?? "<none>");

        // Even the 410 answer carries the usual envelope: a canonical view, optimization metadata
        // and the session's audit trail. Clients that parse AgentResponse can therefore read it.
        var response = AttachCanonical(new AgentResponse
        {
            Type = "error",
            Content = "The /api/agent/resolve endpoint is deprecated. Use /api/agent/run or /api/agent/tasks so canonical scope resolution runs in orchestration.",
            Diff = null,
            Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId),
            AuditTrail = _auditTrailService.GetEntries(request.SessionId)
        });

        return StatusCode(StatusCodes.Status410Gone, response);
    }

    [HttpPost("cursor-edit")]
    [ProducesResponseType(typeof(CursorEditResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<CursorEditResponse>> CursorEdit(
        [FromBody] CursorEditRequest request,
        CancellationToken cancellationToken)
    {
        // Only the length of the file content is logged, never the content itself.
        _logger.LogInformation(
            "CursorEdit request received: {FileContentLength}",
            request.FileContent?.Length ?? 0);

        // Null, empty or whitespace-only content is rejected before the edit service is called.
        if (string.IsNullOrWhiteSpace(request.FileContent))
        {
            _logger.LogWarning(
                "CursorEdit request failed: fileContent is required.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "fileContent is required.",
                Diff = null
            });
        }

        try
        {
            var response = await _cursorEditService.EditAsync(request, cancellationToken);
            _logger.LogInformation(
                "CursorEdit request completed successfully.");
            return Ok(response);
        }
        catch (OperationCanceledException) when (IsRequestCancellation(cancellationToken))
        {
            _logger.LogDebug(
                "CursorEdit request was canceled by the client.");
            // If the body has already started, the status can no longer change. Otherwise the
            // nonstandard 499 (client closed request) is set, and EmptyResult writes nothing
            // further.
            if (!Response.HasStarted)
            {
                Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
            }

            return new EmptyResult();
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException's message is passed to the client as a 400. Other
            // exception types propagate.
            _logger.LogWarning(ex, "Cursor edit request failed.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null
            });
        }
    }

    [HttpPost("inline")]
    [ProducesResponseType(typeof(InlineSuggestionResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<InlineSuggestionResponse>> Inline(
        [FromBody] InlineSuggestionRequest request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Inline request received: {FileContentLength}",
            request.FileContent?.Length ?? 0);

        // The same content rule as cursor-edit applies: blank content never reaches the suggestion
        // service.
        if (string.IsNullOrWhiteSpace(request.FileContent))
        {
            _logger.LogWarning(
                "Inline request failed: fileContent is required.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "fileContent is required.",
                Diff = null
            });
        }

        try
        {
            var response = await _inlineSuggestionService.SuggestAsync(request, cancellationToken);
            _logger.LogInformation(
                "Inline request completed successfully.");
            return Ok(response);
        }
        catch (OperationCanceledException) when (IsRequestCancellation(cancellationToken))
        {
            _logger.LogDebug(
                "Inline suggestion was canceled by the client.");
            // A client disconnect during a suggestion ends with 499 when headers have not yet been
            // sent, and with no body either way.
            if (!Response.HasStarted)
            {
                Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
            }

            return new EmptyResult();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Inline suggestion request failed.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null
            });
        }
    }

    [HttpGet("session-state")]
    [ProducesResponseType(typeof(SessionStateSnapshot), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<SessionStateSnapshot>> GetSessionState(
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // The scoped key is used only to decide on 404 and for logging. The engine below receives
        // the raw session id and root inside a minimal AgentRequest.
        var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);

        if (string.IsNullOrWhiteSpace(scopedSessionId))
        {
            return NotFound();
        }

        var snapshot = await _sessionContextEngine.GetSnapshotAsync(new AgentRequest
        {
            SessionId = sessionId,
            Context = new AgentRequestContext
            {
                WorkspaceRoot = workspaceRoot
            }
        }, cancellationToken);

        // A null snapshot, or one without a session id, is treated as not found.
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.SessionId))
        {
            return NotFound();
        }

        _logger.LogDebug(
            "Session state snapshot retrieved. scopedSessionId={ScopedSessionId} mode={Mode} workItemId={WorkItemId} artifactCount={ArtifactCount}",
            scopedSessionId,
            snapshot.ContinuationMode,
            snapshot.WorkItemId ?? "<none>",
            snapshot.Artifacts.Count);

        return Ok(snapshot);
    }

    [HttpGet("run-risk-state")]
    [HttpGet("/worker/v1/run-risk-state")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<object?>> GetRunRiskState(
        [FromQuery] string? taskId,
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // An explicit taskId always wins over any task found through the session.
        var resolvedTaskId = taskId;
        string? scopedSessionId = null;
        // The session key is resolved only when sessionId is given. Without it, no context budget
        // is looked up below, even when taskId is present.
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);
            if (string.IsNullOrWhiteSpace(resolvedTaskId) && !string.IsNullOrWhiteSpace(scopedSessionId))
            {
                var sessionTasks = _backgroundTaskRunner.GetStatesByConversation(scopedSessionId);
                // With no taskId, the first task the runner lists for the conversation is the one
                // described.
                resolvedTaskId = sessionTasks.FirstOrDefault()?.TaskId;
            }
        }

        // When no task can be determined, the answer is a bare 404.
        if (string.IsNullOrWhiteSpace(resolvedTaskId))
        {
            return NotFound();
        }

        // The run state may be null. The status flags below then default to false and the counts
        // to 0.
        var runState = _runStateStore.Get(resolvedTaskId);
        var contextBudget = default(AgentContextBudgetStatus?);

        if (!string.IsNullOrWhiteSpace(scopedSessionId))
        {
            try
            {
                // This lookup uses the scoped key, not the raw id.
                var snapshot = await _sessionContextEngine.GetSnapshotAsync(new AgentRequest
                {
                    SessionId = scopedSessionId,
                    Context = new AgentRequestContext { WorkspaceRoot = workspaceRoot }
                }, cancellationToken);

                if (snapshot?.ContextBudget is not null)
                {
                    // AvailableTokens takes the reserve into account, but UsageRatio does not. For
                    // example, a total of 100,000, 60,000 used and 8,000 reserved gives 32,000
                    // available and a ratio of 0.6. A total of 0 gives a ratio of 0. Zero
                    // compressed or truncated counts are reported as null, and compression takes
                    // precedence over truncation in CompactionState.
                    contextBudget = new AgentContextBudgetStatus
                    {
                        TaskId = resolvedTaskId,
                        TotalBudget = snapshot.ContextBudget.TotalBudget,
                        UsedTokens = snapshot.ContextBudget.UsedBudget,
                        ReservedForOutput = snapshot.ContextBudget.ReservedBudget,
                        AvailableTokens = Math.Max(0, snapshot.ContextBudget.TotalBudget - snapshot.ContextBudget.UsedBudget - snapshot.ContextBudget.ReservedBudget),
                        CompressedTokens = snapshot.ContextBudget.CompressedTokens > 0 ? snapshot.ContextBudget.CompressedTokens : null,
                        TruncatedTokens = snapshot.ContextBudget.TruncatedTokens > 0 ? snapshot.ContextBudget.TruncatedTokens : null,
                        CompactionState = snapshot.ContextBudget.CompressedTokens > 0 ? "compressed" : snapshot.ContextBudget.TruncatedTokens > 0 ? "truncated" : "none",
                        UsageRatio = snapshot.ContextBudget.TotalBudget > 0
                            ? (double)snapshot.ContextBudget.UsedBudget / snapshot.ContextBudget.TotalBudget
                            : 0
                    };
                }
            }
            catch
            {
                // Context budget is optional; don't fail the whole request
            }
        }

        // The tracker is consulted only when the snapshot produced no budget or threw. It also
        // needs a scoped key, and its numbers are mapped exactly as above.
        if (contextBudget is null && _contextBudgetTracker is not null && !string.IsNullOrWhiteSpace(scopedSessionId))
        {
            var trackerSnap = _contextBudgetTracker.TryGet(scopedSessionId);
            if (trackerSnap is not null)
            {
                contextBudget = new AgentContextBudgetStatus
                {
                    TaskId = resolvedTaskId,
                    TotalBudget = trackerSnap.TotalBudget,
                    UsedTokens = trackerSnap.UsedBudget,
                    ReservedForOutput = trackerSnap.ReservedBudget,
                    AvailableTokens = Math.Max(0, trackerSnap.TotalBudget - trackerSnap.UsedBudget - trackerSnap.ReservedBudget),
                    CompressedTokens = trackerSnap.CompressedTokens > 0 ? trackerSnap.CompressedTokens : null,
                    TruncatedTokens = trackerSnap.TruncatedTokens > 0 ? trackerSnap.TruncatedTokens : null,
                    CompactionState = trackerSnap.CompressedTokens > 0 ? "compressed" : trackerSnap.TruncatedTokens > 0 ? "truncated" : "none",
                    UsageRatio = trackerSnap.TotalBudget > 0
                        ? (double)trackerSnap.UsedBudget / trackerSnap.TotalBudget
                        : 0
                };
            }
        }

        // Thresholds are 0.9 for critical, 0.75 for high and 0.5 for moderate, with anything lower
        // being low. A ratio of 0.6 is moderate and exactly 0.75 is high. Without any budget the
        // level is "unknown".
        var riskLevel = contextBudget is null
            ? "unknown"
            : contextBudget.UsageRatio >= 0.9 ? "critical"
            : contextBudget.UsageRatio >= 0.75 ? "high"
            : contextBudget.UsageRatio >= 0.5 ? "moderate"
            : "low";

        // hasPendingApproval mirrors isWaitingForApproval, and currentStep and lastMessage both
        // carry LastStatusMessage. The anonymous object fixes these camelCase names for the
        // client.
        return Ok(new
        {
            taskId = resolvedTaskId,
            isRunning = runState?.IsRunning ?? false,
            isCompleted = runState?.IsCompleted ?? false,
            isFailed = runState?.IsFailed ?? false,
            isWaitingForApproval = runState?.IsWaitingForApproval ?? false,
            riskLevel,
            contextBudget = contextBudget is null ? null : new
            {
                totalBudget = contextBudget.TotalBudget,
                usedTokens = contextBudget.UsedTokens,
                reservedForOutput = contextBudget.ReservedForOutput,
                availableTokens = contextBudget.AvailableTokens,
                compressedTokens = contextBudget.CompressedTokens,
                truncatedTokens = contextBudget.TruncatedTokens,
                compactionState = contextBudget.CompactionState,
                usageRatio = contextBudget.UsageRatio
            },
            hasPendingApproval = runState?.IsWaitingForApproval ?? false,
            currentStep = runState?.LastStatusMessage,
            lastMessage = runState?.LastStatusMessage,
            recentCommandsCount = runState?.RecentCommands.Count ?? 0,
            recentCheckpointsCount = runState?.RecentCheckpoints.Count ?? 0
        });
    }

    [HttpGet("run-history")]
    [ProducesResponseType(typeof(IReadOnlyList<AgentRunHistoryEntry>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<AgentRunHistoryEntry>>> GetRunHistory(
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        // The workspace root may be null. It is passed through, and the engine decides what a null
        // root lists.
        var history = await _sessionContextEngine.ListRunHistoryAsync(workspaceRoot, cancellationToken);

        _logger.LogDebug(
            "Run history retrieved. entryCount={EntryCount}",
            history.Count);

        return Ok(history);
    }

    [HttpGet("checkpoint-history")]
    [HttpGet("/worker/v1/checkpoint-history")]
    [WorkerModeOnly]
    [ProducesResponseType(typeof(IReadOnlyList<AgentCheckpointHistoryEntry>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult<IReadOnlyList<AgentCheckpointHistoryEntry>> GetCheckpointHistory(
        [FromQuery] string? taskId,
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot)
    {
        var resolvedTaskId = taskId;
        // Unlike the risk view, the session key is resolved here only when taskId is blank and
        // sessionId is present.
        if (string.IsNullOrWhiteSpace(resolvedTaskId) && !string.IsNullOrWhiteSpace(sessionId))
        {
            var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);
            if (!string.IsNullOrWhiteSpace(scopedSessionId))
            {
                var sessionTasks = _backgroundTaskRunner.GetStatesByConversation(scopedSessionId);
                resolvedTaskId = sessionTasks.FirstOrDefault()?.TaskId;
            }
        }

        if (string.IsNullOrWhiteSpace(resolvedTaskId))
        {
            return NotFound();
        }

        var runState = _runStateStore.Get(resolvedTaskId);
        // A task with no stored run state answers 200 with an empty list, the same as a task that
        // has no checkpoints.
        if (runState is null)
        {
            return Ok(Array.Empty<AgentCheckpointHistoryEntry>());
        }

        // Only the checkpoints kept in the run state's recent list appear. Each entry is stamped
        // with the run state's ConversationId.
        var entries = runState.RecentCheckpoints
            .Select(c => new AgentCheckpointHistoryEntry
            {
                CheckpointId = c.CheckpointId,
                TaskId = c.TaskId,
                ConversationId = runState.ConversationId,
                Message = c.Message,
                ChangedFiles = c.ChangedFiles,
                Timestamp = c.Timestamp,
                TargetPath = c.TargetPath
            })
            .ToArray();

        _logger.LogDebug(
            "Checkpoint history retrieved. taskId={TaskId} entryCount={EntryCount}",
            resolvedTaskId,
            entries.Length);

        return Ok(entries);
    }

    [HttpPost("tasks/{taskId}/rollback")]
    [ProducesResponseType(typeof(RollbackResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<RollbackResult> RollbackTask(
        [FromRoute] string taskId,
        [FromBody] AgentRollbackRequest request)
    {
        // A blank route value is rejected before the checkpoint manager is consulted.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "taskId is required."
            });
        }

        // Without a checkpoint for this task there is nothing to roll back.
        if (_checkpointManager.GetLatest(taskId) is null)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "No checkpoint is available for this task, so there is nothing to roll back."
            });
        }

        try
        {
            // Force defaults to false when the body or its field is missing. What forcing changes
            // is decided by the rollback manager; the action only reports restored and skipped
            // files.
            var result = _rollbackManager.Rollback(taskId, request?.Force ?? false);

            _logger.LogInformation(
                "Rollback performed. taskId={TaskId} restored={Restored} skipped={Skipped}",
                taskId, result.RestoredFiles, result.SkippedFiles);

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception is logged and returned as a 400 whose content includes the exception
            // message.
            _logger.LogWarning(ex, "Rollback failed. taskId={TaskId}", taskId);
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = $"Rollback failed: {ex.Message}"
            });
        }
    }

    [HttpPost("checkpoint")]
    [ProducesResponseType(typeof(AgentCheckpointCreatedResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<AgentCheckpointCreatedResponse> CreateCheckpoint(
        [FromBody] AgentCreateCheckpointRequest request)
    {
        var taskId = request?.TaskId;
        // A missing body or a blank taskId gets 400. After this check, request is known to be
        // non-null.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "taskId is required."
            });
        }

        var workspaceRoot = request!.WorkspaceRoot;
        var resolvedFiles = (request.Files ?? Array.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f =>
            {
                // A rooted path is kept exactly as given, without normalization.
                if (Path.IsPathRooted(f))
                {
                    return f;
                }

                // A relative path with no workspace root has nothing to resolve against and is
                // dropped.
                if (string.IsNullOrWhiteSpace(workspaceRoot))
                {
                    return null;
                }

                try
                {
                    // GetFullPath normalizes the combined path, so root "/ws" with "src/a.cs"
                    // becomes "/ws/src/a.cs". A path that throws during resolution is dropped
                    // rather than failing the request.
                    return Path.GetFullPath(Path.Combine(workspaceRoot, f));
                }
                catch
                {
                    return null;
                }
            })
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // If every path was dropped, the request fails with 400 and no checkpoint is created.
        if (resolvedFiles.Length == 0)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "No resolvable files were provided to checkpoint (need file paths and, for relative paths, a workspaceRoot)."
            });
        }

        // The manager decides which of the resolved files it captures. The loop and the response
        // below use created.Files, not the submitted list.
        var created = _checkpointManager.CreateCheckpoint(taskId, resolvedFiles);

        // Mark the checkpointed files as agent-changed so a later rollback restores them.
        foreach (var file in created.Files)
        {
            // Each captured file's original content is handed over with its path.
            _checkpointManager.MarkAgentChangedFile(taskId, file.Path, file.OriginalContent);
        }

        _logger.LogInformation(
            "Explicit checkpoint created. taskId={TaskId} files={Count} checkpointId={CheckpointId}",
            taskId, created.Files.Count, created.CheckpointId);

        // FileCount reports how many files the manager captured, which is what the rollback can
        // restore.
        return Ok(new AgentCheckpointCreatedResponse
        {
            CheckpointId = created.CheckpointId,
            TaskId = taskId,
            FileCount = created.Files.Count
        });
    }

    [HttpGet("compression-archive/{archiveId}")]
    [ProducesResponseType(typeof(CompressionArchivePayload), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CompressionArchivePayload>> GetCompressionArchive(
        string archiveId,
        CancellationToken cancellationToken)
    {
        // A blank id gets 400 with a plain string body, not an AgentResponse.
        if (string.IsNullOrWhiteSpace(archiveId))
        {
            return BadRequest("Archive identifier is required.");
        }

        // A missing archive is a bare 404. A found one is returned whole, including its
        // observations.
        var archivePayload = await _compressionArchiveStore.TryLoadAsync(archiveId, cancellationToken);
        if (archivePayload is null)
        {
            _logger.LogDebug(
                "Compression archive not found. archiveId={ArchiveId}",
                archiveId);
            return NotFound();
        }

        _logger.LogDebug(
            "Compression archive retrieved. archiveId={ArchiveId} observationCount={ObservationCount}",
            archiveId,
            archivePayload.Observations.Count);
        return Ok(archivePayload);
    }

    [HttpDelete("session-state")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteSessionState(
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken)
    {
        var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);

        if (string.IsNullOrWhiteSpace(scopedSessionId))
        {
            return NotFound();
        }

        // The context is deleted under the scoped key, and the answer is 200 whether or not
        // anything was stored.
        await _sessionContextEngine.DeleteContextAsync(scopedSessionId, cancellationToken);

        _logger.LogDebug(
            "Session state deleted. scopedSessionId={ScopedSessionId}",
            scopedSessionId);

        return Ok();
    }

    [HttpPost("continuation")]
    [ProducesResponseType(typeof(ContinuationCommand), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ContinuationCommand>> BuildContinuationCommand(
        [FromBody] AgentContinuationContext continuation,
        CancellationToken cancellationToken)
    {
        // A missing body is rejected with a plain string 400.
        if (continuation == null)
        {
            return BadRequest("Continuation context is required.");
        }

        // The six named relations map to themselves. Any other value, such as an undefined number
        // cast to the enum, becomes ActiveContinuation.
        var relation = continuation.RequestedRelation switch
        {
            AgentContinuationRelation.NewTask => AgentContinuationRelation.NewTask,
            AgentContinuationRelation.ActiveContinuation => AgentContinuationRelation.ActiveContinuation,
            AgentContinuationRelation.ArtifactUpdate => AgentContinuationRelation.ArtifactUpdate,
            AgentContinuationRelation.BranchFromPrior => AgentContinuationRelation.BranchFromPrior,
            AgentContinuationRelation.ClarificationResponse => AgentContinuationRelation.ClarificationResponse,
            AgentContinuationRelation.NarrowedContinuation => AgentContinuationRelation.NarrowedContinuation,
            _ => AgentContinuationRelation.ActiveContinuation
        };

        // The command is built only from the request body; no session or runner state is
        // consulted.
        var command = new ContinuationCommand
        {
            Relation = relation,
            WorkItemId = continuation.WorkItemId,
            ArtifactPath = continuation.ArtifactTargetPath
        };

        _logger.LogDebug(
            "Continuation command built. relation={Relation} workItemId={WorkItemId} artifactPath={ArtifactPath}",
            command.Relation,
            command.WorkItemId ?? "<none>",
            command.ArtifactPath ?? "<none>");

        return Ok(command);
    }

    [HttpGet("admin/prompt-composition")]
    [ProducesResponseType(typeof(PromptCompositionResult), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PromptCompositionResult>> GetPromptComposition(
        [FromQuery] string? sessionId,
        [FromQuery] string? workspaceRoot,
        [FromQuery] string? mode = "code",
        CancellationToken cancellationToken = default)
    {
        // At least one of sessionId or workspaceRoot must be present; both may be.
        if (string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return BadRequest("Either sessionId or workspaceRoot is required.");
        }

        // The scoped key appears only in the log below. The composer receives the raw id and root
        // in a minimal AgentRequest.
        var scopedSessionId = _sessionContextKeyResolver.Resolve(sessionId, workspaceRoot);
        var request = new AgentRequest
        {
            SessionId = sessionId,
            Context = new AgentRequestContext
            {
                WorkspaceRoot = workspaceRoot
            }
        };

        // mode defaults to "code" when the query omits it.
        var composition = await _promptComposer.ComposeAsync(request, mode, cancellationToken);

        _logger.LogDebug(
            "Prompt composition inspected. scopedSessionId={ScopedSessionId} mode={Mode} tokenCount={TokenCount} sourceCount={SourceCount}",
            scopedSessionId ?? "<none>",
            mode,
            composition.EstimatedPromptTokens ?? 0,
            composition.Sources.Count);

        return Ok(composition);
    }

    [HttpGet("admin/protection-policy")]
    [ProducesResponseType(typeof(ResourceProtectionReadModel), StatusCodes.Status200OK)]
    public async Task<ActionResult<ResourceProtectionReadModel>> GetProtectionPolicy(
        [FromQuery] string? workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        var root = workspaceRoot ?? string.Empty;
        var result = await _protectionQueryService.GetAsync(root, cancellationToken);

        _logger.LogDebug(
            "Protection policy queried. workspaceRoot={WorkspaceRoot} protectedPaths={ProtectedPathCount}",
            string.IsNullOrWhiteSpace(root) ? "<none>" : root,
            result.ProtectedPaths?.Count ?? 0);

        return Ok(result);
    }

    [HttpGet("admin/policy-configuration")]
    [ProducesResponseType(typeof(PolicyConfigurationReadModel), StatusCodes.Status200OK)]
    public ActionResult<PolicyConfigurationReadModel> GetPolicyConfiguration(
        [FromQuery] string? workspaceRoot)
    {
        var policy = _enterprisePolicyService.GetEffectivePolicy(workspaceRoot);
        // ActivePolicies is a fixed list of seven names, identical for every workspace. Only
        // EnforcementModes reflects the effective policy. For example, an enabled policy with two
        // protected paths, no whitelist and no allowed models gives enforced,
        // path_protection_active, command_whitelist_inactive and model_restriction_inactive.
        var read = new PolicyConfigurationReadModel
        {
            PolicyNamespace = "enterprise.agent.policy",
            ActivePolicies =
            [
                "scope_restriction",
                "path_protection",
                "command_whitelist",
                "model_restriction",
                "review_requirement",
                "telemetry_audit",
                "model_routing"
            ],
            EnforcementModes =
            [
                policy.Enabled ? "enforced" : "disabled",
                policy.ProtectedPaths.Count > 0 ? "path_protection_active" : "path_protection_inactive",
                policy.CommandWhitelist.Count > 0 ? "command_whitelist_active" : "command_whitelist_inactive",
                policy.AllowedModels.Count > 0 ? "model_restriction_active" : "model_restriction_inactive"
            ]
        };

        _logger.LogDebug(
            "Policy configuration queried. workspaceRoot={WorkspaceRoot} enabled={Enabled} protectedPaths={ProtectedPathCount}",
            workspaceRoot ?? "<none>", policy.Enabled, policy.ProtectedPaths.Count);

        return Ok(read);
    }

    [HttpPost]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentResponse>> Run(
        [FromBody] AgentRequest request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Run request received: {TaskType}, {InputLength}, {Stream}, workspaceRoot={WorkspaceRoot} scopedSessionId={ScopedSessionId}",
            request.TaskType,
            request.Input?.Length ?? 0,
            request.Stream,
            request.Context?.WorkspaceRoot ?? "<none>",
            request.SessionId ?? "<none>");

        // The session id is replaced with the scoped key before anything else. The orchestrator,
        // audit trail, optimization metadata, pilot record and failure replay all see that key.
        request.SessionId = _sessionContextKeyResolver.Resolve(
            request.SessionId,
            request.Context?.WorkspaceRoot);

        // The workspace scope is disposed when Run returns, so it covers the orchestrator call and
        // every catch handler below.
        using var _ = _workspaceExecutionContextAccessor.BeginScope(request.Context?.WorkspaceRoot);

        // A Plan request with at least one step may omit Input. Every other request needs
        // non-blank Input.
        var isValidPlanWithSteps = request.TaskType == TaskType.Plan && request.Steps.Count > 0;
        if (!isValidPlanWithSteps && string.IsNullOrWhiteSpace(request.Input))
        {
            _logger.LogWarning(
                "Run request failed: Input is required.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "Input is required.",
                Diff = null
            });
        }

        try
        {
            if (request.Stream)
            {
                _logger.LogInformation(
                    "Run request starting streaming response.");
                // Headers are set before the orchestrator starts, so events emitted during the run
                // go out as NDJSON. Once the first event is written, the status stays 200 and
                // later failures can only be reported inside the stream.
                Response.StatusCode = StatusCodes.Status200OK;
                Response.ContentType = "application/x-ndjson; charset=utf-8";
                Response.Headers.CacheControl = "no-cache";

                // Each progress event the orchestrator emits is serialized, written and flushed
                // through WriteStreamEventAsync as soon as it is raised.
                var streamResponse = await _orchestrator.RunAsync(
                    request,
                    emitAsync: async streamEvent => await WriteStreamEventAsync(streamEvent, cancellationToken),
                    cancellationToken: cancellationToken);

                // The canonical envelope is attached before AuditTrail and Metadata are assigned.
                // The pilot record, failure replay and trace follow, and only then is the fully
                // decorated response sent.
                streamResponse = AttachCanonical(streamResponse);
                streamResponse.AuditTrail = _auditTrailService.GetEntries(request.SessionId);
                streamResponse.Metadata = _optimizationPolicyService.Attach(streamResponse.Metadata, request.SessionId);
                _pilotModeService.RecordRun(request, streamResponse);
                _failureReplayService.Capture(request, streamResponse);
                await EmitCanonicalResponseTraceAsync(request, streamResponse, cancellationToken);

                // The final event's EventName is Failed when the response Type is "error", and
                // Completed otherwise. It repeats files, confidence and execution state at the top
                // level of the event.
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "final",
                        EventName = streamResponse.Type == "error"
                            ? AgentOrchestrationEvents.Failed
                            : AgentOrchestrationEvents.Completed,
                        Files = streamResponse.Files,
                        Confidence = streamResponse.Confidence,
                        ExecutionState = streamResponse.ExecutionState,
                        Response = streamResponse,
                        Canonical = streamResponse.Canonical
                    },
                    cancellationToken);

                return new EmptyResult();
            }
            else
            {
                // The non-stream path does the same post-processing and returns 200 even when the
                // orchestrator's response is an error.
                var nonStreamResponse = AttachCanonical(await _orchestrator.RunAsync(
                    request,
                    emitAsync: null,
                    cancellationToken: cancellationToken));
                nonStreamResponse.AuditTrail = _auditTrailService.GetEntries(request.SessionId);
                nonStreamResponse.Metadata = _optimizationPolicyService.Attach(nonStreamResponse.Metadata, request.SessionId);
                _pilotModeService.RecordRun(request, nonStreamResponse);
                _failureReplayService.Capture(request, nonStreamResponse);
                await EmitCanonicalResponseTraceAsync(request, nonStreamResponse, cancellationToken);
                return Ok(nonStreamResponse);
            }
        }
        catch (OperationCanceledException) when (IsRequestCancellation(cancellationToken))
        {
            _logger.LogInformation(
                "Agent execution was canceled by the client.");
            // The client is gone, so nothing is written to the body; 499 is set only if headers
            // were not yet sent.
            if (!Response.HasStarted)
            {
                Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
            }
            // The pilot record and the failure replay each get their own fresh error response with
            // separately read audit trail and metadata. No canonical trace is emitted on this
            // path.
            _pilotModeService.RecordRun(request, new AgentResponse
            {
                Type = "error",
                Content = "Task failed: Execution was canceled by the client.",
                Diff = null,
                AuditTrail = _auditTrailService.GetEntries(request.SessionId),
                Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId)
            });
            _failureReplayService.Capture(request, new AgentResponse
            {
                Type = "error",
                Content = "Task failed: Execution was canceled by the client.",
                Diff = null,
                AuditTrail = _auditTrailService.GetEntries(request.SessionId),
                Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId)
            });

            return new EmptyResult();
        }
        catch (OperationCanceledException ex)
        {
            // This handler catches cancellations in which neither the action's token nor
            // RequestAborted is cancelled. In streaming mode it writes an error event and a final
            // event. Otherwise it returns 200 with the error body.
            _logger.LogError(
                ex,
                "Agent execution canceled unexpectedly.");
            var failedResponse = AttachCanonical(new AgentResponse
            {
                Type = "error",
                Content = "Task failed: Execution was canceled before completion.",
                Diff = null,
                AuditTrail = _auditTrailService.GetEntries(request.SessionId),
                Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId)
            });
            if (request.Stream)
            {
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "error",
                        Message = failedResponse.Content
                    },
                    cancellationToken);
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "final",
                        Response = failedResponse,
                        Canonical = failedResponse.Canonical
                    },
                    cancellationToken);
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
            }
            else
            {
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
                return Ok(failedResponse);
            }

            return new EmptyResult();
        }
        catch (InvalidOperationException ex)
        {
            // Only for InvalidOperationException does the exception message itself reach the
            // client, in the response content and the stream's error event.
            _logger.LogError(ex,
                "Agent execution failed with an operational error.");
            var failedResponse = AttachCanonical(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
                AuditTrail = _auditTrailService.GetEntries(request.SessionId),
                Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId)
            });

            if (request.Stream)
            {
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "error",
                        Message = ex.Message
                    },
                    cancellationToken);
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "final",
                        Response = failedResponse,
                        Canonical = failedResponse.Canonical
                    },
                    cancellationToken);
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
            }
            else
            {
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
                return Ok(failedResponse);
            }

            return new EmptyResult();
        }
        catch (Exception ex)
        {
            // Any other exception is reported to the client with a generic message. Its details go
            // only to the log.
            _logger.LogError(ex,
                "Agent execution failed unexpectedly.");
            var failedResponse = AttachCanonical(new AgentResponse
            {
                Type = "error",
                Content = "Backend agent request failed.",
                Diff = null,
                AuditTrail = _auditTrailService.GetEntries(request.SessionId),
                Metadata = _optimizationPolicyService.Attach(new ResponseMetadata(), request.SessionId)
            });
            if (request.Stream)
            {
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "error",
                        Message = failedResponse.Content
                    },
                    cancellationToken);
                await WriteStreamEventAsync(
                    new AgentStreamEvent
                    {
                        Type = "final",
                        Response = failedResponse,
                        Canonical = failedResponse.Canonical
                    },
                    cancellationToken);
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
            }
            else
            {
                _pilotModeService.RecordRun(request, failedResponse);
                _failureReplayService.Capture(request, failedResponse);
                await EmitCanonicalResponseTraceAsync(request, failedResponse, cancellationToken);
                return Ok(failedResponse);
            }

            return new EmptyResult();
        }
    }

    private async Task WriteStreamEventAsync(AgentStreamEvent streamEvent, CancellationToken cancellationToken)
    {
        // Serializes with the shared web options and writes one line. The flush makes each event
        // visible to the client immediately instead of waiting for buffer fill.
        var payload = JsonSerializer.Serialize(streamEvent, StreamJsonOptions);
        await Response.WriteAsync(payload + "\n", cancellationToken);
        await Response.Body.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true when the failure was triggered by the client aborting the HTTP request,
    /// as opposed to an internal/application CancellationToken being canceled.
    /// </summary>
    private bool IsRequestCancellation(CancellationToken cancellationToken)
    {
        // ASP.NET Core binds an action's CancellationToken parameter to RequestAborted, so the two
        // checks normally agree. Checking both still catches a cancellation on either one.
        return cancellationToken.IsCancellationRequested || HttpContext.RequestAborted.IsCancellationRequested;
    }

    private static AgentResponse AttachCanonical(AgentResponse response)
    {
        // ??= keeps an envelope that is already present, so Run and the trace writer can both call
        // this without rebuilding it. The response is modified and the same instance is returned.
        response.Canonical ??= CanonicalResponseEnvelopeAdapter.FromAgentResponse(response);
        return response;
    }

    /// <summary>
    /// Emits one composable trace record per finished run so audits can join the
    /// resolved request envelope, the final task state, the response envelope, and
    /// downstream validation on a stable correlation key.
    /// </summary>
    private async Task EmitCanonicalResponseTraceAsync(
        AgentRequest request,
        AgentResponse response,
        CancellationToken cancellationToken)
    {
        try
        {
            // RunId and SessionId come from the request envelope, giving the trace record its
            // correlation key.
            var requestEnvelope = CanonicalRequestEnvelopeAdapter.FromRequest(request);
            response = AttachCanonical(response);
            // TaskType is the request's type, or else the response's resolved type, and null when
            // neither is set. The response's Type and RequiresExplicitReview travel as string
            // metadata.
            await _traceWriter.WriteCanonicalTraceAsync(new CanonicalTraceEntry
            {
                RunId = requestEnvelope.RequestId,
                SessionId = requestEnvelope.SessionId,
                Stage = "controller.response",
                TaskType = (request.TaskType ?? response.ResolvedTaskType)?.ToString(),
                CanonicalRequestEnvelope = requestEnvelope,
                FinalClassifiedIntent = requestEnvelope.Intent.Kind,
                FinalResolvedScope = requestEnvelope.Scope.ResolvedFiles,
                CanonicalResponseEnvelope = response.Canonical,
                ValidationResult = response.Validation,
                Metadata = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["responseType"] = response.Type,
                    ["requiresExplicitReview"] = response.RequiresExplicitReview.ToString()
                }
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            // A failed trace write is logged and swallowed, so tracing can never change or fail
            // the response already produced.
            _logger.LogWarning(ex, "Failed to emit canonical response trace. sessionId={SessionId}", request.SessionId ?? "<none>");
        }
    }
}
