namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// What is known about a task when it is routed. Callers fill the part they know: the gateway and
/// the capability router give capability, size and vision; the worker's policy gives the task type,
/// scope and repair state.
/// </summary>
public sealed record TaskComplexitySignals(
    string? Capability = null,
    int PromptCharacters = 0,
    int EstimatedPromptTokens = 0,
    bool RequiresVision = false,
    string? TaskType = null,
    int RequiredPathCount = 0,
    int ContextTokenEstimate = 0,
    bool Retry = false,
    bool Repair = false,
    bool DiagnosticsSurfaced = false,
    int DiagnosticCount = 0);

public static class TaskComplexityClassifier
{
    private static readonly HashSet<string> HeavyKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "planning", "code_generation", "patch_generation", "code_repair", "investigation",
        "Plan", "Generate", "Modify", "Fix",
    };

    /// <summary>
    /// Size sets the base level (the largest of the token estimates and characters / 4); building or
    /// changing code is at least Medium, a wide scope raises it, and a retry, repair or surfaced
    /// diagnostics raise it one more level.
    /// </summary>
    public static TaskComplexity Classify(TaskComplexitySignals signals)
    {
        var tokens = Math.Max(
            Math.Max(signals.EstimatedPromptTokens, signals.ContextTokenEstimate),
            signals.PromptCharacters / 4);
        var level = tokens switch
        {
            >= 100_000 => TaskComplexity.Enterprise,
            >= 32_000 => TaskComplexity.Large,
            >= 8_000 => TaskComplexity.Medium,
            >= 1_000 => TaskComplexity.Small,
            _ => TaskComplexity.Tiny,
        };

        if (IsHeavy(signals.Capability) || IsHeavy(signals.TaskType))
            level = Max(level, TaskComplexity.Medium);
        if (signals.RequiresVision)
            level = Max(level, TaskComplexity.Small);
        if (signals.RequiredPathCount >= 5)
            level = Max(level, TaskComplexity.Large);
        else if (signals.RequiredPathCount >= 2)
            level = Max(level, TaskComplexity.Medium);

        if ((signals.Retry || signals.Repair || signals.DiagnosticsSurfaced || signals.DiagnosticCount > 0)
            && level < TaskComplexity.Enterprise)
            level++;

        return level;
    }

    /// <summary>The lower-case key used in CanonicalRouting stage routes, e.g. "medium".</summary>
    public static string ToKey(TaskComplexity complexity) => complexity.ToString().ToLowerInvariant();

    private static bool IsHeavy(string? kind) => !string.IsNullOrWhiteSpace(kind) && HeavyKinds.Contains(kind);

    private static TaskComplexity Max(TaskComplexity a, TaskComplexity b) => a > b ? a : b;
}
