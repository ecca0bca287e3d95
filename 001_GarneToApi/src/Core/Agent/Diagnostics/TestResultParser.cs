/*
 * Turns raw console output from a .NET test run into structured failures, summary counts and one
 * primary failure line. Parse joins trimmed stdout and stderr and splits the text into lines. It
 * scans for failed-test headers in dotnet or xUnit style and gathers the assertion, exception and
 * stack-trace lines under each header until the next one. Counts are read from the whole text in
 * one of two summary formats. The primary line is picked from the first failure, then the counts,
 * then the first non-noise line, and ParseDiagnostics maps each failure to an error diagnostic.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Diagnostics;

public sealed record ParsedTestFailure(
    string Name,
    string? AssertionMessage,
    string? ExceptionMessage,
    string? StackTraceLine);

public sealed record ParsedTestResult(
    IReadOnlyList<ParsedTestFailure> Failures,
    string? PrimaryFailureLine,
    string? SummaryLine,
    int? Total,
    int? Passed,
    int? Failed,
    int? Skipped);

public sealed class TestResultParser
{
    /// <summary>
    /// Matches a line such as '  Failed MyTests.Adds [12 ms]' and captures the name before the
    /// optional bracketed suffix, so a name containing '[' cannot match.
    /// </summary>
    private static readonly Regex DotNetFailedTestRegex = new(
        @"^\s*Failed\s+(?<name>[^\[]+?)\s*(?:\[[^\]]+\])?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// <summary>
    /// Matches xUnit runner lines of the form '[xUnit.net ...] Ns.Test [FAIL]' and captures the
    /// text between the runner tag and the FAIL marker.
    /// </summary>
    private static readonly Regex XunitFailedTestRegex = new(
        @"^\s*\[xUnit\.net[^\]]*\]\s+(?<name>.+?)\s+\[FAIL\]\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Matches 'Failed: 2, Passed: 10, Skipped: 1, Total: 13' with the counts in exactly this
    /// order; since \s also matches newlines, the counts may span lines.
    /// </summary>
    private static readonly Regex SummaryCountsRegex = new(
        @"Failed:\s*(?<failed>\d+),\s*Passed:\s*(?<passed>\d+),\s*Skipped:\s*(?<skipped>\d+),\s*Total:\s*(?<total>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fallback with Total first, e.g. 'Total tests: 13 Passed: 10 Failed: 2 Skipped: 1', allowing
    /// an optional period after each count.
    /// </summary>
    private static readonly Regex TotalTestsRegex = new(
        @"Total\s+tests:\s*(?<total>\d+)(?:\s*\.|\s+)?\s*Passed:\s*(?<passed>\d+)\.?\s*Failed:\s*(?<failed>\d+)\.?\s*Skipped:\s*(?<skipped>\d+)\.?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex StackTraceFileLineRegex = new(
        @"\sin\s(?<file>.+):line\s(?<line>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Compared case-insensitively against the start of each trimmed line when no failure or count
    /// is available.
    /// </summary>
    private static readonly string[] NoisePrefixes =
    [
        "Determining projects to restore",
        "All projects are up-to-date for restore",
        "Restored ",
        "Build succeeded",
        "Starting test execution",
        "A total of"
    ];

    /// <summary>
    /// Null streams count as empty. If combined is only the joining newline, EnumerateLines yields
    /// no lines. The regexes in ParseSummary get the whole text, and the lines are used to pick the
    /// displayed summary line.
    /// </summary>
    public ParsedTestResult Parse(string? stdOut, string? stdErr)
    {
        var combined = string.Join(
            Environment.NewLine,
            (stdOut ?? string.Empty).Trim(),
            (stdErr ?? string.Empty).Trim());

        var lines = EnumerateLines(combined).ToArray();
        var failures = ParseFailures(lines);
        var summary = ParseSummary(combined, lines);
        var primary = BuildPrimaryFailureLine(failures, summary, lines);
        return new ParsedTestResult(
            failures,
            primary,
            summary.SummaryLine,
            summary.Total,
            summary.Passed,
            summary.Failed,
            summary.Skipped);
    }

    /// <summary>
    /// The message prefers the failure's own assertion, then its exception, then the run-wide
    /// primary line. Output with failure counts but no recognised headers gives an empty list.
    /// </summary>
    public IReadOnlyList<DiagnosticMessage> ParseDiagnostics(string? stdOut, string? stdErr)
    {
        var result = Parse(stdOut, stdErr);
        return result.Failures
            .Select(failure => new DiagnosticMessage
            {
                Severity = "Error",
                Code = "TEST_FAILED",
                Message = failure.AssertionMessage ?? failure.ExceptionMessage ?? result.PrimaryFailureLine ?? "Test failed.",
                TestName = failure.Name
            })
            .ToArray();
    }

    /// <summary>
    /// A line fills at most one slot because of the continue statements, and the first line of each
    /// kind wins. For example, 'Expected: 5' becomes the assertion and a later 'System.Exception:
    /// boom' becomes the exception. Lines after the last header are scanned to the end of output.
    /// </summary>
    private static IReadOnlyList<ParsedTestFailure> ParseFailures(IReadOnlyList<string> lines)
    {
        var failures = new List<ParsedTestFailure>();

        for (var index = 0; index < lines.Count; index++)
        {
            var current = lines[index];
            var failedName = TryParseFailedTestName(current);
            if (string.IsNullOrWhiteSpace(failedName))
            {
                continue;
            }

            string? assertionMessage = null;
            string? exceptionMessage = null;
            string? stackTraceLine = null;

            for (var look = index + 1; look < lines.Count; look++)
            {
                var candidate = lines[look].Trim();
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                // A new header ends this block, so a test printed in both formats forms two
                // entries, which are collapsed below when their names match.
                if (!string.IsNullOrWhiteSpace(TryParseFailedTestName(candidate)))
                {
                    break;
                }

                if (assertionMessage is null && IsAssertionLine(candidate))
                {
                    assertionMessage = candidate;
                    continue;
                }

                if (exceptionMessage is null && IsExceptionLine(candidate))
                {
                    exceptionMessage = candidate;
                    continue;
                }

                // Reached only when the line was not taken as an assertion or exception, so a
                // frame containing 'System.' lands in the exception slot if that slot is still
                // empty.
                if (stackTraceLine is null && StackTraceFileLineRegex.IsMatch(candidate))
                {
                    stackTraceLine = candidate;
                }
            }

            failures.Add(new ParsedTestFailure(
                failedName.Trim(),
                assertionMessage,
                exceptionMessage,
                stackTraceLine));
        }

        // Name duplicates, ignoring case, keep the first occurrence and its details.
        return failures
            .DistinctBy(failure => failure.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns an empty string rather than null when neither format matches; callers test with
    /// IsNullOrWhiteSpace, so both mean no header.
    /// </summary>
    private static string? TryParseFailedTestName(string line)
    {
        var dotNetMatch = DotNetFailedTestRegex.Match(line);
        if (dotNetMatch.Success)
        {
            return dotNetMatch.Groups["name"].Value.Trim();
        }

        var xunitMatch = XunitFailedTestRegex.Match(line);
        return xunitMatch.Success ? xunitMatch.Groups["name"].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// The comma format wins when both formats appear. The displayed line is the first line
    /// containing both labels, which may not be the matched text, and it is null when no single
    /// line contains them.
    /// </summary>
    private static (string? SummaryLine, int? Total, int? Passed, int? Failed, int? Skipped) ParseSummary(
        string output,
        IReadOnlyList<string> lines)
    {
        var match = SummaryCountsRegex.Match(output);
        if (match.Success)
        {
            var failed = ParseInt(match.Groups["failed"].Value);
            var passed = ParseInt(match.Groups["passed"].Value);
            var skipped = ParseInt(match.Groups["skipped"].Value);
            var total = ParseInt(match.Groups["total"].Value);
            var summaryLine = lines.FirstOrDefault(line =>
                line.Contains("Failed:", StringComparison.OrdinalIgnoreCase) &&
                line.Contains("Passed:", StringComparison.OrdinalIgnoreCase));
            return (summaryLine?.Trim(), total, passed, failed, skipped);
        }

        var totalMatch = TotalTestsRegex.Match(output);
        if (totalMatch.Success)
        {
            var failed = ParseInt(totalMatch.Groups["failed"].Value);
            var passed = ParseInt(totalMatch.Groups["passed"].Value);
            var skipped = ParseInt(totalMatch.Groups["skipped"].Value);
            var total = ParseInt(totalMatch.Groups["total"].Value);
            var summaryLine = lines.FirstOrDefault(line => line.Contains("Total tests:", StringComparison.OrdinalIgnoreCase));
            return (summaryLine?.Trim(), total, passed, failed, skipped);
        }

        return (null, null, null, null, null);
    }

    /// <summary>
    /// Falls back in order: the first failure's assertion, then its exception, then its name; then
    /// a count sentence; then the first non-noise line; then a fixed text. E.g. no headers plus
    /// 'Failed: 2, Passed: 10, ...' gives 'Tests failed: 2 failed, 10 passed.'.
    /// </summary>
    private static string? BuildPrimaryFailureLine(
        IReadOnlyList<ParsedTestFailure> failures,
        (string? SummaryLine, int? Total, int? Passed, int? Failed, int? Skipped) summary,
        IReadOnlyList<string> lines)
    {
        var firstFailure = failures.FirstOrDefault();
        if (firstFailure is not null)
        {
            if (!string.IsNullOrWhiteSpace(firstFailure.AssertionMessage))
            {
                return firstFailure.AssertionMessage;
            }

            if (!string.IsNullOrWhiteSpace(firstFailure.ExceptionMessage))
            {
                return firstFailure.ExceptionMessage;
            }

            return $"Failed test: {firstFailure.Name}";
        }

        // The pattern is false for null, so missing counts fall through to the line scan.
        if (summary.Failed is > 0)
        {
            var passed = Math.Max(0, summary.Passed ?? 0);
            return $"Tests failed: {summary.Failed} failed, {passed} passed.";
        }

        // IsActionableLine rejects blank lines, so the fixed text appears only when every line is
        // blank or noise.
        var line = lines.FirstOrDefault(IsActionableLine);
        return string.IsNullOrWhiteSpace(line) ? "Test command failed." : line.Trim();
    }

    private static bool IsAssertionLine(string line)
    {
        // These are loose, case-insensitive substring tests, so any line mentioning 'Assertion' or
        // 'Expected:' qualifies.
        return line.StartsWith("Assert.", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Assertion", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Expected:", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExceptionLine(string line)
    {
        // Any 'System.' substring also qualifies, including a stack frame such as 'at
        // System.Linq.Enumerable...'.
        return line.Contains("Exception", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("System.", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("thrown", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsActionableLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var trimmed = line.Trim();
        return !NoisePrefixes.Any(prefix => trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank lines are kept in the result; a lone '\r' is not treated as a line break.
    /// </summary>
    private static IEnumerable<string> EnumerateLines(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.None);
    }

    /// <summary>
    /// Digit runs beyond int range fail TryParse and become 0 instead of throwing.
    /// </summary>
    private static int ParseInt(string value)
    {
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }
}
