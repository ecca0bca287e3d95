using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Runs the verification stages cheapest first: dependencies, code, style, integration. The
/// pipeline stops at the first checked stage that fails, with one exception. A Style failure
/// does not make the build question unanswerable, so Integration still runs after it.
///
/// Some stages have nothing declared for them in the project: no package manager to install
/// with, no build tool, no test tool. Such a stage comes back unchecked rather than passed, and
/// the pipeline carries straight on.
/// </summary>
public sealed class ScaffoldVerificationPipeline
{
    /// <summary>
    /// The order is the decision. The cheapest stages run first, so a cheap failure keeps the
    /// expensive stages from running.
    /// </summary>
    private static readonly ScaffoldVerificationStage[] InOrder =
    [
        ScaffoldVerificationStage.Dependencies,
        ScaffoldVerificationStage.Code,
        ScaffoldVerificationStage.Style,
        ScaffoldVerificationStage.Integration,
    ];

    private readonly ScaffoldBuildRepairLoop _repair;
    private readonly ILogger<ScaffoldVerificationPipeline>? _logger;

    public ScaffoldVerificationPipeline(
        ScaffoldBuildRepairLoop repair,
        ILogger<ScaffoldVerificationPipeline>? logger = null)
    {
        _repair = repair;
        _logger = logger;
    }

    /// <summary>
    /// Runs each stage's repair loop over the same workspace and files.
    /// </summary>
    /// <param name="through">The most expensive stage to run. Every stage after it is skipped.</param>
    public async Task<PipelineResult> RunAsync(
        string workspaceRoot,
        IReadOnlyList<string> changedFiles,
        int attemptsPerStage,
        CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null,
        Func<Task>? onDependenciesInstalled = null,
        ScaffoldVerificationStage through = ScaffoldVerificationStage.Integration)
    {
        var outcomes = new List<StageOutcome>();

        // Stages are filtered by enum value. This relies on the enum values ascending in the same
        // order as InOrder.
        foreach (var stage in InOrder.Where(stage => stage <= through))
        {
            // Cancellation is checked only between stages. Any cancellation inside a stage is left
            // to the repair loop.
            cancellationToken.ThrowIfCancellationRequested();

            var result = await _repair.VerifyAndRepairAsync(
                    workspaceRoot,
                    changedFiles,
                    attemptsPerStage,
                    cancellationToken,
                    onProgress,
                    onDependenciesInstalled: stage == ScaffoldVerificationStage.Dependencies
                        ? onDependenciesInstalled
                        : null,
                    stage: stage)
                .ConfigureAwait(false);

            var outcome = new StageOutcome(stage, result);
            outcomes.Add(outcome);

            // A stage with nothing to check never stops the pipeline, even when it comes first.
            // Later stages still run.
            if (!outcome.Checked)
            {
                _logger?.LogInformation("Verification stage {Stage} had nothing to check in this project.", stage);
                continue;
            }

            _logger?.LogInformation(
                "Verification stage {Stage} {Verdict} after {Attempts} repair attempt(s). checks={Checks}",
                stage, outcome.Passed ? "passed" : "FAILED", result.RepairAttempts,
                result.Verification.Checks.Count);

            if (outcome.Passed) continue;

            // Any checked failure other than Style ends the run here. Outcomes for the stages
            // after it are never recorded, so Summarize lists only the stages that actually ran.
            if (stage != ScaffoldVerificationStage.Style) break;

            // A style verdict does not make the build question unanswerable, so integration
            // still runs and measures the project.
            _logger?.LogInformation(
                "Verification stage Style failed; continuing to Integration — a style verdict does not make the build question unanswerable.");
        }

        return new PipelineResult(outcomes);
    }

    /// <summary>
    /// One stage's verdict. <paramref name="Checked"/> answers "did this stage have anything to
    /// say" separately from "was what it had to say good" — a project with no manifest is not
    /// a project with dependencies installed, so the two cannot share a flag.
    /// </summary>
    public sealed record StageOutcome(ScaffoldVerificationStage Stage, ScaffoldRepairReport Result)
    {
        /// <summary>
        /// Verified means the stage found something to check. It says nothing about whether those
        /// checks passed, which is what Passed reports.
        /// </summary>
        public bool Checked => Result.Verification.Verified;

        public bool Passed => Result.Verification.AllPassed;
    }

    /// <summary>
    /// Every stage that ran, whether it passed or not — a report that only kept the failing
    /// stage would throw away exactly the green evidence it exists to collect.
    /// </summary>
    public sealed record PipelineResult(IReadOnlyList<StageOutcome> Stages)
    {
        /// <summary>The first checked stage that failed, or <c>null</c> when no checked stage failed.</summary>
        public StageOutcome? StoppedAt =>
            Stages.FirstOrDefault(stage => stage.Checked && !stage.Passed);

        /// <summary>
        /// True when no checked stage failed and at least one stage was checked. A stage that
        /// was not checked does not count as a failure.
        /// </summary>
        public bool AllPassed => StoppedAt is null && Stages.Any(stage => stage.Checked);

        /// <summary>
        /// The checks of every checked stage and every repair any stage made, in one report.
        /// </summary>
        public ScaffoldRepairReport ToRepairReport()
        {
            // Checks from unchecked stages are left out. The report counts as verified only when
            // at least one check remains.
            var checks = Stages.Where(stage => stage.Checked).SelectMany(stage => stage.Result.Verification.Checks).ToArray();

            return new ScaffoldRepairReport(
                new ScaffoldVerificationReport(checks, checks.Length > 0),
                Stages.Sum(stage => stage.Result.RepairAttempts),
                Stages.SelectMany(stage => stage.Result.RepairedFiles)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Stages.SelectMany(stage => stage.Result.RepairImpact ?? Array.Empty<ScaffoldChangedFile>())
                    .ToArray());
        }

        public string Summarize() =>
            string.Join('\n', Stages.Select(stage => stage switch
            {
                { Checked: false } => $"{Name(stage.Stage)}: not checked — this project declares nothing for it.",
                { Passed: true } => $"{Name(stage.Stage)}: passed.",
                _ => $"{Name(stage.Stage)}: FAILED. {stage.Result.Summarize()}",
            }));

        private static string Name(ScaffoldVerificationStage stage) => stage switch
        {
            ScaffoldVerificationStage.Dependencies => "Dependencies",
            ScaffoldVerificationStage.Code => "Code",
            ScaffoldVerificationStage.Style => "Style",
            ScaffoldVerificationStage.Integration => "Integration",
            _ => stage.ToString(),
        };
    }
}
