/*
 * Turns action execution and verification results into a new awareness state, and renders that
 * state as a structured summary or as a prompt text block. ApplyExecution and ApplyVerification
 * never edit the state they are given. Each clones it, or clones an empty state when it is null,
 * and changes the copy, so callers must keep the returned value. The list fields for completed
 * changes, recoverable failures and remaining issues are merged case-insensitively, so a repeated
 * entry is not added twice. Confidence follows fixed rules rather than a model, and the two Build
 * methods only read state.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.ActionAwareness;

/// <summary>
/// Projects action execution and verification results into persisted awareness state.
/// Maintains explainable confidence heuristics without ML.
/// </summary>
public sealed class ActionAwarenessStateProjector : IActionAwarenessStateProjector
{
    /// <summary>
    /// Applies an action execution result to current awareness state.
    /// </summary>
    public AgentActionAwarenessState ApplyExecution(
        AgentActionAwarenessState current,
        AgentActionExecutionResult result)
    {
        // Working on a clone means the caller's state and its lists are left as they were, even if
        // this method is interrupted partway.
        var updated = current != null ? CloneState(current) : CloneState(AgentActionAwarenessState.Empty);

        // These last-action fields are overwritten by every result, including Started, so a
        // Started result also replaces LastFailureType with its own value, possibly null.
        updated.LastActionId = result.ActionId;
        updated.LastActionType = result.ActionType;
        updated.LastActionStatus = result.Status;
        updated.LastFailureType = result.FailureType;
        updated.UpdatedAtUtc = DateTimeOffset.UtcNow;

        // Record completed changes
        if (result.Status == AgentActionStatus.Succeeded && result.ChangedFiles.Count > 0)
        {
            // The set seeds with existing entries, and Add keeps the spelling already present. For
            // example, existing ["src/A.cs"] plus changed ["SRC/a.cs", "b.cs"] gives two entries,
            // with "src/A.cs" kept.
            var completedSet = new HashSet<string>(updated.CompletedChanges, StringComparer.OrdinalIgnoreCase);
            foreach (var file in result.ChangedFiles)
            {
                // Blank or whitespace-only paths are skipped, so they never reach
                // CompletedChanges.
                if (!string.IsNullOrWhiteSpace(file))
                {
                    completedSet.Add(file);
                }
            }
            // Files are recorded only for Succeeded results. Files listed on a Failed result are
            // not added here.
            updated.CompletedChanges = completedSet.ToArray();
        }

        // Record recoverable failures
        if (result.Status == AgentActionStatus.Failed && !string.IsNullOrWhiteSpace(result.FailureType))
        {
            // Failure types only accumulate here. Nothing in this class removes one once it is
            // recorded.
            var recoverableSet = new HashSet<string>(updated.RecoverableFailures, StringComparer.OrdinalIgnoreCase);
            recoverableSet.Add(result.FailureType);
            updated.RecoverableFailures = recoverableSet.ToArray();
        }

        // Explainable next action heuristic
        updated.NextRecommendedAction = result.Status switch
        {
            AgentActionStatus.Failed when result.FailureType != null =>
                SuggestRecoveryAction(result.ActionType, result.FailureType),
            AgentActionStatus.Blocked => "Re-evaluate approach or request user input.",
            AgentActionStatus.Succeeded => "Proceed to next step or verify outcome.",
            _ => updated.NextRecommendedAction
        };

        // The recommendation was chosen by status. A Failed result with a null FailureType, and
        // Started or any other unlisted status, keeps the previous recommendation. A non-null but
        // unmatched failure type gets the generic recovery text.
        return updated;
    }

    /// <summary>
    /// Applies a verification result to current awareness state.
    /// </summary>
    public AgentActionAwarenessState ApplyVerification(
        AgentActionAwarenessState current,
        AgentVerificationResult result)
    {
        // Same clone-first rule as ApplyExecution, so a null state starts from a copy of Empty.
        var updated = current != null ? CloneState(current) : CloneState(AgentActionAwarenessState.Empty);

        // The level is overwritten by every check, so it records the latest check's level even
        // when an earlier check reached a higher one.
        updated.LastVerifiedLevel = result.Level;
        updated.LastVerificationStatus = result.Status;
        updated.UpdatedAtUtc = DateTimeOffset.UtcNow;

        // Record remaining issues on failure
        if (result.Status == AgentVerificationStatus.Failed && !string.IsNullOrWhiteSpace(result.FailureType))
        {
            var issuesSet = new HashSet<string>(updated.RemainingIssues, StringComparer.OrdinalIgnoreCase);
            // Each issue key combines level and failure type, so the same failure type at two
            // levels gives two entries, e.g. "Objective: X" alongside another level's "…: X".
            issuesSet.Add($"{result.Level}: {result.FailureType}");
            updated.RemainingIssues = issuesSet.ToArray();
        }

        // Confidence heuristic
        if (result.Level == AgentVerificationLevel.Objective)
        {
            // Objective verification is the gold standard
            updated.ObjectiveConfidence = result.Status == AgentVerificationStatus.Passed ? 1.0 : 0.0;
        }
        else if (result.Status == AgentVerificationStatus.Passed)
        {
            // Increase confidence on passing syntactic/semantic checks
            if (updated.ObjectiveConfidence.HasValue)
            {
                // A passing non-objective check only raises a confidence that already exists: 0.5
                // becomes 0.75, then 1.0, and it stays capped at 1.0. An unset confidence stays
                // unset.
                updated.ObjectiveConfidence = Math.Min(1.0, updated.ObjectiveConfidence.Value + 0.25);
            }
        }
        else if (result.Status == AgentVerificationStatus.Failed)
        {
            // Seed a low confidence on failures when none is known yet
            updated.ObjectiveConfidence = Math.Max(0.0, (updated.ObjectiveConfidence ?? 0.2));
        }

        // A non-objective failure keeps an existing non-negative confidence unchanged, and sets
        // 0.2 only when none was known. Statuses other than Passed and Failed leave confidence as
        // it was.
        return updated;
    }

    /// <summary>
    /// Builds a compact summary of current awareness state.
    /// </summary>
    public AgentActionAwarenessSummary BuildSummary(AgentActionAwarenessState state)
    {
        if (state == null)
        {
            // For a null state, only the text and the current time are set; every other summary
            // field keeps its default.
            return new AgentActionAwarenessSummary
            {
                SummaryText = "No action awareness state available.",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
        }

        // Collections are copied with ToArray, so the summary holds no reference to the state's
        // lists. LastVerificationStatus stays null until a verification has been applied.
        var summary = new AgentActionAwarenessSummary
        {
            LastAction = FormatActionType(state.LastActionType) ?? "",
            LastActionStatus = state.LastActionStatus.ToString(),
            LastFailureType = state.LastFailureType,
            LastVerificationStatus = state.LastVerificationStatus?.ToString(),
            CompletedChanges = state.CompletedChanges.ToArray(),
            RemainingIssues = state.RemainingIssues.ToArray(),
            RecoverableFailures = state.RecoverableFailures.ToArray(),
            ObjectiveConfidence = state.ObjectiveConfidence,
            SummaryText = BuildSummaryText(state),
            UpdatedAtUtc = state.UpdatedAtUtc
        };

        return summary;
    }

    /// <summary>
    /// Builds a prompt-ready awareness summary for planner/executor consumption.
    /// </summary>
    public string BuildPromptSummary(AgentActionAwarenessState state)
    {
        if (state == null)
        {
            return "No action awareness state available.";
        }

        // These three lines always appear. Each later "- key: value" line is added only when its
        // field has content, and the lines are joined with "\n".
        var lines = new List<string>
        {
            $"Action Awareness State:",
            $"- last action: {FormatActionType(state.LastActionType)}",
            $"- result: {state.LastActionStatus.ToString().ToLowerInvariant()}"
        };

        if (!string.IsNullOrWhiteSpace(state.LastFailureType))
        {
            lines.Add($"- failure type: {state.LastFailureType}");
        }

        if (state.LastVerifiedLevel.HasValue)
        {
            lines.Add($"- highest verified level: {state.LastVerifiedLevel.Value.ToString().ToLowerInvariant()}");
            // If a level is recorded without a status, the status line shows "unknown".
            lines.Add($"- verification status: {state.LastVerificationStatus?.ToString().ToLowerInvariant() ?? "unknown"}");
        }

        if (state.CompletedChanges.Count > 0)
        {
            // Only the count of changed files is shown here, whereas remaining issues are listed
            // by name, joined with commas.
            lines.Add($"- completed changes: {state.CompletedChanges.Count} file(s)");
        }

        if (state.RemainingIssues.Count > 0)
        {
            lines.Add($"- remaining issues: {string.Join(", ", state.RemainingIssues)}");
        }

        if (!string.IsNullOrWhiteSpace(state.NextRecommendedAction))
        {
            lines.Add($"- recommended next: {state.NextRecommendedAction}");
        }

        if (state.ObjectiveConfidence.HasValue)
        {
            // P0 formats the value as a whole percentage in the current culture, e.g. 0.75 shows
            // as 75%.
            lines.Add($"- objective confidence: {state.ObjectiveConfidence.Value:P0}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// The lists are copied through ToArray, so when the Apply methods reassign or merge the
    /// clone's lists, the source keeps its own arrays.
    /// </summary>
    private static AgentActionAwarenessState CloneState(AgentActionAwarenessState source)
    {
        return new AgentActionAwarenessState
        {
            LastActionId = source.LastActionId,
            LastActionType = source.LastActionType,
            LastActionStatus = source.LastActionStatus,
            LastFailureType = source.LastFailureType,
            LastVerifiedLevel = source.LastVerifiedLevel,
            LastVerificationStatus = source.LastVerificationStatus,
            CompletedChanges = source.CompletedChanges.ToArray(),
            RemainingIssues = source.RemainingIssues.ToArray(),
            RecoverableFailures = source.RecoverableFailures.ToArray(),
            NextRecommendedAction = source.NextRecommendedAction,
            ObjectiveConfidence = source.ObjectiveConfidence,
            UpdatedAtUtc = source.UpdatedAtUtc
        };
    }

    private static string BuildSummaryText(AgentActionAwarenessState state)
    {
        // Produces one pipe-separated line, e.g. "Last action: apply_patch (failed) | Failure: X |
        // 2 file(s) changed".
        var parts = new List<string>();

        parts.Add($"Last action: {FormatActionType(state.LastActionType)} ({state.LastActionStatus.ToString().ToLowerInvariant()})");

        if (!string.IsNullOrWhiteSpace(state.LastFailureType))
        {
            parts.Add($"Failure: {state.LastFailureType}");
        }

        if (state.LastVerificationStatus.HasValue)
        {
            parts.Add($"Verification: {state.LastVerificationStatus.Value.ToString().ToLowerInvariant()}");
        }

        if (state.CompletedChanges.Count > 0)
        {
            parts.Add($"{state.CompletedChanges.Count} file(s) changed");
        }

        if (state.RemainingIssues.Count > 0)
        {
            parts.Add($"{state.RemainingIssues.Count} issue(s) remaining");
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Maps action types to snake_case names. Any value not listed becomes "unknown", so the result
    /// is never null.
    /// </summary>
    private static string FormatActionType(AgentActionType actionType) =>
        actionType switch
        {
            AgentActionType.Generate => "generate",
            AgentActionType.ReadFile => "read_file",
            AgentActionType.SearchWorkspace => "search_workspace",
            AgentActionType.ApplyPatch => "apply_patch",
            AgentActionType.RunCommand => "run_command",
            AgentActionType.Build => "build",
            AgentActionType.Test => "test",
            AgentActionType.Validate => "validate",
            AgentActionType.Checkpoint => "checkpoint",
            AgentActionType.Compress => "compress",
            AgentActionType.InvestigationTool => "investigation_tool",
            _ => "unknown"
        };

    private static string SuggestRecoveryAction(AgentActionType actionType, string failureType)
    {
        // The four ApplyPatch cases need an exact, case-sensitive failure-type match. Any other
        // ApplyPatch failure, and any action type not listed, falls to the generic message. The
        // Build, Test, ReadFile and RunCommand arms ignore the failure type.
        return (actionType, failureType) switch
        {
            (AgentActionType.ApplyPatch, "PatchAnchorNotFound") =>
                "ReadFile to locate new anchor, then retry patch.",
            (AgentActionType.ApplyPatch, "PatchCoverageFailed") =>
                "ReadFile to verify current content, then regenerate patch.",
            (AgentActionType.ApplyPatch, "PatchValidationFailed") =>
                "Review validation diagnostics and regenerate patch.",
            (AgentActionType.ApplyPatch, "ContextMismatch") =>
                "ReadFile to get current context, then retry patch.",
            (AgentActionType.Build, _) =>
                "Review build errors and fix compilation issues.",
            (AgentActionType.Test, _) =>
                "Review test failures and fix test issues.",
            (AgentActionType.ReadFile, _) =>
                "Verify file path exists and retry.",
            (AgentActionType.RunCommand, _) =>
                "Check command syntax and environment, then retry.",
            _ =>
                "Assess failure and determine next action."
        };
    }
}
