using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Reporting;
using GarneTo.Api.Core.Agent.Status;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Contracts.Reporting;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Agent tasks run in the background: queued, run one scope each, followed through their events,
/// interrupted, approved, rejected or cancelled by id.
/// </summary>
public interface IAgentBackgroundTaskRunner
{
    /// <summary>Throws <see cref="InvalidOperationException"/> for a request the runner cannot run.</summary>
    AgentBackgroundTaskState Enqueue(AgentBackgroundTaskRequest request);

    AgentBackgroundTaskState? GetState(string taskId);

    /// <summary>The conversation's tasks, newest first.</summary>
    IReadOnlyList<AgentBackgroundTaskState> GetStatesByConversation(string sessionId);

    UserReportSnapshot? GetReportSnapshot(string taskId);

    bool Exists(string taskId);

    bool TryCancel(string taskId, out AgentBackgroundTaskState? state);

    bool TryInterject(string taskId, string prompt, out AgentBackgroundTaskState? state, out string? reason);

    bool TryApprove(string taskId, string? approvalId, out AgentBackgroundTaskState? state, out string? reason);

    bool TryReject(string taskId, string? approvalId, out AgentBackgroundTaskState? state, out string? reason);

    bool TrySubmitReviewDecision(string taskId, AgentReviewDecisionRequest request, out AgentBackgroundTaskState? state, out string? reason);

    /// <summary>
    /// Every event of the task so far, then each new one, until the task ends for good: a task waiting
    /// for approval or clarification keeps its stream open.
    /// </summary>
    IAsyncEnumerable<AgentStreamEvent> StreamEventsAsync(string taskId, CancellationToken cancellationToken);
}

/// <summary>
/// Tasks are held in memory by id, looked up ignoring case. Each dequeued task runs concurrently
/// with the others.
/// </summary>
public sealed class AgentBackgroundTaskRunner : BackgroundService, IAgentBackgroundTaskRunner
{
    /// <summary>Status values as the task routes report them.</summary>
    private const string Queued = "queued", Running = "running", Completed = "completed", Failed = "failed",
        Blocked = "blocked", Cancelled = "cancelled", Paused = "paused", ApprovalRequired = "approvalRequired", ClarificationRequired = "clarificationRequired";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentInterjectionQueue _interjections;
    private readonly IAgentRunUsageTracker _usage;
    private readonly RunTraceWriter? _trace;
    private readonly PendingActionDecisions? _pendingActions;
    private readonly SurfaceLeaseRegistry? _surfaceLeases;
    private readonly IConversationTaskQueue? _conversationQueue;
    private readonly ISessionContextKeyResolver? _contextKeys;
    private readonly ILogger<AgentBackgroundTaskRunner> _logger;
    private readonly ConcurrentDictionary<string, TrackedTask> _tasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unbounded, so TryWrite never fails for lack of room.
    /// </summary>
    private readonly Channel<TrackedTask> _queue = Channel.CreateUnbounded<TrackedTask>();

    public AgentBackgroundTaskRunner(
        IServiceScopeFactory scopeFactory,
        IAgentInterjectionQueue interjections,
        ILogger<AgentBackgroundTaskRunner> logger,
        IAgentRunUsageTracker? usage = null,
        RunTraceWriter? trace = null,
        PendingActionDecisions? pendingActions = null,
        SurfaceLeaseRegistry? surfaceLeases = null,
        IConversationTaskQueue? conversationQueue = null,
        ISessionContextKeyResolver? contextKeys = null)
    {
        _scopeFactory = scopeFactory;
        _interjections = interjections;
        _logger = logger;
        // A missing usage tracker becomes a no-op, so usage calls need no null checks.
        _usage = usage ?? NullAgentRunUsageTracker.Instance;
        _trace = trace;
        _pendingActions = pendingActions;
        _surfaceLeases = surfaceLeases;
        _conversationQueue = conversationQueue;
        _contextKeys = contextKeys;
    }

    public AgentBackgroundTaskState Enqueue(AgentBackgroundTaskRequest request)
    {
        var agentRequest = request.AgentRequest
            ?? throw new InvalidOperationException("A background task needs an agent request.");
        if (string.IsNullOrWhiteSpace(agentRequest.Input))
        {
            throw new InvalidOperationException("A background task needs an input.");
        }

        // The id is "task-" followed by 32 hex digits.
        var taskId = $"task-{Guid.NewGuid():N}";
        // The run's interjection channel is the task id, so messages sent to this task reach it.
        agentRequest.OwnerTaskId = taskId;
        var task = new TrackedTask(taskId, request, AgentBackgroundTaskKinds.Normalize(request.TaskType), _usage);
        // Registered before it is queued, so GetState and streams can see the task before the
        // runner picks it up.
        _tasks[taskId] = task;
        // Whether someone is there to answer an action's approval; a subscribed event stream holds the surface.
        _surfaceLeases?.Expect(taskId, request.InteractiveSurfaceExpected);
        _queue.Writer.TryWrite(task);
        return task.Snapshot();
    }

    public AgentBackgroundTaskState? GetState(string taskId) =>
        _tasks.TryGetValue(taskId, out var task) ? task.Snapshot(_pendingActions?.GetForTask(taskId)) : null;

    public IReadOnlyList<AgentBackgroundTaskState> GetStatesByConversation(string sessionId) =>
        _tasks.Values
            .Where(task => string.Equals(task.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(task => task.CreatedAt)
            .Select(task => task.Snapshot(_pendingActions?.GetForTask(task.TaskId)))
            .ToArray();

    public bool Exists(string taskId) => !string.IsNullOrWhiteSpace(taskId) && _tasks.ContainsKey(taskId);

    public bool TryCancel(string taskId, out AgentBackgroundTaskState? state)
    {
        state = null;
        // A task waiting for approval or clarification has not finished: cancelling it ends it, as a rejection does.
        if (!_tasks.TryGetValue(taskId, out var task) || task.IsFinished && task.Status is not (ApprovalRequired or ClarificationRequired))
        {
            return false;
        }

        // Read before Finish changes the status. A running task's end is published by RunAsync's
        // finally, so only an awaiting task publishes here.
        var awaiting = task.IsFinished;
        // Cancels the run's token. Finish then makes Cancelled stick, so whatever the run reports
        // afterwards is ignored.
        task.Cancellation.Cancel();
        task.Finish(Cancelled, "cancelled", null, task.Response);
        if (awaiting) PublishEnd(task);
        state = task.Snapshot();
        return true;
    }

    public bool TryInterject(string taskId, string prompt, out AgentBackgroundTaskState? state, out string? reason)
    {
        state = null;
        reason = null;
        if (!_tasks.TryGetValue(taskId, out var task))
        {
            reason = "Task not found.";
            return false;
        }

        if (task.IsFinished || string.IsNullOrWhiteSpace(prompt))
        {
            reason = task.IsFinished ? "The task has already finished." : "The message is empty.";
            return false;
        }

        _interjections.Enqueue(taskId, new AgentInterjection { Prompt = prompt.Trim(), ConversationKey = ConversationKey(task) });
        state = task.Snapshot();
        return true;
    }

    /// <summary>
    /// Applies the approved patches the task is waiting on; a safety approval without patches runs
    /// the task again with high-risk approval granted.
    /// </summary>
    public bool TryApprove(string taskId, string? approvalId, out AgentBackgroundTaskState? state, out string? reason)
    {
        if (!TryGetAwaiting(taskId, approvalId, out var task, out state, out reason))
        {
            return false;
        }

        // TryGetAwaiting has already ensured the task exists and has a response.
        var response = task!.Response!;
        if (response.PendingApprovalPatches.Count == 0)
        {
            task.Request.AgentRequest!.SafetyApproval = new AgentSafetyApproval { HighRiskApproved = true };
            // Restart must come before the queue write: RunAsync drops a task that is finished or
            // already started. Events are kept, so open streams carry on into the new run.
            task.Restart();
            _queue.Writer.TryWrite(task);
            state = task.Snapshot();
            return true;
        }

        using var scope = _scopeFactory.CreateScope();
        // The patch writer is waited on synchronously, with no cancellation.
        var (checkpoint, changed, failure) = ApprovedPatchWriter.WriteAsync(scope.ServiceProvider.GetRequiredService<IPatchApplicationEngine>(),
            scope.ServiceProvider.GetService<GarneTo.Api.Core.Agent.Checkpoints.ICheckpointManager>(), taskId, response, CancellationToken.None).GetAwaiter().GetResult();
        if (failure is not null)
        {
            reason = string.IsNullOrWhiteSpace(failure.FailureMessage) ? "Failed to apply approved patch." : failure.FailureMessage;
            task.Finish(Blocked, "approval_apply_failed", reason, response);
            PublishEnd(task);
            state = task.Snapshot();
            // A failed apply still returns true. The task ends Blocked, and the reason goes back
            // to the caller.
            return true;
        }

        response.ChangedFiles = changed;
        // The checkpoint joins the run state, where run history and the checkpoint history read it.
        if (checkpoint is not null)
        {
            scope.ServiceProvider.GetService<IAgentRunStateStore>()?.RecordCheckpoint(taskId, new AgentCheckpointSummary
            {
                CheckpointId = checkpoint.CheckpointId, TaskId = taskId, ChangedFiles = response.ChangedFiles, Timestamp = checkpoint.CreatedAt,
                Message = scope.ServiceProvider.GetService<IAgentNarrationService>()?.DescribeCheckpoint(checkpoint.CheckpointId, response.ChangedFiles)
            });
        }
        // With the patches cleared and the status Completed, a second approval finds nothing
        // awaiting.
        response.PendingApprovalPatches = [];
        response.Status = "Completed";
        response.Outcome = AgentOrchestrator.ModifyCompletion(null, response.ChangedFiles, response.Validation, fileWritePerformed: true).Outcome;
        response.Content = "Approved changes were applied to " + string.Join(", ", response.ChangedFiles) + ".";
        task.Finish(Completed, "approval applied", null, response);
        PublishEnd(task);
        state = task.Snapshot();
        return true;
    }

    public bool TryReject(string taskId, string? approvalId, out AgentBackgroundTaskState? state, out string? reason)
    {
        if (!TryGetAwaiting(taskId, approvalId, out var task, out state, out reason))
        {
            return false;
        }

        task!.Finish(Cancelled, "approval rejected", null, task.Response);
        PublishEnd(task);
        state = task.Snapshot();
        return true;
    }

    /// <summary>A review is taken only for a task that has finished its run.</summary>
    public bool TrySubmitReviewDecision(string taskId, AgentReviewDecisionRequest request, out AgentBackgroundTaskState? state, out string? reason)
    {
        state = null;
        reason = null;
        // An unknown id and an unfinished task give the same reason.
        if (!_tasks.TryGetValue(taskId, out var task) || !task.IsFinished)
        {
            reason = "The task has not finished yet.";
            return false;
        }

        task.Review = request;
        state = task.Snapshot();
        return true;
    }

    public UserReportSnapshot? GetReportSnapshot(string taskId)
    {
        if (!_tasks.TryGetValue(taskId, out var task))
        {
            return null;
        }

        var state = task.Snapshot();
        var usage = _usage.GetUsage(taskId);
        return AgentReportSnapshotBuilder.Build(new AgentReportSnapshotSource(
            taskId,
            task.SessionId,
            taskId,
            state.TaskType,
            task.Request.AgentRequest?.Mode ?? string.Empty,
            state.Status,
            state.CurrentStep,
            state.Progress,
            state.Response?.FailureType,
            state.Error,
            null,
            task.CreatedAt,
            null,
            task.Events.Select(item => new AgentReportTimedEvent(item.Event, item.At)).ToArray(),
            usage.ByModel.Select(model => new UserReportModelUsage(string.Empty, model.Model, model.Calls, model.PromptTokens, model.CompletionTokens)).ToArray()),
            DateTimeOffset.UtcNow);
    }

    public async IAsyncEnumerable<AgentStreamEvent> StreamEventsAsync(string taskId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_tasks.TryGetValue(taskId, out var task))
        {
            yield break;
        }

        // The surface lease is held while the stream is being enumerated and released when
        // enumeration stops.
        using var lease = _surfaceLeases?.Take(taskId);
        var next = 0;
        while (true)
        {
            // Events, the finished flag and the change signal are read together under the task's
            // lock. An event added after this read completes the captured signal, so no wakeup is
            // lost.
            var (events, finished, changed) = task.Read(next);
            foreach (var item in events)
            {
                yield return item.Event;
            }

            next += events.Count;
            // Ends only when the task is finished for good and no events are left, so the closing
            // event is always delivered first.
            if (finished && events.Count == 0)
            {
                yield break;
            }

            if (events.Count == 0)
            {
                // Waits only when nothing new arrived. Cancelling the token throws
                // OperationCanceledException to the consumer.
                await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var task in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            // Each task runs on its own, so a long run does not hold up the tasks queued after it.
            _ = RunAsync(task, stoppingToken);
        }
    }

    private async Task RunAsync(TrackedTask task, CancellationToken stoppingToken)
    {
        // Skips a task cancelled while queued and any second queue entry for a task already
        // started.
        if (task.IsFinished || !task.TryStart())
        {
            return;
        }

        // The run stops when either the host stops or the task is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, task.Cancellation.Token);
        using var usageScope = _usage.BeginRun(task.TaskId, trackModelUsage: true);
        // The run's stages go to the run state under the task's id; run history reads them there.
        using var scope = _scopeFactory.CreateScope();
        var status = scope.ServiceProvider.GetService<IAgentStatusPublisher>() ?? NullAgentStatusPublisher.Instance;
        using var statusContext = scope.ServiceProvider.GetService<IAgentStatusContextAccessor>()
            ?.Push(new AgentStatusPublishContext { TaskId = task.TaskId, ConversationId = task.SessionId });
        using var workspaceScope = scope.ServiceProvider.GetService<IWorkspaceExecutionContextAccessor>()
            ?.BeginScope(task.Request.AgentRequest!.Context?.WorkspaceRoot!);
        try
        {
            await status.PublishStageAsync(AgentStage.Received, message: task.Request.AgentRequest!.Input, cancellationToken: linked.Token).ConfigureAwait(false);
            var orchestrator = scope.ServiceProvider.GetRequiredService<IAgentOrchestrator>();
            Task Stream(AgentStreamEvent streamEvent)
            {
                task.Add(streamEvent);
                _trace?.Write(task.TaskId, streamEvent);
                // Each streamed event also tries to start an independent read from the
                // conversation's queue.
                StartIndependentRead(task, Stream, stoppingToken);
                return Task.CompletedTask;
            }

            var response = await orchestrator.RunAsync(task.Request.AgentRequest!, Stream, linked.Token).ConfigureAwait(false);
            // The run's raw status, or "completed", becomes the current step, while StatusOf sets
            // the task status.
            task.Finish(StatusOf(response), response.Status ?? Completed, response.Error, response);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            task.Finish(Cancelled, "cancelled", null, task.Response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background task failed. taskId={TaskId}", task.TaskId);
            task.Finish(Failed, "failed", ex.Message, task.Response);
        }
        finally
        {
            // Runs on every outcome, including a run that stopped to wait for approval or
            // clarification.
            PublishEnd(task);
            _trace?.WriteUsage(task.TaskId, _usage.GetUsage(task.TaskId), task.Status);
        }
    }

    /// <summary>
    /// Beside the owner's run, claims the head of its conversation's queue when it is an independent read and
    /// runs it on the owner's request: its answer is recorded, or it is deferred to the queue as ordinary work,
    /// or, declined, cancelled.
    /// </summary>
    private void StartIndependentRead(TrackedTask owner, Func<AgentStreamEvent, Task> stream, CancellationToken cancellationToken)
    {
        // Nothing starts without a conversation queue, a conversation key, or an independent read
        // at the queue's head.
        if (_conversationQueue is null || ConversationKey(owner) is not { } key ||
            _conversationQueue.TryStartIndependentRead(key, owner.TaskId, _ => true) is not { } item)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            using var statusContext = scope.ServiceProvider.GetService<IAgentStatusContextAccessor>()
                ?.Push(new AgentStatusPublishContext { TaskId = item.Id, ConversationId = owner.SessionId });
            // The read uses the owner's request and stream function. Its events land in the
            // owner's event list, and each one may start the next read.
            var read = await scope.ServiceProvider.GetRequiredService<IIndependentQueuedReadExecutor>()
                .ExecuteAsync(item, owner.Request.AgentRequest!, stream, cancellationToken).ConfigureAwait(false);
            // A completed read is recorded with its answer, a deferred one goes back to the queue,
            // and anything else is finished as cancelled.
            _ = read.Disposition switch
            {
                IndependentReadDisposition.Completed => _conversationQueue.CompleteIndependentRead(key, item.Id, read.Answer!),
                IndependentReadDisposition.Deferred => _conversationQueue.DeferIndependentRead(key, item.Id),
                _ => _conversationQueue.Finish(key, item.Id, QueuedTaskStates.Cancelled)
            };
        });
    }

    /// <summary>The conversation's key, as the conversation queue and log know it; none without a conversation.</summary>
    private string? ConversationKey(TrackedTask task) =>
        string.IsNullOrWhiteSpace(task.SessionId) || _contextKeys is null ? task.SessionId : _contextKeys.Resolve(task.SessionId, task.Request.AgentRequest!.Context?.WorkspaceRoot);

    /// <summary>
    /// Records where the task ended (a run, an approval or a rejection) in the run state that run
    /// history reads; one end at a time, so the latest end is the state saved.
    /// </summary>
    private void PublishEnd(TrackedTask task)
    {
        // Locks the task object, not its internal _sync, so a cancel and a run's end publish one
        // after the other without blocking event adds.
        lock (task) PublishEndOnce(task);
    }

    private void PublishEndOnce(TrackedTask task)
    {
        using var scope = _scopeFactory.CreateScope();
        (scope.ServiceProvider.GetService<IAgentStatusPublisher>() ?? NullAgentStatusPublisher.Instance).PublishAsync(new AgentStatusEvent
        {
            TaskId = task.TaskId,
            ConversationId = task.SessionId,
            Stage = task.Status switch { Completed => AgentStage.Completed, Cancelled => AgentStage.Cancelled, ApprovalRequired or ClarificationRequired => AgentStage.WaitingForApproval, _ => AgentStage.Failed },
            Message = task.Request.AgentRequest!.Input,
            IsTerminal = true
        }).GetAwaiter().GetResult();
        // The run's state joins the durable state store, where run history finds it after the worker restarts.
        scope.ServiceProvider.GetService<Persistence.IAgentStateStore>()?.SaveAsync(new Persistence.AgentPersistedState
        {
            SessionState = new Runtime.AgentSessionState { TaskId = task.TaskId, SessionId = task.SessionId ?? string.Empty, Objective = task.Request.AgentRequest!.Input ?? string.Empty },
            RunState = scope.ServiceProvider.GetService<IAgentRunStateStore>()?.Get(task.TaskId),
            FinalSummary = task.Response?.Content
        }).GetAwaiter().GetResult();
        // The run's events and verdict join its conversation's log, where the run's details are read back.
        var workspaceRoot = task.Request.AgentRequest!.Context?.WorkspaceRoot;
        if (scope.ServiceProvider.GetService<Persistence.IConversationLog>() is { } log &&
            scope.ServiceProvider.GetService<ISessionContextKeyResolver>()?.Resolve(task.SessionId, workspaceRoot) is { } key)
        {
            // Events are only ever appended, so event i always gets the key "taskId:event:i",
            // however many times the task's end is published.
            foreach (var ((streamEvent, at), index) in task.Events.Select((item, index) => (item, index)))
            {
                log.Append(new Persistence.ConversationEntryDraft(
                    key, Persistence.ConversationEntryKind.Event, "event", streamEvent.Message ?? streamEvent.Type, TaskId: task.TaskId, AtUtc: at,
                    IdempotencyKey: $"{task.TaskId}:event:{index}", Payload: System.Text.Json.JsonSerializer.SerializeToElement(streamEvent, System.Text.Json.JsonSerializerOptions.Web),
                    SessionId: task.SessionId, WorkspaceRoot: workspaceRoot));
            }

            log.Append(new Persistence.ConversationEntryDraft(
                key, Persistence.ConversationEntryKind.TaskOutcome, "assistant", task.Response?.Content ?? task.Status,
                TaskId: task.TaskId, SessionId: task.SessionId, WorkspaceRoot: workspaceRoot));
        }
    }

    /// <summary>Maps the run's response status to the task status, in the task routes' camelCase.</summary>
    internal static string StatusOf(AgentResponse response)
    {
        // With no status, an "error" type counts as failed and anything else as completed.
        var status = response.Status ?? (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase) ? Failed : Completed);
        // Pending approval is checked first, so it wins over clarification and error.
        if (status.Contains("ApprovalRequired", StringComparison.OrdinalIgnoreCase) || response.PendingApprovalPatches.Count > 0)
        {
            return ApprovalRequired;
        }

        // A question back to the user, or an error under a status of its own (a patch preview or
        // coverage failure), ends as the task routes name it.
        if (response.NeedsClarification)
        {
            return ClarificationRequired;
        }

        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return Failed;
        }

        // The first letter is lowercased, so "Completed" becomes "completed". An empty status
        // becomes completed.
        return status.Length == 0 ? Completed : char.ToLowerInvariant(status[0]) + status[1..];
    }

    private bool TryGetAwaiting(string taskId, string? approvalId, out TrackedTask? task, out AgentBackgroundTaskState? state, out string? reason)
    {
        state = null;
        reason = null;
        if (!_tasks.TryGetValue(taskId, out task))
        {
            reason = "Task not found.";
            return false;
        }

        if (task.Status != ApprovalRequired || task.Response is null)
        {
            reason = "The task is not waiting for approval.";
            return false;
        }

        // The approval id is compared only when both the caller and the response give one. The
        // match is exact, after trimming the caller's id.
        if (!string.IsNullOrWhiteSpace(approvalId) && !string.IsNullOrWhiteSpace(task.Response.ApprovalId) &&
            !string.Equals(approvalId.Trim(), task.Response.ApprovalId, StringComparison.Ordinal))
        {
            reason = "The approval id does not match the task's pending approval.";
            return false;
        }

        return true;
    }

    private sealed class TrackedTask(string taskId, AgentBackgroundTaskRequest request, string taskType, IAgentRunUsageTracker usage)
    {
        private readonly object _sync = new();
        private readonly List<(AgentStreamEvent Event, DateTimeOffset At)> _events = new();
        /// <summary>
        /// Continuations run asynchronously, so stream waiters never resume inside the lock on the
        /// signalling thread.
        /// </summary>
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private string? _currentStep;
        private int _progress;
        private string? _error;
        /// <summary>
        /// Separate from Status, so Restart can let the same task start again.
        /// </summary>
        private bool _started;

        public string TaskId { get; } = taskId;
        public AgentBackgroundTaskRequest Request { get; } = request;
        public string? SessionId { get; } = request.SessionId ?? request.AgentRequest?.SessionId;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public CancellationTokenSource Cancellation { get; private set; } = new();
        public string Status { get; private set; } = Queued;
        public AgentResponse? Response { get; private set; }
        public AgentReviewDecisionRequest? Review { get; set; }

        /// <summary>Anything but queued or running has ended this run (an approval may start another).</summary>
        public bool IsFinished => Status is not (Queued or Running);

        public IReadOnlyList<(AgentStreamEvent Event, DateTimeOffset At)> Events
        {
            get { lock (_sync) return _events.ToArray(); }
        }

        public bool TryStart()
        {
            lock (_sync)
            {
                if (_started) return false;
                _started = true;
                Status = Running;
                Signal();
                return true;
            }
        }

        /// <summary>Queues the task again after an approval, keeping its events.</summary>
        public void Restart()
        {
            lock (_sync)
            {
                _started = false;
                Status = Queued;
                Cancellation = new CancellationTokenSource();
                Signal();
            }
        }

        public void Add(AgentStreamEvent streamEvent)
        {
            lock (_sync)
            {
                _events.Add((streamEvent, DateTimeOffset.UtcNow));
                // An event without a step keeps the previous step.
                _currentStep = streamEvent.CurrentStep ?? _currentStep;
                // Progress is clamped, so 150 becomes 100. An event without progress keeps the
                // previous value.
                _progress = streamEvent.Progress is { } progress ? Math.Clamp(progress, 0, 100) : _progress;
                Signal();
            }
        }

        /// <summary>
        /// A cancelled task stays cancelled, whatever its run reports when it stops. A task that has
        /// ended for good closes its events with "done" or "error", carrying the run's model use.
        /// </summary>
        public void Finish(string status, string currentStep, string? error, AgentResponse? response)
        {
            lock (_sync)
            {
                if (Status == Cancelled)
                {
                    return;
                }

                Status = status;
                _currentStep = currentStep;
                _progress = 100;
                _error = error;
                Response = response;
                // Approval and clarification add no closing event, so open streams stay open for
                // the decision.
                if (status is Completed or Failed or Blocked or Cancelled or Paused)
                {
                    var used = usage.GetUsage(TaskId);
                    _events.Add((new AgentStreamEvent
                    {
                        Type = status == Completed ? "done" : "error", TaskId = TaskId, TaskStatus = status, Message = error,
                        StatusEvent = new AgentStatusEvent
                        {
                            TaskId = TaskId, ConversationId = SessionId, IsTerminal = true,
                            Metadata = { ["llmCalls"] = $"{used.LlmCalls}", ["promptTokens"] = $"{used.PromptTokens}", ["completionTokens"] = $"{used.CompletionTokens}" }
                        }
                    }, DateTimeOffset.UtcNow));
                }

                Signal();
            }
        }

        public (IReadOnlyList<(AgentStreamEvent Event, DateTimeOffset At)> Events, bool Finished, Task Changed) Read(int from)
        {
            lock (_sync)
            {
                // Finished stays false while the task waits for approval or clarification, so
                // readers keep waiting.
                return (_events.Skip(from).ToArray(), IsFinished && Status is not (ApprovalRequired or ClarificationRequired), _changed.Task);
            }
        }

        /// <summary>A running task whose run waits on an action's approval reports that action.</summary>
        public AgentBackgroundTaskState Snapshot(ActionRequest? pendingAction = null)
        {
            lock (_sync)
            {
                return new AgentBackgroundTaskState
                {
                    TaskId = TaskId,
                    TaskType = taskType,
                    Status = pendingAction is not null && Status == Running ? ApprovalRequired : Status,
                    CurrentStep = _currentStep,
                    Progress = _progress,
                    Error = _error,
                    Response = Response,
                    PendingAction = pendingAction
                };
            }
        }

        private void Signal()
        {
            // Always called under _sync. It wakes the current waiters, then swaps in a fresh
            // signal for the next wait.
            _changed.TrySetResult();
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
