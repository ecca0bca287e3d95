/*
 * Records agent progress events and streams them to the connected client. Command, budget,
 * compression, approval and stage helpers build an AgentStatusEvent and pass it to PublishAsync.
 * PublishAsync normalizes the event against the ambient publish context, fills an empty message
 * from the narration service, and records it in the run-state store and the timeline before
 * streaming it. Action and verification results are recorded in the run-state store and then
 * streamed directly, and narration and action-awareness events are only streamed. Whenever the
 * context has no StreamWriter, streaming is skipped, and any exception the writer throws is logged
 * rather than rethrown.
 */
namespace GarneTo.Api.Core.Agent.Status;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Timeline;

public sealed class AgentStatusPublisher : IAgentStatusPublisher
{
    private readonly IAgentRunStateStore _runStateStore;
    private readonly IAgentNarrationService _narrationService;
    /// <summary>
    /// Read as Current at the start of each publish call; it supplies the task, run and
    /// conversation ids and the optional StreamWriter delegate that reaches the client.
    /// </summary>
    private readonly IAgentStatusContextAccessor _contextAccessor;
    private readonly IAgentTimelineService _timelineService;
    private readonly ILogger<AgentStatusPublisher> _logger;

    public AgentStatusPublisher(
        IAgentRunStateStore runStateStore,
        IAgentNarrationService narrationService,
        IAgentStatusContextAccessor contextAccessor,
        IAgentTimelineService timelineService,
        ILogger<AgentStatusPublisher> logger)
    {
        _runStateStore = runStateStore;
        _narrationService = narrationService;
        _contextAccessor = contextAccessor;
        _timelineService = timelineService;
        _logger = logger;
    }

    /// <summary>
    /// Narration goes only to the client stream; it is never recorded in the run-state store or the
    /// timeline, so without a stream writer it leaves no trace.
    /// </summary>
    public async Task PublishNarrationAsync(
        AgentStage stage,
        string message,
        string? relatedFilePath = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var context = _contextAccessor.Current;
        // A missing context or a missing writer both mean there is no client to send to, so the
        // call ends without error.
        if (context?.StreamWriter is null)
        {
            return;
        }

        try
        {
            // The task id is sent twice, on the stream event and inside the nested narration
            // payload, and falls back to an empty string in both places when the context has none.
            await context.StreamWriter(new AgentStreamEvent
            {
                Type = "event",
                EventName = "agent_narration",
                TaskId = context.TaskId ?? string.Empty,
                Message = message,
                CurrentStep = stage.ToString(),
                Narration = new AgentNarrationEvent
                {
                    TaskId = context.TaskId ?? string.Empty,
                    EventType = "conclusion",
                    Source = "agent",
                    Content = message,
                    RelatedFile = relatedFilePath,
                    Timestamp = System.DateTimeOffset.UtcNow,
                },
            }, cancellationToken);
        }
        catch (System.Exception ex)
        {
            // Any exception from the writer, cancellation included, is caught here and logged at
            // debug level, so a dropped client never interrupts the calling agent step.
            _logger.LogDebug(ex, "Agent narration streaming skipped because the client stream is unavailable. stage={Stage}", stage);
        }
    }

    /// <summary>
    /// Every status helper in this class ends up here, so this is the single path that updates the
    /// run-state store and the timeline for status events.
    /// </summary>
    public async Task PublishAsync(AgentStatusEvent status, CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        // Normalize builds a new event, so the caller's object is left unchanged; because the
        // message is trimmed first, a message made only of spaces counts as empty below.
        var normalized = Normalize(status, context);
        if (string.IsNullOrWhiteSpace(normalized.Message))
        {
            // For example, PublishStageAsync with a null message reaches this point with an empty
            // string and receives the narration service's description of the stage and event type.
            normalized.Message = _narrationService.Describe(normalized);
        }

        // Recording runs before the stream check, so the run state and the timeline keep every
        // status even when no client is listening; the returned snapshot drives the TaskStatus
        // value sent below.
        var snapshot = _runStateStore.Record(normalized);
        _timelineService.Record(ToTimelineEvent(normalized));
        if (context?.StreamWriter is null)
        {
            return;
        }

        try
        {
            // TaskStatus comes from the recorded snapshot and Progress comes from the stage alone,
            // so two events at the same stage always report the same percentage.
            await context.StreamWriter(new AgentStreamEvent
            {
                Type = "event",
                EventName = "agent_status",
                TaskId = normalized.TaskId,
                Message = normalized.Message,
                TaskStatus = MapTaskStatus(snapshot),
                CurrentStep = normalized.Stage.ToString(),
                Progress = MapProgress(normalized.Stage),
                StatusEvent = normalized
            }, cancellationToken);
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Agent status streaming skipped because the client stream is unavailable. taskId={TaskId} stage={Stage}", normalized.TaskId, normalized.Stage);
        }
    }

    /// <summary>
    /// TaskId, RunId and ConversationId are left unset here; Normalize fills them from the current
    /// context. The metadata is copied into a case-insensitive dictionary, so later changes to the
    /// caller's dictionary do not reach the event.
    /// </summary>
    public Task PublishStageAsync(
        AgentStage stage,
        AgentStatusEventType eventType = AgentStatusEventType.Status,
        AgentStatusSeverity severity = AgentStatusSeverity.Info,
        string? message = null,
        string? technicalCode = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? relatedFilePath = null,
        bool isTerminal = false,
        bool requiresUserAction = false,
        UserActionType userActionType = UserActionType.None,
        CancellationToken cancellationToken = default)
    {
        return PublishAsync(new AgentStatusEvent
        {
            Stage = stage,
            EventType = eventType,
            Severity = severity,
            Message = message ?? string.Empty,
            TechnicalCode = technicalCode,
            Metadata = metadata is null
                ? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(metadata, System.StringComparer.OrdinalIgnoreCase),
            RelatedFilePath = relatedFilePath,
            IsTerminal = isTerminal,
            RequiresUserAction = requiresUserAction,
            UserActionType = userActionType,
        }, cancellationToken);
    }

    /// <summary>
    /// Reported as a ToolStarted event at the Validation stage, which the timeline maps to an
    /// Observation entry and which streams with progress 94.
    /// </summary>
    public async Task PublishCommandStartedAsync(
        string command,
        string workingDirectory,
        string shell,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        await PublishAsync(new AgentStatusEvent
        {
            TaskId = context?.TaskId ?? string.Empty,
            RunId = context?.RunId,
            ConversationId = context?.ConversationId,
            Stage = AgentStage.Validation,
            EventType = AgentStatusEventType.ToolStarted,
            Severity = AgentStatusSeverity.Info,
            Message = $"Running: {command}",
            Metadata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["command"] = command,
                ["workingDirectory"] = workingDirectory,
                ["shell"] = shell,
            },
        }, cancellationToken);
    }

    /// <summary>
    /// Only an exit code of 0 counts as success. The exit code and the duration in milliseconds are
    /// kept as strings in the metadata, next to the command, its directory and its shell.
    /// </summary>
    public async Task PublishCommandCompletedAsync(
        string command,
        string workingDirectory,
        string shell,
        int exitCode,
        long durationMs,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        var success = exitCode == 0;
        // Command completion is reported under the Validation stage, as command start is, and only
        // the severity comes from the exit code, so a non-zero command gives, through
        // ToTimelineStatus, a Failed timeline entry without marking the whole run finished.
        await PublishAsync(new AgentStatusEvent
        {
            TaskId = context?.TaskId ?? string.Empty,
            RunId = context?.RunId,
            ConversationId = context?.ConversationId,
            Stage = AgentStage.Validation,
            EventType = AgentStatusEventType.ToolCompleted,
            Severity = success ? AgentStatusSeverity.Success : AgentStatusSeverity.Error,
            Message = success
                ? $"Command completed (exit code {exitCode})"
                : $"Command failed (exit code {exitCode})",
            Metadata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["command"] = command,
                ["workingDirectory"] = workingDirectory,
                ["shell"] = shell,
                ["exitCode"] = exitCode.ToString(),
                ["durationMs"] = durationMs.ToString(),
            },
        }, cancellationToken);
    }

    /// <summary>
    /// The task id falls back to the one in the budget status only when no context exists at all.
    /// The message uses N0 grouping and a one-decimal percentage, so a ratio of 0.4213 displays as
    /// about 42.1 percent, while the metadata keeps it as "0.4213".
    /// </summary>
    public async Task PublishBudgetStatusAsync(
        AgentContextBudgetStatus budgetStatus,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        await PublishAsync(new AgentStatusEvent
        {
            TaskId = context?.TaskId ?? budgetStatus.TaskId,
            RunId = context?.RunId,
            ConversationId = context?.ConversationId,
            Stage = AgentStage.ContextResolution,
            EventType = AgentStatusEventType.Status,
            Severity = AgentStatusSeverity.Info,
            Message = $"Context budget: {budgetStatus.UsedTokens:N0} / {budgetStatus.TotalBudget:N0} tokens used ({budgetStatus.UsageRatio:P1})",
            Metadata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["totalBudget"] = budgetStatus.TotalBudget.ToString(),
                ["usedTokens"] = budgetStatus.UsedTokens.ToString(),
                ["reservedForOutput"] = budgetStatus.ReservedForOutput.ToString(),
                ["availableTokens"] = budgetStatus.AvailableTokens.ToString(),
                ["compressedTokens"] = budgetStatus.CompressedTokens?.ToString(),
                ["truncatedTokens"] = budgetStatus.TruncatedTokens?.ToString(),
                ["compactionState"] = budgetStatus.CompactionState,
                ["usageRatio"] = budgetStatus.UsageRatio.ToString("F4"),
            },
        }, cancellationToken);
    }

    /// <summary>
    /// The message is chosen by an exact, case-sensitive match on the compression state; for
    /// example, "archived" reports both counts, and any unlisted state is echoed through the
    /// generic fallback text.
    /// </summary>
    public async Task PublishCompressionStatusAsync(
        AgentCompressionStatus compressionStatus,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        await PublishAsync(new AgentStatusEvent
        {
            TaskId = context?.TaskId ?? compressionStatus.TaskId,
            RunId = context?.RunId,
            ConversationId = context?.ConversationId,
            Stage = AgentStage.ContextResolution,
            EventType = AgentStatusEventType.Status,
            Severity = AgentStatusSeverity.Info,
            Message = compressionStatus.CompressionState switch
            {
                "distilled" => $"Distilled {compressionStatus.DistilledFindingCount} findings into durable knowledge",
                "archived" => $"Archived {compressionStatus.ArchivedObservationCount} observations, distilled {compressionStatus.DistilledFindingCount} findings",
                "truncated" => "Context truncated due to budget pressure",
                _ => $"Compression state: {compressionStatus.CompressionState}",
            },
            Metadata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["compressionState"] = compressionStatus.CompressionState,
                ["trigger"] = compressionStatus.Trigger,
                ["distilledFindingCount"] = compressionStatus.DistilledFindingCount.ToString(),
                ["archivedObservationCount"] = compressionStatus.ArchivedObservationCount.ToString(),
                ["activeFrontierSummary"] = compressionStatus.ActiveFrontierSummary,
                ["latestKnowledgeCheckpointId"] = compressionStatus.LatestKnowledgeCheckpointId,
            },
        }, cancellationToken);
    }

    /// <summary>
    /// The ApprovalRequired stage maps to a Blocked timeline entry and to progress 85. The approval
    /// id is carried both as the TechnicalCode and in the metadata, and the reason is both the
    /// message and a metadata entry.
    /// </summary>
    public async Task PublishApprovalRequiredAsync(
        string reason,
        string approvalId,
        UserActionType userActionType = UserActionType.ApproveDiff,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        await PublishAsync(new AgentStatusEvent
        {
            TaskId = context?.TaskId ?? string.Empty,
            RunId = context?.RunId,
            ConversationId = context?.ConversationId,
            Stage = AgentStage.ApprovalRequired,
            EventType = AgentStatusEventType.Status,
            Severity = AgentStatusSeverity.Warning,
            Message = reason,
            TechnicalCode = approvalId,
            RequiresUserAction = true,
            UserActionType = userActionType,
            Metadata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["approvalId"] = approvalId,
                ["reason"] = reason,
                ["userActionType"] = userActionType.ToString(),
            },
        }, cancellationToken);
    }

    /// <summary>
    /// Action results bypass PublishAsync, so they are not normalized, produce no timeline entry
    /// and get no narration fallback; they are only stored against the task id and streamed.
    /// </summary>
    public async Task PublishActionResultAsync(
        AgentActionExecutionResult result,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        // The context's task id wins, then the result's own id, then an empty string; the same id
        // is used for both storage and streaming.
        var taskId = context?.TaskId ?? result.TaskId ?? string.Empty;

        _runStateStore.RecordActionResult(taskId, result);

        if (context?.StreamWriter is null)
        {
            return;
        }

        try
        {
            await context.StreamWriter(new AgentStreamEvent
            {
                Type = "event",
                EventName = "action_result",
                TaskId = taskId,
                Message = $"{result.ActionType}: {result.Status}",
                ActionResult = result,
            }, cancellationToken);
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Action result streaming skipped because the client stream is unavailable. taskId={TaskId} actionId={ActionId}", taskId, result.ActionId);
        }
    }

    /// <summary>
    /// Follows the same record-then-stream pattern as action results, using the verification level
    /// and status to build the message.
    /// </summary>
    public async Task PublishVerificationResultAsync(
        AgentVerificationResult result,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        var taskId = context?.TaskId ?? result.TaskId ?? string.Empty;

        _runStateStore.RecordVerificationResult(taskId, result);

        if (context?.StreamWriter is null)
        {
            return;
        }

        try
        {
            await context.StreamWriter(new AgentStreamEvent
            {
                Type = "event",
                EventName = "verification_result",
                TaskId = taskId,
                Message = $"Verification ({result.Level}): {result.Status}",
                VerificationResult = result,
            }, cancellationToken);
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Verification result streaming skipped because the client stream is unavailable. taskId={TaskId} verificationId={VerificationId}", taskId, result.VerificationId);
        }
    }

    /// <summary>
    /// Awareness summaries are not stored anywhere; they only reach a connected client.
    /// </summary>
    public async Task PublishActionAwarenessAsync(
        AgentActionAwarenessSummary summary,
        CancellationToken cancellationToken = default)
    {
        var context = _contextAccessor.Current;
        // Unlike action and verification results, there is no fallback to an id on the summary, so
        // the task id is empty when no context is present.
        var taskId = context?.TaskId ?? string.Empty;

        if (context?.StreamWriter is null)
        {
            return;
        }

        try
        {
            await context.StreamWriter(new AgentStreamEvent
            {
                Type = "event",
                EventName = "action_awareness",
                TaskId = taskId,
                Message = summary.SummaryText,
                ActionAwareness = summary,
            }, cancellationToken);
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Action awareness streaming skipped because the client stream is unavailable. taskId={TaskId}", taskId);
        }
    }

    /// <summary>
    /// The rules are: a blank TaskId takes the context's id; a null RunId or ConversationId takes
    /// the context's value; a default Timestamp becomes the current UTC time; metadata is always a
    /// fresh case-insensitive dictionary, empty when none was given; and a blank CorrelationId
    /// takes the context's RunId, or its TaskId when RunId is null.
    /// </summary>
    private static AgentStatusEvent Normalize(AgentStatusEvent status, AgentStatusPublishContext? context)
    {
        return new AgentStatusEvent
        {
            TaskId = string.IsNullOrWhiteSpace(status.TaskId) ? context?.TaskId ?? string.Empty : status.TaskId,
            RunId = status.RunId ?? context?.RunId,
            ConversationId = status.ConversationId ?? context?.ConversationId,
            Stage = status.Stage,
            EventType = status.EventType,
            Severity = status.Severity,
            Message = status.Message?.Trim() ?? string.Empty,
            TechnicalCode = status.TechnicalCode,
            Timestamp = status.Timestamp == default ? System.DateTimeOffset.UtcNow : status.Timestamp,
            Metadata = status.Metadata is { Count: > 0 }
                ? new Dictionary<string, string>(status.Metadata, System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
            RelatedFilePath = status.RelatedFilePath,
            IsTerminal = status.IsTerminal,
            RequiresUserAction = status.RequiresUserAction,
            UserActionType = status.UserActionType,
            CorrelationId = string.IsNullOrWhiteSpace(status.CorrelationId) ? context?.RunId ?? context?.TaskId : status.CorrelationId,
        };
    }

    /// <summary>
    /// Empty metadata is sent to the timeline as null Data rather than as an empty dictionary.
    /// </summary>
    private static AgentTimelineEvent ToTimelineEvent(AgentStatusEvent status)
    {
        return new AgentTimelineEvent
        {
            TaskId = status.TaskId,
            Stage = status.Stage.ToString(),
            Type = ToTimelineType(status),
            Status = ToTimelineStatus(status),
            Title = BuildTimelineTitle(status),
            Message = status.Message,
            FilePath = status.RelatedFilePath,
            Data = status.Metadata.Count == 0 ? null : status.Metadata,
        };
    }

    /// <summary>
    /// Tool start and finish, findings and decisions all become Observation entries; every other
    /// event type, including plain Status, becomes a Stage entry.
    /// </summary>
    private static AgentTimelineEventType ToTimelineType(AgentStatusEvent status)
    {
        return status.EventType switch
        {
            AgentStatusEventType.Error => AgentTimelineEventType.Failure,
            AgentStatusEventType.Recovery => AgentTimelineEventType.Recovery,
            AgentStatusEventType.Finding or AgentStatusEventType.Decision or AgentStatusEventType.ToolStarted or AgentStatusEventType.ToolCompleted => AgentTimelineEventType.Observation,
            _ => AgentTimelineEventType.Stage,
        };
    }

    /// <summary>
    /// The stage is checked before the severity, so a terminal stage decides the result on its own.
    /// For example, Completed with Error severity gives Succeeded, while Validation with Error
    /// severity gives Failed.
    /// </summary>
    private static AgentTimelineStatus ToTimelineStatus(AgentStatusEvent status)
    {
        return status.Stage switch
        {
            AgentStage.Completed => AgentTimelineStatus.Succeeded,
            AgentStage.Failed => AgentTimelineStatus.Failed,
            AgentStage.Cancelled => AgentTimelineStatus.Cancelled,
            AgentStage.WaitingForApproval or AgentStage.ApprovalRequired => AgentTimelineStatus.Blocked,
            _ => status.Severity == AgentStatusSeverity.Error ? AgentTimelineStatus.Failed : AgentTimelineStatus.Running,
        };
    }

    /// <summary>
    /// Only the approval stages need spaced titles; the other listed stages give the same text as
    /// the enum name that the default branch would produce.
    /// </summary>
    private static string BuildTimelineTitle(AgentStatusEvent status)
    {
        return status.Stage switch
        {
            AgentStage.ApprovalRequired => "Approval Required",
            AgentStage.WaitingForApproval => "Waiting For Approval",
            AgentStage.Completed => "Completed",
            AgentStage.Failed => "Failed",
            AgentStage.Cancelled => "Cancelled",
            _ => status.Stage.ToString(),
        };
    }

    /// <summary>
    /// The checks run in priority order: waiting for approval, then failed, then completed, then
    /// running, then queued. A snapshot flagged as both failed and completed is therefore reported
    /// as "failed".
    /// </summary>
    private static string MapTaskStatus(AgentRunStateSnapshot snapshot)
    {
        return snapshot.IsWaitingForApproval
            ? "approvalRequired"
            : snapshot.IsFailed
                ? "failed"
                : snapshot.IsCompleted
                    ? "completed"
                    : snapshot.IsRunning
                        ? "running"
                        : "queued";
    }

    /// <summary>
    /// Progress is a percentage from 0 to 100 that depends only on the stage. Recovery maps to 75,
    /// below DiffGeneration at 78, so entering recovery can move the reported progress backwards.
    /// Failed and Cancelled report 100 like Completed, and any unlisted stage reports 0.
    /// </summary>
    private static int MapProgress(AgentStage stage)
    {
        return stage switch
        {
            AgentStage.Received => 0,
            AgentStage.IntentDetection => 5,
            AgentStage.TaskClassification => 10,
            AgentStage.ContextResolution => 20,
            AgentStage.Investigation => 30,
            AgentStage.Planning => 45,
            AgentStage.PromptConstruction => 55,
            AgentStage.LlmExecution => 65,
            AgentStage.DiffGeneration => 78,
            AgentStage.ApprovalRequired => 85,
            AgentStage.WaitingForApproval => 85,
            AgentStage.PatchApplication => 90,
            AgentStage.Validation => 94,
            AgentStage.Build => 96,
            AgentStage.Test => 97,
            AgentStage.Recovery => 75,
            AgentStage.Completed => 100,
            AgentStage.Failed => 100,
            AgentStage.Cancelled => 100,
            _ => 0
        };
    }
}
