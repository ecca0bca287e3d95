/*
 * Holds the outcome of an LLM-driven repository investigation as an immutable record that callers
 * fill with object initializers or derive from with `with` expressions. Every list property starts
 * as an empty array rather than null, so consumers can enumerate them without null checks. String
 * properties have no initializer, so they stay null unless set. The shared Empty instance carries
 * the remaining defaults: Standard mode, RepositoryDiscovery intent, the Empty contract and a pass
 * count of one.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Core.Agent.TestGeneration;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Outcome of a live LLM-driven repository investigation.
/// </summary>
public sealed record LlmInvestigationResult
{
    public bool SubInvestigationBudgetExhausted { get; init; }
    /// <summary>
    /// Defaulting to Array.Empty keeps this list non-null. Record equality compares each member
    /// with its own Equals, so lists compare by reference: two results holding equal items in
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<SubInvestigationReport> SubInvestigations { get; init; } = Array.Empty<SubInvestigationReport>();
    public InvestigationState ReasoningState { get; init; }
    public bool Ran { get; init; }
    public bool MaxToolCallsReached { get; init; }
    public IReadOnlyList<CodeContextSection> Sections { get; init; } = Array.Empty<CodeContextSection>();
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Has no initializer, so it is null until set; code that reads it or compares it to a kind
    /// string must allow for null.
    /// </summary>
    public string FinalKind { get; init; }
    public bool AlreadyDone { get; init; }
    public string FinalContent { get; init; }
    public string CandidatePlan { get; init; }
    public InvestigationFixShape FixShape { get; init; }
    public UnitTestPlan TestPlan { get; init; }
    public IReadOnlyList<ProposedChangeRegion> ProposedChange { get; init; } = Array.Empty<ProposedChangeRegion>();
    public IReadOnlyList<InvestigationNotice> Noticed { get; init; } = Array.Empty<InvestigationNotice>();
    public InvestigationCauseStanding CauseStanding { get; init; }
    public bool ProviderFailureTerminal { get; init; }
    public IReadOnlyList<CapturedRequestVerdict> CapturedRequestVerdicts { get; init; } = Array.Empty<CapturedRequestVerdict>();
    public string ClarificationMessage { get; init; }
    public IReadOnlyList<ClarificationOption> ClarificationOptions { get; init; } = Array.Empty<ClarificationOption>();
    public bool AllowFreeTextChoice { get; init; }
    public IReadOnlyList<InvestigationEvidence> Evidence { get; init; } = Array.Empty<InvestigationEvidence>();
    public IReadOnlyList<InvestigationEvidence> ValidatedEvidence { get; init; } = Array.Empty<InvestigationEvidence>();
    public IReadOnlyList<InvestigationEvidence> UnverifiedEvidence { get; init; } = Array.Empty<InvestigationEvidence>();
    public IReadOnlyList<InvestigationHypothesis> Hypotheses { get; init; } = Array.Empty<InvestigationHypothesis>();
    public IReadOnlyList<ExecutionObservation> RuntimeObservations { get; init; } = Array.Empty<ExecutionObservation>();
    public ReproductionRecipe Reproduction { get; init; }
    public RedGateResult ReproducingTest { get; init; }
    public bool ReproductionConfirmsLead { get; init; }
    public InvestigationLifecycleStatus LifecycleStatus { get; init; }
    public InvestigationContextSufficiency ContextSufficiency { get; init; }
    public bool RequiresMoreEvidence { get; init; }
    public bool ContextHandoffBlocked { get; init; }
    public string NextRecommendedAction { get; init; }
    /// <summary>
    /// Defaults are set here, so a result built without naming a mode or intent still reports
    /// Standard and RepositoryDiscovery rather than the enums' zero values.
    /// </summary>
    public InvestigationMode Mode { get; init; } = InvestigationMode.Standard;
    public InvestigationIntent InvestigationIntent { get; init; } = InvestigationIntent.RepositoryDiscovery;
    public InvestigationContract InvestigationContract { get; init; } = InvestigationContract.Empty;
    /// <summary>
    /// Starts at 1 rather than 0, so a result created without setting it reports a single pass.
    /// </summary>
    public int PassCount { get; init; } = 1;
    public bool ContractSatisfied { get; init; }
    public int FileReadCount { get; init; }
    public int TerminalExecutionCount { get; init; }
    public bool TimedOut { get; init; }
    public bool ProviderInterrupted { get; init; }
    public string ProviderFailureMessage { get; init; }
    public bool InvalidJsonError { get; init; }
    public int RetryCount { get; init; }
    public CompletionState CompletionState { get; init; }
    public bool WasCompacted { get; init; }
    public int CompactionCount { get; init; }
    public ExecutionBudget Budget { get; init; }
    public string LastCheckpointId { get; init; }
    public string LastCheckpointSummary { get; init; }
    public bool PauseRequested { get; init; }
    public string PauseAcknowledgement { get; init; }
    public IReadOnlyList<string> PendingUserNotes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// All properties are init-only, so this shared instance cannot be changed after construction,
    /// and `with` on it yields a new copy. Array.Empty&lt;T&gt;() returns one cached array per
    /// element type, so `new LlmInvestigationResult() == Empty` holds for any result built without
    /// setting properties.
    /// </summary>
    public static readonly LlmInvestigationResult Empty = new();
}
