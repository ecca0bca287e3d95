/*
 * Supplies one fixed token budget policy for every mode and task type, exposed through a single
 * shared resolver instance.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// No-op resolver that returns a conservative default policy.
/// </summary>
public sealed class NullContextBudgetPolicyResolver : IContextBudgetPolicyResolver
{
    public static readonly NullContextBudgetPolicyResolver Instance = new();

    /// <summary>
    /// Category keys compare case-insensitively, so a lookup of "Workspace" finds the 12,000 cap
    /// stored under "workspace".
    /// </summary>
    private static readonly ContextBudgetPolicy DefaultPolicy = new()
    {
        TotalBudget = 48_000,
        ReservedForResponse = 4_096,
        CategoryMaximums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["system"]               = 4_000,
            ["mode_role"]            = 2_000,
            ["rules"]                = 6_000,
            ["workspace"]            = 12_000,
            ["artifact_lineage"]     = 4_000,
            ["conversation_history"] = 12_000,
            ["investigation"]        = 4_000,
            ["response"]             = 4_096
        }
    };

    /// <summary>
    /// The private constructor leaves Instance as the only object of this class.
    /// </summary>
    private NullContextBudgetPolicyResolver() { }

    /// <summary>
    /// Ignores both arguments and returns the same policy object on every call.
    /// </summary>
    public ContextBudgetPolicy Resolve(string mode, TaskType taskType) => DefaultPolicy;
}
