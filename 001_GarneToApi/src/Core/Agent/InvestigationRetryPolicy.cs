/*
 * Decides whether a failed investigation LLM call is retried and how the next attempt changes.
 * InvestigationRetryState counts attempts and maps the attempt number to a mutation, a model
 * profile and a completion-token budget; InvestigationRetryDecision.FromResponse combines these
 * for one provider response. Only three failure types are retryable, and once three retries have
 * been made the state is exhausted and the decision reports Blocked. Callers must keep the
 * returned NextState and pass it to the next FromResponse call, or the count never advances.
 */
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Canonical retry mutations for the agentic investigation loop.
/// </summary>
public enum InvestigationRetryMutation
{
    /// <summary>
    /// Used for the initial attempt and for decisions that do not retry.
    /// </summary>
    None,
    EscalateProfile,
    CompactObservations,
    FullCompaction,
    /// <summary>
    /// Returned by GetMutation past attempt three and by FromResponse once the state is exhausted.
    /// </summary>
    Blocked,
}

/// <summary>
/// Tracks investigation retry attempts and bounded exhaustion.
/// </summary>
public sealed record InvestigationRetryState
{
    /// <summary>
    /// Zero for the first call; each Next adds one.
    /// </summary>
    public int AttemptNumber { get; init; }
    public string? FailureType { get; init; }

    /// <summary>
    /// True from attempt 3, so states 0, 1 and 2 advance to retries 1, 2 and 3, and state 3 is
    /// blocked.
    /// </summary>
    public bool IsExhausted => AttemptNumber >= MaxRetryAttempts;
    public bool IsInitialAttempt => AttemptNumber == 0;
    /// <summary>
    /// These thresholds match GetMutation: compaction from attempt 2, full compaction from 3.
    /// </summary>
    public bool RequiresCompaction => AttemptNumber >= 2;
    public bool RequiresFullCompaction => AttemptNumber >= 3;

    public static InvestigationRetryState Initial => new() { AttemptNumber = 0 };

    public const int MaxRetryAttempts = 3;

    public InvestigationRetryMutation GetMutation()
    {
        return AttemptNumber switch
        {
            0 => InvestigationRetryMutation.None,
            1 => InvestigationRetryMutation.EscalateProfile,
            2 => InvestigationRetryMutation.CompactObservations,
            3 => InvestigationRetryMutation.FullCompaction,
            _ => InvestigationRetryMutation.Blocked,
        };
    }

    /// <summary>
    /// Keeps the previous FailureType when none is passed; the current record is left unchanged.
    /// </summary>
    public InvestigationRetryState Next(string? failureType = null) =>
        this with
        {
            AttemptNumber = AttemptNumber + 1,
            FailureType = failureType ?? FailureType,
        };

    /// <summary>
    /// Any other value, including null, is not retried.
    /// </summary>
    public static bool ShouldRetry(string? failureType)
    {
        return failureType switch
        {
            "CompletionTokenStarvation" => true,
            "LlmOutputTruncated" => true,
            "LlmReasoningOnlyResponse" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Attempt 1 steps up one level, Fast to Structured and Structured to Reasoning, leaving other
    /// profiles as they are; attempt 2 or later always gives Reasoning; attempt 0 or below keeps
    /// the current profile.
    /// </summary>
    public static LlmExecutionProfile ResolveEscalatedProfile(
        LlmExecutionProfile currentProfile,
        int attemptNumber,
        bool hasArtifactContext)
    {
        if (attemptNumber == 1)
        {
            return currentProfile switch
            {
                LlmExecutionProfile.Fast => LlmExecutionProfile.Structured,
                LlmExecutionProfile.Structured => LlmExecutionProfile.Reasoning,
                _ => currentProfile,
            };
        }

        if (attemptNumber >= 2)
            return LlmExecutionProfile.Reasoning;

        return currentProfile;
    }

    /// <summary>
    /// Example: Structured on attempt 2 gives 4000 + 500 = 4500; attempt 0 or above 3 adds nothing.
    /// </summary>
    public static int CalculateBoostedCompletionTokens(
        LlmExecutionProfile profile,
        int attemptNumber)
    {
        var baseTokens = profile switch
        {
            LlmExecutionProfile.Fast => 2000,
            LlmExecutionProfile.Structured => 4000,
            LlmExecutionProfile.Reasoning => 4000,
            LlmExecutionProfile.StreamingNarration => 1200,
            _ => 4000,
        };

        var boost = attemptNumber switch
        {
            1 => 200,
            2 => 500,
            3 => 1000,
            _ => 0,
        };

        return baseTokens + boost;
    }
}

/// <summary>
/// Determines whether an investigation provider failure can be retried beyond
/// the transport-only retry that the provider client already performs.
/// </summary>
public sealed record InvestigationRetryDecision
{
    public bool ShouldRetry { get; init; }
    public InvestigationRetryMutation Mutation { get; init; }
    public LlmExecutionProfile EscalatedProfile { get; init; }
    public int BoostedCompletionTokens { get; init; }
    /// <summary>
    /// Stays at the initial state unless set.
    /// </summary>
    public InvestigationRetryState NextState { get; init; } = InvestigationRetryState.Initial;
    public string? Reason { get; init; }

    public static InvestigationRetryDecision FromResponse(
        LlmProviderResponse response,
        InvestigationRetryState currentState,
        LlmExecutionProfile currentProfile,
        bool hasArtifactContext)
    {
        // A success returns the same state, so the attempt count is not reset here.
        if (response.Success)
            return new InvestigationRetryDecision
            {
                ShouldRetry = false,
                Mutation = InvestigationRetryMutation.None,
                NextState = currentState,
            };

        if (!IsRetryableFailure(response.FailureType))
            return new InvestigationRetryDecision
            {
                ShouldRetry = false,
                Mutation = InvestigationRetryMutation.None,
                NextState = currentState,
                Reason = $"Failure type '{response.FailureType}' is not retryable.",
            };

        // Checked after retryability, so a non-retryable failure on an exhausted state reports its
        // failure type rather than Blocked.
        if (currentState.IsExhausted)
            return new InvestigationRetryDecision
            {
                ShouldRetry = false,
                Mutation = InvestigationRetryMutation.Blocked,
                NextState = currentState,
                Reason = "Maximum retry attempts exhausted. Investigation classified as blocked.",
            };

        // Profile and tokens use the advanced attempt number; e.g. state 0 with Fast gives attempt
        // 1, EscalateProfile, Structured and 4000 + 200 = 4200 tokens.
        var nextState = currentState.Next(response.FailureType);
        var mutation = nextState.GetMutation();
        var escalatedProfile = InvestigationRetryState.ResolveEscalatedProfile(
            currentProfile,
            nextState.AttemptNumber,
            hasArtifactContext);
        var boostedTokens = InvestigationRetryState.CalculateBoostedCompletionTokens(
            escalatedProfile,
            nextState.AttemptNumber);

        return new InvestigationRetryDecision
        {
            ShouldRetry = true,
            Mutation = mutation,
            EscalatedProfile = escalatedProfile,
            BoostedCompletionTokens = boostedTokens,
            NextState = nextState,
            Reason = $"Retry {nextState.AttemptNumber}/{InvestigationRetryState.MaxRetryAttempts}: "
                + $"failure={response.FailureType}, mutation={mutation}, profile={escalatedProfile}",
        };
    }

    private static bool IsRetryableFailure(string? failureType) =>
        InvestigationRetryState.ShouldRetry(failureType);
}
