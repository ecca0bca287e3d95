using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

// Baseline red: a test for the reported scenario is written in the project's own suite and run
// before any change, so the failure it shows is the proof that the problem happens.
public sealed partial class TestFirstGate
{
    /// <summary>Two attempts at the test; the second is told why the first did not count.</summary>
    private const int MaxAttempts = 2;

    private readonly IScenarioTestAuthor? _author;
    private readonly DeclaredTestSuiteRunner? _runner;
    private readonly IRedFailureJudge? _judge;
    private readonly ReproductionScriptGate? _scriptGate;

    public TestFirstGate(
        IScenarioTestAuthor? author = null,
        DeclaredTestSuiteRunner? runner = null,
        IRedFailureJudge? judge = null,
        ReproductionScriptGate? scriptGate = null)
    {
        _author = author;
        _runner = runner;
        _judge = judge;
        _scriptGate = scriptGate;
    }

    /// <summary>
    /// Writes a test of the reported scenario through <paramref name="codeUnderTest"/> in the suite of
    /// that file's language, runs it alone, and reports whether it failed for the reported reason.
    /// A project with no suite for that language gets a reproduction script instead.
    /// <paramref name="mayWrite"/> is asked before the test file is written.
    /// </summary>
    public async Task<RedGateResult> EstablishAsync(
        string objective,
        string workspaceRoot,
        ILLMProvider provider,
        IReadOnlyList<string> evidence,
        CancellationToken cancellationToken,
        string? codeUnderTest = null,
        Func<ScenarioTest, CancellationToken, Task<bool>>? mayWrite = null,
        IReadOnlyList<string>? near = null,
        string? relevantDeclarations = null,
        TestJudgedWrong? judgedWrong = null)
    {
        using IDisposable phase = RunPhaseTiming.Measure(RunPhase.Proof);
        IReadOnlyList<string> languages = string.IsNullOrWhiteSpace(codeUnderTest) ? [] : LanguagesOf(codeUnderTest);
        var suite = DeclaredTestSuiteDiscovery.Discover(workspaceRoot, cancellationToken: cancellationToken)
            .FirstOrDefault(candidate => languages.Count == 0 || languages.Contains(candidate.Language, StringComparer.OrdinalIgnoreCase));
        if (suite is null || _author is null || _runner is null)
        {
            return _scriptGate is not null
                ? await _scriptGate.EstablishAsync(objective, workspaceRoot, provider, evidence, codeUnderTest, null, cancellationToken, near).ConfigureAwait(false)
                : new RedGateResult(RedGateOutcome.CouldNotRun, null!,
                    "This project has no test suite I can run for that code, so the problem was not shown to happen.");
        }

        var example = (codeUnderTest is null ? null : TestOf(workspaceRoot, codeUnderTest, suite.Language)) ?? suite.ExampleTestPath;
        var exampleContent = !string.IsNullOrWhiteSpace(example) && File.Exists(Path.Combine(workspaceRoot, example))
            ? await File.ReadAllTextAsync(Path.Combine(workspaceRoot, example), cancellationToken).ConfigureAwait(false)
            : string.Empty;
        var request = new ScenarioTestRequest(
            objective, suite, exampleContent, evidence,
            RelevantDeclarations: relevantDeclarations,
            JudgedWrong: judgedWrong,
            WorkspaceRoot: workspaceRoot,
            ProjectFiles: ProjectFileRequests.List(workspaceRoot, 400, near));
        var root = Path.GetFullPath(workspaceRoot);

        for (var attempt = 1; ; attempt++)
        {
            var test = await _author.WriteAsync(request, provider, cancellationToken).ConfigureAwait(false);
            if (test is null || string.IsNullOrWhiteSpace(test.Content) || string.IsNullOrWhiteSpace(test.RelativePath))
                return new RedGateResult(RedGateOutcome.Declined, null!,
                    "I could not write a test that reproduces the problem, so I could not show it happening before the fix.");

            var relativePath = test.RelativePath.Replace('\\', '/').TrimStart('/');
            var absolute = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!LooksLikeATestFile(relativePath) || !absolute.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return new RedGateResult(RedGateOutcome.Refused, test,
                    $"The test I wrote ({test.RelativePath}) is not a test file inside the project, so it was not written.");
            if (mayWrite is not null && !await mayWrite(test, cancellationToken).ConfigureAwait(false))
                return new RedGateResult(RedGateOutcome.WriteDenied, test,
                    $"Writing the test ({relativePath}) was not allowed, so the problem was not shown to happen.");

            Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            await File.WriteAllTextAsync(absolute, test.Content, cancellationToken).ConfigureAwait(false);
            var run = await _runner.RunAsync(suite, workspaceRoot, cancellationToken, relativePath).ConfigureAwait(false);
            switch (run.Outcome)
            {
                case TestSuiteOutcome.Passed:
                    return new RedGateResult(RedGateOutcome.PassedUnexpectedly, test,
                        $"The test I wrote ({relativePath}) passes on the code as it is, so it does not show what you reported.", suite, run.Output);
                case TestSuiteOutcome.DidNotRun:
                    return new RedGateResult(RedGateOutcome.CouldNotRun, test,
                        $"The test ({relativePath}) did not run here: {run.Output.Trim()}", suite, run.Output);
            }

            var verdict = _judge is null
                ? null
                : await _judge.JudgeAsync(objective, test, run.Output, provider, cancellationToken).ConfigureAwait(false);
            if (verdict?.ForTheReportedReason != false)
            {
                _established.Add((codeUnderTest, test with { RelativePath = relativePath }));
                return new RedGateResult(RedGateOutcome.FailedAsExpected, test,
                    $"A test of the reported scenario fails before any change ({relativePath}): {test.Why}",
                    suite, run.Output, verdict?.OtherFailingTests);
            }
            if (attempt >= MaxAttempts)
                return new RedGateResult(RedGateOutcome.FailedForAnotherReason, test,
                    $"The test ({relativePath}) fails, but not because of the problem you reported ({verdict.Why}).",
                    suite, run.Output, verdict.OtherFailingTests);

            request = request with { PreviousAttempt = test, PreviousAttemptWrongFailure = verdict.Why + "\n" + run.Output };
        }
    }
}
