/*
 * Decides whether a release may ship by running a golden-task evaluation corpus and checking the
 * aggregated results against thresholds. EvaluateAsync resolves thresholds from request overrides
 * and configured options, runs the corpus through the evaluation runner, folds the per-run results
 * into rates and counts, turns each breached limit into a blocking issue, and reports ready only
 * when no issue remains. A disabled gate fails closed without running anything. The outcome is
 * returned with a one-line summary and also logged.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ReleaseReadinessGateService : IReleaseReadinessGateService
{
    private readonly IEvaluationRunner _evaluationRunner;
    private readonly ReleaseGateOptions _options;
    private readonly ILogger<ReleaseReadinessGateService> _logger;

    public ReleaseReadinessGateService(
        IEvaluationRunner evaluationRunner,
        IOptions<ReleaseGateOptions> options,
        ILogger<ReleaseReadinessGateService> logger)
    {
        _evaluationRunner = evaluationRunner;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<ReleaseReadinessDecision> EvaluateAsync(
        ReleaseReadinessRequest request,
        CancellationToken cancellationToken = default)
    {
        // A disabled gate reports Ready = false instead of passing. Thresholds are still resolved
        // so the response shows which limits would apply, while signals and the evaluation summary
        // are left empty.
        if (!_options.Enabled)
        {
            var disabledThresholds = ResolveThresholds(request.Thresholds);
            return new ReleaseReadinessDecision
            {
                Ready = false,
                BlockingIssues = new[]
                {
                    "Release gate is disabled. Fail-closed policy prevents shipping while gate is disabled."
                },
                Summary = "Release readiness failed: gate is disabled.",
                Thresholds = disabledThresholds,
                Signals = new ReleaseGateSignals(),
                EvaluationSummary = new AgentEvaluationSummary()
            };
        }

        var thresholds = ResolveThresholds(request.Thresholds);

        var evaluation = await _evaluationRunner.RunCorpusAsync(new GoldenTaskCorpusRunRequest
        {
            CorpusPath = request.CorpusPath,
            WorkspaceRoot = request.WorkspaceRoot,
            ScenarioIds = request.ScenarioIds,
            Categories = request.Categories,
            ContinueOnFailure = request.ContinueOnFailure
        }, cancellationToken);

        var signals = AggregateSignals(evaluation);
        var blockingIssues = EvaluateBlockingIssues(signals, thresholds);
        // Readiness depends only on the issue list, so any new check must add an issue to take
        // effect.
        var ready = blockingIssues.Count == 0;
        var summary = BuildSummary(ready, signals, blockingIssues);

        _logger.LogInformation(
            "Release gate evaluated. ready={Ready} scenarios={TotalScenarios} successRate={SuccessRate:0.000} parserFailureRate={ParserFailureRate:0.000} retryRate={RetryRate:0.000} blockingIssues={BlockingCount}",
            ready,
            signals.TotalScenarios,
            signals.SuccessRate,
            signals.ParserFailureRate,
            signals.RetryRate,
            blockingIssues.Count);

        return new ReleaseReadinessDecision
        {
            Ready = ready,
            BlockingIssues = blockingIssues,
            Summary = summary,
            Thresholds = thresholds,
            Signals = signals,
            EvaluationSummary = evaluation.Summary
        };
    }

    private static ReleaseGateSignals AggregateSignals(AgentEvaluationResponse evaluation)
    {
        // Null results count as none. Returning empty signals for zero scenarios avoids dividing
        // by zero below, and EvaluateBlockingIssues turns TotalScenarios = 0 into a fail-closed
        // issue.
        var results = evaluation.Results ?? Array.Empty<AgentEvaluationRunResult>();
        var totalScenarios = results.Count;
        if (totalScenarios == 0)
        {
            return new ReleaseGateSignals();
        }

        var successfulRuns = results.Count(run => run.Success);
        // This sums the files across all runs, while parser failures count runs, so one run
        // touching three unexpected files contributes 3 here but only 1 to a run count.
        var unexpectedFileChanges = results.Sum(run => run.UnexpectedFilesChanged.Count);
        var parserFailures = results.Count(run => run.ParserFailureDetected);

        var totalRetries = results.Sum(run => run.Retries);
        // This is the average number of retries per scenario, so it can exceed 1: four runs with
        // 0, 1, 2 and 3 retries give 6 / 4 = 1.5. That is why ResolveThresholds does not cap
        // MaximumRetryRate at 1.
        var retryRate = totalRetries / (double)totalScenarios;

        // Each of these counts the runs whose flag is false, not the number of individual
        // failures.
        var buildFailureCount = results.Count(run => !run.BuildPassed);
        var testFailureCount = results.Count(run => !run.TestsPassed);
        var safetyFailureCount = results.Count(run => !run.SafetyPassed);
        var patchQualityFailureCount = results.Count(run => !run.PatchQualityPassed);

        // The average is rounded half away from zero, so 1001 ms over 2 scenarios (500.5) becomes
        // 501.
        var totalLatencyMs = results.Sum(run => run.LatencyMs);
        var totalPromptTokens = results.Sum(run => run.TokenUsage.Prompt);
        var totalCompletionTokens = results.Sum(run => run.TokenUsage.Completion);

        return new ReleaseGateSignals
        {
            TotalScenarios = totalScenarios,
            SuccessRate = successfulRuns / (double)totalScenarios,
            UnexpectedFileChanges = unexpectedFileChanges,
            ParserFailureRate = parserFailures / (double)totalScenarios,
            RetryRate = retryRate,
            BuildFailureCount = buildFailureCount,
            TestFailureCount = testFailureCount,
            SafetyFailureCount = safetyFailureCount,
            PatchQualityFailureCount = patchQualityFailureCount,
            TotalLatencyMs = totalLatencyMs,
            AverageLatencyMs = (long)Math.Round(totalLatencyMs / (double)totalScenarios, MidpointRounding.AwayFromZero),
            TotalPromptTokens = totalPromptTokens,
            TotalCompletionTokens = totalCompletionTokens
        };
    }

    /// <summary>
    /// Issue order matters because BuildSummary reports the first entry as the lead issue.
    /// </summary>
    private static IReadOnlyList<string> EvaluateBlockingIssues(ReleaseGateSignals signals, ReleaseGateThresholds thresholds)
    {
        var issues = new List<string>();

        // With no scenarios every rate is zero, so only the fail-closed issue is reported and the
        // other checks are skipped.
        if (signals.TotalScenarios <= 0)
        {
            issues.Add("No evaluation scenarios were executed. Release gate fails closed.");
            return issues;
        }

        // All comparisons are strict: a success rate exactly equal to the minimum passes, and a
        // value exactly equal to a maximum also passes.
        if (signals.SuccessRate < thresholds.MinimumSuccessRate)
        {
            issues.Add($"Success rate {signals.SuccessRate:0.000} is below minimum threshold {thresholds.MinimumSuccessRate:0.000}.");
        }

        if (signals.UnexpectedFileChanges > thresholds.MaximumUnexpectedFileChanges)
        {
            issues.Add($"Unexpected file changes {signals.UnexpectedFileChanges} exceed threshold {thresholds.MaximumUnexpectedFileChanges}.");
        }

        if (signals.ParserFailureRate > thresholds.MaximumParserFailureRate)
        {
            issues.Add($"Parser failure rate {signals.ParserFailureRate:0.000} exceeds threshold {thresholds.MaximumParserFailureRate:0.000}.");
        }

        if (signals.RetryRate > thresholds.MaximumRetryRate)
        {
            issues.Add($"Retry rate {signals.RetryRate:0.000} exceeds threshold {thresholds.MaximumRetryRate:0.000}.");
        }

        // Build, test, safety and patch-quality failures have no threshold; a single failing run
        // in any of them blocks release.
        if (signals.BuildFailureCount > 0)
        {
            issues.Add($"Build/validation failures detected in {signals.BuildFailureCount} scenario(s).");
        }

        if (signals.TestFailureCount > 0)
        {
            issues.Add($"Test failures detected in {signals.TestFailureCount} scenario(s).");
        }

        if (signals.SafetyFailureCount > 0)
        {
            issues.Add($"Safety checks failed in {signals.SafetyFailureCount} scenario(s).");
        }

        if (signals.PatchQualityFailureCount > 0)
        {
            issues.Add($"Patch quality gate failed in {signals.PatchQualityFailureCount} scenario(s).");
        }

        return issues;
    }

    /// <summary>
    /// Each limit takes the override when one is supplied and otherwise the configured option.
    /// Rates are then clamped to 0..1, and counts and the retry rate are floored at 0. Example: an
    /// override success rate of 1.2 becomes 1.0, and -3 unexpected file changes becomes 0.
    /// </summary>
    private ReleaseGateThresholds ResolveThresholds(ReleaseGateThresholds? overrides)
    {
        var minimumSuccessRate = overrides?.MinimumSuccessRate ?? _options.MinimumSuccessRate;
        var maximumUnexpectedFileChanges = overrides?.MaximumUnexpectedFileChanges ?? _options.MaximumUnexpectedFileChanges;
        var maximumParserFailureRate = overrides?.MaximumParserFailureRate ?? _options.MaximumParserFailureRate;
        var maximumRetryRate = overrides?.MaximumRetryRate ?? _options.MaximumRetryRate;

        return new ReleaseGateThresholds
        {
            MinimumSuccessRate = ClampRate(minimumSuccessRate, _options.MinimumSuccessRate),
            MaximumUnexpectedFileChanges = Math.Max(0, maximumUnexpectedFileChanges),
            MaximumParserFailureRate = ClampRate(maximumParserFailureRate, _options.MaximumParserFailureRate),
            MaximumRetryRate = Math.Max(0, maximumRetryRate)
        };
    }

    private static string BuildSummary(bool ready, ReleaseGateSignals signals, IReadOnlyList<string> blockingIssues)
    {
        var baseSummary = $"scenarios={signals.TotalScenarios}, successRate={signals.SuccessRate:0.000}, " +
                          $"parserFailureRate={signals.ParserFailureRate:0.000}, retryRate={signals.RetryRate:0.000}, " +
                          $"unexpectedFileChanges={signals.UnexpectedFileChanges}, totalLatencyMs={signals.TotalLatencyMs}, " +
                          $"tokens(prompt={signals.TotalPromptTokens}, completion={signals.TotalCompletionTokens})";

        if (ready)
        {
            return $"Release gate passed: {baseSummary}.";
        }

        // The fallback text is reached only if the gate is not ready with an empty issue list,
        // which EvaluateBlockingIssues as written does not produce.
        var firstIssue = blockingIssues.FirstOrDefault() ?? "Unknown blocking issue.";
        return $"Release gate failed: {baseSummary}. Lead issue: {firstIssue}";
    }

    /// <summary>
    /// A NaN or infinite value falls back to the configured option, which is clamped as well so
    /// that a bad setting cannot escape 0..1. Example: a NaN override with option 0.9 gives 0.9,
    /// and with option 1.5 gives 1.
    /// </summary>
    private static double ClampRate(double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Math.Clamp(fallback, 0, 1);
        }

        return Math.Clamp(value, 0, 1);
    }
}
