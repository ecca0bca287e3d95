/*
 * Sizes a model call against its context window: SelectProfile chooses between the Reasoning and
 * Structured profiles before dispatch, the EstimatePromptTokens overloads and HasArtifactContext
 * supply its inputs, and Plan turns them into an InvestigationDispatchPlan. The plan reserves
 * completion tokens, flags calls that cannot fit and marks when compaction is needed, and every
 * budget keeps ResponseReserveTokens free beyond prompt and completion.
 */
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed class InvestigationDispatchPlanner
{
    public const int MinStructuredJsonCompletionFloor = 120;
    public const int DefaultModelTokenLimit = 65_536;
    public const int ResponseReserveTokens = 800;
    public const double CompactionShareOfWindow = 0.97;
    public const int StructuredBaseCompletionTokens = 16_000;
    public const int LargePromptTokenThreshold = 12_000;
    public const int LargePromptCompletionReserve = 20_000;
    public const int ArtifactContextCompletionReserve = 24_000;

    /// <summary>
    /// Artifact context takes precedence and always yields 24,000. Otherwise a prompt above 12,000
    /// tokens yields 20,000, and one of exactly 12,000 or less yields 16,000.
    /// </summary>
    public static int CalculateDynamicStructuredMaxTokens(int estimatedPromptTokens, bool hasArtifactContext)
    {
        if (hasArtifactContext)
        {
            return ArtifactContextCompletionReserve;
        }

        if (estimatedPromptTokens > LargePromptTokenThreshold)
        {
            return LargePromptCompletionReserve;
        }

        return StructuredBaseCompletionTokens;
    }

    public InvestigationDispatchPlan Plan(
        int estimatedPromptTokens,
        int profileMaxCompletionTokens,
        int modelContextWindowTokens,
        LlmExecutionProfile selectedProfile,
        bool hasArtifactContext,
        bool isRetry,
        bool hasStructuredJsonRequirement)
    {
        // Only the Structured profile uses the dynamic ceiling; any other profile keeps the
        // caller's maximum.
        var effectiveMax = selectedProfile == LlmExecutionProfile.Structured
            ? CalculateDynamicStructuredMaxTokens(estimatedPromptTokens, hasArtifactContext)
            : profileMaxCompletionTokens;

        var spaceLeftAfterReservingResponseSlack = modelContextWindowTokens - estimatedPromptTokens - ResponseReserveTokens;
        // The reserve is the ceiling clamped to the space left, and never negative. With a 65,536
        // window and a 30,000-token Structured prompt, the ceiling is 20,000 and the space is
        // 34,736, so 20,000 is reserved.
        var reservedCompletionTokens = Math.Min(effectiveMax, Math.Max(0, spaceLeftAfterReservingResponseSlack));

        var dispatchSafe = true;
        InvestigationDispatchFailureReason? failureReason = null;

        var estimatedTotalContextNeed = estimatedPromptTokens + reservedCompletionTokens + ResponseReserveTokens;
        // Because of the clamp, the total exceeds the window only when the prompt plus 800 already
        // does. Otherwise the floor check catches a squeezed reserve: a 64,700-token prompt leaves
        // 36.
        if (estimatedTotalContextNeed > modelContextWindowTokens)
        {
            dispatchSafe = false;
            failureReason = InvestigationDispatchFailureReason.PromptExceedsModelLimit;
        }
        else if (reservedCompletionTokens < MinStructuredJsonCompletionFloor)
        {
            dispatchSafe = false;
            failureReason = InvestigationDispatchFailureReason.CompletionBudgetBelowFloor;
        }

        // For the default window the threshold is (int)(65,536 × 0.97) = 63,569. Once clamping
        // fills the window it trips: a 50,000-token Structured prompt reserves 14,736, making the
        // total 65,536.
        var requiresCompaction = !dispatchSafe || estimatedTotalContextNeed > (int)(modelContextWindowTokens * CompactionShareOfWindow);

        return new InvestigationDispatchPlan
        {
            EstimatedPromptTokens = estimatedPromptTokens,
            ModelContextWindowTokens = modelContextWindowTokens,
            ReservedCompletionTokens = reservedCompletionTokens,
            EffectiveMaxTokens = effectiveMax,
            SelectedProfile = selectedProfile,
            DispatchSafe = dispatchSafe,
            FailureReason = failureReason,
            RequiresCompaction = requiresCompaction,
            HasArtifactContext = hasArtifactContext,
            IsRetry = isRetry,
            HasStructuredJsonRequirement = hasStructuredJsonRequirement,
        };
    }

    public static int EstimatePromptTokens(IReadOnlyList<PromptMessage> messages)
    {
        if (messages.Count == 0)
        {
            return 0;
        }

        // Counts the JSON form of the messages, property names included, at four characters per
        // token rounded up. For example, 1,001 characters give 251.
        var serializedContent = System.Text.Json.JsonSerializer.Serialize(messages);
        return Math.Max(1, (int)Math.Ceiling(serializedContent.Length / 4.0));
    }

    public static int EstimatePromptTokens(string promptText)
    {
        if (string.IsNullOrWhiteSpace(promptText))
        {
            return 0;
        }

        return Math.Max(1, TokenEstimator.Estimate(promptText, ContentKind.English));
    }

    public static bool HasArtifactContext(IReadOnlyList<global::GarneTo.Api.Contracts.Models.CodeContextSection> existingSections)
    {
        if (existingSections is null || existingSections.Count == 0)
        {
            return false;
        }

        // Sections with a blank path never count. Otherwise a Purpose matching any listed name,
        // ignoring case, is enough, and a null Purpose matches none.
        return existingSections.Any(section =>
        {
            if (string.IsNullOrWhiteSpace(section.Path))
            {
                return false;
            }

            return string.Equals(section.Purpose, "artifact_context", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "current_file_context", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "current_file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "active_file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "narrowed_scope", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "scoped_file", StringComparison.OrdinalIgnoreCase);
        });
    }

    public static LlmExecutionProfile SelectProfile(
        int estimatedPromptTokens,
        bool hasArtifactContext,
        bool isRetry,
        bool hasStructuredJsonRequirement,
        LlmExecutionProfile currentProfile,
        int modelContextWindowTokens = DefaultModelTokenLimit)
    {
        // On a retry, Reasoning always moves to Structured, and Structured moves to Reasoning only
        // with artifact context. Any other profile stays as it is.
        if (isRetry)
        {
            if (currentProfile == LlmExecutionProfile.Reasoning)
            {
                return LlmExecutionProfile.Structured;
            }

            if (currentProfile == LlmExecutionProfile.Structured && hasArtifactContext)
            {
                return LlmExecutionProfile.Reasoning;
            }

            return currentProfile;
        }

        if (currentProfile == LlmExecutionProfile.Reasoning)
        {
            var initialSpaceLeft = modelContextWindowTokens - estimatedPromptTokens - ResponseReserveTokens;
            // The budget is capped at 160, so the under-240 test below always holds; artifact
            // context or a JSON requirement alone sends a fresh Reasoning call to Structured.
            var proposedReasoningBudget = Math.Min(160, Math.Max(0, initialSpaceLeft));

            // If a reasoning call would starve completions while artifact context or strict JSON is needed,
            // route to the structured profile at preflight.
            if ((hasArtifactContext || hasStructuredJsonRequirement) && proposedReasoningBudget < 240)
            {
                return LlmExecutionProfile.Structured;
            }

            // If the reasoning profile cannot reserve the JSON completion floor, shift down immediately,
            // even when the caller did not mark the request as requiring strict structure.
            if (proposedReasoningBudget < MinStructuredJsonCompletionFloor)
            {
                return LlmExecutionProfile.Structured;
            }
        }

        if (currentProfile == LlmExecutionProfile.Structured)
        {
            var proposedStructuredMax = CalculateDynamicStructuredMaxTokens(estimatedPromptTokens, hasArtifactContext);
            var spaceLeftAfterReservingResponseSlack = modelContextWindowTokens - estimatedPromptTokens - ResponseReserveTokens;
            var structuredReservedCompletion = Math.Min(proposedStructuredMax, Math.Max(0, spaceLeftAfterReservingResponseSlack));

            // This branch applies only with artifact context and fewer than 120 tokens left after
            // the prompt and slack. Without artifact context, a Structured call stays Structured
            // even then.
            if (structuredReservedCompletion < MinStructuredJsonCompletionFloor && hasArtifactContext)
            {
                return LlmExecutionProfile.Reasoning;
            }
        }

        return currentProfile;
    }
}
