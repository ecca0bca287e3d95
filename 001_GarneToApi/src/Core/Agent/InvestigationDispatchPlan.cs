/*
 * Immutable result of planning an investigation dispatch: token estimates and budget, the selected
 * LLM execution profile, whether dispatch may go ahead and why not, and flags describing the
 * request.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record InvestigationDispatchPlan
{
    public int EstimatedPromptTokens { get; init; }

    public int ModelContextWindowTokens { get; init; } = InvestigationDispatchPlanner.DefaultModelTokenLimit;

    public int ReservedCompletionTokens { get; init; }

    public int EffectiveMaxTokens { get; init; }

    public GarneTo.Api.Infrastructure.LLM.LlmExecutionProfile SelectedProfile { get; init; }

    /// <summary>
    /// Starts as true, so a plan counts as dispatchable unless it says otherwise.
    /// </summary>
    public bool DispatchSafe { get; init; } = true;

    public InvestigationDispatchFailureReason? FailureReason { get; init; }

    public bool RequiresCompaction { get; init; }

    public bool HasArtifactContext { get; init; }

    public bool IsRetry { get; init; }

    public bool HasStructuredJsonRequirement { get; init; }
}
