/*
 * Builds one comparative report from up to three sources: benchmark results (given, or produced by
 * running the request), pilot runs and failure replay bundles, plus a scenario-to-category map
 * read from the corpus. Benchmark results are compared per agent against a baseline agent, and per
 * category for the other agents. All three sources are flattened into the private Workflow record
 * so that failure types, cost sinks and friction can be ranked the same way whatever their origin.
 * Rate feeds every success, failure and pass rate; it gives 0 for no items and rounds to four
 * decimals. The report gets one-line human summaries and the requested JSON or CSV exports.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Compares the agents of one benchmark run (the given result, else a run of the given request)
/// against a baseline agent (the preferred one when it ran, else the first), per agent and per
/// corpus category, and ranks failure types, cost sinks and friction across the benchmark, pilot
/// runs and failure replay bundles.
/// </summary>
public sealed class ComparativeAnalysisService(
    IBenchmarkRunner benchmarkRunner,
    IGoldenTaskCorpusLoader corpusLoader,
    IPilotModeService pilot,
    IFailureReplayService replay,
    ILogger<ComparativeAnalysisService> logger) : IComparativeAnalysisService
{
    /// <summary>
    /// Caps the strongest and weakest category lists, the cost sinks and the friction list;
    /// TopFailureTypes caps the failure type list.
    /// </summary>
    private const int TopCount = 3;
    private const int TopFailureTypes = 5;

    public async Task<ComparativeAnalysisResponse> AnalyzeAsync(ComparativeAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        // A supplied BenchmarkResult wins, and the runner is called only without one; with
        // neither, results is empty and the report covers only pilot and replay data.
        var benchmark = request.BenchmarkResult
            ?? (request.BenchmarkRequest is { } run ? await benchmarkRunner.RunAsync(run, cancellationToken).ConfigureAwait(false) : null);
        var results = benchmark?.Results ?? [];
        var categories = await CategoriesAsync(request.CorpusPath ?? request.BenchmarkRequest?.CorpusPath, cancellationToken).ConfigureAwait(false);
        // Pilot runs count only when they are requested and the pilot service is enabled; an empty
        // id list is passed on as null.
        var pilotRuns = request.IncludePilotData && pilot.IsEnabled
            ? pilot.GetSessions(request.PilotSessionIds.Count > 0 ? request.PilotSessionIds : null).SelectMany(session => session.Runs).ToArray()
            : [];
        // Explicit bundle ids win over listing the bundles of ReplaySessionId; OfType drops any id
        // for which GetBundle returns null.
        var bundles = request.IncludeReplayData && replay.IsEnabled
            ? (request.ReplayBundleIds.Count > 0 ? request.ReplayBundleIds : replay.ListBundles(request.ReplaySessionId).Select(summary => summary.BundleId))
                .Select(replay.GetBundle).OfType<FailureReplayBundle>().ToArray()
            : [];

        // Agents differing only in case are one agent, under the spelling seen first.
        var agents = results.Select(result => result.Agent).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Example: agents ["a", "B"] with preferred "b" pick "B"; an unknown preference picks "a";
        // no results give an empty baseline.
        var baseline = agents.FirstOrDefault(agent => string.Equals(agent, request.PreferredBaselineAgent, StringComparison.OrdinalIgnoreCase))
            ?? agents.FirstOrDefault() ?? string.Empty;
        var baselineResults = results.Where(result => string.Equals(result.Agent, baseline, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The baseline gets a comparison too, with every delta zero.
        var comparisons = agents.Select(agent => Compare(agent, baseline, results.Where(r => string.Equals(r.Agent, agent, StringComparison.OrdinalIgnoreCase)).ToArray(), baselineResults)).ToArray();

        // Scenarios the corpus does not list, including all of them when the corpus failed to
        // load, fall into "Uncategorized".
        string Category(BenchmarkScenarioRunResult result) => categories.TryGetValue(result.ScenarioId, out var category) ? category : "Uncategorized";
        // The baseline's own results are left out unless it is the only agent, in which case each
        // category compares it with itself and every delta is 0.
        var categoryInsights = results
            .Where(result => !string.Equals(result.Agent, baseline, StringComparison.OrdinalIgnoreCase) || agents.Length == 1)
            .GroupBy(result => (Category: Category(result), result.Agent))
            .Select(group =>
            {
                var rate = Rate(group, r => r.Success);
                // If the baseline has no runs in this category its rate is 0, so an agent at 3 of
                // 4 gets a delta of +0.75.
                var baselineRate = Rate(baselineResults.Where(r => Category(r) == group.Key.Category), r => r.Success);
                return new ComparativeCategoryInsight
                {
                    Category = group.Key.Category, Agent = group.Key.Agent, ScenarioCount = group.Count(),
                    SuccessRate = rate, BaselineSuccessRate = baselineRate, SuccessDeltaVsBaseline = rate - baselineRate
                };
            }).ToArray();

        // Benchmark workflows are named by category, and a failure's type is its first regression
        // flag or "benchmark_failure". A pilot run succeeds with no failure reason and builds or
        // tests not explicitly false, so null counts as passing. Replay workflows count reviewed
        // edits as approvals and carry no retries or latency.
        var workflows = results.Select(r => new Workflow(Category(r), "benchmark", r.Success, r.ApprovalsRequired, r.Retries, r.TokenUsage.Prompt, r.TokenUsage.Completion, r.LatencyMs, r.Success ? null : r.RegressionFlags.FirstOrDefault() ?? "benchmark_failure"))
            .Concat(pilotRuns.Select(r => new Workflow(r.TaskType, "pilot", r.FailureReason is null && r.BuildPassed != false && r.TestsPassed != false, r.ApprovalCount, r.Metadata.RetryCount, r.Metadata.PromptTokensUsed, r.Metadata.CompletionTokensUsed, r.Metadata.ExecutionTime, r.FailureReason is null ? null : Label(r.FailureReason))))
            .Concat(bundles.Select(b => new Workflow(b.TaskType, "replay", !b.Failure.IsFailure, b.Edits.Count(e => e.RequiresExplicitReview), 0, b.OriginalResult.PromptTokens, b.OriginalResult.CompletionTokens, 0, b.Failure.IsFailure ? b.Failure.ErrorType ?? Label(b.Failure.Reason) : null)))
            .ToArray();
        // Failure types merge case-insensitively under the first spelling seen; ties on count are
        // broken by ordinal name so the top five are stable.
        var failureTypes = workflows.Where(w => w.FailureType is not null)
            .GroupBy(w => w.FailureType!, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ComparativeFailureTypeInsight { FailureType = group.Key, Count = group.Count(), Sources = group.Select(w => w.Source).Distinct().ToArray() })
            .OrderByDescending(insight => insight.Count).ThenBy(insight => insight.FailureType, StringComparer.Ordinal).Take(TopFailureTypes).ToArray();
        // The (Name, Source) key uses tuple equality, so the same category from benchmark and
        // pilot data forms two workflows, and names differing in case stay apart.
        var byWorkflow = workflows.GroupBy(w => (w.Name, w.Source)).ToArray();
        // Ranked by total tokens, then total latency for ties.
        var costSinks = byWorkflow.Select(group => new ComparativeCostSinkInsight
        {
            Workflow = group.Key.Name, Source = group.Key.Source, RunCount = group.Count(),
            TotalPromptTokens = group.Sum(w => w.PromptTokens), TotalCompletionTokens = group.Sum(w => w.CompletionTokens),
            TotalTokens = group.Sum(w => w.PromptTokens + w.CompletionTokens), TotalLatencyMs = group.Sum(w => w.LatencyMs)
        }).OrderByDescending(sink => sink.TotalTokens).ThenByDescending(sink => sink.TotalLatencyMs).Take(TopCount).ToArray();
        var friction = byWorkflow.Select(group =>
        {
            // Example: half the runs failed, 2 approvals and 1 retry per run on average give 0.5 +
            // 0.1 * 3 = 0.8.
            var failureRate = Rate(group, w => !w.Succeeded);
            var approvals = group.Average(w => w.Approvals);
            var retries = group.Average(w => w.Retries);
            // Failures weigh most; each approval or retry per run adds a tenth.
            return new ComparativeWorkflowFrictionInsight
            {
                Workflow = group.Key.Name, Source = group.Key.Source, RunCount = group.Count(), FailureRate = failureRate,
                AvgApprovals = approvals, AvgRetries = retries, FrictionScore = Math.Round(failureRate + 0.1 * (approvals + retries), 4)
            };
        }).OrderByDescending(insight => insight.FrictionScore).Take(TopCount).ToArray();

        // With three or fewer category insights both lists hold all of them, in opposite order.
        var strongest = categoryInsights.OrderByDescending(i => i.SuccessDeltaVsBaseline).ThenByDescending(i => i.SuccessRate).Take(TopCount).ToArray();
        var weakest = categoryInsights.OrderBy(i => i.SuccessDeltaVsBaseline).ThenBy(i => i.SuccessRate).Take(TopCount).ToArray();
        var report = new ComparativeAnalysisReport
        {
            Sources = new ComparativeDataSources { BenchmarkRuns = results.Count, PilotRuns = pilotRuns.Length, ReplayBundles = bundles.Length },
            AgentComparisons = comparisons,
            StrongestCategories = strongest,
            WeakestCategories = weakest,
            TopRecurringFailureTypes = failureTypes,
            BiggestCostSinks = costSinks,
            HighestFrictionWorkflows = friction,
            HumanSummary = new ComparativeHumanSummary
            {
                StrongestCategories = strongest.Select(i => $"{i.Category} ({i.Agent}): {Percent(i.SuccessRate)} success, {Signed(i.SuccessDeltaVsBaseline)} vs {baseline}").ToArray(),
                WeakestCategories = weakest.Select(i => $"{i.Category} ({i.Agent}): {Percent(i.SuccessRate)} success, {Signed(i.SuccessDeltaVsBaseline)} vs {baseline}").ToArray(),
                TopRecurringFailureTypes = failureTypes.Select(f => $"{f.FailureType}: {f.Count} ({string.Join(", ", f.Sources)})").ToArray(),
                BiggestCostSinks = costSinks.Select(c => $"{c.Workflow} ({c.Source}): {c.TotalTokens} tokens over {c.RunCount} run(s)").ToArray(),
                HighestFrictionWorkflows = friction.Select(f => $"{f.Workflow} ({f.Source}): friction {f.FrictionScore.ToString("0.##", CultureInfo.InvariantCulture)}, {Percent(f.FailureRate)} failed").ToArray(),
                Summary = $"{results.Count} benchmark result(s) across {agents.Length} agent(s) against baseline '{baseline}', {pilotRuns.Length} pilot run(s), {bundles.Length} replay bundle(s)."
            }
        };
        logger.LogInformation("Comparative analysis built. {Summary}", report.HumanSummary.Summary);
        // Duplicate export formats are removed, so each format yields one artifact.
        return new ComparativeAnalysisResponse { Report = report, Exports = request.ExportFormats.Distinct().Select(format => Export(format, report)).ToArray() };
    }

    private async Task<IReadOnlyDictionary<string, string>> CategoriesAsync(string? corpusPath, CancellationToken cancellationToken)
    {
        try
        {
            var corpus = await corpusLoader.LoadAsync(corpusPath, cancellationToken).ConfigureAwait(false);
            // Duplicate scenario ids, compared case-insensitively, keep the category of the first
            // one.
            return corpus.Scenarios.GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Category.ToString(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The golden task corpus could not be read; categories are left out.");
            return new Dictionary<string, string>();
        }
    }

    private static ComparativeAgentComparison Compare(string agent, string baseline, IReadOnlyList<BenchmarkScenarioRunResult> runs, IReadOnlyList<BenchmarkScenarioRunResult> baselineRuns)
    {
        // Prompt tokens are cast to double before the addition, so the sum is done in double;
        // DefaultIfEmpty makes an agent with no runs average 0 instead of throwing.
        double Tokens(IEnumerable<BenchmarkScenarioRunResult> items) => items.Select(r => (double)r.TokenUsage.Prompt + r.TokenUsage.Completion).DefaultIfEmpty().Average();
        // The average is taken in double and then truncated to whole milliseconds.
        long Latency(IEnumerable<BenchmarkScenarioRunResult> items) => (long)items.Select(r => (double)r.LatencyMs).DefaultIfEmpty().Average();
        return new ComparativeAgentComparison
        {
            Agent = agent, BaselineAgent = baseline, ScenarioCount = runs.Count,
            SuccessRate = Rate(runs, r => r.Success), SuccessDeltaVsBaseline = Rate(runs, r => r.Success) - Rate(baselineRuns, r => r.Success),
            AvgLatencyMs = Latency(runs), LatencyDeltaMsVsBaseline = Latency(runs) - Latency(baselineRuns),
            AvgTotalTokens = Tokens(runs), TokenDeltaVsBaseline = Tokens(runs) - Tokens(baselineRuns),
            BuildPassRate = Rate(runs, r => r.BuildPassed), TestPassRate = Rate(runs, r => r.TestsPassed),
            UnexpectedFileTouchRate = Rate(runs, r => r.UnexpectedFilesChanged.Count > 0),
            ApprovalBurden = runs.Select(r => (double)r.ApprovalsRequired).DefaultIfEmpty().Average()
        };
    }

    private static ComparativeExportArtifact Export(ComparativeExportFormat format, ComparativeAnalysisReport report)
    {
        // Any format other than Json is exported as CSV.
        if (format == ComparativeExportFormat.Json)
            return new ComparativeExportArtifact { Format = format, Name = "comparative-analysis.json", ContentType = "application/json", Content = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }) };
        // The header's column order must match the values appended for each comparison.
        var csv = new StringBuilder("agent,baselineAgent,scenarioCount,successRate,successDeltaVsBaseline,avgLatencyMs,latencyDeltaMsVsBaseline,avgTotalTokens,tokenDeltaVsBaseline,buildPassRate,testPassRate,unexpectedFileTouchRate,approvalBurden\n");
        foreach (var c in report.AgentComparisons)
            csv.AppendLine(string.Join(",", Csv(c.Agent), Csv(c.BaselineAgent), c.ScenarioCount, Number(c.SuccessRate), Number(c.SuccessDeltaVsBaseline), c.AvgLatencyMs, c.LatencyDeltaMsVsBaseline,
                Number(c.AvgTotalTokens), Number(c.TokenDeltaVsBaseline), Number(c.BuildPassRate), Number(c.TestPassRate), Number(c.UnexpectedFileTouchRate), Number(c.ApprovalBurden)));
        return new ComparativeExportArtifact { Format = format, Name = "comparative-analysis.csv", ContentType = "text/csv", Content = csv.ToString() };
    }

    private static double Rate<T>(IEnumerable<T> items, Func<T, bool> predicate)
    {
        var list = items as IReadOnlyCollection<T> ?? items.ToArray();
        // Example: 2 of 3 matching gives 0.6667.
        return list.Count == 0 ? 0 : Math.Round((double)list.Count(predicate) / list.Count, 4);
    }

    /// <summary>A free-text failure reason grouped by its first words.</summary>
    private static string Label(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? "unknown" : string.Join(' ', reason.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6));

    private static string Percent(double rate) => rate.ToString("P0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero and positive deltas get an explicit "+"; negative ones already carry a sign.
    /// </summary>
    private static string Signed(double delta) => (delta >= 0 ? "+" : "") + delta.ToString("P0", CultureInfo.InvariantCulture);
    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Fields are quoted only when they contain a comma or quote, with inner quotes doubled.
    /// </summary>
    private static string Csv(string value) => value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// One run from any source; Name is a benchmark category or a pilot or replay task type, Source
    /// one of "benchmark", "pilot" or "replay".
    /// </summary>
    private sealed record Workflow(string Name, string Source, bool Succeeded, int Approvals, int Retries, int PromptTokens, int CompletionTokens, long LatencyMs, string? FailureType);
}
