/*
 * Writes one structured Information log entry for each stage of an investigation call: dispatch
 * planning, provider response, retry decision, compaction, merge and deadline. Every entry starts
 * with correlationId, taskId and callIndex, so all entries for one call can be joined in the log
 * store. CreateCorrelationId builds that id from the task id, the call index and a Stopwatch
 * counter. Several nullable fields are logged as "none" instead of null, and every TimeSpan is
 * logged as whole milliseconds cut to an int. The injected logger is the only state; nothing is
 * buffered or aggregated between calls.
 */
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using System.Diagnostics;

namespace GarneTo.Api.Core.Agent;

public sealed class InvestigationTelemetry
{
    /// <summary>
    /// The only state. Every Record method writes through it, and the constructor rejects null, so
    /// those methods need no null checks of their own.
    /// </summary>
    private readonly ILogger _logger;

    public InvestigationTelemetry(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Logs the plan's token budget next to originalProfile, so a reader can see when
    /// SelectedProfile differs from the profile the caller started with. A null FailureReason is
    /// logged as "none"; any other value is logged through ToString.
    /// </summary>
    public void RecordPlanTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        InvestigationDispatchPlan plan,
        LlmExecutionProfile originalProfile)
    {
        _logger.LogInformation(
            "InvestigationDispatchPlan telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "estimatedPromptTokens={EstimatedTokens} " +
            "modelContextWindowTokens={ModelContextWindow} " +
            "reservedCompletionTokens={ReservedTokens} " +
            "effectiveMaxTokens={EffectiveMaxTokens} " +
            "selectedProfile={SelectedProfile} " +
            "originalProfile={OriginalProfile} " +
            "dispatchSafe={DispatchSafe} " +
            "failureReason={FailureReason} " +
            "requiresCompaction={RequiresCompaction} " +
            "hasArtifactContext={HasArtifactContext} " +
            "isRetry={IsRetry}",
            correlationId,
            taskId,
            callIndex,
            plan.EstimatedPromptTokens,
            plan.ModelContextWindowTokens,
            plan.ReservedCompletionTokens,
            plan.EffectiveMaxTokens,
            plan.SelectedProfile,
            originalProfile,
            plan.DispatchSafe,
            plan.FailureReason?.ToString() ?? "none",
            plan.RequiresCompaction,
            plan.HasArtifactContext,
            plan.IsRetry);
    }

    /// <summary>
    /// retryCount comes from the caller, not from the response. A null FailureType or FinishReason
    /// is logged as "none", so every placeholder has a value.
    /// </summary>
    public void RecordProviderTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        LlmProviderResponse response,
        LlmExecutionProfile profile,
        int retryCount)
    {
        _logger.LogInformation(
            "InvestigationProviderResponse telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "success={Success} " +
            "failureType={FailureType} " +
            "finishReason={FinishReason} " +
            "totalTokens={TotalTokens} " +
            "promptTokens={PromptTokens} " +
            "completionTokens={CompletionTokens} " +
            "reasoningContentPresent={ReasoningContentPresent} " +
            "rawReasoningContentLength={ReasoningLength} " +
            "profile={Profile} " +
            "retryCount={RetryCount}",
            correlationId,
            taskId,
            callIndex,
            response.Success,
            response.FailureType ?? "none",
            response.FinishReason ?? "none",
            response.TotalTokens,
            response.PromptTokens,
            response.CompletionTokens,
            response.ReasoningContentPresent,
            response.RawReasoningContentLength,
            profile,
            retryCount);
    }

    /// <summary>
    /// attemptNumber and isExhausted are read from decision.NextState, the state after this
    /// decision. failureType is read from previousState, the failure that led to the decision. A
    /// null Reason or FailureType becomes "none".
    /// </summary>
    public void RecordRetryTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        InvestigationRetryDecision decision,
        InvestigationRetryState previousState)
    {
        _logger.LogInformation(
            "InvestigationRetryDecision telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "shouldRetry={ShouldRetry} " +
            "mutation={Mutation} " +
            "escalatedProfile={EscalatedProfile} " +
            "boostedCompletionTokens={BoostedCompletionTokens} " +
            "attemptNumber={AttemptNumber} " +
            "isExhausted={IsExhausted} " +
            "failureType={FailureType} " +
            "reason={Reason}",
            correlationId,
            taskId,
            callIndex,
            decision.ShouldRetry,
            decision.Mutation,
            decision.EscalatedProfile,
            decision.BoostedCompletionTokens,
            decision.NextState.AttemptNumber,
            decision.NextState.IsExhausted,
            previousState.FailureType ?? "none",
            decision.Reason ?? "none");
    }

    /// <summary>
    /// The elapsed time is cut to an int rather than rounded, so 1234.9 ms is logged as 1234. A
    /// null finalKind is logged as "none".
    /// </summary>
    public void RecordMergeTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        bool success,
        int observationCount,
        int fileCount,
        int sectionCount,
        string? finalKind,
        TimeSpan elapsed)
    {
        _logger.LogInformation(
            "InvestigationMerge telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "success={Success} observationCount={ObservationCount} " +
            "fileCount={FileCount} sectionCount={SectionCount} " +
            "finalKind={FinalKind} elapsedMs={ElapsedMs}",
            correlationId,
            taskId,
            callIndex,
            success,
            observationCount,
            fileCount,
            sectionCount,
            finalKind ?? "none",
            (int)elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Example: taskId "t1" and callIndex 3 give "t1:investigation:3:" followed by the raw
    /// high-resolution counter value. The counter makes repeated calls with the same task and index
    /// produce different ids once it has advanced. It is not a wall-clock time.
    /// </summary>
    public static string CreateCorrelationId(string taskId, int callIndex) =>
        $"{taskId}:investigation:{callIndex}:{Stopwatch.GetTimestamp()}";

    /// <summary>
    /// Before and after counts and token estimates come from the caller, not from the plan.
    /// plan.Reason is logged as it is, with no "none" substitution.
    /// </summary>
    public void RecordCompactionTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        ProactiveCompactionPlan plan,
        int observationsBefore,
        int observationsAfter,
        int estimatedTokensBefore,
        int estimatedTokensAfter,
        TimeSpan elapsed)
    {
        _logger.LogInformation(
            "InvestigationCompaction telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "shouldCompact={ShouldCompact} severity={Severity} " +
            "targetTokenBudget={TargetTokenBudget} reason={Reason} " +
            "observationsBefore={ObservationsBefore} observationsAfter={ObservationsAfter} " +
            "tokensBefore={TokensBefore} tokensAfter={TokensAfter} elapsedMs={ElapsedMs}",
            correlationId,
            taskId,
            callIndex,
            plan.ShouldCompact,
            plan.Severity,
            plan.TargetTokenBudget,
            plan.Reason,
            observationsBefore,
            observationsAfter,
            estimatedTokensBefore,
            estimatedTokensAfter,
            (int)elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// elapsed, totalBudget and remaining are logged exactly as passed. remaining is not recomputed
    /// from the other two here.
    /// </summary>
    public void RecordDeadlineTelemetry(
        string correlationId,
        string taskId,
        int callIndex,
        TimeSpan elapsed,
        TimeSpan totalBudget,
        TimeSpan remaining,
        CompletionState completionState,
        int iterationCount,
        bool wasCompacted)
    {
        _logger.LogInformation(
            "InvestigationDeadline telemetry. " +
            "correlationId={CorrelationId} taskId={TaskId} callIndex={CallIndex} " +
            "elapsedMs={ElapsedMs} totalBudgetMs={TotalBudgetMs} remainingMs={RemainingMs} " +
            "completionState={CompletionState} iterationCount={IterationCount} " +
            "wasCompacted={WasCompacted}",
            correlationId,
            taskId,
            callIndex,
            (int)elapsed.TotalMilliseconds,
            (int)totalBudget.TotalMilliseconds,
            (int)remaining.TotalMilliseconds,
            completionState,
            iterationCount,
            wasCompacted);
    }
}
