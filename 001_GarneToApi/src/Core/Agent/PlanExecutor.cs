/*
 * Runs plan steps one at a time through the prompt resolver and the agent executor, collects one
 * result per step, and folds them into a single response. Each step's target narrows the context
 * sections it sees. A scope violation or an unusable model answer adds an error result and stops
 * the loop, so later steps never run. Modify results carry the executor's diffs, which the
 * response marks for approval while always reporting that no file was written.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Runs plan steps in order: each step's instruction becomes an intent for its target file, the
/// prompt for its action goes to the model, whose modify edits come back as a diff. Nothing is written
/// here: changed files come back as diffs that need explicit review, and the approval flow applies
/// them. A step the policy keeps out of scope, or one the model fails, stops the run.
/// </summary>
public sealed class PlanExecutor(
    IPromptResolver promptResolver,
    IAgentExecutor executor,
    ILogger<PlanExecutor> logger) : IPlanExecutor
{
    public async Task<AgentResponse> ExecuteAsync(
        string sessionId,
        IReadOnlyList<PlanStep> steps,
        IReadOnlyList<CodeContextSection> availableSections,
        bool useLocal,
        IReadOnlyList<WorkspaceDiagnostic>? diagnostics = null,
        string? originalInput = null,
        string? workspaceRoot = null,
        bool highRiskApprovalGranted = false,
        ExecutionModePolicyContext? executionPolicy = null,
        Func<AgentStreamEvent, Task>? onStream = null,
        CancellationToken cancellationToken = default,
        string? taskId = null)
    {
        var results = new List<PlanStepResult>();
        string? failure = null;
        foreach (var step in steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Prompt-level target and action override the step's own; backslashes become slashes
            // so the target compares with scoped files and section paths.
            var target = (step.Prompt.TargetPath ?? step.TargetPath)?.Replace('\\', '/');
            var action = step.Prompt.Action ?? step.Action;
            // Checked only when the policy restricts scope and the step has a target; a step
            // without a target passes.
            if (executionPolicy is { RestrictToScopedFiles: true } && target is not null && !executionPolicy.ScopedFiles.Contains(target))
            {
                failure = $"Step \"{step.Description}\" targets {target}, which is outside the resolved scope.";
                results.Add(new PlanStepResult { Type = "error", Action = action, TargetPath = target, Description = step.Description, Content = failure });
                break;
            }

            // An action that names no TaskType member, compared ignoring case, or a null action,
            // runs as Modify.
            var taskType = Enum.TryParse<TaskType>(action, ignoreCase: true, out var parsed) ? parsed : TaskType.Modify;
            // Objective takes the first non-blank value of instruction, description and plan,
            // trimmed. With a target, only sections at that path, ignoring case and slash
            // direction, are passed; without one, all sections are passed.
            var intent = new AgentIntent
            {
                SessionId = sessionId,
                Objective = FirstNonBlank(step.Prompt.Instruction, step.Description, step.Plan),
                OriginalInput = originalInput ?? string.Empty,
                TargetPath = target,
                RelevantSections = target is null
                    ? availableSections
                    : availableSections.Where(section => string.Equals(section.Path?.Replace('\\', '/'), target, StringComparison.OrdinalIgnoreCase)).ToArray(),
                Diagnostics = diagnostics ?? Array.Empty<WorkspaceDiagnostic>(),
                UseLocal = useLocal,
                HighRiskApprovalGranted = highRiskApprovalGranted
            };
            var envelope = await executor.ExecuteAsync(promptResolver.Resolve(intent, taskType), intent, useLocal, 0, onStream, cancellationToken).ConfigureAwait(false);
            // A reply that did not parse, was rejected or has no result ends the run; the message
            // prefers the user-visible text, then the failure message, then the parse error.
            if (!envelope.ParsedSuccessfully || envelope.IsRejected || envelope.Result is null)
            {
                failure = envelope.UserVisibleMessage ?? envelope.FailureMessage ?? envelope.ParseError ?? "The model gave no usable answer for this step.";
                results.Add(new PlanStepResult { Type = "error", Action = action, TargetPath = target, Description = step.Description, Content = failure });
                break;
            }

            // Results that are not modify results keep the model's content and use the lower-case
            // task type as their Type.
            results.Add(envelope.Result is ModifyResult modify ? ModifyStep(target, modify, action, step.Description) : new PlanStepResult
            {
                Type = taskType.ToString().ToLowerInvariant(),
                Action = action,
                TargetPath = target,
                Description = step.Description,
                Content = envelope.Result.Content
            });
        }

        // Only results with a diff count as changes; modify steps that found no change and
        // non-modify steps add nothing.
        var diffs = results.Where(result => !string.IsNullOrWhiteSpace(result.Diff)).ToArray();
        logger.LogInformation("Plan steps executed. session={SessionId} task={TaskId} steps={Steps}/{Total} changed={Changed} failed={Failed}",
            sessionId, taskId ?? "<none>", results.Count, steps.Count, diffs.Length, failure is not null);
        // A failure makes the status Failed even when earlier steps produced diffs; otherwise the
        // status is ApprovalRequired when any diff exists and Completed when none does.
        return new AgentResponse
        {
            Type = failure is null ? "plan_execution" : "error",
            Status = failure is null ? (diffs.Length > 0 ? "ApprovalRequired" : "Completed") : "Failed",
            Content = failure ?? string.Join("\n", results.Select(result => $"{result.Type} {result.TargetPath ?? string.Empty}: {result.Description}".Trim())),
            Error = failure,
            TaskId = taskId,
            Plan = steps,
            Steps = steps,
            Results = results,
            Diff = diffs.Length > 0 ? string.Join("\n", diffs.Select(result => result.Diff)) : null,
            ChangedFiles = diffs.Select(result => result.TargetPath!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            RequiresExplicitReview = diffs.Any(result => result.RequiresExplicitReview),
            FileWritePerformed = false
        };
    }

    /// <summary>The executor has already turned the step's edits into its diff.</summary>
    private static PlanStepResult ModifyStep(string? target, ModifyResult modify, string action, string description) => new()
    {
        Type = "modify",
        Action = action,
        TargetPath = target,
        Description = description,
        Content = modify.NoChangesDetected ? ("No changes were necessary. " + modify.NoChangeReason).Trim() : modify.Diff,
        Diff = modify.NoChangesDetected ? null : modify.Diff,
        ChangedOldLineCount = modify.ChangedOldLineCount,
        ChangedNewLineCount = modify.ChangedNewLineCount,
        NoChangesDetected = modify.NoChangesDetected,
        RequiresExplicitReview = !modify.NoChangesDetected
    };

    /// <summary>
    /// ("  ", " Add x ", null) gives "Add x"; all-blank input gives an empty string.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
