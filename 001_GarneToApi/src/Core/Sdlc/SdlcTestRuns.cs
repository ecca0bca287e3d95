using System.Diagnostics;
using GarneTo.Api.Core.Agent.TestGeneration;
namespace GarneTo.Api.Core.Sdlc;

// Server-side suite execution with frozen evidence (no client-supplied AllPassed).
public sealed record SdlcTestRunSummary(
    string Id,
    string Path,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    int Suites,
    int Passed,
    int Failed,
    int NotRun,
    bool AllPassed,
    bool BuildsVerified,
    string Branch,
    string? Commit = null)
{
    // A green recording from another checkout must not satisfy the current Quality gate.
    public bool IsCurrent(bool repository, string head) =>
        !repository || Commit is not null && Commit == head;
}

public sealed record SdlcSuiteObservation(
    string Framework,
    string WorkingDirectory,
    string Outcome,
    string Output,
    long DurationMs,
    IReadOnlyList<SdlcTestFailure>? Failures = null,
    bool StructuredReportAvailable = false);

// Runs every declared suite now and freezes the true outcome.
public sealed class SdlcTestRuns
{
    private readonly SdlcProjectService _projects;
    private readonly DeclaredTestSuiteRunner _runner;
    private readonly SdlcGit _git;

    public SdlcTestRuns(
        SdlcProjectService projects,
        DeclaredTestSuiteRunner runner,
        SdlcGit git)
    {
        _projects = projects;
        _runner = runner;
        _git = git;
    }

    public async Task<SdlcProjectView> RunAsync(
        string root,
        string slug,
        string key,
        Action<int> progress,
        CancellationToken cancellationToken)
    {
        // Consume this stage's latest readiness review before spending time on
        // tests; an approved cursor prevents it from approving a later Start.
        _projects.ReadReviewArtifacts(root, slug, key);
        SdlcProjectView view = _projects.Get(root, slug);
        // Single throws when the key matches no stage or more than one, so an unknown key fails
        // before any test runs.
        SdlcStage stage = view.Project.Stages.Single(s => s.Key == key);
        // Only a started or reopened stage may record evidence; an approved stage must be reopened
        // first.
        if (stage.Status is SdlcStageStatus.NotStarted or SdlcStageStatus.Approved)
        {
            throw new SdlcProjectException("Start or reopen this stage before running tests.");
        }
        // A configured project must produce records on its configured branch.
        SdlcGitFolder folder = await _git.InspectAsync(root, cancellationToken);
        // Captured before the suites run, so the head recorded in the summary is the commit the
        // suites started on. It stays null outside a repository.
        string? head = folder.IsRepository ? await _git.HeadAsync(root, cancellationToken) : null;
        SdlcRepository? repository = view.Project.Repository;
        // A project without a configured repository may run anywhere; a configured one needs a
        // checkout on exactly its working branch.
        if (repository is not null && (!folder.IsRepository || folder.Branch != repository.WorkingBranch))
        {
            throw new SdlcProjectException("Run stage suites on the project's working branch.");
        }

        IReadOnlyList<DeclaredTestSuite> suites = DeclaredTestSuiteDiscovery.Discover(root);
        // Suites run sequentially, each with a multi-minute timeout, under an
        // HTTP request. Cap the set so one approval cannot hold the request
        // hostage for an unbounded duration; larger workspaces belong in a
        // background job with run ids the UI polls.
        const int MaximumSuites = 20;
        if (suites.Count > MaximumSuites)
        {
            throw new SdlcProjectException(
                $"More than {MaximumSuites} suites are declared; narrow the workspace before running stage tests.");
        }
        DateTimeOffset started = DateTimeOffset.UtcNow;
        string runId = Guid.NewGuid().ToString("N");
        string reportFolder = _projects.TestReportFolder(root, slug, key, runId);
        var results = new List<TestSuiteResult>();
        var observations = new List<SdlcSuiteObservation>();
        for (int i = 0; i < suites.Count; i++)
        {
            // Cancellation is checked between suites, so a cancelled run stops before the next
            // suite and saves nothing.
            cancellationToken.ThrowIfCancellationRequested();
            Stopwatch timer = Stopwatch.StartNew();
            // Ask every framework that supports a junit-compatible format for a
            // structured report, so a failing assertion carries its message.
            DeclaredTestSuite suite = suites[i];
            // The report file is named by suite index, for example 0.json for vitest, 1.trx for
            // dotnet and 2.xml otherwise, so suites in one run never overwrite each other's
            // reports.
            string report = Path.Combine(reportFolder, i + (suite.Framework is "vitest" or "jest" ? ".json" : suite.Command == "dotnet" ? ".trx" : ".xml"));
            string reportArgument = "\"" + report + "\"";
            string reporting = suite.Framework switch
            {
                "vitest" => $" --reporter=json --outputFile={reportArgument}",
                "jest" => $" --json --outputFile={reportArgument}",
                "pytest" => $" --junitxml={reportArgument}",
                _ => suite.Command == "dotnet"
                    // Keep multi-suite results separate; sharing one trx made the
                    // reader pair every suite with the first failed report.
                    ? $" --logger \"trx;LogFileName={i}.trx\" --results-directory \"{reportFolder}\""
                    : ""
            };
            string arguments = reporting;
            // The reporter flags are appended to the declared arguments on a copy, so the
            // discovered suite itself is never changed.
            TestSuiteResult result = await _runner.RunAsync(
                suite with { Arguments = suite.Arguments + arguments },
                root,
                cancellationToken);
            results.Add(result);
            observations.Add(new SdlcSuiteObservation(
                suite.Framework,
                suite.WorkingDirectory,
                result.Outcome.ToString(),
                result.Output,
                timer.ElapsedMilliseconds,
                SdlcTestReportReader.Read(report),
                StructuredReportAvailable: arguments.Length > 0 && File.Exists(report)));
            // Per-suite progress lets the UI show live completion across the
            // 0–90% window the suite loop owns.
            progress((i + 1) * 90 / Math.Max(1, suites.Count));
        }
        // The project director endorses evidence for head. If the checkout moved
        // while suites were running (another run, an editor save, a worktree
        // promotion), freezing the recording against the new head would let it
        // satisfy a gate misleadingly; fail closed and make the user rerun.
        if (head is not null && head != await _git.HeadAsync(root, cancellationToken))
        {
            throw new SdlcProjectException(
                "The repository revision changed while suites ran. "
                + "Rerun suites on the intended commit; these results were not accepted as stage evidence.");
        }
        SdlcTestRunSummary summary = new(
            runId,
            Path: "",
            started,
            DateTimeOffset.UtcNow,
            results.Count,
            results.Count(r => r.Outcome == TestSuiteOutcome.Passed),
            results.Count(r => r.Outcome == TestSuiteOutcome.Failed),
            results.Count(r => r.Outcome is TestSuiteOutcome.DidNotCompile or TestSuiteOutcome.DidNotRun),
            results.Count > 0 && results.All(r => r.Outcome == TestSuiteOutcome.Passed),
            results.Count > 0
                && results.All(r => !string.IsNullOrWhiteSpace(r.Suite.CompileArguments) && r.Outcome is TestSuiteOutcome.Passed or TestSuiteOutcome.Failed),
            folder.Branch,
            head);
        // Observations are saved with the summary in the same order as the suites were run.
        return _projects.SaveTestRun(root, slug, key, summary, observations);
    }
}
