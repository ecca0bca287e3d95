/*
 * Builds the context an agent turn works from, all inside AssembleAsync. It loads the session
 * record, resolves the continuation mode, picks a checkpoint for that mode, and then derives the
 * objective summary, artifact contexts, workspace slice, scope, constraints, budgets, distilled
 * knowledge and action-awareness block. Later steps read the session record, mode or checkpoint
 * produced earlier, so the step order matters. Each step is timed with a small timestamp wrapper
 * and noted in a diagnostics list. Both are written out in one information log line before the
 * results are packed into an AssembledContext.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;
using System.Diagnostics;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Holds no per-request state of its own: every value computed in AssembleAsync lives in locals,
/// and the fields only hold injected collaborators.
/// </summary>
public sealed class ContextAssembler : IContextAssembler
{
    private readonly ISessionContextEngine _sessionContextEngine;
    private readonly IPromptRelationResolver _promptRelationResolver;
    private readonly IInvestigationCheckpointStore _checkpointStore;
    private readonly ObjectiveSummaryBuilder _objectiveSummaryBuilder;
    private readonly ArtifactContextLoader _artifactContextLoader;
    private readonly SemanticSliceSelector _semanticSliceSelector;
    private readonly IContextBudgetPolicyResolver _budgetPolicyResolver;
    private readonly IConversationBudgetResolver _conversationBudgetResolver;
    private readonly ILogger<ContextAssembler> _logger;
    private readonly IContextBudgetTracker _budgetTracker;
    private readonly ISessionContextKeyResolver _sessionKeyResolver;

    public ContextAssembler(
        ISessionContextEngine sessionContextEngine,
        IPromptRelationResolver promptRelationResolver,
        IInvestigationCheckpointStore checkpointStore,
        ObjectiveSummaryBuilder objectiveSummaryBuilder,
        ArtifactContextLoader artifactContextLoader,
        SemanticSliceSelector semanticSliceSelector,
        IContextBudgetPolicyResolver budgetPolicyResolver,
        IConversationBudgetResolver conversationBudgetResolver,
        ILogger<ContextAssembler> logger,
        IContextBudgetTracker? budgetTracker = null,
        ISessionContextKeyResolver? sessionKeyResolver = null)
    {
        _sessionContextEngine = sessionContextEngine;
        _promptRelationResolver = promptRelationResolver;
        _checkpointStore = checkpointStore;
        _objectiveSummaryBuilder = objectiveSummaryBuilder;
        _artifactContextLoader = artifactContextLoader;
        _semanticSliceSelector = semanticSliceSelector;
        _budgetPolicyResolver = budgetPolicyResolver;
        _conversationBudgetResolver = conversationBudgetResolver;
        _logger = logger;
        // The budget tracker and session key resolver are optional constructor arguments, so these
        // two fields can be null. AssembleAsync publishes the budget only when both are present.
        _budgetTracker = budgetTracker!;
        _sessionKeyResolver = sessionKeyResolver!;
    }

    public async Task<AssembledContext> AssembleAsync(
        AgentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front. After this, it is observed only by the two
        // awaited calls that receive the token.
        cancellationToken.ThrowIfCancellationRequested();

        var workspaceRoot = request.Context?.WorkspaceRoot;
        var stopwatch = ValueStopwatch.StartNew();
        // Maps each step name to its elapsed whole milliseconds, later joined into the telemetry
        // line.
        var stepTimings = new Dictionary<string, long>(7);
        var diagnostics = new List<string>();

        var stepSw = ValueStopwatch.StartNew();
        // Loaded first because the mode resolver, objective summary, artifact loader, slice
        // selector and most of the private helpers read this record. The record may be null.
        var sessionContext = await _sessionContextEngine.GetContextAsync(request, cancellationToken);
        stepTimings["LoadSessionContext"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"sessionContext={(sessionContext is not null ? "found" : "null")}");

        stepSw = ValueStopwatch.StartNew();
        // A mode already classified upstream wins. The prompt relation resolver runs only when
        // that value is missing or not one of the six recognized names, and the diagnostics then
        // label the source as fallback-keyword.
        var modelContinuationMode = MapModelContinuationMode(request.PreClassifiedIntent?.ModelContinuationMode);
        var continuationMode = modelContinuationMode
            ?? await _promptRelationResolver.ResolveAsync(request, sessionContext, cancellationToken);
        stepTimings["ResolveContinuationMode"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"continuationMode={continuationMode} source={(modelContinuationMode.HasValue ? "model" : "fallback-keyword")}");

        stepSw = ValueStopwatch.StartNew();
        // Needs the resolved mode, because SelectActiveCheckpoint chooses a different store lookup
        // for each mode.
        var activeCheckpoint = LoadActiveCheckpoint(request, workspaceRoot, continuationMode);
        stepTimings["LoadActiveCheckpoint"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"checkpoint={(activeCheckpoint is not null ? activeCheckpoint.CheckpointId : "none")}");

        stepSw = ValueStopwatch.StartNew();
        var objectiveSummary = _objectiveSummaryBuilder.BuildObjectiveSummary(
            sessionContext,
            activeCheckpoint,
            continuationMode);
        stepTimings["BuildObjectiveSummary"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"objectiveSummaryLength={objectiveSummary?.Length ?? 0}");

        stepSw = ValueStopwatch.StartNew();
        var artifactContexts = _artifactContextLoader.LoadArtifactContexts(
            workspaceRoot,
            sessionContext,
            activeCheckpoint);
        stepTimings["LoadArtifactContexts"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"artifactCount={artifactContexts.Count}");

        stepSw = ValueStopwatch.StartNew();
        var workspaceSlice = _semanticSliceSelector.SelectSlice(
            workspaceRoot,
            sessionContext,
            activeCheckpoint,
            continuationMode);
        stepTimings["SelectWorkspaceSlice"] = stepSw.GetElapsedMilliseconds();
        // A null slice is logged as none; otherwise only its relevant-file count is recorded.
        diagnostics.Add($"slice={(workspaceSlice is null ? "none" : $"files={workspaceSlice.RelevantFiles.Count}")}");

        stepSw = ValueStopwatch.StartNew();
        var narrowedScope = DetermineNarrowedScope(request, sessionContext, continuationMode, activeCheckpoint);
        var activeConstraints = DetermineActiveConstraints(request, sessionContext, continuationMode);
        stepTimings["DetermineScopeAndConstraints"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"narrowedScopeCount={narrowedScope.Count} constraintsCount={activeConstraints.Count}");

        stepSw = ValueStopwatch.StartNew();
        // TaskType falls back to Review when the request has none, both here and for the
        // conversation budget below. Both budgets are therefore resolved for the same task type.
        var contextBudget = BuildContextBudgetSnapshot(
            sessionContext,
            activeCheckpoint,
            request.TaskType ?? TaskType.Review,
            request.Mode);
        stepTimings["BuildContextBudget"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"budgetTotal={contextBudget.TotalBudget} used={contextBudget.UsedBudget}");
        // The snapshot is shared only when both optional collaborators were injected and the
        // resolved key is not blank. Otherwise it is still returned to the caller but never
        // published.
        if (_budgetTracker is not null && _sessionKeyResolver is not null)
        {
            var sessionKey = _sessionKeyResolver.Resolve(request.SessionId, workspaceRoot);
            if (!string.IsNullOrWhiteSpace(sessionKey))
            {
                _budgetTracker.Publish(sessionKey, contextBudget);
            }
        }

        stepSw = ValueStopwatch.StartNew();
        var conversationBudgetTokens = _conversationBudgetResolver.Resolve(
            request.Mode,
            request.TaskType ?? TaskType.Review);
        stepTimings["ResolveConversationBudget"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"conversationBudget={conversationBudgetTokens}");

        stepSw = ValueStopwatch.StartNew();
        var distilledKnowledge = LoadDistilledKnowledgeState(activeCheckpoint);
        stepTimings["LoadDistilledKnowledge"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"distilledKnowledge={(distilledKnowledge is null ? "none" : $"findings={distilledKnowledge.ValidatedFindings.Count}")}");

        stepSw = ValueStopwatch.StartNew();
        var actionAwarenessSummary = BuildActionAwarenessBlock(sessionContext, activeCheckpoint);
        stepTimings["BuildActionAwareness"] = stepSw.GetElapsedMilliseconds();
        diagnostics.Add($"actionAwareness={(actionAwarenessSummary is not null ? "present" : "none")}");

        // Measured from the very first step, so the total also covers the gaps between steps and
        // can exceed the sum of the step timings.
        var totalElapsed = stopwatch.GetElapsedMilliseconds();
        // Produces text such as "LoadSessionContext=12ms, ResolveContinuationMode=3ms".
        var timingsString = string.Join(", ", stepTimings.Select(kvp => $"{kvp.Key}={kvp.Value}ms"));
        var diagnosticsString = string.Join(" | ", diagnostics);
        _logger.LogInformation(
            "ContextAssembly telemetry: sessionId={SessionId} mode={ContinuationMode} totalMs={TotalMs} timings=[{Timings}] diagnostics=[{Diagnostics}]",
            request.SessionId ?? "<none>",
            continuationMode,
            totalElapsed,
            timingsString,
            diagnosticsString);
        // Repeats each timing as its own structured event. The IsEnabled check skips the whole
        // loop when debug logging is off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            foreach (var entry in stepTimings)
            {
                _logger.LogDebug(
                    "ContextAssembly step: {StepName} elapsedMs={ElapsedMs} sessionId={SessionId}",
                    entry.Key,
                    entry.Value,
                    request.SessionId ?? "<none>");
            }
        }

        // Every computed piece is returned even when it is null or empty. Callers must cope with a
        // missing session, checkpoint, slice, distilled knowledge or action-awareness block.
        return new AssembledContext
        {
            ContinuationMode = continuationMode,
            SessionContext = sessionContext,
            ActiveCheckpoint = activeCheckpoint,
            ObjectiveSummary = objectiveSummary,
            ArtifactContexts = artifactContexts,
            WorkspaceSlice = workspaceSlice,
            NarrowedScope = narrowedScope,
            ActiveConstraints = activeConstraints,
            ContextBudget = contextBudget,
            ConversationBudgetTokens = conversationBudgetTokens,
            DistilledKnowledge = distilledKnowledge,
            ActionAwarenessSummary = actionAwarenessSummary
        };
    }

    /// <summary>
    /// Feeds the injected store into the static selector, which is internal and takes the store as
    /// an argument.
    /// </summary>
    private InvestigationCheckpointRecord? LoadActiveCheckpoint(
        AgentRequest request,
        string? workspaceRoot,
        ContinuationMode continuationMode)
    {
        return SelectActiveCheckpoint(_checkpointStore, request.SessionId, workspaceRoot, continuationMode);
    }

    /// <summary>
    /// Returns null when either the session id or the workspace root is blank, because every store
    /// lookup below is keyed by both. For example, ArtifactUpdate returns the latest checkpoint
    /// when it is Completed; if that checkpoint is absent or not completed, the latest resumable
    /// one is used instead. Modes not named below yield null.
    /// </summary>
    internal static InvestigationCheckpointRecord? SelectActiveCheckpoint(
        IInvestigationCheckpointStore checkpointStore,
        string? sessionId,
        string? workspaceRoot,
        ContinuationMode continuationMode)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        if (continuationMode == ContinuationMode.NewTask)
        {
            // NewTask prefers the latest checkpoint of any status and falls back to the latest
            // resumable one.
            return checkpointStore.TryGetLatest(sessionId, workspaceRoot)
                ?? checkpointStore.TryGetLatestResumable(sessionId, workspaceRoot);
        }

        if (continuationMode == ContinuationMode.ArtifactUpdate)
        {
            var latest = checkpointStore.TryGetLatest(sessionId, workspaceRoot);
            if (latest?.Status == InvestigationCheckpointStatus.Completed)
            {
                return latest;
            }

            return checkpointStore.TryGetLatestResumable(sessionId, workspaceRoot);
        }

        if (continuationMode is ContinuationMode.NarrowedContinuation or
            ContinuationMode.ActiveContinuation or
            ContinuationMode.BranchFromPrior)
        {
            // These continuation modes reverse that preference: a resumable checkpoint comes
            // first, then the latest of any status.
            return checkpointStore.TryGetLatestResumable(sessionId, workspaceRoot)
                ?? checkpointStore.TryGetLatest(sessionId, workspaceRoot);
        }

        if (continuationMode == ContinuationMode.ClarificationResponse)
        {
            // A clarification answer attaches only to the latest checkpoint, with no resumable
            // fallback.
            return checkpointStore.TryGetLatest(sessionId, workspaceRoot);
        }

        return null;
    }

    private static ContinuationMode? MapModelContinuationMode(string? value)
    {
        // Trims and lowercases the text before matching, so " ActiveContinuation " maps to
        // ActiveContinuation. Null, blank or unknown text returns null, which makes the caller
        // fall back to the resolver.
        return value?.Trim().ToLowerInvariant() switch
        {
            "newtask" => ContinuationMode.NewTask,
            "activecontinuation" => ContinuationMode.ActiveContinuation,
            "narrowedcontinuation" => ContinuationMode.NarrowedContinuation,
            "artifactupdate" => ContinuationMode.ArtifactUpdate,
            "branchfromprior" => ContinuationMode.BranchFromPrior,
            "clarificationresponse" => ContinuationMode.ClarificationResponse,
            _ => null
        };
    }

    /// <summary>
    /// Picks the first non-empty source in priority order: explicit request sections, then the
    /// single target path. For NarrowedContinuation only, it then tries the session's last resolved
    /// files and then the checkpoint's scoped files. If none apply, the result is empty.
    /// </summary>
    private static IReadOnlyList<string> DetermineNarrowedScope(
        AgentRequest request,
        SessionContextRecord? sessionContext,
        ContinuationMode continuationMode,
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        if (request.RelevantSections is { Count: > 0 })
        {
            // Drops null and blank paths and collapses duplicates case-insensitively, keeping the
            // first spelling. For example, ["src/A.cs", "SRC/a.cs", null] becomes ["src/A.cs"].
            return request.RelevantSections
                .Select(s => s.Path)
                .OfType<string>()
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        if (!string.IsNullOrWhiteSpace(request.TargetPath))
        {
            return [request.TargetPath];
        }

        if (continuationMode == ContinuationMode.NarrowedContinuation &&
            sessionContext?.LastResolvedFiles is { Count: > 0 })
        {
            // This list is copied as it stands, without the blank filtering or de-duplication
            // applied in the other branches.
            return sessionContext.LastResolvedFiles.ToArray();
        }

        if (continuationMode == ContinuationMode.NarrowedContinuation &&
            activeCheckpoint?.ScopedFiles is { Count: > 0 })
        {
            return activeCheckpoint.ScopedFiles
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        return [];
    }

    /// <summary>
    /// Builds human-readable constraint lines in a fixed order: task type, execution mode,
    /// high-risk approval, then continuation mode, with each line added only when its condition
    /// holds. NewTask adds no mode line. For example, a Review task in ActiveContinuation yields
    /// ["Task type: Review", "Continuation mode: ActiveContinuation"].
    /// </summary>
    private static IReadOnlyList<string> DetermineActiveConstraints(
        AgentRequest request,
        SessionContextRecord? sessionContext,
        ContinuationMode continuationMode)
    {
        var constraints = new List<string>();

        if (request.TaskType.HasValue)
        {
            constraints.Add($"Task type: {request.TaskType.Value}");
        }

        if (request.ExecutionMode.HasValue)
        {
            constraints.Add($"Execution mode: {request.ExecutionMode.Value}");
        }

        // Comparing with true treats a missing SafetyApproval and a false flag the same way.
        if (request.SafetyApproval?.HighRiskApproved == true)
        {
            constraints.Add("High-risk operations approved");
        }

        if (continuationMode != ContinuationMode.NewTask)
        {
            constraints.Add($"Continuation mode: {continuationMode}");
        }

        return constraints;
    }

    private static IReadOnlyList<ArtifactLineageRecord> ResolveArtifactLineage(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        if (sessionContext is null)
        {
            return [];
        }

        var lineage = new List<ArtifactLineageRecord>();

        foreach (var target in sessionContext.ActiveArtifactTargets)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                continue;
            }

            lineage.Add(new ArtifactLineageRecord
            {
                WorkItemId = sessionContext.ActiveWorkItemId,
                ArtifactPath = target,
                UpdatedAt = sessionContext.UpdatedAtUtc,
                SourceCheckpointId = sessionContext.LastCheckpointId
            });
        }

        if (activeCheckpoint is not null && !string.IsNullOrWhiteSpace(activeCheckpoint.TargetPath))
        {
            if (lineage.All(r => !string.Equals(
                    r.ArtifactPath,
                    activeCheckpoint.TargetPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                lineage.Add(new ArtifactLineageRecord
                {
                    WorkItemId = sessionContext.ActiveWorkItemId,
                    ArtifactPath = activeCheckpoint.TargetPath,
                    UpdatedAt = activeCheckpoint.SavedAtUtc,
                    SourceCheckpointId = activeCheckpoint.CheckpointId
                });
            }
        }

        return lineage;
    }

    /// <summary>
    /// Combines the policy for the mode and task type with a token estimate drawn only from session
    /// and checkpoint text, so artifact contexts and the workspace slice do not count toward
    /// UsedBudget. Compressed and truncated counts are set to zero. CategoryBudgets is a fresh
    /// case-insensitive copy of the policy maximums, so changing the snapshot leaves the policy's
    /// dictionary untouched.
    /// </summary>
    private ContextBudgetSnapshot BuildContextBudgetSnapshot(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint,
        TaskType taskType,
        string? mode)
    {
        var budgetPolicy = _budgetPolicyResolver.Resolve(mode, taskType);
        var estimatedTokens = EstimateContextTokens(sessionContext, activeCheckpoint);

        return new ContextBudgetSnapshot
        {
            TotalBudget = budgetPolicy.TotalBudget,
            ReservedBudget = budgetPolicy.ReservedForResponse,
            UsedBudget = estimatedTokens,
            CompressedTokens = 0,
            TruncatedTokens = 0,
            CategoryBudgets = new Dictionary<string, int>(budgetPolicy.CategoryMaximums, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Approximates tokens as total characters divided by four, with integer truncation; null
    /// strings add nothing. For example, objectives of 600 and 400 characters plus a 203-character
    /// frontier summary give 1203 / 4 = 300.
    /// </summary>
    private static int EstimateContextTokens(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        var length = 0;

        if (sessionContext is not null)
        {
            length += sessionContext.ActiveObjective?.Length ?? 0;
            length += sessionContext.OriginalObjective?.Length ?? 0;
            length += sessionContext.UnresolvedWorkSummary?.Length ?? 0;
            length += sessionContext.KeyFindingsSummary?.Length ?? 0;

            foreach (var target in sessionContext.ActiveArtifactTargets)
            {
                length += target?.Length ?? 0;
            }

            foreach (var lineage in sessionContext.ObjectiveLineage)
            {
                length += lineage?.Length ?? 0;
            }
        }

        if (activeCheckpoint is not null)
        {
            length += activeCheckpoint.CompactExecutionSummary?.Length ?? 0;
            length += activeCheckpoint.FrontierSummary?.Length ?? 0;
            length += activeCheckpoint.TargetPath?.Length ?? 0;
        }

        return length / 4;
    }

    private static DistilledKnowledgeState? LoadDistilledKnowledgeState(
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        if (activeCheckpoint is null)
        {
            return null;
        }

        // Checkpoints with a SchemaVersion below 3 yield null, whatever DistilledKnowledge value
        // they carry.
        if (activeCheckpoint.SchemaVersion < 3)
        {
            return null;
        }

        return activeCheckpoint.DistilledKnowledge;
    }

    /// <summary>
    /// Prefers session-level awareness over the checkpoint's. The session branch runs when the
    /// session has a state object or non-blank summary text, and only otherwise is the checkpoint
    /// consulted. Within each branch the structured state wins field by field, with summary or
    /// session fields as fallbacks and "Unknown" or empty defaults.
    /// </summary>
    private static AgentActionAwarenessSummary? BuildActionAwarenessBlock(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        if (sessionContext?.ActionAwarenessState is not null || !string.IsNullOrWhiteSpace(sessionContext?.ActionAwarenessSummary))
        {
            // sessionContext is non-null here, because both conditions of the test above require
            // it.
            var state = sessionContext.ActionAwarenessState;
            return new AgentActionAwarenessSummary
            {
                LastAction = state?.LastActionType.ToString() ?? "Unknown",
                LastActionStatus = state?.LastActionStatus.ToString() ?? "Unknown",
                LastFailureType = state?.LastFailureType ?? sessionContext.LastActionFailureType,
                LastVerificationStatus = state?.LastVerificationStatus?.ToString(),
                CompletedChanges = state?.CompletedChanges ?? sessionContext.CompletedChangeSummary.AsReadOnly(),
                RemainingIssues = state?.RemainingIssues ?? sessionContext.RemainingIssueSummary.AsReadOnly(),
                RecoverableFailures = state?.RecoverableFailures ?? [],
                ObjectiveConfidence = state?.ObjectiveConfidence,
                SummaryText = sessionContext.ActionAwarenessSummary,
                UpdatedAtUtc = state?.UpdatedAtUtc ?? sessionContext.UpdatedAtUtc
            };
        }

        if (activeCheckpoint?.ActionAwarenessState is not null || activeCheckpoint?.ActionAwarenessSummary is not null)
        {
            // When neither state nor summary carries a timestamp, UpdatedAtUtc falls back to the
            // current time, so repeated calls can return different values.
            var state = activeCheckpoint.ActionAwarenessState;
            var summary = activeCheckpoint.ActionAwarenessSummary;
            return new AgentActionAwarenessSummary
            {
                LastAction = state?.LastActionType.ToString() ?? summary?.LastAction ?? "Unknown",
                LastActionStatus = state?.LastActionStatus.ToString() ?? summary?.LastActionStatus ?? "Unknown",
                LastFailureType = state?.LastFailureType ?? summary?.LastFailureType,
                LastVerificationStatus = state?.LastVerificationStatus?.ToString() ?? summary?.LastVerificationStatus,
                CompletedChanges = state?.CompletedChanges ?? summary?.CompletedChanges ?? [],
                RemainingIssues = state?.RemainingIssues ?? summary?.RemainingIssues ?? [],
                RecoverableFailures = state?.RecoverableFailures ?? summary?.RecoverableFailures ?? [],
                ObjectiveConfidence = state?.ObjectiveConfidence ?? summary?.ObjectiveConfidence,
                SummaryText = summary?.SummaryText ?? string.Empty,
                UpdatedAtUtc = state?.UpdatedAtUtc ?? summary?.UpdatedAtUtc ?? DateTimeOffset.UtcNow
            };
        }

        return null;
    }

    /// <summary>
    /// Records only a start timestamp from the high-resolution Stopwatch counter instead of keeping
    /// a running Stopwatch per step.
    /// </summary>
    private sealed class ValueStopwatch
    {
        private readonly long _startTimestamp;

        private ValueStopwatch(long startTimestamp)
        {
            _startTimestamp = startTimestamp;
        }

        public static ValueStopwatch StartNew()
        {
            return new ValueStopwatch(Stopwatch.GetTimestamp());
        }

        public long GetElapsedMilliseconds()
        {
            var elapsedTicks = Stopwatch.GetTimestamp() - _startTimestamp;
            // Multiplies before dividing so short intervals keep their precision, and any fraction
            // of a millisecond is truncated. For example, 25,000,000 ticks at a frequency of
            // 10,000,000 per second gives 2500.
            return elapsedTicks * 1000 / Stopwatch.Frequency;
        }
    }
}
