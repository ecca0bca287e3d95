using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Establishes baseline red by <em>running a script</em> when no test can be written — a slice in a language
/// the harness has no discoverer for, or the question whether the user can use a feature that has no tests.
///
/// <para>The script is written by the model, placed in a scratch folder <em>inside the project</em> — because
/// that is the only way it can import or call the project's own modules, whatever the language — and run with
/// the project's configured interpreter. Exit code zero means the behaviour is correct; anything else means the
/// problem happens, and its output shows it.</para>
///
/// <para>The scratch folder is left behind on purpose: the proof is meant to be verifiable.</para>
/// </summary>
public sealed class ReproductionScriptGate
{
    /// <summary>The framework this kind of proof is recorded under.</summary>
    public const string Framework = "reproduction script";

    /// <summary>Where the script is written, relative to the project root.</summary>
    private const string ScratchArea = ".garneto/harness";

    /// <summary>Two attempts at the script; a reply that reproduces nothing is a refusal, not a loop.</summary>
    private const int MaxAttempts = 2;

    /// <summary>An interpreter is a bare program name: letters, digits, dots, underscores and hyphens only.</summary>
    private static readonly Regex PlainProgramName = new("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    private readonly IReproductionScriptAuthor _author;
    private readonly DeclaredTestSuiteRunner _runner;
    private readonly IRedFailureJudge? _judge;
    private readonly ILogger<ReproductionScriptGate>? _logger;

    /// <summary>
    /// Wires one turn's dependencies together. <paramref name="logger"/> is optional; in production it is the
    /// gate's own logger interface.
    /// </summary>
    /// <param name="author">Writes the script.</param>
    /// <param name="runner">Runs the script with the project's interpreter.</param>
    /// <param name="judge">Checks the output is the reported problem; absent means the exit code is judged alone.</param>
    public ReproductionScriptGate(
        IReproductionScriptAuthor author,
        DeclaredTestSuiteRunner runner,
        IRedFailureJudge? judge = null,
        ILogger<ReproductionScriptGate>? logger = null)
    {
        _author = author;
        _runner = runner;
        _judge = judge;
        _logger = logger;
    }

    /// <summary>
    /// Writes and runs a script until it reproduces the reported problem, does something else, or cannot be shown.
    /// </summary>
    /// <param name="objective">What the user experiences now that should not happen.</param>
    /// <param name="workspaceRoot">The project root — the script runs from here and lives under it.</param>
    /// <param name="provider">Drives the model.</param>
    /// <param name="evidence">What the investigation established about the current behaviour.</param>
    /// <param name="codeUnderTest">The code the script should exercise.</param>
    /// <param name="mayRun">
    /// Lets the host check that running the script is allowed — its location and the interpreter — and shows that
    /// check to a person in restricted mode. Absent means the gate may run it. When it says no, the gate writes
    /// nothing and reports that the problem was not shown.
    /// </param>
    /// <param name="cancellationToken">Cancels the model call and the process.</param>
    /// <param name="near">The slice's own files — where its script belongs, whatever the harness's folder name.</param>
    /// <returns>What the gate established, and what the report says is under test.</returns>
    public async Task<RedGateResult> EstablishAsync(
        string objective,
        string workspaceRoot,
        ILLMProvider provider,
        IReadOnlyList<string>? evidence = null,
        string? codeUnderTest = null,
        Func<ReproductionScript, CancellationToken, Task<bool>>? mayRun = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<string>? near = null)
    {
        using IDisposable phase = RunPhaseTiming.Measure(RunPhase.Proof);

        // The file list is capped at 400 entries and biased toward the slice's own files, so the
        // model can name real paths to ask for without the whole tree filling the prompt.
        var request = new ReproductionScriptRequest(
            objective,
            evidence ?? Array.Empty<string>(),
            codeUnderTest,
            WorkspaceRoot: workspaceRoot,
            ProjectFiles: ProjectFileRequests.List(workspaceRoot, 400, near));

        // One folder for the turn, shared across retries, so a second attempt sits next to the first.
        string folder = $"{ScratchArea}/{Guid.NewGuid():N}";

        // No upper bound in the loop header: each pass either returns or, below MaxAttempts,
        // rebuilds the request with the failed attempt and goes round once more.
        for (int attempt = 1; ; attempt++)
        {
            ReproductionScript? script = await _author.WriteAsync(request, provider, cancellationToken).ConfigureAwait(false);
            if (script is null || string.IsNullOrWhiteSpace(script.Content) || string.IsNullOrWhiteSpace(script.FileName))
            {
                return new RedGateResult(
                    RedGateOutcome.Declined,
                    null,
                    "I could not write a script that reproduces the problem, so I could not show it happening before the fix.");
            }

            // Only the file's own name goes under the folder — never any directory the model supplied — and the
            // interpreter is a program name, never a command line.
            string fileName = Path.GetFileName(script.FileName.Replace('\\', '/'));
            // Path.GetFileName keeps only the last segment, so "../x.py" or "a\\b.py" becomes a
            // plain name; a name that was all directory becomes empty and is refused here.
            if (string.IsNullOrWhiteSpace(fileName) || !PlainProgramName.IsMatch(script.Interpreter ?? string.Empty))
            {
                _logger?.LogWarning(
                    "Reproduction script refused. file={File} interpreter={Interpreter}",
                    script.FileName, script.Interpreter);
                return new RedGateResult(
                    RedGateOutcome.Refused,
                    null,
                    $"The reproduction script I wrote could not be run safely (it named \"{script.Interpreter}\" as the program to run it).");
            }

            string relativePath = $"{folder}/{fileName}";
            var test = new ScenarioTest(relativePath, script.Content, script.Why);
            var suite = new DeclaredTestSuite(
                Framework,
                "script",
                script.Interpreter,
                string.Empty,
                string.Empty,
                string.Empty);

            // The host is asked before anything touches disk, so a denial leaves no file behind;
            // the test is still returned so the report can name the path that would have been
            // used.
            if (mayRun is not null && !await mayRun(script, cancellationToken).ConfigureAwait(false))
            {
                return new RedGateResult(
                    RedGateOutcome.WriteDenied,
                    test,
                    $"Running the reproduction script ({relativePath}) was not allowed, so the problem was not shown to happen.");
            }

            // The relative path uses forward slashes throughout and is converted only here, so the
            // path shown to the user is the same on every platform.
            string absolute = Path.Combine(workspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // Creates the per-turn folder on the first attempt; on a retry it already exists and
            // this does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            // A retry whose file name matches the first attempt overwrites it, since both share
            // one folder.
            await File.WriteAllTextAsync(absolute, script.Content, cancellationToken).ConfigureAwait(false);

            // The script's relative path is passed as the single target, so the runner executes
            // this file rather than a whole suite.
            TestSuiteResult run = await _runner
                .RunAsync(suite, workspaceRoot, cancellationToken, relativePath)
                .ConfigureAwait(false);

            switch (run.Outcome)
            {
                case TestSuiteOutcome.Passed:
                    return new RedGateResult(
                        RedGateOutcome.PassedUnexpectedly,
                        test,
                        $"The script I wrote to reproduce this ({relativePath}) found the behaviour already correct, so it does not show what you reported.");

                case TestSuiteOutcome.DidNotRun:
                    // The interpreter, or the code the script needs, is not available here. Judging from a run
                    // that never started would prove nothing either way, so the gate stops.
                    return new RedGateResult(
                        RedGateOutcome.CouldNotRun,
                        test,
                        $"The reproduction script ({relativePath}) did not run here: {run.Output.Trim()}",
                        suite);
            }

            // A judge that returns null is handled the same as having no judge: the failure stands
            // as proof.
            RedFailureVerdict? verdict = _judge is null
                ? null
                : await _judge.JudgeAsync(objective, test, run.Output, provider, cancellationToken).ConfigureAwait(false);

            // "!= false" treats both true and a missing verdict as the reported problem; only an
            // explicit false falls through to a retry.
            if (verdict?.ForTheReportedReason != false)
            {
                // A failing script is this gate's baseline — but only a judged "no" counts as failing somewhere
                // else. Without a judge a failure is taken at its word, exactly as the suite judge is.
                return new RedGateResult(
                    RedGateOutcome.FailedAsExpected,
                    test,
                    $"I could not write a test for this, so I wrote a script that runs your code and shows the problem ({relativePath}): {script.Why}",
                    suite,
                    run.Output);
            }

            // Reaching this line means a verdict exists and said false, so verdict.Why below
            // cannot be null.
            if (attempt >= MaxAttempts)
            {
                return new RedGateResult(
                    RedGateOutcome.FailedForAnotherReason,
                    test,
                    $"The reproduction script ({relativePath}) failed, but not because of the problem you reported ({verdict.Why}).",
                    suite,
                    run.Output);
            }

            // The judge's reason is placed before the raw output so the model reads why the run
            // did not count before reading the output itself.
            request = request with { PreviousAttempt = script, PreviousAttemptOutput = verdict.Why + "\n" + run.Output };
        }
    }
}
