/*
 * Runs single steps of an LLM-led investigation. The shared run state asks the model for its next
 * decision, retrying transient provider failures a bounded number of times. It also answers
 * read-path and observation checks, repairs failed tool calls through a corrector and the approval
 * gate, and pushes the model to settle a lingering hypothesis. Small helper classes tie a
 * dispatch, question or compaction budget to that run state so that predicates and compaction
 * calls can reach its caches, counters and loop services. The public entry point runs the core
 * investigation and then always stops background commands and cleans up the task's harness
 * workspace.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    private sealed partial class InvestigationRunState
    {
        /// <summary>
        /// Wraps a decision dispatch in a retry loop. Only exceptions that pass the
        /// preserve-partial-state filter are retried; any other exception propagates at once. A
        /// successful dispatch returns on its first success.
        /// </summary>
        internal async Task<(JsonElement Args, string Raw, string ReasoningContent, string StableDecisionIssue)> InvokeModelDecisionAsync(
            Func<Task<(JsonElement Args, string Raw, string ReasoningContent, string StableDecisionIssue)>> dispatch,
            int logicalCallIndex)
        {
            // Counts failures in a row for this logical call only; it starts again at zero for
            // each call of this method.
            var consecutiveFailure = 0;
            while (true)
            {
                try
                {
                    return await dispatch();
                }
                catch (Exception exception) when (
                    LlmInvestigationLoop.ShouldPreservePartialInvestigationState(exception, cancellationToken))
                {
                    // A cancelled timeout source while the caller's token is still live means the
                    // run's own deadline expired, not that the caller cancelled.
                    var timedOut = timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested;
                    // Timeouts, caller cancellation, a spent retry budget and terminal provider
                    // failures rethrow the original exception, so the caller can keep partial
                    // state.
                    if (timedOut || cancellationToken.IsCancellationRequested
                        || consecutiveFailure >= MaxTransientProviderRetries
                        || LlmInvestigationLoop.IsTerminalProviderFailure(exception))
                        throw;

                    var retry = consecutiveFailure + 1;
                    loop._logger.LogWarning(
                        exception,
                        "Transient investigation provider failure; retrying decision dispatch ({Retry}/{Max}). taskId={TaskId} callIndex={CallIndex}",
                        retry, MaxTransientProviderRetries, request.TaskId, logicalCallIndex);
                    // The backoff grows linearly: the first retry waits 2 seconds and the second
                    // waits 4. The wait uses the caller's token, so the caller can still cut it
                    // short, while the run's timeout source does not.
                    await Task.Delay(
                        TimeSpan.FromSeconds(2L * retry),
                        cancellationToken);
                }
                // Reached only after a handled failure, because success returns and unhandled
                // exceptions leave the loop.
                consecutiveFailure++;
            }
        }

        /// <summary>
        /// Passes the run's current counters, plan and narration to the shared decision request.
        /// Finalization is requested if either the deadline or a confirmed cause has asked for it.
        /// </summary>
        internal Task<(JsonElement Args, string Raw, string ReasoningContent, string StableDecisionIssue)>
            RequestDecisionAsync()
        {
            return loop.RequestNextDecisionAsync(
                provider,
                request,
                observations,
                callIndex,
                visitedPaths,
                timeoutCts.Token,
                unproductiveCallCount,
                retryCount,
                repositorySnapshot,
                areaPlan,
                areaCoverage,
                currentTargetArea,
                deadlineFinalizationRequested || confirmedCauseFinalizationRequested,
                narrationSoFar,
                lastDeclaredGoal);
        }

        /// <summary>
        /// Returns true when there is no progress record or no id list, so a fresh run treats every
        /// observation as new. Ids are compared ordinally, so they are case-sensitive.
        /// </summary>
        internal bool IsNewObservation(string? id)
        {
            var observationIds = reasoningState.Progress?.ObservationIds;
            return observationIds?.Contains(id, StringComparer.Ordinal) != true;
        }

        /// <summary>
        /// A path is worth reading only if it is non-blank and has not already been read; paths
        /// known to be missing still count as actionable here.
        /// </summary>
        internal bool IsActionableReadPath(string path)
            => !string.IsNullOrWhiteSpace(path) && !readFilePaths.Contains(path);

        /// <summary>
        /// A path counts as resolved once it has been read or found missing, unlike the actionable
        /// check above.
        /// </summary>
        internal bool IsResolvedReadPath(string path)
            => readFilePaths.Contains(path) || missingReadPaths.Contains(path);

        /// <summary>
        /// Without data handoff, a Supported hypothesis is downgraded to Proposed through a record
        /// copy. Every other status passes through unchanged.
        /// </summary>
        internal InvestigationHypothesis PrepareHypothesis(InvestigationHypothesis hypothesis)
        {
            return !allowDataHandoff && hypothesis.Status == InvestigationHypothesisStatus.Supported
                ? hypothesis with { Status = InvestigationHypothesisStatus.Proposed }
                : hypothesis;
        }

        internal async Task EmitCorrectionFailureActivityAsync(
            string failedTool,
            string failureObservation,
            string stepId,
            JsonElement failedArguments)
        {
            // A failed inner tool still crashed its wrapper. Record that distinct outcome now, before
            // correction starts: if the model chooses finalization, the dangling action cannot be
            // reconstructed afterwards and Operate would otherwise show only the later inner status.
            await loop.EmitToolActivityAsync(
                request, failedTool, failureObservation, [], succeeded: false, onStream, timeoutCts.Token,
                stepId: stepId);
            // The failure is added to the observations before any correction, so the model sees it
            // even if no correction follows.
            observations.Add(failureObservation);
            if (loop._evidenceDirected)
            {
                // Evidence-directed investigations already expose failures to the decision model as
                // generic observations, including failures the simple correctors do not classify.
                // Correct them inside the same dispatch turn so the model does not burn a decisive turn
                // rediscovering a tool instance or argument we already know how to repair.
                pendingObservationId = InvestigationProtocol.ObservationId(failureObservation);
                // The pending observation, question and failed attempt are handed to the next
                // decision turn instead of the corrector loop below.
                pendingQuestionId = reasoningState.ActiveQuestionId;
                pendingFailedAttempt = InvestigationProtocol.Attempt(failureObservation);
                return;
            }
            // Sub-investigations and loops without a corrector stop after recording the failure.
            if (loop._actionCorrector is null || request.SubInvestigation is not null) return;

            var toolName = failedTool;
            var argumentsJson = SafeArgumentsJson(failedArguments);
            var observation = failureObservation;
            // Each attempt retries the most recent failure. Attempts end at the per-action cap,
            // when the run-wide budget is spent, or at the first success, refusal, denial or
            // unparseable correction.
            for (var attempt = 0; attempt < MaxCorrectionAttemptsPerAction; attempt++)
            {
                if (correctionsUsed >= MaxCorrectionsPerRun)
                {
                    loop._logger.LogInformation(
                        "Action correction budget spent. taskId={TaskId} used={Used} failedTool={FailedTool}",
                        request.TaskId, correctionsUsed, toolName);
                    return;
                }
                // The budget is charged before the corrector is asked, so an attempt that produces
                // no correction still uses one slot.
                correctionsUsed++;
                var correction = await loop._actionCorrector.CorrectAsync(
                    provider,
                    new FailedAction(toolName, argumentsJson, observation, request.Objective,
                        SupportedTools, DescribeWorkspaceEvidence(workspaceRoot, argumentsJson)),
                    timeoutCts.Token);
                if (!correction.Corrected || string.IsNullOrWhiteSpace(correction.Tool)) return;

                JsonElement corrected;
                try
                {
                    // Missing corrected arguments become an empty object. Clone keeps the root
                    // element valid after the document is disposed.
                    using var document = JsonDocument.Parse(correction.ArgumentsJson ?? "{}");
                    corrected = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Malformed corrected arguments end correction silently; the original failure
                    // observation is already recorded.
                    return;
                }

                // Sub-runs attribute the action to the owning task when there is one, otherwise to
                // this task. The Guid suffix makes each correction action id unique.
                var ownerTaskId = string.IsNullOrWhiteSpace(request.OwnerTaskId) ? request.TaskId : request.OwnerTaskId;
                var action = ActionFacts.From(
                    $"{ownerTaskId}:investigation:correction:{Guid.NewGuid():N}",
                    ownerTaskId,
                    request.SessionId,
                    AgentToolCatalog.Get(correction.Tool),
                    corrected,
                    workspaceRoot,
                    correction.Why) with
                {
                    Description = BuildApprovalDescription(correction.Tool, corrected)
                };
                var correctionDecision = await loop._actionGate.RequestAsync(
                    action, ApprovalContext(request), onStream, timeoutCts.Token);
                // A denied correction adds the gate's denial text as an observation and counts as
                // an unproductive call. No further attempts follow.
                if (!correctionDecision.Approved)
                {
                    var denial = ActionDenial.Observation(action, correctionDecision);
                    observations.Add(denial);
                    unproductiveCallCount++;
                    return;
                }
                // Runs through the same guarded executor as model-chosen tools, with approval
                // already granted by the gate above.
                var correctedResult = await loop.ExecuteToolAsync(
                    request, workspaceRoot, correction.Tool, corrected, sections, files,
                    approvalGranted: true, timeoutCts.Token, dataProofBudget);
                var correctedOutcome = await RecordAndEscalateAsync(correctedResult);
                loop._logger.LogInformation(
                    "Corrected action executed. taskId={TaskId} failedTool={FailedTool} correctedTool={CorrectedTool} attempt={Attempt} succeeded={Succeeded} why={Why}",
                    request.TaskId, toolName, correction.Tool, attempt + 1, correctedOutcome.Succeeded,
                    TruncateObservation(correction.Why, SummarizedLineChars));
                // The corrected action crossed the real guarded executor, but Operate's journal only
                // learns about actual tool dispatches through these explicit activity records. A
                // successful correction whose first dangling record was the original model-selected
                // tool therefore made an already failed card remain "running" forever.
                await loop.EmitToolActivityAsync(
                    request, correction.Tool, correctedOutcome.Observation,
                    correctedOutcome.Files, correctedOutcome.Succeeded, onStream, timeoutCts.Token,
                    stepId: stepId);
                observations.Add(correctedOutcome.Observation);
                // On success each returned file is normalized, and blank results are skipped; the
                // rest are marked visited and discovered so later turns treat them as known.
                if (correctedOutcome.Succeeded)
                {
                    foreach (var file in correctedOutcome.Files)
                    {
                        var normalized = NormalizePath(file);
                        if (!string.IsNullOrWhiteSpace(normalized))
                        {
                            visitedPaths.Add(normalized);
                            discoveredPaths.Add(normalized);
                        }
                    }
                    return;
                }
                // A failed correction becomes the input of the next attempt, so corrections chain
                // from the newest tool, arguments and error rather than the original ones.
                toolName = correction.Tool;
                argumentsJson = correction.ArgumentsJson ?? "{}";
                observation = correctedOutcome.Observation;
            }
        }

        /// <summary>
        /// Returns false once the grant cap is reached or no hypothesis qualifies. Otherwise it
        /// adds one control observation and returns true.
        /// </summary>
        internal async Task<bool> RunHypothesisCommitmentCheckAsync(
            string toolName)
        {
            if (hypothesisVerificationGrants.Count >= MaxHypothesisVerificationGrants)
                return false;
            // Picks the first hypothesis that is Proposed, has a statement, has not been granted
            // yet, has read evidence and looks elsewhere. Each hypothesis identity is granted at
            // most once.
            var hypothesis = hypotheses.FirstOrDefault(candidate =>
                candidate.Status == InvestigationHypothesisStatus.Proposed
                && !string.IsNullOrWhiteSpace(candidate.Statement)
                && !hypothesisVerificationGrants.Contains(LlmInvestigationLoop.HypothesisIdentity(candidate))
                && LlmInvestigationLoop.HasReadEvidence(candidate, readFilePaths)
                && LlmInvestigationLoop.LooksElsewhere(candidate, hypotheses));
            if (hypothesis is null)
                return false;

            hypothesisVerificationGrants.Add(LlmInvestigationLoop.HypothesisIdentity(hypothesis));
            // Both post-localization counters restart, so the verification call is not counted
            // against the churn already seen.
            postLocalizationChurnCount = 0;
            postLocalizationCallCount = 0;
            loop._logger.LogInformation(
                "Specific {TaskType} has an unsettled hypothesis; letting it verify instead of ending the investigation. taskId={TaskId} hypothesis={Hypothesis}",
                request.TaskType, request.TaskId, hypothesis.Statement);
            // The nudge is recorded as a failed "control" result of the given tool, which puts the
            // instruction into the model's next observation list.
            var observation = loop.BuildToolObservation(
                toolName, false,
                "You have not settled your own hypothesis: \"" + hypothesis.Statement + "\". "
                + "Settle it NOW with the single call that confirms or refutes it — compare the value/branch you doubt against the code that produces or stores it, and re-read those exact lines if that is what it takes. Then finalise, restating that hypothesis with status \"supported\" or \"rejected\". Do not open a new line of enquiry first.",
                null, "control");
            await loop.EmitToolActivityAsync(
                request, toolName, observation, [], succeeded: false, onStream,
                timeoutCts.Token, stepId: currentStepId);
            observations.Add(observation);
            return true;
        }
    }

    /// <summary>
    /// Binds one tool dispatch (cache key, tool, arguments, approval flag and result) to the run
    /// state so helper predicates can reach its caches and counters.
    /// </summary>
    private sealed class ApprovedToolDispatch
    {
        public string cacheKey = null!;
        public string toolName = null!;
        public JsonElement arguments;
        public bool toolApprovalGranted;
        public ToolExecutionObservation toolResult = null!;
        public InvestigationRunState state = null!;

        /// <summary>
        /// True if the key is cached or has a repeat count. For this dispatch's own key, a count of
        /// 1 is ignored; for example, key equal to cacheKey with count 1 and no cache entry gives
        /// false, and count 2 gives true.
        /// </summary>
        internal bool HasPriorExecution(string key)
            => state.toolCache.ContainsKey(key)
               || (state.repeatedCallCounts.TryGetValue(key, out var count) && (key != cacheKey || count > 1));

        /// <summary>
        /// Runs the tool with the run's workspace, sections, files and proof budget, under the
        /// token the caller passes in.
        /// </summary>
        internal Task<ToolExecutionObservation> ExecuteGuardedAsync(CancellationToken token)
            => state.loop.ExecuteToolAsync(
                state.request, state.workspaceRoot, toolName, arguments, state.sections, state.files,
                toolApprovalGranted, token, state.dataProofBudget);

        /// <summary>
        /// Blank file names record nothing and return false. Otherwise the result is whatever the
        /// read-window recorder reports for this dispatch's observation and arguments.
        /// </summary>
        internal bool RecordFileWindow(string file)
            => !string.IsNullOrWhiteSpace(file)
               && LlmInvestigationLoop.RecordReadWindow(
                   state.readCoverage, file, toolResult.Observation, arguments);
    }

    private sealed class ProactiveCompactionStep
    {
        public ProactiveCompactionPlan compactionPlan;
        public InvestigationRetryMutation mutation;
        public ApprovedToolDispatch dispatch = null!;

        /// <summary>
        /// Compacts tool outputs toward the token budget taken from the proactive plan.
        /// </summary>
        internal IReadOnlyList<string> CompactTools(IReadOnlyList<string> tools)
            => dispatch.state.loop._contextCompactor.Compact(tools, mutation, compactionPlan.TargetTokenBudget);
    }

    private sealed class PreviousQuestionMatch
    {
        public string previousQuestion = null!;
        public ApprovedToolDispatch dispatch = null!;

        /// <summary>
        /// Matches only the question whose id equals the remembered one and that is still Open.
        /// </summary>
        internal bool IsOpenPreviousQuestion(InvestigationQuestion q)
            => q.Id == previousQuestion && q.Status == InvestigationQuestionStatus.Open;
    }

    private sealed class ReviewDecisionRequest
    {
        public PromptMessage[] reviewPrompt = null!;
        public PreviousQuestionMatch previous = null!;

        /// <summary>
        /// Asks for a review decision with the full run history. Snapshot, area plan, coverage,
        /// target area, narration and goal are left out, finalization is not requested, and the
        /// review prompt is supplied instead.
        /// </summary>
        internal Task<(JsonElement Args, string Raw, string ReasoningContent, string StableDecisionIssue)>
            RequestReviewDecisionAsync()
        {
            var state = previous.dispatch.state;
            return state.loop.RequestNextDecisionAsync(
                state.provider,
                state.request,
                state.observations,
                state.callIndex,
                state.visitedPaths,
                state.timeoutCts.Token,
                state.unproductiveCallCount,
                state.retryCount,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                reviewPrompt);
        }
    }

    private sealed class OtherQuestionFilter
    {
        public InvestigationQuestion question = null!;

        /// <summary>
        /// Used to keep every question except the given one, matched by id.
        /// </summary>
        internal bool IsOtherQuestion(InvestigationQuestion q)
            => q.Id != question.Id;
    }

    private sealed class RetryCompactionStep
    {
        public InvestigationRetryMutation mutation;
        public ApprovedToolDispatch dispatch = null!;

        /// <summary>
        /// Retry compaction uses a fixed budget of 800 instead of a plan's target.
        /// </summary>
        internal IReadOnlyList<string> CompactTools(IReadOnlyList<string> tools)
            => dispatch.state.loop._contextCompactor.Compact(tools, mutation, 800);
    }

    public async Task<LlmInvestigationResult> InvestigateAsync(
        LlmInvestigationRequest request,
        Func<AgentStreamEvent, Task>? onStream = null,
        Func<Task<InvestigationSteerResult>>? onSteer = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The core runs inside try/finally so cleanup also happens on exceptions and
            // cancellation.
            return await InvestigateCoreAsync(request, onStream, onSteer, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Startable tools may start detached processes from the investigation cwd. Never let a
            // conditional loop, provider failure, or finalization path leave one running.
            try
            {
                // With no process manager the count is 0, so nothing is logged.
                var stopped = _backgroundProcesses?.StopAllForTask(request.TaskId) ?? 0;
                if (stopped > 0)
                    _logger.LogInformation(
                        "Investigation ended; stopped {Count} background command(s). taskId={TaskId}",
                        stopped, request.TaskId);
                // Runs after the process stop, so the workspace is cleaned only after the commands
                // started from it have been stopped.
                _harnessWorkspace?.Cleanup(ResolveWorkspaceRoot(request), request.TaskId);
            }
            catch (Exception exception)
            {
                // Cleanup errors are only logged, so they never replace the investigation's result
                // or its original exception.
                _logger.LogWarning(exception,
                    "Investigation cleanup failed. taskId={TaskId}", request.TaskId);
            }
        }
    }
}
