/*
 * Keyword heuristics over a free-text modify objective. They decide whether a change is small
 * enough to skip planning, whether it reads as a file-level edit, and which skip-reason label to
 * report. Each check lowercases the text and looks for fixed substrings using ordinal comparison.
 * GetPlannerSkipReason and RequiresPlanForExplicitPathModify are both built on
 * IsTinyDeterministicModify, so changing its phrase list shifts all three answers.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class ModifyPlanningHeuristics
{
    public static bool IsTinyDeterministicModify(string objective, AgentIdeSelectionContext? selection)
    {
        // A null objective becomes an empty string, which matches no phrase, so the method returns
        // false.
        var normalized = objective?.Trim().ToLowerInvariant() ?? string.Empty;
        var hasSelection = !string.IsNullOrWhiteSpace(selection?.Content);
        // Selection phrases count only when the IDE selection has non-whitespace content. Without
        // one, "replace selected text" falls through to the general list and returns false unless
        // another phrase appears.
        if (hasSelection)
        {
            if (normalized.Contains("replace selected", StringComparison.Ordinal) ||
                normalized.Contains("change selected", StringComparison.Ordinal) ||
                normalized.Contains("selected range", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Example: "Fix typo in README" lowercases to contain "fix typo" and returns true; replace
        // "foo" with "bar" matches through the quoted-replace phrase.
        return normalized.Contains("add one line", StringComparison.Ordinal) ||
               normalized.Contains("insert one line", StringComparison.Ordinal) ||
               normalized.Contains("insert line", StringComparison.Ordinal) ||
               normalized.Contains("fix typo", StringComparison.Ordinal) ||
               normalized.Contains("exact typo", StringComparison.Ordinal) ||
               normalized.Contains("config key", StringComparison.Ordinal) ||
               normalized.Contains("config value", StringComparison.Ordinal) ||
               normalized.Contains("search/replace", StringComparison.Ordinal) ||
               normalized.Contains("search and replace", StringComparison.Ordinal) ||
               normalized.Contains("replace \"", StringComparison.Ordinal) ||
               normalized.Contains("replace '", StringComparison.Ordinal);
    }

    public static bool LooksLikeFileLevelModifyObjective(string objective)
    {
        // A blank or null objective is never treated as file-level.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        var normalized = objective.ToLowerInvariant();
        // Any slash or backslash counts as a path mention, so "and/or" alone makes the result
        // true. Extension checks are substring tests, so ".js" also fires on ".json".
        var mentionsPath = normalized.Contains("/", StringComparison.Ordinal) ||
                           normalized.Contains("\\", StringComparison.Ordinal) ||
                           normalized.Contains(".cs", StringComparison.Ordinal) ||
                           normalized.Contains(".ts", StringComparison.Ordinal) ||
                           normalized.Contains(".js", StringComparison.Ordinal) ||
                           normalized.Contains(".json", StringComparison.Ordinal) ||
                           normalized.Contains(".md", StringComparison.Ordinal);
        // Each verb carries a trailing space, so a verb at the very end of the text does not
        // count.
        var hasActionVerb = normalized.Contains("add ", StringComparison.Ordinal) ||
                            normalized.Contains("update ", StringComparison.Ordinal) ||
                            normalized.Contains("change ", StringComparison.Ordinal) ||
                            normalized.Contains("modify ", StringComparison.Ordinal) ||
                            normalized.Contains("fix ", StringComparison.Ordinal) ||
                            normalized.Contains("implement ", StringComparison.Ordinal) ||
                            normalized.Contains("refactor ", StringComparison.Ordinal) ||
                            normalized.Contains("remove ", StringComparison.Ordinal) ||
                            normalized.Contains("rename ", StringComparison.Ordinal);
        // These are plain substring tests, so "file" also hits "profile" and "all " also hits
        // "call ".
        var hasStructureOrScope = normalized.Contains("method", StringComparison.Ordinal) ||
                                 normalized.Contains("file", StringComparison.Ordinal) ||
                                 normalized.Contains("class", StringComparison.Ordinal) ||
                                 normalized.Contains("function", StringComparison.Ordinal) ||
                                 normalized.Contains("controller", StringComparison.Ordinal) ||
                                 normalized.Contains("service", StringComparison.Ordinal) ||
                                 normalized.Contains("handler", StringComparison.Ordinal) ||
                                 normalized.Contains("module", StringComparison.Ordinal) ||
                                 normalized.Contains("multiple", StringComparison.Ordinal) ||
                                 normalized.Contains("all ", StringComparison.Ordinal) ||
                                 normalized.Contains("across ", StringComparison.Ordinal) ||
                                 normalized.Contains("throughout", StringComparison.Ordinal) ||
                                 normalized.Contains("validation", StringComparison.Ordinal) ||
                                 normalized.Contains("error handling", StringComparison.Ordinal) ||
                                 normalized.Contains("retry", StringComparison.Ordinal) ||
                                 normalized.Contains("checks", StringComparison.Ordinal) ||
                                 normalized.Contains("behavior", StringComparison.Ordinal);
        // Without a path, both a verb and a scope word are needed. Example: "add retry to the
        // payment service" has "add " and "retry", giving true, while "add a button" has no scope
        // word and gives false.
        return mentionsPath || (hasActionVerb && hasStructureOrScope);
    }

    /// <summary>
    /// This is the exact negation of the tiny check: any objective not matched as tiny requires a
    /// plan.
    /// </summary>
    public static bool RequiresPlanForExplicitPathModify(string objective, AgentIdeSelectionContext? selection)
        => !IsTinyDeterministicModify(objective, selection);

    /// <summary>
    /// A non-blank OutputPath alone is enough to treat the intent as new-file creation, even when
    /// the flag is false.
    /// </summary>
    public static bool IsNewFileCreationObjective(Agent.Models.AgentIntent intent)
        => intent.IsNewFileCreation || !string.IsNullOrWhiteSpace(intent.OutputPath);

    public static string GetPlannerSkipReason(string objective, AgentIdeSelectionContext? selection, Agent.Models.TaskType taskType)
    {
        // Task type is checked first, so a Plan task reports "planner_task" whatever the objective
        // says.
        if (taskType != Agent.Models.TaskType.Modify)
        {
            return taskType == Agent.Models.TaskType.Plan ? "planner_task" : "non_modify_task";
        }

        if (!IsTinyDeterministicModify(objective, selection))
        {
            // Modify tasks that are not tiny get this label; tiny ones fall through to
            // "tiny_deterministic_modify".
            return "planning_not_required";
        }

        return "tiny_deterministic_modify";
    }
}
