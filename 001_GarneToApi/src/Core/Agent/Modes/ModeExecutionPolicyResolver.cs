/*
 * Turns a mode slug, or a task type when no slug is given, into a ModeExecutionPolicy by looking
 * the mode up in the shared ModeRegistry. A registered mode's tool groups and execution profile
 * hint drive the flags. An unregistered slug yields a conservative Fast policy with every
 * capability flag false.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Modes;

/// <summary>
/// Derives an execution policy from a mode slug (or task type when mode is absent).
/// </summary>
public sealed class ModeExecutionPolicyResolver : IModeExecutionPolicyResolver
{
    private readonly ModeRegistry _modeRegistry;

    public ModeExecutionPolicyResolver(ModeRegistry modeRegistry)
    {
        _modeRegistry = modeRegistry;
    }

    public ModeExecutionPolicy Resolve(string? mode, TaskType taskType)
    {
        // Only null falls back to the task type. An empty or unknown slug is looked up as given
        // and lands in the fallback policy below. For example, mode null with TaskType.Fix
        // resolves to "debug", which gives Structured, terminal allowed, no direct write, and the
        // investigation loop.
        var resolvedMode = mode ?? DeriveModeFromTaskType(taskType);
        var modeConfig = _modeRegistry.TryGet(resolvedMode);

        if (modeConfig is null)
        {
            return new ModeExecutionPolicy
            {
                Mode = resolvedMode,
                DefaultExecutionProfile = LlmExecutionProfile.Fast,
                AllowsDirectWrite = false,
                AllowsTerminalExecution = false,
                PrefersPlanningFirst = false,
                UsesInvestigationLoop = false,
            };
        }

        // Tool groups match case-insensitively, but the hint and slug checks below compare exact
        // strings, so a hint of "Reasoning" maps to Fast and sets no planning flag.
        var toolGroups = new HashSet<string>(modeConfig.ToolGroups, StringComparer.OrdinalIgnoreCase);

        return new ModeExecutionPolicy
        {
            Mode = modeConfig.Slug,
            DefaultExecutionProfile = MapExecutionProfileHint(modeConfig.ExecutionProfileHint),
            AllowsDirectWrite = toolGroups.Contains("write") || toolGroups.Contains("edit"),
            AllowsTerminalExecution = toolGroups.Contains("terminal"),
            PrefersPlanningFirst = modeConfig.ExecutionProfileHint == "reasoning",
            UsesInvestigationLoop = modeConfig.Slug == "investigate" || modeConfig.Slug == "debug",
        };
    }

    private static string DeriveModeFromTaskType(TaskType taskType)
    {
        return taskType switch
        {
            TaskType.Modify => "code",
            TaskType.Generate => "code",
            TaskType.Fix => "debug",
            TaskType.Review => "review",
            TaskType.Plan => "architect",
            TaskType.Validate => "review",
            _ => "code",
        };
    }

    private static LlmExecutionProfile MapExecutionProfileHint(string hint)
    {
        return hint switch
        {
            "fast" => LlmExecutionProfile.Fast,
            "structured" => LlmExecutionProfile.Structured,
            "reasoning" => LlmExecutionProfile.Reasoning,
            _ => LlmExecutionProfile.Fast,
        };
    }
}
