/*
 * Picks the agent's mode slug from an intent summary, and defines two records that describe a
 * mode: its prompt-facing text and tool groups, and the execution policy flags tied to it.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Modes;

public static class AgentExecutionModes
{
    public const string Default = "code";
    public const string ReadOnly = "architect";

    /// <summary>
    /// A null intent, or one where the model may change files, yields Default; only an explicit
    /// false for ModelMayChangeFiles selects ReadOnly.
    /// </summary>
    public static string ForIntent(CanonicalIntentSummary? intent) =>
        intent is { ModelMayChangeFiles: false } ? ReadOnly : Default;
}

public sealed record ModeConfig
{
    public string Slug { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string WhenToUse { get; init; } = string.Empty;
    public string RoleDefinition { get; init; } = string.Empty;
    public string Instructions { get; init; } = string.Empty;
    public IReadOnlyList<string> ToolGroups { get; init; } = [];
    public string? ExecutionProfileHint { get; init; }
}

public sealed record ModeExecutionPolicy
{
    public string Mode { get; init; } = string.Empty;
    public LlmExecutionProfile DefaultExecutionProfile { get; init; }
    public bool AllowsDirectWrite { get; init; }
    public bool AllowsTerminalExecution { get; init; }
    public bool PrefersPlanningFirst { get; init; }
    public bool UsesInvestigationLoop { get; init; }
}
