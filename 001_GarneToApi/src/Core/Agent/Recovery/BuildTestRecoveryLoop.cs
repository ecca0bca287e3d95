/*
 * Runs the requested validation tools for a task, and when they fail, asks repair strategies to
 * fix things and validates again. The loop stops when validation passes, when a diagnostic points
 * at a file outside the approved scope, when the repair limit is reached, or when no strategy can
 * repair. RunAsync drives the loop, RunValidationToolsAsync merges the results and diagnostics of
 * all the tools, and TryRepairAsync returns the first strategy result that reports a repair. Each
 * pass adds an observation and records a timeline event under the task id, and the scope set and
 * the diagnostic paths go through the same NormalizePath so that they compare equal.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Diagnostics;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Tools;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed class BuildTestRecoveryLoop
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and they are used
    /// both for building tool input and for reading diagnostics back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ToolExecutionService _toolExecutionService;
    private readonly IEnumerable<IBuildTestRepairStrategy> _repairStrategies;
    private readonly IAgentTimelineService _timelineService;

    public BuildTestRecoveryLoop(
        ToolExecutionService toolExecutionService,
        IEnumerable<IBuildTestRepairStrategy> repairStrategies,
        IAgentTimelineService timelineService)
    {
        _toolExecutionService = toolExecutionService;
        _repairStrategies = repairStrategies;
        _timelineService = timelineService;
    }

    public async Task<BuildTestRecoveryResult> RunAsync(
        BuildTestRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        // Scope entries are normalized and compared case-insensitively, so "\src\App.cs " and
        // "src/app.cs" count as the same entry. Blank entries are dropped, so a scope of only
        // blanks is empty, and an empty scope turns the out-of-scope check off.
        var approvedScope = request.ApprovedScope
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A negative request becomes 0, which means validate once and never repair, and a request
        // of 10 becomes 3.
        var maxAttempts = Math.Clamp(request.MaxRepairAttempts, 0, 3);
        var attempts = 0;
        var observations = new List<string>();
        var diagnostics = Array.Empty<DiagnosticMessage>() as IReadOnlyList<DiagnosticMessage>;

        // Each pass validates once, and the loop only continues after a successful repair, which
        // raises attempts by one, so with a limit of 3 validation runs at most four times.
        while (true)
        {
            var toolAggregate = await RunValidationToolsAsync(request, cancellationToken);
            diagnostics = toolAggregate.Diagnostics;
            observations.Add(toolAggregate.Observation);
            RecordTimeline(request.TaskId, toolAggregate.Succeeded ? AgentTimelineStatus.Succeeded : AgentTimelineStatus.Failed, toolAggregate.Observation, diagnostics);

            if (toolAggregate.Succeeded)
            {
                return new BuildTestRecoveryResult(
                    Succeeded: true,
                    Blocked: false,
                    RepairAttempts: attempts,
                    Diagnostics: diagnostics,
                    Observations: observations,
                    Message: "Validation completed successfully.");
            }

            // The scope check comes before the limit check, so a failure outside the scope is
            // reported as such even when no repairs remain.
            if (HasOutOfScopeDiagnostics(diagnostics, approvedScope, out var filePath))
            {
                var blockedMessage = $"Validation failed outside approved scope: {filePath}.";
                observations.Add(blockedMessage);
                RecordTimeline(request.TaskId, AgentTimelineStatus.Blocked, blockedMessage, diagnostics);
                return new BuildTestRecoveryResult(
                    Succeeded: false,
                    Blocked: true,
                    RepairAttempts: attempts,
                    Diagnostics: diagnostics,
                    Observations: observations,
                    Message: blockedMessage);
            }

            if (attempts >= maxAttempts)
            {
                var limitMessage = "Validation failed and repair attempt limit was reached.";
                observations.Add(limitMessage);
                RecordTimeline(request.TaskId, AgentTimelineStatus.Blocked, limitMessage, diagnostics);
                return new BuildTestRecoveryResult(
                    Succeeded: false,
                    Blocked: true,
                    RepairAttempts: attempts,
                    Diagnostics: diagnostics,
                    Observations: observations,
                    Message: limitMessage);
            }

            // Attempt numbers start at 1, so the first repair sees 1, and strategies receive the
            // normalized scope rather than the raw request paths.
            var repairContext = new BuildTestRecoveryContext(
                request.ChangedFiles,
                approvedScope.ToArray(),
                diagnostics,
                attempts + 1);

            var repairResult = await TryRepairAsync(repairContext, cancellationToken);
            if (!repairResult.Repaired)
            {
                // A strategy's own failure text is kept, and the fixed default is used only when
                // that text is blank.
                var message = string.IsNullOrWhiteSpace(repairResult.Message)
                    ? "Validation failed and no repair strategy could fix it."
                    : repairResult.Message;
                observations.Add(message);
                RecordTimeline(request.TaskId, AgentTimelineStatus.Blocked, message, diagnostics);
                return new BuildTestRecoveryResult(
                    Succeeded: false,
                    Blocked: true,
                    RepairAttempts: attempts,
                    Diagnostics: diagnostics,
                    Observations: observations,
                    Message: message);
            }

            // Only successful repairs are counted, so RepairAttempts reports repairs applied, not
            // tries that failed.
            attempts++;
            observations.Add(repairResult.Message);
            RecordTimeline(request.TaskId, AgentTimelineStatus.Running, repairResult.Message, diagnostics);
        }
    }

    private async Task<ValidationToolAggregate> RunValidationToolsAsync(
        BuildTestRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        var allDiagnostics = new List<DiagnosticMessage>();
        var succeeded = true;
        var observations = new List<string>();

        // Every tool runs even after an earlier one fails, so diagnostics from all tools are
        // gathered, and each tool gets the same camelCase JSON input of changed files and the
        // dry-run flag.
        foreach (var toolName in request.ValidationToolNames)
        {
            var result = await _toolExecutionService.ExecuteAsync(
                new AgentToolRequest
                {
                    TaskId = request.TaskId,
                    ToolName = toolName,
                    RiskLevel = ToolRiskLevel.Medium,
                    WorkingDirectory = request.WorkspaceRoot,
                    Input = JsonSerializer.SerializeToElement(
                        new
                        {
                            changedFiles = request.ChangedFiles,
                            dryRun = request.DryRunValidation
                        },
                        JsonOptions)
                },
                cancellationToken);

            // A single failing tool makes the whole pass fail.
            succeeded &= result.Succeeded;
            observations.Add(result.Observation);
            allDiagnostics.AddRange(ReadDiagnostics(result));
        }

        // An Error-severity diagnostic fails the pass even when every tool reported success, and
        // with no tool names the pass succeeds with no diagnostics.
        if (allDiagnostics.Any(diagnostic =>
                diagnostic.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase)))
        {
            succeeded = false;
        }

        return new ValidationToolAggregate(
            Succeeded: succeeded,
            Diagnostics: allDiagnostics,
            Observation: string.Join(" ", observations.Where(observation => !string.IsNullOrWhiteSpace(observation))));
    }

    private async Task<BuildTestRepairResult> TryRepairAsync(
        BuildTestRecoveryContext context,
        CancellationToken cancellationToken)
    {
        // Strategies are tried in enumeration order, and once one reports Repaired the later ones
        // are not called. If none repairs, their individual messages are dropped in favour of the
        // fixed message.
        foreach (var strategy in _repairStrategies)
        {
            var result = await strategy.TryRepairAsync(context, cancellationToken);
            if (result.Repaired)
            {
                return result;
            }
        }

        return new BuildTestRepairResult(false, "Validation failed and no repair strategy could fix it.");
    }

    private void RecordTimeline(
        string taskId,
        AgentTimelineStatus status,
        string message,
        IReadOnlyList<DiagnosticMessage> diagnostics)
    {
        // Without a task id nothing is recorded, but the loop still runs and still returns its
        // observations.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        // Succeeded maps to ToolCompleted, Running (after a repair) maps to MilestoneCompleted,
        // and any other status, Blocked included, maps to StageFailed.
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "validation.recovery",
            Type = status switch
            {
                AgentTimelineStatus.Succeeded => AgentTimelineEventType.ToolCompleted,
                AgentTimelineStatus.Running => AgentTimelineEventType.MilestoneCompleted,
                _ => AgentTimelineEventType.StageFailed
            },
            Status = status,
            Title = "Build/test recovery",
            Message = message,
            Data = new
            {
                diagnostics
            }
        });
    }

    private static IReadOnlyList<DiagnosticMessage> ReadDiagnostics(AgentToolResult result)
    {
        // Output must be an object with a "diagnostics" array, and anything else yields no
        // diagnostics instead of an error, so such a tool can still fail the pass through its
        // Succeeded flag.
        if (result.Output.ValueKind != JsonValueKind.Object ||
            !result.Output.TryGetProperty("diagnostics", out var diagnosticsNode) ||
            diagnosticsNode.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DiagnosticMessage>();
        }

        return diagnosticsNode.Deserialize<IReadOnlyList<DiagnosticMessage>>(JsonOptions)
            ?? Array.Empty<DiagnosticMessage>();
    }

    private static bool HasOutOfScopeDiagnostics(
        IReadOnlyList<DiagnosticMessage> diagnostics,
        IReadOnlySet<string> approvedScope,
        out string filePath)
    {
        filePath = string.Empty;
        // An empty scope means every file is allowed.
        if (approvedScope.Count == 0)
        {
            return false;
        }

        foreach (var diagnostic in diagnostics)
        {
            // Diagnostics without a file path are never out of scope, and the first path outside
            // the scope is reported; for example, with the scope {"src/a.cs"}, a diagnostic at
            // "/tests/b.cs" yields "tests/b.cs".
            var normalized = NormalizePath(diagnostic.FilePath);
            if (string.IsNullOrWhiteSpace(normalized) || approvedScope.Contains(normalized))
            {
                continue;
            }

            filePath = normalized;
            return true;
        }

        return false;
    }

    private static string NormalizePath(string path)
    {
        // Trims the path, turns backslashes into forward slashes and strips leading slashes, so
        // "\src\a.cs" becomes "src/a.cs". Case is kept, and matching relies on the set's
        // case-insensitive comparer.
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Holds one validation pass: whether it succeeded overall, the diagnostics merged from all
    /// tools, and their non-blank observations joined with spaces.
    /// </summary>
    private sealed record ValidationToolAggregate(
        bool Succeeded,
        IReadOnlyList<DiagnosticMessage> Diagnostics,
        string Observation);
}
