using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Time limits for one RunAsync call; the phase reserves are separate values and are not checked to
/// fit within TotalBudget.
/// </summary>
public sealed record ExecutionBudget
{
    public static readonly ExecutionBudget Default = new();

    /// <summary>
    /// Total time budget for the entire RunAsync call.
    /// When exceeded, the system forces immediate finalization.
    /// </summary>
    public TimeSpan TotalBudget { get; init; } = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Maximum time the agent may spend investigating before forced finalization.
    /// Bypassed automatically when stagnation or ping-pong is detected.
    /// </summary>
    public TimeSpan InvestigationBudget { get; init; } = TimeSpan.FromSeconds(110);

    /// <summary>
    /// Reserve for context compaction after investigation phase.
    /// </summary>
    public TimeSpan CompactionBudget { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Reserve for the finalization model call (potentially using stronger model).
    /// Must be large enough to survive queue wait + first token.
    /// </summary>
    public TimeSpan FinalizationBudget { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Reserve for one retry attempt. Used by overall-budget retry and provider retry.
    /// </summary>
    public TimeSpan RetryReserve { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Maximum time for any single inference call.
    /// </summary>
    public TimeSpan MaxIterationTime { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Time remaining threshold that triggers safe exit with partial answer.
    /// When time remaining drops below this, the agent exits the loop and compacts.
    /// </summary>
    public TimeSpan SafeExitThreshold { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// True when elapsed reaches TotalBudget; exactly 180 seconds already counts as exhausted.
    /// </summary>
    public bool IsExhausted(TimeSpan elapsed) => elapsed >= TotalBudget;
}
