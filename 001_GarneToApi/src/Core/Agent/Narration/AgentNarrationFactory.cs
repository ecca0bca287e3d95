/*
 * Builds the AgentNarrationEvent records that make up an agent's live narration feed. Nearly every
 * builder goes through CreateSystem, which sets the task id, the event type, a wire kind that
 * NarrationKindMap.WireFor derives from the event type, source "system" and the current UTC time.
 * The typed builders then add structured fields (plan steps, decision, correction, pass/fail,
 * completion) alongside a readable Content line. The command, tool and progress builders write
 * one-line text and shorten long commands and observations. CreateLlmSummary and FromStreamEvent
 * return null when there is nothing to say, and the class keeps no state.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Narration;

public static class AgentNarrationFactory
{
    /// <summary>
    /// Content is stored as given and is not checked. The kind comes from the event type:
    /// "correction" maps to "correction", while "command_started" matches no set and so maps to
    /// "progress".
    /// </summary>
    public static AgentNarrationEvent CreateSystem(string taskId, string eventType, string content, string? relatedFile = null)
    {
        return new AgentNarrationEvent
        {
            TaskId = taskId,
            EventType = eventType,
            Kind = NarrationKindMap.WireFor(eventType),
            Source = "system",
            Content = content,
            RelatedFile = relatedFile,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Dedicated constructor for the numbered plan. Carries the structured step list
    /// and scope boundary alongside the human-readable summary Content so the
    /// structured view can render steps without parsing the prose.
    /// </summary>
    public static AgentNarrationEvent CreatePlan(
        string taskId,
        string summary,
        IReadOnlyList<NarrationPlanStep>? steps = null,
        string? scopeBoundary = null)
    {
        // The summary becomes Content, and the steps are stored exactly as passed, including null.
        var ev = CreateSystem(taskId, "plan", summary);
        ev.PlanSteps = steps;
        // A blank scope boundary is stored as null rather than as whitespace, so consumers only
        // need to test for null.
        ev.ScopeBoundary = string.IsNullOrWhiteSpace(scopeBoundary) ? null : scopeBoundary.Trim();
        return ev;
    }

    /// <summary>
    /// Dedicated constructor for a decision point (a real fork between alternatives).
    /// Content is composed from the structured fields so the text-mode fallback also
    /// reads as a connected sentence: "Question → choice because reason".
    /// </summary>
    public static AgentNarrationEvent CreateDecision(
        string taskId,
        string question,
        string chosen,
        string? because = null,
        IReadOnlyList<string>? alternatives = null)
    {
        // Content uses question and chosen untrimmed. With question "Which store?", chosen "reuse"
        // and no reason, Content is "Which store? → reuse.". With because "it exists", it is
        // "Which store? → reuse because it exists", which has no closing period.
        string content = string.IsNullOrWhiteSpace(because)
            ? $"{question} → {chosen}."
            : $"{question} → {chosen} because {because}";

        var ev = CreateSystem(taskId, "decision", content);
        // The structured copies are trimmed, and an empty alternatives list becomes null, so
        // consumers see either null or a non-empty list.
        ev.Decision = new NarrationDecision
        {
            Question = question.Trim(),
            Chosen = chosen.Trim(),
            Because = string.IsNullOrWhiteSpace(because) ? null : because.Trim(),
            Alternatives = alternatives is { Count: > 0 } ? alternatives : null,
        };
        return ev;
    }

    /// <summary>
    /// Dedicated constructor for a course correction — a repair that followed a
    /// failed check. Content joins the cause, the fix and the recheck.
    /// </summary>
    public static AgentNarrationEvent CreateCorrection(
        string taskId,
        string cause,
        string? fix = null,
        string? recheck = null,
        string? relatedFile = null)
    {
        // cause is required, because Trim is called on it. With cause "Build failed.", fix "Added
        // using." and no recheck, Content is "Build failed. Added using.", with parts joined by
        // single spaces.
        var parts = new System.Text.StringBuilder(cause.Trim());
        if (!string.IsNullOrWhiteSpace(fix))
        {
            parts.Append(' ').Append(fix!.Trim());
        }
        if (!string.IsNullOrWhiteSpace(recheck))
        {
            parts.Append(' ').Append(recheck!.Trim());
        }

        // Only the correction builder and CreateVerification, among the typed builders, pass a
        // related file through.
        var ev = CreateSystem(taskId, "correction", parts.ToString(), relatedFile);
        ev.Correction = new NarrationCorrection
        {
            Cause = cause.Trim(),
            Fix = string.IsNullOrWhiteSpace(fix) ? null : fix.Trim(),
            Recheck = string.IsNullOrWhiteSpace(recheck) ? null : recheck.Trim(),
        };
        return ev;
    }

    /// <summary>
    /// Dedicated constructor for a verification step. Carries the check's pass/fail
    /// outcome and its file path.
    /// </summary>
    public static AgentNarrationEvent CreateVerification(string taskId, string content, bool? passed, string? relatedFile = null)
    {
        var ev = CreateSystem(taskId, "verification", content, relatedFile);
        // Passed is nullable and is stored unchanged, so null stays distinct from false.
        ev.Passed = passed;
        return ev;
    }

    public static AgentNarrationEvent CreateCompletion(string taskId, string content, bool? passed = null, NarrationCompletion? completion = null)
    {
        var ev = CreateSystem(taskId, "completion", content);
        // A null completion is allowed, which leaves only the text and the optional pass flag.
        ev.Passed = passed;
        ev.Completion = completion;
        return ev;
    }

    /// <summary>
    /// Narrates a checkpoint snapshot, saying how many files changed when any did.
    /// </summary>
    public static AgentNarrationEvent CreateCheckpointSaved(
        string taskId,
        string checkpointId,
        IReadOnlyList<string>? changedFiles = null)
    {
        // A null list counts as zero changes. Three files give "Checkpoint saved — 3 file(s)
        // changed."
        int changedCount = changedFiles?.Count ?? 0;
        string content = changedCount > 0
            ? $"Checkpoint saved — {changedCount} file(s) changed."
            : "Checkpoint saved for this run.";

        return CreateSystem(taskId, "checkpoint_saved", content);
    }

    /// <summary>
    /// Narrates a build, restore or test command starting, as one line the
    /// text-mode fallback speaks.
    /// </summary>
    public static AgentNarrationEvent CreateCommandStarted(string taskId, string command, string? workingDirectory = null)
    {
        // A null command becomes empty. Anything over 80 characters is cut to 80, trailing spaces
        // are removed and "..." is added, so the shown command is at most 83 characters.
        string shortCommand = (command ?? string.Empty).Trim();
        if (shortCommand.Length > 80)
        {
            shortCommand = shortCommand[..80].TrimEnd() + "...";
        }

        // The directory is appended only when it is not blank.
        string narrationText = string.IsNullOrWhiteSpace(workingDirectory)
            ? $"Running: {shortCommand}"
            : $"Running: {shortCommand} in {workingDirectory}";

        return CreateSystem(taskId, "command_started", narrationText);
    }

    /// <summary>
    /// Narrates a build, restore or test command finishing, with its exit code
    /// and duration in the text.
    /// </summary>
    public static AgentNarrationEvent CreateCommandCompleted(string taskId, string command, int? exitCode, long? durationMs)
    {
        string shortCommand = (command ?? string.Empty).Trim();
        // The completion line uses a tighter cap of 60 characters than the 80 used when a command
        // starts.
        if (shortCommand.Length > 60)
        {
            shortCommand = shortCommand[..60].TrimEnd() + "...";
        }

        // When there is no duration, the parenthesised part is left out entirely.
        string elapsed = durationMs == null ? "" : " (" + FormatDuration(durationMs.Value) + ")";
        // Only an exit code of exactly 0 counts as completed, and any other value, including null,
        // is reported as failed. For example, exit 1 after 2500 ms gives "Command failed (exit
        // code 1): make (2.5s)".
        string state = exitCode is 0 ? "completed" : "failed";

        string narrationText = exitCode is 0
            ? $"Command {state}: {shortCommand}{elapsed}"
            : $"Command {state} (exit code {exitCode}): {shortCommand}{elapsed}";

        return CreateSystem(taskId, "command_completed", narrationText);
    }

    /// <summary>
    /// Dedicated constructor for to-do list progress.
    /// </summary>
    public static AgentNarrationEvent CreateTodoProgress(string taskId, int completedCount, int totalCount, string? currentItem = null)
    {
        // The counts are not validated, so they are printed as given.
        string content = string.IsNullOrWhiteSpace(currentItem)
            ? $"Progress: {completedCount}/{totalCount} tasks completed."
            : $"Progress: {completedCount}/{totalCount} — currently working on: {currentItem}";

        return CreateSystem(taskId, "todo_progress", content);
    }

    /// <summary>
    /// Durations under 1000 ms print as whole milliseconds, and under a minute as seconds with one
    /// decimal (2500 becomes "2.5s", formatted with the current culture). From a minute up, they
    /// print as whole minutes and truncated seconds, so 125400 becomes "2m 5s".
    /// </summary>
    private static string FormatDuration(long ms)
    {
        if (ms < 1000) return $"{ms}ms";
        if (ms < 60000) return $"{ms / 1000.0:F1}s";
        long m = ms / 60000;
        long s = (ms % 60000) / 1000;
        return $"{m}m {s}s";
    }

    public static AgentNarrationEvent? CreateLlmSummary(string taskId, string eventType, string content, string? relatedFile = null)
    {
        // Blank text yields no event rather than an empty line, so callers must handle null.
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        // This builds the event directly instead of calling CreateSystem, because only the source
        // differs ("llm_summary").
        return new AgentNarrationEvent
        {
            TaskId = taskId,
            EventType = eventType,
            Kind = NarrationKindMap.WireFor(eventType),
            Source = "llm_summary",
            Content = content,
            RelatedFile = relatedFile,
            Timestamp = DateTimeOffset.UtcNow,
        };
    }

    public static AgentNarrationEvent? FromStreamEvent(string taskId, string? eventName, string? message, string? relatedFile = null)
    {
        // The message is preferred. When it is blank, a "Event: name." line is used, and when both
        // are blank no event is produced.
        string? content = !string.IsNullOrWhiteSpace(message)
            ? message
            : !string.IsNullOrWhiteSpace(eventName) ? $"Event: {eventName}." : null;

        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        // The key has its separators stripped and is lower-cased, so "Tool-Execution" becomes
        // "toolexecution". NarrationKindMap strips the same characters, so the kind is unchanged.
        // A key left empty falls back to "workflow_event".
        string eventType = NormalizeKey(eventName);
        if (string.IsNullOrWhiteSpace(eventType))
        {
            eventType = "workflow_event";
        }

        return CreateSystem(taskId, eventType, content, relatedFile);
    }

    public static AgentNarrationEvent FromTool(
        string taskId,
        string? toolName,
        string? observation,
        IReadOnlyList<string>? files = null)
    {
        // A file becomes RelatedFile only when exactly one is given. With zero files or several,
        // no file is linked.
        var primaryFile = files is { Count: 1 } ? files[0] : null;

        if (!string.IsNullOrWhiteSpace(observation))
        {
            // An observation longer than 120 characters is cut, has trailing spaces removed and
            // gets "..." added. The fallback text below is used only when the observation is
            // blank.
            var text = observation.Length > 120 ? $"{observation[..120].TrimEnd()}..." : observation;
            return CreateSystem(taskId, "tool_execution", text, primaryFile);
        }

        var toolDisplayName = HumanizeToolName(toolName);
        var fallbackContent = !string.IsNullOrWhiteSpace(primaryFile)
            ? $"Executing {toolName} on {primaryFile}."
            : $"Executing {toolName}.";

        return CreateSystem(taskId, "tool_execution", fallbackContent, primaryFile);
    }

    /// <summary>
    /// Turns a tool name into lower-case words. A blank name gives "tool".
    /// </summary>
    private static string HumanizeToolName(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return "tool";
        }

        // Split camelCase/PascalCase/snake_case/kebab-case into lower-case words
        var words = new System.Collections.Generic.List<string>();
        var currentWord = new System.Text.StringBuilder();

        foreach (var c in toolName)
        {
            // A capital starts a new word only when one is already in progress, so a leading
            // capital never produces an empty word. "runDotNetBuild" splits into run, dot, net,
            // build.
            if (char.IsUpper(c) && currentWord.Length > 0)
            {
                words.Add(currentWord.ToString());
                currentWord.Clear();
                currentWord.Append(char.ToLowerInvariant(c));
            }
            else if (c is ' ' or '-' or '_')
            {
                // Separators only flush the current word, so repeated or leading separators never
                // add empty words.
                if (currentWord.Length > 0)
                {
                    words.Add(currentWord.ToString());
                    currentWord.Clear();
                }
            }
            else
            {
                currentWord.Append(char.ToLowerInvariant(c));
            }
        }

        if (currentWord.Length > 0)
        {
            words.Add(currentWord.ToString());
        }

        // The replacements run case-insensitively on the joined words. "run dot net build" becomes
        // "run .NET build".
        var result = string.Join(" ", words);

        // Special handling for common acronyms
        result = result.Replace("dot net", ".NET", StringComparison.OrdinalIgnoreCase)
                       .Replace("npm", "npm", StringComparison.OrdinalIgnoreCase)
                       .Replace("es lint", "ESLint", StringComparison.OrdinalIgnoreCase)
                       .Replace("type script", "TypeScript", StringComparison.OrdinalIgnoreCase)
                       .Replace("git", "Git", StringComparison.OrdinalIgnoreCase);

        return result;
    }

    /// <summary>
    /// Blank input gives an empty string, which FromStreamEvent then replaces with its default
    /// event type.
    /// </summary>
    private static string NormalizeKey(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value
                .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim()
                .ToLowerInvariant();
    }
}
