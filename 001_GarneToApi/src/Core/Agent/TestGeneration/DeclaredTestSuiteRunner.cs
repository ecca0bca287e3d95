using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Runs a suite's tests and reports what they said: whether they passed,
/// failed, or never produced a result at all.
/// </summary>
/// <remarks>
/// <para>
/// Every command goes through <see cref="IBuildCommandRunner"/>,
/// the same one that runs the workspace build. That is deliberate: that runner
/// is where a missing executable, a family of failures no command change can
/// cure, and a hung process are each recognised and reported as what they are.
/// Starting processes again here would leave those behaviours behind.
/// </para>
/// <para>
/// One property matters more than the rest: <b>"a test failed" and "the tests
/// never ran" must never look the same.</b> A suite that does not compile
/// reports a failure at every single test. A runner that read either of those
/// as "the suite failed" would send the generator off to fix test code that is
/// not the problem.
/// </para>
/// </remarks>
public sealed class DeclaredTestSuiteRunner
{
    /// <summary>The longest any single project's tests are allowed to run for.</summary>
    /// <remarks>
    /// Larger than the build budget, because running tests is not compiling:
    /// a suite can legitimately take a few minutes, and declining to verify
    /// because the suite was slow would reject plans that were actually fine.
    /// Still finite, so a test run that never ends cannot wedge a turn.
    /// </remarks>
    private static readonly TimeSpan SuiteBudget = TimeSpan.FromMinutes(10);

    private readonly IBuildCommandRunner _commandRunner;

    public DeclaredTestSuiteRunner(IBuildCommandRunner commandRunner)
    {
        _commandRunner = commandRunner;
    }

    /// <summary>Runs commands as processes on this machine.</summary>
    public DeclaredTestSuiteRunner() : this(new ProcessBuildCommandRunner())
    {
    }

    /// <summary>The same suite: both declared and of one signature.</summary>
    internal static bool AreEquivalent(DeclaredTestSuite? first, DeclaredTestSuite? second) =>
        first is not null && second is not null && first.Signature == second.Signature;

    /// <summary>
    /// Whether a workspace-relative path lies under the suite's home (an empty home is the whole
    /// workspace); a path that climbs out with ".." or is rooted never does.
    /// </summary>
    internal static bool WithinContainment(string? relativePath, string? home)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Contains("..")) return false;
        var prefix = (home ?? string.Empty).Replace('\\', '/').Trim('/');
        return prefix is "" or "." || string.Join('/', parts).StartsWith(prefix + "/", StringComparison.Ordinal);
    }

    /// <summary>Whether the code names <paramref name="identifier"/> as a whole word.</summary>
    internal static bool References(string code, string identifier) =>
        System.Text.RegularExpressions.Regex.IsMatch(code, $@"(?<![\w$]){System.Text.RegularExpressions.Regex.Escape(identifier)}(?![\w$])");

    /// <summary>
    /// Runs one test of <paramref name="suite"/> against prepared workspace content: a scratch copy
    /// of the workspace's root gets the prepared files written over it, the suite's compile stage
    /// (when it declares one) must succeed, and then only <paramref name="testPath"/> runs. The exit
    /// code is 0 when the test passed, 1 when it failed and -1 when it gave no verdict.
    /// </summary>
    internal TargetedTestRun RunTargetedRequiredCompile(Verification.ProbeWorkspaceSnapshot workspace, DeclaredTestSuite suite, string testPath)
    {
        using var copy = Verification.WorkspaceScratchCopy.Create(workspace.Root);
        foreach (var (path, content) in workspace.Files)
        {
            if (!Verification.PromotionSnapshot.SafeTarget(copy.Root, path, out var target))
                throw new IOException("Prepared content names a file outside the workspace: " + path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, content);
        }
        var run = RunAsync(suite, copy.Root, CancellationToken.None, testPath).GetAwaiter().GetResult();
        return new TargetedTestRun(run.Outcome, run.Outcome switch { TestSuiteOutcome.Passed => 0, TestSuiteOutcome.Failed => 1, _ => -1 }, run.Output);
    }

    /// <summary>
    /// Runs <paramref name="suite"/> and reports what happened.
    /// </summary>
    /// <param name="suite">The tests to run.</param>
    /// <param name="workspaceRoot">
    /// The directory the suite's <see cref="DeclaredTestSuite.WorkingDirectory"/>
    /// is relative to: the project root, not an app inside it.
    /// </param>
    public async Task<TestSuiteResult> RunAsync(
        DeclaredTestSuite suite,
        string workspaceRoot,
        CancellationToken cancellationToken = default,
        string? focusTestPath = null)
    {
        // Compile the project's tests before running them - unless the
        // framework considered that stage redundant.
        if (!string.IsNullOrWhiteSpace(suite.CompileArguments))
        {
            // The final flag here is true while the test run below passes false, so the compile
            // and the run are not configured alike.
            var compile = new BuildCheck(
                $"{suite.Framework} build ({(string.IsNullOrEmpty(suite.WorkingDirectory) ? "project root" : suite.WorkingDirectory)})",
                suite.Command, suite.CompileArguments, suite.WorkingDirectory, InstallsDependencies: false,
                BlocksDependents: false, ScaffoldCheckComponent.Project, SuiteBudget,
                DependenciesAlreadyPresent: false, Environment: suite.Environment, Phase: RunPhase.Build, CacheableBuild: true);

            // The same reuse as the workspace build (see TaskBuildReuseCache's
            // comment for why this is safe) - and here it matters more, because
            // identical project-scoped compiles are what repeated repair
            // attempts run over and over.
            var compileOutcome = await TaskBuildReuseCache.ExecuteAsync(
                compile, workspaceRoot,
                () => _commandRunner.RunAsync(compile, workspaceRoot, cancellationToken),
                cancellationToken, true).ConfigureAwait(false);

            // A timeout counts as not run even when an exit code exists, since a killed compile
            // says nothing about whether the tests build.
            if (!compileOutcome.Executed || compileOutcome.TimedOut)
            {
                // The compile never ran, so there is no verdict on the code.
                return new TestSuiteResult(
                    TestSuiteOutcome.DidNotRun,
                    compileOutcome.SkipReason ?? Tail(Combine(compileOutcome)),
                    suite);
            }

            // Kept apart from Failed: a suite that does not compile reports every test as failing,
            // and reading that as test failures would send repairs to the wrong code.
            if (compileOutcome.ExitCode != 0)
            {
                return new TestSuiteResult(TestSuiteOutcome.DidNotCompile, Tail(Combine(compileOutcome)), suite);
            }
        }

        // When a specific test is focused, run ONLY that test.
        var runArgs = string.IsNullOrWhiteSpace(focusTestPath)
            ? suite.Arguments
            : FocusArguments(suite, focusTestPath);
        // The test run is not routed through TaskBuildReuseCache, so every call really executes
        // the tests; only the compile stage is reused.
        var run = new BuildCheck(
            $"{suite.Framework} ({(string.IsNullOrEmpty(suite.WorkingDirectory) ? "project root" : suite.WorkingDirectory)})",
            suite.Command, runArgs, suite.WorkingDirectory, InstallsDependencies: false,
            BlocksDependents: false, ScaffoldCheckComponent.Project, SuiteBudget,
            DependenciesAlreadyPresent: false, Environment: suite.Environment, Phase: RunPhase.Tests, CacheableBuild: false);

        // A timeout is checked only after Executed, so a process that never started reports its
        // skip reason rather than a timeout message.
        var outcome = await _commandRunner.RunAsync(run, workspaceRoot, cancellationToken).ConfigureAwait(false);

        if (!outcome.Executed)
        {
            return new TestSuiteResult(TestSuiteOutcome.DidNotRun, outcome.SkipReason ?? "The test suite could not be started on this machine.", suite);
        }

        // Timing out is DidNotRun, not Failed: a stopped suite produced no verdict, and its
        // partial output is kept only for diagnosis.
        if (outcome.TimedOut)
        {
            return new TestSuiteResult(
                TestSuiteOutcome.DidNotRun,
                Tail($"The suite was still running after {SuiteBudget.TotalMinutes:0} minutes and was stopped, " +
                    $"so it reported no verdict.\n\n{Combine(outcome)}"),
                suite);
        }

        // Once the suite ran to completion, the exit code alone decides the verdict; any non-zero
        // code is Failed.
        return new TestSuiteResult(
            outcome.ExitCode == 0 ? TestSuiteOutcome.Passed : TestSuiteOutcome.Failed,
            Tail(Combine(outcome)),
            suite);
    }

    /// <summary>
    /// The run arguments that execute ONLY <paramref name="testPath"/> inside
    /// <paramref name="suite"/>, without touching the suite's own arguments.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the whole point of a focused gate: the full suite can run
    /// minutes, and a verdict that slow is useless to the fix loop. Narrowing
    /// to the one file gives a verdict in seconds.
    /// </para>
    /// <para>
    /// How the file is named is per runner, because there is no universal
    /// way to say "just this file":
    /// </para>
    /// <list type="bullet">
    /// <item><description>
    /// <b>dotnet:</b>
    /// <c>--filter &quot;FullyQualifiedName~ClassName&quot;</c>, the class
    /// being the file's name.
    /// </description></item>
    /// <item><description>
    /// <b>A reproduction script:</b> the path, relative to
    /// <c>suite.WorkingDirectory</c>, after any arguments the framework added.
    /// </description></item>
    /// <item><description>
    /// <b>npm:</b> the path after <c> -- </c>, so it reaches the test runner.
    /// </description></item>
    /// <item><description>
    /// <b>Python:</b> the path appended.
    /// </description></item>
    /// <item><description>
    /// Anything else runs with the suite's own arguments.
    /// </description></item>
    /// </list>
    /// </remarks>
    internal static string FocusArguments(DeclaredTestSuite suite, string testPath)
    {
        // Backslashes become slashes first so the working-directory prefix match and file-name
        // extraction behave the same for Windows-style paths.
        var normalized = testPath.Replace('\\', '/');

        if (string.Equals(suite.Command, "dotnet", System.StringComparison.OrdinalIgnoreCase))
        {
            // dotnet filters by name rather than by path, so only the file name without extension
            // is used, e.g. "tests/Foo/BarTests.cs" becomes "FullyQualifiedName~BarTests". The
            // match is a substring match, so classes whose names contain it also run.
            var className = System.IO.Path.GetFileNameWithoutExtension(normalized);
            return suite.Arguments + " --filter \"FullyQualifiedName~" + className + "\"";
        }

        // Relative to the directory the suite runs from, which is how every
        // positional path argument below is interpreted.
        var relative = string.IsNullOrEmpty(suite.WorkingDirectory)
                       || !normalized.StartsWith(suite.WorkingDirectory.TrimEnd('/') + "/", System.StringComparison.OrdinalIgnoreCase)
            ? normalized
            : normalized[(suite.WorkingDirectory.TrimEnd('/').Length + 1)..];

        // This test matches the framework name case-sensitively and comes before the npm and
        // Python checks, so a reproduction script wins even if its command is npm or its language
        // is Python.
        if (string.Equals(suite.Framework, "reproduction script", System.StringComparison.Ordinal))
        {
            // The last argument is the script - unless the framework added
            // some, in which case those must come first or the script gets
            // consumed as their value.
            return string.IsNullOrWhiteSpace(suite.Arguments)
                ? relative
                : suite.Arguments + " " + relative;
        }

        if (string.Equals(suite.Command, "npm", System.StringComparison.OrdinalIgnoreCase))
        {
            // npm forwards arguments only after a single " -- "; adding a second one when the
            // suite already declares one would pass a literal "--" on to the test runner.
            return suite.Arguments.Contains(" -- ", System.StringComparison.Ordinal)
                ? suite.Arguments + " " + relative
                : suite.Arguments + " -- " + relative;
        }

        // The suite arguments come first, so an empty Arguments leaves a leading space before the
        // path.
        if (string.Equals(suite.Language, "python", System.StringComparison.OrdinalIgnoreCase))
        {
            return suite.Arguments + " " + relative;
        }

        // Other runners have no focused form here: they run the suite as declared.
        return suite.Arguments;
    }

    /// <summary>
    /// When both streams have content they are joined stdout first, so Tail keeps the end of
    /// stderr, where errors usually appear.
    /// </summary>
    private static string Combine(BuildCommandOutcome outcome)
    {
        // Prefer whichever stream actually says what happened.
        if (string.IsNullOrWhiteSpace(outcome.Stderr))
        {
            return outcome.Stdout ?? string.Empty;
        }

        return string.IsNullOrWhiteSpace(outcome.Stdout)
            ? outcome.Stderr
            : outcome.Stdout + "\n" + outcome.Stderr;
    }

    /// <summary>
    /// The output is cut from the front, keeping the last 16,000 characters, because final lines
    /// usually hold the summary and the first error.
    /// </summary>
    private const int MaxOutputChars = 16_000;

    private static string Tail(string? text)
        => string.IsNullOrEmpty(text) || text.Length <= MaxOutputChars
            ? text ?? string.Empty
            : "[earlier output omitted]\n" + text[^MaxOutputChars..];
}

/// <summary>One targeted test run: its outcome, exit code (0 passed, 1 failed, -1 no verdict) and output.</summary>
public sealed record TargetedTestRun(TestSuiteOutcome Outcome, int ExitCode, string Text);
