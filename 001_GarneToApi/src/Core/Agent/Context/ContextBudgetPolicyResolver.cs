/*
 * Maps a mode name and a TaskType to one of four shared, preconfigured token-budget policies and
 * gives a matching tier label. Resolve and DescribeBudgetTier run the same checks in the same
 * order, so a label names the policy returned only while both chains stay in step. Heavy mode plus
 * a full-context task wins first, then a moderate mode or moderate task, then a Plan task;
 * anything else falls to the fallback tier.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Resolves <see cref="ContextBudgetPolicy"/> instances based on mode and task type.
/// Implements dynamic context allocation: heavy tasks (Code/Architect) get full context,
/// light tasks (Plan) get minimal context.
/// </summary>
public sealed class ContextBudgetPolicyResolver : IContextBudgetPolicyResolver
{
    /// <summary>
    /// Tier totals; DescribeBudgetTier formats these same constants, so labels follow any change
    /// here.
    /// </summary>
    private const int FullBudget = 128000;
    private const int ModerateBudget = 64000;
    private const int LightBudget = 32000;
    private const int FallbackBudget = 48000;
    /// <summary>
    /// One response reserve for every tier, also used as each policy's "response" category maximum.
    /// </summary>
    private const int ReservedForResponse = 4096;

    /// <summary>
    /// Policies are built once and the same instance is returned to every caller; category keys
    /// match regardless of case.
    /// </summary>
    private static readonly ContextBudgetPolicy FullPolicy = new()
    {
        TotalBudget = FullBudget,
        ReservedForResponse = ReservedForResponse,
        CategoryMaximums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["system"] = 8000,
            ["mode_role"] = 4000,
            ["rules"] = 16000,
            ["workspace"] = 32000,
            ["artifact_lineage"] = 8000,
            ["conversation_history"] = 32000,
            ["investigation"] = 16000,
            ["response"] = ReservedForResponse
        }
    };

    private static readonly ContextBudgetPolicy ModeratePolicy = new()
    {
        TotalBudget = ModerateBudget,
        ReservedForResponse = ReservedForResponse,
        CategoryMaximums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["system"] = 6000,
            ["mode_role"] = 3000,
            ["rules"] = 8000,
            ["workspace"] = 16000,
            ["artifact_lineage"] = 4000,
            ["conversation_history"] = 16000,
            ["investigation"] = 8000,
            ["response"] = ReservedForResponse
        }
    };

    private static readonly ContextBudgetPolicy LightPolicy = new()
    {
        TotalBudget = LightBudget,
        ReservedForResponse = ReservedForResponse,
        CategoryMaximums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["system"] = 4000,
            ["mode_role"] = 2000,
            ["rules"] = 4000,
            ["workspace"] = 8000,
            ["artifact_lineage"] = 2000,
            ["conversation_history"] = 8000,
            ["investigation"] = 2000,
            ["response"] = ReservedForResponse
        }
    };

    private static readonly ContextBudgetPolicy FallbackPolicy = new()
    {
        TotalBudget = FallbackBudget,
        ReservedForResponse = ReservedForResponse,
        CategoryMaximums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["system"] = 4000,
            ["mode_role"] = 2000,
            ["rules"] = 6000,
            ["workspace"] = 12000,
            ["artifact_lineage"] = 4000,
            ["conversation_history"] = 12000,
            ["investigation"] = 4000,
            ["response"] = ReservedForResponse
        }
    };

    /// <inheritdoc />
    public ContextBudgetPolicy Resolve(string mode, TaskType taskType)
    {
        // Needs both conditions: mode "Code" with TaskType.Plan fails here and, if the mode is not
        // moderate, lands on Light; mode "code" with Review drops to Moderate through the task
        // check.
        if (IsHeavyMode(mode) && IsFullContextTask(taskType))
        {
            return FullPolicy;
        }

        // Either side suffices, so a moderate mode outranks the task type: "debug" with Plan
        // yields Moderate, not Light.
        if (IsModerateMode(mode) || IsModerateContextTask(taskType))
        {
            return ModeratePolicy;
        }

        if (IsLightTask(taskType))
        {
            return LightPolicy;
        }

        // Reached by unknown or null modes with unlisted task types, and by heavy modes whose task
        // type is outside the full and moderate sets and is not Plan.
        return FallbackPolicy;
    }

    /// <inheritdoc />
    public string DescribeBudgetTier(string mode, TaskType taskType)
    {
        if (IsHeavyMode(mode) && IsFullContextTask(taskType))
        {
            // N0 adds group separators under the current culture, e.g. "Full (128,000 tokens)" in
            // en-US.
            return $"Full ({FullBudget:N0} tokens)";
        }

        if (IsModerateMode(mode) || IsModerateContextTask(taskType))
        {
            return $"Moderate ({ModerateBudget:N0} tokens)";
        }

        if (IsLightTask(taskType))
        {
            return $"Light ({LightBudget:N0} tokens)";
        }

        // The fallback tier is labelled Standard rather than Fallback.
        return $"Standard ({FallbackBudget:N0} tokens)";
    }

    private static bool IsHeavyMode(string mode)
    {
        // The static string.Equals returns false for a null mode, so null never counts as heavy or
        // moderate.
        return string.Equals(mode, "code", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mode, "architect", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsModerateMode(string mode)
    {
        return string.Equals(mode, "debug", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mode, "ask", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFullContextTask(TaskType taskType)
    {
        return taskType is TaskType.Generate or TaskType.Modify or TaskType.Fix;
    }

    private static bool IsModerateContextTask(TaskType taskType)
    {
        return taskType is TaskType.Review or TaskType.Validate;
    }

    private static bool IsLightTask(TaskType taskType)
    {
        return taskType is TaskType.Plan;
    }
}
