/*
 * Maps a free-text objective to one or more domain intents by case-insensitive substring matching,
 * then picks a primary intent and a cross-cutting flag. Each keyword group adds at most one
 * intent, and either an intent kind of "RepoAnalysis" or a Generate task type adds RepoAnalysis. A
 * few two-intent pairs collapse to a single primary domain. Any other mix of two or more becomes
 * CrossCuttingChange with the flag set, and no match at all yields Unknown.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class TaskDomainClassifier : ITaskDomainClassifier
{
    public TaskDomainClassification Classify(string? objective, GarneTo.Api.Core.Agent.Models.TaskType taskType, string? intentKind)
    {
        var intents = new List<TaskDomainIntent>();
        var normalized = objective ?? string.Empty;

        // Matching is by substring, so short keys also hit inside longer words: "guide" contains
        // "ui" and yields both UiChange and DocumentationChange.
        if (ContainsAny(normalized, "ui", "frontend", "react", "component", "render", "layout", "css", "scss", "view", "page"))
        {
            intents.Add(TaskDomainIntent.UiChange);
        }

        // This is computed first because "validation" counts as backend work only when no database
        // keyword is present, so "entity validation" yields DatabaseChange alone.
        var likelyDatabaseScope = ContainsAny(normalized, "database", "migration", "dbcontext", "entity", "schema", "seed", "sql");

        if (ContainsAny(normalized, "backend", "api", "controller", "service", "endpoint", "error handling", "repository") ||
            (ContainsAny(normalized, "validation") && !likelyDatabaseScope))
        {
            intents.Add(TaskDomainIntent.BackendApiChange);
        }

        if (likelyDatabaseScope)
        {
            intents.Add(TaskDomainIntent.DatabaseChange);
        }

        if (ContainsAny(normalized, "test", "tests", "spec", "assert", "coverage"))
        {
            intents.Add(TaskDomainIntent.TestChange);
        }

        if (ContainsAny(normalized, "config", "appsettings", "settings", "environment", "yaml", "json"))
        {
            intents.Add(TaskDomainIntent.ConfigChange);
        }

        if (ContainsAny(normalized, "docs", "documentation", "readme", "guide", "explain", "overview"))
        {
            intents.Add(TaskDomainIntent.DocumentationChange);
        }

        if (ContainsAny(normalized, "docker", "pipeline", "workflow", "deployment", "deploy", "terraform", "kubernetes", "helm"))
        {
            intents.Add(TaskDomainIntent.DevOpsChange);
        }

        if (string.Equals(intentKind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase) ||
            taskType == GarneTo.Api.Core.Agent.Models.TaskType.Generate)
        {
            intents.Add(TaskDomainIntent.RepoAnalysis);
        }

        intents = intents.Distinct().ToList();
        if (intents.Count == 0)
        {
            return new TaskDomainClassification(TaskDomainIntent.Unknown, [TaskDomainIntent.Unknown], false);
        }

        // Here backend matched only through words like "repository" or "backend", not controller,
        // service, endpoint or api, so database is taken as primary: "repository migration"
        // returns DatabaseChange.
        if (intents.Count == 2 &&
            intents.Contains(TaskDomainIntent.DatabaseChange) &&
            intents.Contains(TaskDomainIntent.BackendApiChange) &&
            !ContainsAny(normalized, "controller", "service", "endpoint", "api"))
        {
            return new TaskDomainClassification(TaskDomainIntent.DatabaseChange, intents, false);
        }

        if (intents.Count == 2 &&
            intents.Contains(TaskDomainIntent.BackendApiChange) &&
            intents.Contains(TaskDomainIntent.TestChange))
        {
            return new TaskDomainClassification(TaskDomainIntent.BackendApiChange, intents, false);
        }

        if (intents.Count == 2 &&
            intents.Contains(TaskDomainIntent.UiChange) &&
            intents.Contains(TaskDomainIntent.TestChange))
        {
            return new TaskDomainClassification(TaskDomainIntent.UiChange, intents, false);
        }

        // Reached with two or more intents that fit none of the pairs above, for example UiChange
        // plus ConfigChange; the third value true marks the change as cross-cutting.
        if (intents.Count > 1 && intents.Any(domain => domain != TaskDomainIntent.RepoAnalysis))
        {
            return new TaskDomainClassification(TaskDomainIntent.CrossCuttingChange, intents, true);
        }

        return new TaskDomainClassification(intents[0], intents, false);
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        // A null objective arrives here as an empty string, so every keyword check fails and only
        // the RepoAnalysis rule can add an intent.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }
}
