/*
 * Result of a test run: overall success, a count for each test outcome, captured output and an
 * optional exit code.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed class TestRunSummary
{
    public bool Success { get; init; }

    public int TotalTests { get; init; }

    public int PassedTests { get; init; }

    public int FailedTests { get; init; }

    public int SkippedTests { get; init; }

    public string? Output { get; init; }

    public int? ExitCode { get; init; }
}
