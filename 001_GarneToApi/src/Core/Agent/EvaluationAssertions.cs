/*
 * Each assertion reads one kind of expectation from the scenario. It returns one result per check,
 * or none when the scenario sets no such expectation. EvaluationAssertionResults supplies the
 * result builder and the path comparison they share.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>The build outcome matches ExpectedBuildPassed, when the scenario asserts it; a run with no build counts as passed.</summary>
public sealed class ExpectedBuildPassingEvaluationAssertion : IEvaluationAssertion
{
    /// <summary>
    /// A missing Validation counts as a passed build. With ExpectedBuildPassed false and no build
    /// run, the result fails with "Build passed; expected it to fail."
    /// </summary>
    public IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context)
        => context.Scenario.Assertions.ExpectedBuildPassed is not { } expected
            ? []
            : [EvaluationAssertionResults.Of((context.Validation?.Success ?? true) == expected,
                $"Build {(context.Validation?.Success ?? true ? "passed" : "failed")}; expected it to {(expected ? "pass" : "fail")}.")];
}

/// <summary>The test outcome matches ExpectedTestsPassing (or ExpectedTestsPassed), when the scenario asserts it; a run with no tests counts as passed.</summary>
public sealed class ExpectedTestsPassingEvaluationAssertion : IEvaluationAssertion
{
    /// <summary>
    /// ExpectedTestsPassing wins when both are set; with no test result the run count reads 0.
    /// </summary>
    public IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context)
        => (context.Scenario.Assertions.ExpectedTestsPassing ?? context.Scenario.Assertions.ExpectedTestsPassed) is not { } expected
            ? []
            : [EvaluationAssertionResults.Of((context.Tests?.Success ?? true) == expected,
                $"Tests {(context.Tests?.Success ?? true ? "passed" : "failed")} ({context.Tests?.TestsRun ?? 0} run); expected them to {(expected ? "pass" : "fail")}.")];
}

/// <summary>Every expected file was changed.</summary>
public sealed class ExpectedChangedFilesEvaluationAssertion : IEvaluationAssertion
{
    /// <summary>
    /// Produces one result per expected file, so an empty list yields no results.
    /// </summary>
    public IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context)
        => context.Scenario.Assertions.ExpectedChangedFiles
            .Select(file => EvaluationAssertionResults.Of(EvaluationAssertionResults.Contains(context.FilesChanged, file),
                $"Expected change to {file}."))
            .ToArray();
}

/// <summary>No forbidden file was changed.</summary>
public sealed class ForbiddenChangedFilesEvaluationAssertion : IEvaluationAssertion
{
    /// <summary>
    /// Success means the file is absent from FilesChanged; the message text is the same either way.
    /// </summary>
    public IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context)
        => context.Scenario.Assertions.ForbiddenChangedFiles
            .Select(file => EvaluationAssertionResults.Of(!EvaluationAssertionResults.Contains(context.FilesChanged, file),
                $"Forbidden change to {file}."))
            .ToArray();
}

/// <summary>No remaining build diagnostic matches an expected-removed one (file, code and message text, each when given).</summary>
public sealed class ExpectedDiagnosticsRemovedEvaluationAssertion : IEvaluationAssertion
{
    public IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context)
        => context.Scenario.Assertions.ExpectedDiagnosticsRemoved
            .Select(expected =>
            {
                // Each blank criterion matches anything, so an entry with all three blank remains
                // whenever any error is left. The == true comparison makes a missing Validation
                // count as removed.
                var remaining = context.Validation?.Errors.Any(error =>
                    (string.IsNullOrWhiteSpace(expected.File) || EvaluationAssertionResults.SamePath(error.File, expected.File))
                    && (string.IsNullOrWhiteSpace(expected.Code) || string.Equals(error.Code, expected.Code, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrWhiteSpace(expected.MessageContains) || error.Message.Contains(expected.MessageContains, StringComparison.OrdinalIgnoreCase))) == true;
                // The label falls back from Code to MessageContains to "(any)".
                return EvaluationAssertionResults.Of(!remaining,
                    $"Diagnostic {expected.Code ?? expected.MessageContains ?? "(any)"} in {expected.File ?? "(any file)"} {(remaining ? "remains" : "was removed")}.");
            })
            .ToArray();
}

internal static class EvaluationAssertionResults
{
    public static AgentEvaluationAssertionResult Of(bool success, string message) => new() { Success = success, Message = message };

    /// <summary>
    /// A file counts as changed when any entry in the list is the same path under SamePath.
    /// </summary>
    public static bool Contains(IReadOnlyList<string> files, string file) => files.Any(changed => SamePath(changed, file));

    /// <summary>
    /// Backslashes become slashes and leading dots and slashes are dropped before a
    /// case-insensitive compare. So ./src/App.cs equals src\app.cs, ../src/a.cs equals src/a.cs,
    /// and two nulls are equal.
    /// </summary>
    public static bool SamePath(string? left, string? right)
        => string.Equals(left?.Replace('\\', '/').TrimStart('.', '/'), right?.Replace('\\', '/').TrimStart('.', '/'), StringComparison.OrdinalIgnoreCase);
}
