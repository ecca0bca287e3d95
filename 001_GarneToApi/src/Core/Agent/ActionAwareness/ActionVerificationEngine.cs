/*
 * Turns the outcome of one agent action into verdicts at five levels: execution, structure, build,
 * tests and objective. Each verifier reads one part of an ActionVerificationRequest and returns an
 * AgentVerificationResult. That result has a fresh id, the request's task and action ids, a
 * Passed, Failed or Skipped status, an evidence string and a confidence value. The verifiers share
 * no state, so they can be called in any order or alone. A missing input yields Skipped with
 * confidence 0.0 rather than an exception. The async methods compute their result at once and wrap
 * it in a completed task.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.ActionAwareness;

/// <summary>
/// Stateless apart from the injected logger, so one instance can serve any number of requests.
/// </summary>
public sealed class ActionVerificationEngine : IActionVerificationEngine
{
    private readonly ILogger<ActionVerificationEngine> _logger;

    public ActionVerificationEngine(ILogger<ActionVerificationEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Combines the patch-apply result and the validation report, and requires only the parts that
    /// were supplied.
    /// </summary>
    public Task<AgentVerificationResult> VerifyExecutionAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default)
    {
        // This records whether an apply result was supplied at all, not whether it applied.
        var applyApplied = request.PatchApplyResult is not null;
        // Likewise true when a report exists, whatever its IsValid value.
        var validationPassed = request.ValidationReport is not null;

        // With neither input there is nothing to judge, so the result is Skipped instead of a
        // guessed Passed or Failed.
        if (!applyApplied && !validationPassed)
        {
            return Task.FromResult(NotChecked(request, AgentVerificationLevel.Execution,
                "No apply result and no validation report were supplied, so whether this action took effect is unknown."));
        }

        // A missing input counts as satisfied. For example, Applied true with no report passes,
        // Applied true with an invalid report fails, and no apply result with a valid report
        // passes.
        var success = (!applyApplied || request.PatchApplyResult!.Applied)
            && (!validationPassed || request.ValidationReport!.IsValid);

        // A failure gets confidence 0.0 and its failure type repeated in the evidence text, and a
        // pass gets 1.0.
        return Task.FromResult(new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = AgentVerificationLevel.Execution,
            Status = success ? AgentVerificationStatus.Passed : AgentVerificationStatus.Failed,
            FailureType = success ? null : ResolveExecutionFailureType(request),
            Evidence = success
                ? "Action executed without errors."
                : $"Execution failed: {ResolveExecutionFailureType(request)}",
            Confidence = success ? 1.0 : 0.0,
            Timestamp = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Maps the validation report's IsValid flag straight to Passed or Failed at the Structural
    /// level.
    /// </summary>
    public Task<AgentVerificationResult> VerifyStructuralAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default)
    {
        var report = request.ValidationReport;
        // With no report the level is Skipped at confidence 0.0, and no metadata is set.
        if (report is null)
        {
            return Task.FromResult(new AgentVerificationResult
            {
                VerificationId = Guid.NewGuid().ToString("N"),
                TaskId = request.TaskId,
                ActionId = request.ActionId,
                Level = AgentVerificationLevel.Structural,
                Status = AgentVerificationStatus.Skipped,
                Evidence = "No validation report available for structural verification.",
                Confidence = 0.0,
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        var isValid = report.IsValid;
        // Issues are joined only on failure. For example, ["a", "b"] gives "a; b", and an empty
        // list gives an empty string rather than null.
        var issues = isValid ? null : string.Join("; ", report.Issues);

        // A failure carries confidence 0.8 and FailureType "StructuralValidationFailed", and
        // issueCount is always the list's count even when it passes.
        return Task.FromResult(new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = AgentVerificationLevel.Structural,
            Status = isValid ? AgentVerificationStatus.Passed : AgentVerificationStatus.Failed,
            FailureType = isValid ? null : "StructuralValidationFailed",
            Evidence = isValid
                ? "Structural validation passed."
                : $"Structural validation failed: {issues ?? "Unknown issues"}",
            Confidence = isValid ? 1.0 : 0.8,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["issueCount"] = report.Issues.Count.ToString(),
                ["issues"] = issues!
            },
            Timestamp = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Reports build outcome at the Compilation level from the build summary's Success flag; error
    /// and warning counts only shape the evidence and metadata.
    /// </summary>
    public Task<AgentVerificationResult> VerifyBuildAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default)
    {
        var summary = request.BuildSummary;
        if (summary is null)
        {
            return Task.FromResult(new AgentVerificationResult
            {
                VerificationId = Guid.NewGuid().ToString("N"),
                TaskId = request.TaskId,
                ActionId = request.ActionId,
                Level = AgentVerificationLevel.Compilation,
                Status = AgentVerificationStatus.Skipped,
                Evidence = "No build summary available for build verification.",
                Confidence = 0.0,
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        // Success alone decides the status, so a summary with Success true and a nonzero
        // ErrorCount still passes.
        var success = summary.Success;

        return Task.FromResult(new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = AgentVerificationLevel.Compilation,
            Status = success ? AgentVerificationStatus.Passed : AgentVerificationStatus.Failed,
            FailureType = success ? null : "BuildFailed",
            Evidence = success
                ? "Build completed successfully."
                : $"Build failed with {summary.ErrorCount} error(s) and {summary.WarningCount} warning(s).",
            Confidence = success ? 1.0 : 0.95,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["errorCount"] = summary.ErrorCount.ToString(),
                ["warningCount"] = summary.WarningCount.ToString(),
                ["targetProject"] = summary.TargetProject
            },
            Timestamp = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Reports test outcome at the Behavior level from the test summary's Success flag.
    /// </summary>
    public Task<AgentVerificationResult> VerifyTestsAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default)
    {
        var summary = request.TestSummary;
        if (summary is null)
        {
            return Task.FromResult(new AgentVerificationResult
            {
                VerificationId = Guid.NewGuid().ToString("N"),
                TaskId = request.TaskId,
                ActionId = request.ActionId,
                Level = AgentVerificationLevel.Behavior,
                Status = AgentVerificationStatus.Skipped,
                Evidence = "No test summary available for test verification.",
                Confidence = 0.0,
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        // Status follows Success, not FailedTests, so the counts are copied into the evidence and
        // metadata but never checked against it.
        var success = summary.Success;

        return Task.FromResult(new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = AgentVerificationLevel.Behavior,
            Status = success ? AgentVerificationStatus.Passed : AgentVerificationStatus.Failed,
            FailureType = success ? null : "TestsFailed",
            Evidence = success
                ? $"All {summary.TotalTests} test(s) passed."
                : $"{summary.FailedTests} of {summary.TotalTests} test(s) failed.",
            Confidence = success ? 1.0 : 0.95,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["totalTests"] = summary.TotalTests.ToString(),
                ["passedTests"] = summary.PassedTests.ToString(),
                ["failedTests"] = summary.FailedTests.ToString(),
                ["skippedTests"] = summary.SkippedTests.ToString()
            },
            Timestamp = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Synchronous unlike the other verifiers, and every path returns Skipped with confidence 0.0.
    /// Only the evidence text differs, depending on whether goal text was given.
    /// </summary>
    public AgentVerificationResult VerifyObjective(ActionVerificationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.GoalText))
        {
            return new AgentVerificationResult
            {
                VerificationId = Guid.NewGuid().ToString("N"),
                TaskId = request.TaskId,
                ActionId = request.ActionId,
                Level = AgentVerificationLevel.Objective,
                Status = AgentVerificationStatus.Skipped,
                Evidence = "No goal text available for objective verification.",
                Confidence = 0.0,
                Timestamp = DateTimeOffset.UtcNow
            };
        }

        // Goal text is present, but this method has no awareness state to judge it against, so the
        // result is still Skipped.
        return new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = AgentVerificationLevel.Objective,
            Status = AgentVerificationStatus.Skipped,
            Evidence = "Objective verification requires accumulated awareness state.",
            Confidence = 0.0,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Builds a Skipped result at the given level with the caller's explanation as evidence.
    /// </summary>
    private static AgentVerificationResult NotChecked(
        ActionVerificationRequest request,
        AgentVerificationLevel level,
        string why)
    {
        return new AgentVerificationResult
        {
            VerificationId = Guid.NewGuid().ToString("N"),
            TaskId = request.TaskId,
            ActionId = request.ActionId,
            Level = level,
            Status = AgentVerificationStatus.Skipped,
            Evidence = why,
            Confidence = 0.0,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Picks the failure label by precedence. A failed patch apply wins, then an invalid report,
    /// then the generic "ExecutionFailed".
    /// </summary>
    private static string ResolveExecutionFailureType(ActionVerificationRequest request)
    {
        // Uses the apply result's own failure type when it has one, otherwise the fixed
        // "PatchApplyFailed".
        if (request.PatchApplyResult is not null && !request.PatchApplyResult.Applied)
            return request.PatchApplyResult.FailureType?.ToString() ?? "PatchApplyFailed";

        // Only the first validation issue is used as the label. An invalid report with no issues
        // falls back to "ValidationFailed".
        if (request.ValidationReport is not null && !request.ValidationReport.IsValid)
            return request.ValidationReport.Issues.Count > 0 ? request.ValidationReport.Issues[0] : "ValidationFailed";

        return "ExecutionFailed";
    }

}

/// <summary>
/// Input bag for every verifier, where each method reads only the fields for its level and treats a
/// null as "not supplied".
/// </summary>
public sealed class ActionVerificationRequest
{
    /// <summary>
    /// Copied unchanged into each result's TaskId.
    /// </summary>
    public string TaskId { get; set; } = string.Empty;

    public string? ActionId { get; set; }

    public AgentActionType ActionType { get; set; }

    public string? TargetPath { get; set; }

    /// <summary>
    /// Defaults to an empty array so readers never see null.
    /// </summary>
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Read by execution verification and by the failure-type resolver.
    /// </summary>
    public PatchApplyResult? PatchApplyResult { get; set; }

    /// <summary>
    /// Shared by execution and structural verification.
    /// </summary>
    public ValidationReport? ValidationReport { get; set; }

    /// <summary>
    /// Its absence makes build verification Skipped.
    /// </summary>
    public BuildValidationSummary? BuildSummary { get; set; }

    /// <summary>
    /// Its absence makes test verification Skipped.
    /// </summary>
    public TestRunSummary? TestSummary { get; set; }

    /// <summary>
    /// Null, empty or whitespace-only text makes objective verification take its first Skipped
    /// branch.
    /// </summary>
    public string? GoalText { get; set; }
}
