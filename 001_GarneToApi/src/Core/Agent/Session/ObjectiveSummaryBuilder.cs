using System.Collections.Generic;
using GarneTo.Api.Core.Agent.Checkpoints;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Builds a structured prose objective summary from active session context state
/// and investigation checkpoint data. Shared by both continuation and fresh-task
/// paths so the orchestrator always receives a coherent objective narrative.
/// </summary>
public sealed class ObjectiveSummaryBuilder
{
    /// <summary>
    /// Constructs a human-readable objective summary from session context state.
    /// Returns empty string when no context is available.
    /// </summary>
    public string BuildObjectiveSummary(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint,
        ContinuationMode continuationMode)
    {
        // Fresh tasks get no summary even when a session context exists, so prior state never
        // leaks into a new task.
        if (continuationMode == ContinuationMode.NewTask || sessionContext is null)
            return string.Empty;

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(sessionContext.ActiveObjective))
            parts.Add($"Active objective: {sessionContext.ActiveObjective}");

        // Modes not listed, NewTask among them, give no mode line.
        var modeLine = continuationMode switch
        {
            ContinuationMode.ActiveContinuation => "Continuing prior work.",
            ContinuationMode.NarrowedContinuation => "Narrowing focus within prior objective.",
            ContinuationMode.ArtifactUpdate => "Updating or extending a prior artifact.",
            ContinuationMode.BranchFromPrior => "Branching from prior work into a new direction.",
            ContinuationMode.ClarificationResponse => "Responding to a clarification request.",
            _ => string.Empty,
        };

        if (!string.IsNullOrWhiteSpace(modeLine))
            parts.Add(modeLine);

        if (!string.IsNullOrWhiteSpace(sessionContext.UnresolvedWorkSummary))
            parts.Add($"Remaining work: {sessionContext.UnresolvedWorkSummary}");

        if (!string.IsNullOrWhiteSpace(sessionContext.KeyFindingsSummary))
            parts.Add($"Prior findings: {sessionContext.KeyFindingsSummary}");

        if (activeCheckpoint is not null && !string.IsNullOrWhiteSpace(activeCheckpoint.FrontierSummary))
            parts.Add($"Next frontier: {activeCheckpoint.FrontierSummary}");

        if (activeCheckpoint is not null && !string.IsNullOrWhiteSpace(activeCheckpoint.CompactExecutionSummary))
            parts.Add($"Prior pass: {activeCheckpoint.CompactExecutionSummary}");

        if (sessionContext.ActiveArtifactTargets.Count > 0)
        {
            var targets = string.Join(", ", sessionContext.ActiveArtifactTargets);
            parts.Add($"Active artifacts: {targets}");
        }

        // The "main" branch is implied and omitted; only other branch ids are shown.
        if (!string.IsNullOrWhiteSpace(sessionContext.BranchId) && sessionContext.BranchId != "main")
            parts.Add($"Branch: {sessionContext.BranchId}");

        // Only the count of prior objectives is shown, not their text, to keep the summary short.
        if (sessionContext.ObjectiveLineage.Count > 0)
            parts.Add($"Prior objectives in this session: {sessionContext.ObjectiveLineage.Count}");

        // One part per line; empty when every field is blank.
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Produces a compact single-line label for the objective, suitable for
    /// injection into plan context and model prompts.
    /// </summary>
    public string BuildCompactObjectiveLabel(
        SessionContextRecord? sessionContext,
        ContinuationMode continuationMode)
    {
        // Uses the same NewTask and null-context rule as BuildObjectiveSummary.
        if (sessionContext is null || continuationMode == ContinuationMode.NewTask)
            return "new-task";

        var goal = sessionContext.ActiveObjective;
        // Caps the goal at 80 characters: 77 kept plus "...". A 100-character goal becomes 77
        // characters followed by "...". Assumes ActiveObjective is never null.
        if (goal.Length > 80)
            goal = goal[..77] + "...";

        return $"{continuationMode}: {goal}";
    }
}
