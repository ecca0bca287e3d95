using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.TestGeneration;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// The outcome of proving a fix.
/// </summary>
public sealed record FixProofResult(
    FixProofOutcome Outcome,
    string Explanation,
    IReadOnlyList<TestFailure> Failures);

/// <summary>
/// Proves a fix in a scratch copy of the project before showing it.
///
/// The copy is borrowed from the build-reuse cache, so the real workspace is
/// never touched. The change is written into the copy and the failing test runs
/// there, together with the existing tests that passed before the change.
/// </summary>
public sealed class FixProof : IDisposable
{
    private const int MaxFailureOutputCharacters = 3_000;

    /// <summary>
    /// Paths the current proof overwrote in the shared copy, using forward slashes and compared
    /// without case. They are restored before the copy is reused or given back.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _written = new(System.StringComparer.OrdinalIgnoreCase);

    private DeclaredTestSuiteRunner suiteRunner;
    private WorkspaceScratchCopy? _copy;
    private string? _copyOf;
    private bool _retained;

    public FixProof(DeclaredTestSuiteRunner suiteRunner)
    {
        this.suiteRunner = suiteRunner;
    }

    /// <summary>
    /// A proof stated as evidence (the init members below), for <see cref="FixProofVerifier"/>; it
    /// can still prove with processes run on this machine.
    /// </summary>
    public FixProof() : this(new DeclaredTestSuiteRunner())
    {
    }

    /// <summary>The test that tells the fixed behaviour apart (its path).</summary>
    public string? DistinguishingCheck { get; init; }

    /// <summary>What shows the change is the cause ("originalRefuted": the test fails on the original code).</summary>
    public string? CausalityEvidence { get; init; }

    /// <summary>The check run a second time ("repeated").</summary>
    public string? RepeatedCheck { get; init; }

    /// <summary>What shows the rest of the behaviour is kept ("repeatPassed": the repeat agreed).</summary>
    public string? BehaviourPreservationEvidence { get; init; }

    /// <summary>
    /// The copy is borrowed from the recovery cache and every later proof of this
    /// turn writes into it - so the files written over the top are put back when
    /// the turn ends. Without that the next proof would find them present, which
    /// would prove the wrong project.
    /// </summary>
    public void Dispose()
    {
        // A retained copy stays with the cache, so only the overwritten files are put back. If
        // restoring fails, the copy is disposed so a half-restored tree is never reused.
        if (_retained)
        {
            try
            {
                foreach (var path in _written)
                    _copy?.Restore(path);
            }
            catch (IOException) { _copy?.Dispose(); }
            catch (UnauthorizedAccessException) { _copy?.Dispose(); }
        }
        else
        {
            _copy?.Dispose();
        }

        _copy = null;
        _copyOf = null;
        _written.Clear();
    }

    /// <summary>
    /// Runs the failing test against a copy of the project with the change applied,
    /// and with it the existing tests that passed before the change, so a fix that
    /// breaks one of them is not reported as proven.
    /// </summary>
    /// <param name="changes">The files to change, relative to the workspace root.</param>
    public async Task<FixProofResult> ProveAsync(
        string workspaceRoot,
        IReadOnlyList<(string Path, string Content)> changes,
        RedGateResult falsifying,
        CancellationToken cancellationToken,
        Action<AgentSystemStep>? progress = null)
    {
        using var phase = Usage.RunPhaseTiming.Measure(Usage.RunPhase.Proof);
        // A fix can only be proven against a known failing test and the suite that runs it.
        // Without them the result is CouldNotProve, and the change is never tried.
        if (falsifying is not { Test: { } test, Suite: { } suite })
            return new FixProofResult(FixProofOutcome.CouldNotProve,
                "There is no failing test to prove the fix with.", Array.Empty<TestFailure>());

        // Snapshot what else passes today, so a fix that breaks it shows as a
        // failure rather than passing because it never ran.
        var existing = changes
            .Select(change => change.Path.Replace('\\', '/'))
            .Where(path => !string.Equals(path, test.RelativePath, StringComparison.OrdinalIgnoreCase))
            .Select(path => TestFirstGate.TestOf(workspaceRoot, path, suite.Language))
            .OfType<string>()
            .Where(path => !string.Equals(path, test.RelativePath, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Existing tests are run in the real workspace before anything is written. Only the ones
        // that pass today are rerun in the copy, so a test that was already failing cannot be
        // blamed on the fix.
        var passingToday = new List<string>();
        var failingToday = new List<string>();
        foreach (var file in existing)
        {
            var beforeStep = Started(progress, "existingTestsBefore", file);
            var result = await suiteRunner.RunAsync(suite, workspaceRoot, cancellationToken, file).ConfigureAwait(false);
            Finished(progress, beforeStep, result.Outcome);
            (result.Outcome == TestSuiteOutcome.Passed ? passingToday : failingToday).Add(file);
        }

        WorkspaceScratchCopy copy;
        try { copy = CopyOf(workspaceRoot, progress); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new FixProofResult(FixProofOutcome.CouldNotProve,
                "I could not make a copy of the project to try the fix in: " + exception.Message,
                Array.Empty<TestFailure>());
        }

        foreach (var (path, content) in changes)
        {
            var target = Path.GetFullPath(Path.Combine(copy.Root, path.Replace('/', Path.DirectorySeparatorChar)));
            // The combined path is resolved first, so a change path containing ".." that leaves
            // the copy's root is refused before anything is written. Files written by earlier
            // entries of the same change stay recorded in _written.
            if (!target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(copy.Root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return new FixProofResult(FixProofOutcome.CouldNotProve,
                    "The change names a file outside the project: " + path, Array.Empty<TestFailure>());

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllTextAsync(target, content, cancellationToken).ConfigureAwait(false);
            // Recorded after the write, and with forward slashes, so Restore later sees the same
            // key whichever separator the change used.
            _written.Add(path.Replace('\\', '/'));
        }

        // The test may be new or changed since the copy was made, so it is
        // brought across whenever the copy's version differs from the project's.
        var copiedTest = Path.Combine(copy.Root, test.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        var projectTest = Path.Combine(workspaceRoot, test.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        // If the project has no file at the test path, nothing is copied and the copy's version,
        // if any, is run as it stands.
        if (File.Exists(projectTest) &&
            (!File.Exists(copiedTest) ||
             !File.ReadAllBytes(copiedTest).AsSpan().SequenceEqual(File.ReadAllBytes(projectTest))))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copiedTest)!);
            File.Copy(projectTest, copiedTest, overwrite: true);
            _written.Add(test.RelativePath.Replace('\\', '/'));
        }

        var failures = new List<TestFailure>();
        var before = Started(progress, "runInCopy", test.RelativePath);
        var run = await suiteRunner.RunAsync(suite, copy.Root, cancellationToken, test.RelativePath).ConfigureAwait(false);
        Finished(progress, before, run.Outcome);
        // Passed adds nothing. DidNotRun makes the proof impossible rather than failed, while
        // Failed and DidNotCompile count as the fix not holding.
        switch (run.Outcome)
        {
            case TestSuiteOutcome.DidNotRun:
                return new FixProofResult(FixProofOutcome.CouldNotProve,
                    $"The test that shows the problem ({test.RelativePath}) did not run in the copy: {Tail(run.Output)}",
                    Array.Empty<TestFailure>());
            case TestSuiteOutcome.Failed or TestSuiteOutcome.DidNotCompile:
                failures.Add(Failure(test.RelativePath, run.Output));
                break;
        }

        foreach (var file in passingToday)
        {
            var after = Started(progress, "existingTestsInCopy", file);
            var suiteResult = await suiteRunner.RunAsync(suite, copy.Root, cancellationToken, file).ConfigureAwait(false);
            Finished(progress, after, suiteResult.Outcome);
            // An existing test that passed today but did not run in the copy gives no evidence
            // either way, so the whole proof stops as CouldNotProve rather than counting it as a
            // failure.
            if (suiteResult.Outcome == TestSuiteOutcome.DidNotRun)
                return new FixProofResult(FixProofOutcome.CouldNotProve,
                    "The existing tests in " + file + " passed before the change but did not run in the copy: " + Tail(suiteResult.Output),
                    Array.Empty<TestFailure>());

            if (suiteResult.Outcome != TestSuiteOutcome.Passed)
                failures.Add(Failure(file, suiteResult.Output));
        }

        if (failures.Count > 0)
        {
            var names = string.Join(", ", failures.Select(failure => failure.TestName));
            return new FixProofResult(FixProofOutcome.Failed,
                $"I tried the fix in a copy of the project first, and it did not hold: {names} failed with it.",
                failures);
        }

        var alsoPassed = passingToday.Count == 0
            ? string.Empty
            : $", and the existing tests in {string.Join(", ", passingToday)} still pass";
        var alreadyFailing = failingToday.Count == 0
            ? string.Empty
            : $" ({string.Join(", ", failingToday)} already failed before the change, so it could not confirm it)";

        return new FixProofResult(FixProofOutcome.Proven,
            $"I tried the fix in a copy of the project first: {test.RelativePath} now passes{alsoPassed}{alreadyFailing}.",
            Array.Empty<TestFailure>());
    }

    /// <summary>
    /// Reuses one copy for every proof of the turn, so a second proof does not
    /// make a second full copy. Kept per workspace so a different project gets
    /// its own.
    /// </summary>
    private WorkspaceScratchCopy CopyOf(string workspaceRoot, Action<AgentSystemStep>? progress)
    {
        // Reuse depends on the workspace root matching without regard to case. A different root
        // throws the current copy away.
        if (_copy is not null && string.Equals(_copyOf, workspaceRoot, StringComparison.OrdinalIgnoreCase))
        {
            // Put back what the previous proof wrote over, then bring the copy
            // up to date with the workspace.
            try
            {
                foreach (var path in _written)
                    _copy.Restore(path);
                _written.Clear();
                _copy.Refresh();
                return _copy;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A copy that cannot be reset is dropped, and the call repeats with _copy now
                // null, which takes the borrow path. This means it recurses at most once.
                Dispose();
                return CopyOf(workspaceRoot, progress);
            }
        }

        Dispose();
        var step = Started(progress, "copyProject", subject: null);
        var lease = Recovery.TaskBuildReuseCache.BorrowScratch(
            workspaceRoot,
            Recovery.ScratchPurpose.Fix);
        _copy = lease.Copy;
        // Whether the lease is retained decides what Dispose does later: restore the written
        // files, or dispose the whole copy.
        _retained = lease.Retained;
        _copyOf = workspaceRoot;
        progress?.Invoke(step with { Outcome = "done" });
        return _copy;
    }

    private static AgentSystemStep Started(Action<AgentSystemStep>? progress, string kind, string? subject)
    {
        var step = new AgentSystemStep { Id = $"{kind}:{Guid.NewGuid():N}", Kind = kind, Outcome = "running", Subject = subject };
        progress?.Invoke(step);
        return step;
    }

    /// <summary>
    /// DidNotRun and DidNotCompile both report as "failed", and the Detail field is what tells them
    /// apart from a plain test failure.
    /// </summary>
    private static void Finished(Action<AgentSystemStep>? progress, AgentSystemStep step, TestSuiteOutcome outcome)
        => progress?.Invoke(step with
        {
            Outcome = outcome == TestSuiteOutcome.Passed ? "passed" : "failed",
            Detail = outcome is TestSuiteOutcome.DidNotCompile or TestSuiteOutcome.DidNotRun ? outcome.ToString() : null,
        });

    private static TestFailure Failure(string testPath, string output) =>
        new() { TestName = testPath, File = testPath, Message = Tail(output) };

    private static string Tail(string output)
    {
        var trimmed = output.Trim();
        // Keeps the last 3,000 characters. Test output usually ends with the failure summary, so
        // the tail holds the useful part. For example, 5,000 characters of trimmed output are
        // reduced to characters 2,000 through 4,999.
        return trimmed.Length <= MaxFailureOutputCharacters ? trimmed : trimmed[^MaxFailureOutputCharacters..];
    }

}

public sealed record FixProofVerdict(string Kind, string Why)
{
    public const string TestWrong = "testWrong";

    public const string NoEffect = "noEffect";

    public const string Partial = "partial";

    /// <summary>Fixes the test but breaks something else.</summary>
    public const string BrokeOther = "brokeOther";

    public const string DoesNotCompile = "doesNotCompile";

    public const string Unclear = "unclear";
}
