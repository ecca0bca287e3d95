/*
 * Carries the outcome of a test run as JSON. TestSummary holds the overall success flag, the test
 * count, the failures, the impacted tests and the suggested fixes. It also holds a list of
 * TestCommandExecution entries, each recording one command's directory, exit code, counts and
 * output text. TestFailure ties a failure message to a test name and file.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class TestSummary
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    /// <summary>
    /// TestsRun is stored independently of Commands, and nothing in this class keeps it equal to
    /// the sum of each command's TestsRun.
    /// </summary>
    [JsonPropertyName("testsRun")]
    public int TestsRun { get; init; }

    [JsonPropertyName("failures")]
    public IReadOnlyList<TestFailure> Failures { get; init; } = Array.Empty<TestFailure>();

    [JsonPropertyName("impactedTests")]
    public IReadOnlyList<string> ImpactedTests { get; init; } = Array.Empty<string>();

    [JsonPropertyName("suggestedFixes")]
    public IReadOnlyList<string> SuggestedFixes { get; init; } = Array.Empty<string>();

    [JsonPropertyName("commands")]
    public IReadOnlyList<TestCommandExecution> Commands { get; init; } = Array.Empty<TestCommandExecution>();
}

public sealed class TestFailure
{
    [JsonPropertyName("testName")]
    public string TestName { get; init; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
}

public sealed class TestCommandExecution
{
    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;

    [JsonPropertyName("workingDirectory")]
    public string WorkingDirectory { get; init; } = string.Empty;

    [JsonPropertyName("exitCode")]
    public int ExitCode { get; init; }

    [JsonPropertyName("testsRun")]
    public int TestsRun { get; init; }

    /// <summary>
    /// This is a count per command, while TestSummary.Failures holds the failure details
    /// themselves.
    /// </summary>
    [JsonPropertyName("failures")]
    public int Failures { get; init; }

    [JsonPropertyName("stdout")]
    public string StdOut { get; init; } = string.Empty;

    [JsonPropertyName("stderr")]
    public string StdErr { get; init; } = string.Empty;
}
