/*
 * Runs a benchmark of one or more agent targets over a selected slice of a golden-task corpus and
 * turns the outcomes into per-agent scorecards, a one-line summary and optional JSON or CSV
 * exports. RunAsync loads the corpus and filters it down to a deduplicated list of trimmed
 * scenario ids. For each target it then either asks the evaluation runner to execute the corpus or
 * reads the results imported with the target. Both paths line up their output against that same id
 * list, so every target yields exactly one row per expected scenario, with a placeholder row
 * wherever a result is absent. The rows are then flagged, aggregated by agent name and serialized.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class BenchmarkRunner : IBenchmarkRunner
{
    /// <summary>
    /// Shared by every JSON export; it only turns on indentation and leaves the other serializer
    /// defaults as they are.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ExportJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Runs the corpus for GarneTo targets only; imported targets never call it.
    /// </summary>
    private readonly IEvaluationRunner _evaluationRunner;
    /// <summary>
    /// Loads the corpus once per RunAsync call to decide which scenarios each target is expected to
    /// cover.
    /// </summary>
    private readonly IGoldenTaskCorpusLoader _corpusLoader;
    private readonly ILogger<BenchmarkRunner> _logger;

    public BenchmarkRunner(
        IEvaluationRunner evaluationRunner,
        IGoldenTaskCorpusLoader corpusLoader,
        ILogger<BenchmarkRunner> logger)
    {
        _evaluationRunner = evaluationRunner;
        _corpusLoader = corpusLoader;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in this order: null request, empty target list, then corpus loading and scenario
    /// selection, so a request with no targets fails before the corpus is read. A target with an
    /// unsupported type throws and discards the rows already built for earlier targets.
    /// </summary>
    public async Task<BenchmarkRunResponse> RunAsync(
        BenchmarkRunRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Targets.Count == 0)
        {
            throw new InvalidOperationException("Benchmark request must include at least one target.");
        }

        var corpus = await _corpusLoader.LoadAsync(request.CorpusPath, cancellationToken);
        var selectedScenarios = SelectScenarios(corpus, request.ScenarioIds, request.Categories);
        if (selectedScenarios.Count == 0)
        {
            throw new InvalidOperationException("No scenarios matched the requested corpus selection.");
        }

        // Ids are trimmed and deduplicated case-insensitively, keeping the first spelling, so
        // corpus ids "Fix-1" and " fix-1 " become the single expected id "Fix-1". Blank ids are
        // dropped, which is why this list can be empty even when scenarios matched.
        var expectedScenarioIds = selectedScenarios
            .Select(static scenario => NormalizeScenarioId(scenario.Id))
            .Where(static scenarioId => !string.IsNullOrWhiteSpace(scenarioId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (expectedScenarioIds.Length == 0)
        {
            throw new InvalidOperationException("Selected scenarios are missing valid scenario ids.");
        }

        // Capacity is one row per expected scenario per target; for example, 5 ids and 2 targets
        // give 10 rows.
        var benchmarkResults = new List<BenchmarkScenarioRunResult>(expectedScenarioIds.Length * request.Targets.Count);
        foreach (var target in request.Targets)
        {
            // Checked once per target, before any work on it; imported targets await nothing, so
            // this is their only cancellation point.
            cancellationToken.ThrowIfCancellationRequested();

            var agentName = ResolveAgentName(target);
            // ManualBaseline and ExternalImport go through the same mapping, and only their
            // default agent name tells them apart. Each GarneTo target triggers its own corpus
            // run, so two such targets execute the scenarios twice.
            IReadOnlyList<BenchmarkScenarioRunResult> targetResults = target.TargetType switch
            {
                BenchmarkTargetType.GarneTo => await ExecuteMisaToTargetAsync(request, expectedScenarioIds, agentName, cancellationToken),
                BenchmarkTargetType.ManualBaseline => BuildImportedTargetResults(expectedScenarioIds, agentName, target.ImportedRun),
                BenchmarkTargetType.ExternalImport => BuildImportedTargetResults(expectedScenarioIds, agentName, target.ImportedRun),
                _ => throw new InvalidOperationException($"Unsupported benchmark target type: {target.TargetType}."),
            };

            benchmarkResults.AddRange(targetResults);
        }

        // Scorecards come out already ranked, and BuildSummary depends on that order when it picks
        // the leader.
        var scorecards = BuildScorecards(benchmarkResults);
        var exports = BuildExports(request.ExportFormats, benchmarkResults, scorecards);
        var summary = BuildSummary(scorecards, expectedScenarioIds.Length);

        _logger.LogInformation(
            "Benchmark completed. targets={TargetCount} scenarios={ScenarioCount} totalRuns={RunCount}",
            request.Targets.Count,
            expectedScenarioIds.Length,
            benchmarkResults.Count);

        return new BenchmarkRunResponse
        {
            Results = benchmarkResults,
            Scorecards = scorecards,
            Summary = summary,
            Exports = exports,
        };
    }

    /// <summary>
    /// Passes the request's corpus path and filters to the evaluation runner, which selects
    /// scenarios on its own. Its output is then matched against the ids chosen in RunAsync instead
    /// of being used as the row set directly.
    /// </summary>
    private async Task<IReadOnlyList<BenchmarkScenarioRunResult>> ExecuteMisaToTargetAsync(
        BenchmarkRunRequest request,
        IReadOnlyList<string> expectedScenarioIds,
        string agentName,
        CancellationToken cancellationToken)
    {
        var evaluation = await _evaluationRunner.RunCorpusAsync(
            new GoldenTaskCorpusRunRequest
            {
                CorpusPath = request.CorpusPath,
                ScenarioIds = request.ScenarioIds,
                Categories = request.Categories,
                ContinueOnFailure = request.ContinueOnFailure,
                WorkspaceRoot = request.WorkspaceRoot,
            },
            cancellationToken);

        // Results with blank ids are dropped, and duplicates collapse to the first result per
        // trimmed, case-insensitive id, so "A" and "a " count as the same scenario.
        var resultsByScenarioId = evaluation.Results
            .Where(static result => !string.IsNullOrWhiteSpace(result.ScenarioId))
            .GroupBy(static result => NormalizeScenarioId(result.ScenarioId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

        var benchmarkResults = new List<BenchmarkScenarioRunResult>(expectedScenarioIds.Count);
        // Output order follows expectedScenarioIds, not the runner's order; ids the runner did not
        // report become placeholder rows.
        foreach (var scenarioId in expectedScenarioIds)
        {
            if (resultsByScenarioId.TryGetValue(scenarioId, out var evaluationResult))
            {
                benchmarkResults.Add(MapEvaluationResult(agentName, evaluationResult));
                continue;
            }

            benchmarkResults.Add(CreateMissingScenarioResult(agentName, scenarioId));
        }

        return benchmarkResults;
    }

    /// <summary>
    /// Mirrors the evaluation path for targets that carry precomputed results. A null import, or
    /// one with no matching ids, yields only placeholder rows, one per expected scenario.
    /// </summary>
    private static IReadOnlyList<BenchmarkScenarioRunResult> BuildImportedTargetResults(
        IReadOnlyList<string> expectedScenarioIds,
        string agentName,
        BenchmarkImportedRun? importedRun)
    {
        var importedResultsByScenarioId = (importedRun?.Results ?? Array.Empty<BenchmarkImportedScenarioResult>())
            .Where(static result => !string.IsNullOrWhiteSpace(result.ScenarioId))
            .GroupBy(static result => NormalizeScenarioId(result.ScenarioId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

        var benchmarkResults = new List<BenchmarkScenarioRunResult>(expectedScenarioIds.Count);
        foreach (var scenarioId in expectedScenarioIds)
        {
            if (importedResultsByScenarioId.TryGetValue(scenarioId, out var imported))
            {
                // The expected id is passed in so the row keeps the corpus spelling even when the
                // imported id differs in case or whitespace.
                benchmarkResults.Add(MapImportedResult(agentName, scenarioId, imported));
                continue;
            }

            benchmarkResults.Add(CreateMissingScenarioResult(agentName, scenarioId));
        }

        return benchmarkResults;
    }

    /// <summary>
    /// Copies an evaluation result into a benchmark row, normalizing file lists and clamping
    /// negative counts and timings to zero; a latency of -3, for example, becomes 0. Unlike the
    /// imported path, the row's ScenarioId comes from the result itself after trimming, so its case
    /// can differ from the corpus id it was matched to.
    /// </summary>
    private static BenchmarkScenarioRunResult MapEvaluationResult(string agentName, AgentEvaluationRunResult result)
    {
        var changedFiles = NormalizeFiles(result.FilesChanged);
        var unexpectedFiles = NormalizeFiles(result.UnexpectedFilesChanged);
        // Parser, safety and patch-quality outcomes come straight from the evaluation result here,
        // whereas the imported path has to infer them from flag strings.
        var regressionFlags = BuildRegressionFlags(
            success: result.Success,
            unexpectedFilesChanged: result.UnexpectedFilesChanged,
            buildPassed: result.BuildPassed,
            testsPassed: result.TestsPassed,
            parserFailureDetected: result.ParserFailureDetected,
            safetyPassed: result.SafetyPassed,
            patchQualityPassed: result.PatchQualityPassed);

        return new BenchmarkScenarioRunResult
        {
            ScenarioId = NormalizeScenarioId(result.ScenarioId),
            Agent = agentName,
            Success = result.Success,
            ChangedFiles = changedFiles,
            UnexpectedFilesChanged = unexpectedFiles,
            BuildPassed = result.BuildPassed,
            TestsPassed = result.TestsPassed,
            LatencyMs = Math.Max(0, result.LatencyMs),
            TokenUsage = new AgentEvaluationTokenUsage
            {
                Prompt = Math.Max(0, result.TokenUsage.Prompt),
                Completion = Math.Max(0, result.TokenUsage.Completion),
            },
            Retries = Math.Max(0, result.Retries),
            ApprovalsRequired = Math.Max(0, result.ApprovalsRequired),
            RegressionFlags = regressionFlags,
        };
    }

    private static BenchmarkScenarioRunResult MapImportedResult(
        string agentName,
        string scenarioId,
        BenchmarkImportedScenarioResult result)
    {
        var unexpectedFiles = NormalizeFiles(result.UnexpectedFilesChanged);
        // Imported flags are trimmed, lower-cased, deduplicated and sorted; for example, ["
        // Safety_Failed", "safety_failed", ""] becomes ["safety_failed"].
        var explicitRegressionFlags = result.RegressionFlags
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The three named flags stand in for booleans that the import does not carry. All explicit
        // flags are also passed through, so custom flags survive alongside the derived ones.
        var regressionFlags = BuildRegressionFlags(
            success: result.Success,
            unexpectedFilesChanged: unexpectedFiles,
            buildPassed: result.BuildPassed,
            testsPassed: result.TestsPassed,
            parserFailureDetected: explicitRegressionFlags.Contains("parser_failure", StringComparer.OrdinalIgnoreCase),
            safetyPassed: !explicitRegressionFlags.Contains("safety_failed", StringComparer.OrdinalIgnoreCase),
            patchQualityPassed: !explicitRegressionFlags.Contains("patch_quality_failed", StringComparer.OrdinalIgnoreCase),
            additionalFlags: explicitRegressionFlags);

        return new BenchmarkScenarioRunResult
        {
            ScenarioId = scenarioId,
            Agent = agentName,
            Success = result.Success,
            ChangedFiles = NormalizeFiles(result.ChangedFiles),
            UnexpectedFilesChanged = unexpectedFiles,
            BuildPassed = result.BuildPassed,
            TestsPassed = result.TestsPassed,
            LatencyMs = Math.Max(0, result.LatencyMs),
            TokenUsage = new AgentEvaluationTokenUsage
            {
                Prompt = Math.Max(0, result.TokenUsage.Prompt),
                Completion = Math.Max(0, result.TokenUsage.Completion),
            },
            Retries = Math.Max(0, result.Retries),
            ApprovalsRequired = Math.Max(0, result.ApprovalsRequired),
            RegressionFlags = regressionFlags,
        };
    }

    /// <summary>
    /// Placeholder for a scenario a target has no result for: every metric is false or zero, and
    /// the only flag is missing_scenario_result. It never passes through BuildRegressionFlags, so
    /// it gets no scenario_failed or build_failed flag. It still counts toward its agent's
    /// scorecard and lowers that agent's rates.
    /// </summary>
    private static BenchmarkScenarioRunResult CreateMissingScenarioResult(string agentName, string scenarioId)
    {
        return new BenchmarkScenarioRunResult
        {
            ScenarioId = scenarioId,
            Agent = agentName,
            Success = false,
            ChangedFiles = Array.Empty<string>(),
            UnexpectedFilesChanged = Array.Empty<string>(),
            BuildPassed = false,
            TestsPassed = false,
            LatencyMs = 0,
            TokenUsage = new AgentEvaluationTokenUsage(),
            Retries = 0,
            ApprovalsRequired = 0,
            RegressionFlags = new[] { "missing_scenario_result" },
        };
    }

    private static IReadOnlyList<BenchmarkScorecard> BuildScorecards(
        IReadOnlyList<BenchmarkScenarioRunResult> results)
    {
        // Rows are grouped by agent name case-insensitively, so targets whose names differ only in
        // case, or two unnamed targets of the same type, merge into one scorecard. Ranking puts
        // the higher success rate first, then fewer unexpected file touches, then lower average
        // latency, then name.
        return results
            .GroupBy(static result => result.Agent, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var runs = group.ToArray();
                var count = runs.Length;
                if (count <= 0)
                {
                    return new BenchmarkScorecard
                    {
                        Agent = group.Key,
                        SuccessRate = 0d,
                        BuildPassRate = 0d,
                        TestPassRate = 0d,
                        AvgLatencyMs = 0,
                        AvgTokenCost = 0d,
                        UnexpectedFileTouchRate = 0d,
                        TotalScenarios = 0,
                    };
                }

                // Averages divide by the full row count, placeholder rows included, which
                // contribute zero latency and zero tokens.
                var totalLatency = runs.Sum(static result => result.LatencyMs);
                var totalTokenCost = runs.Sum(static result => result.TokenUsage.Prompt + result.TokenUsage.Completion);

                // Rates are fractions from 0 to 1; for example, 3 successes in 4 rows give 0.75.
                // AvgLatencyMs rounds halves away from zero, so latencies of 100 and 101 average
                // 100.5 and become 101.
                return new BenchmarkScorecard
                {
                    Agent = group.Key,
                    SuccessRate = runs.Count(static result => result.Success) / (double)count,
                    BuildPassRate = runs.Count(static result => result.BuildPassed) / (double)count,
                    TestPassRate = runs.Count(static result => result.TestsPassed) / (double)count,
                    AvgLatencyMs = (long)Math.Round(totalLatency / (double)count, MidpointRounding.AwayFromZero),
                    AvgTokenCost = totalTokenCost / (double)count,
                    UnexpectedFileTouchRate = runs.Count(static result => result.UnexpectedFilesChanged.Count > 0) / (double)count,
                    TotalScenarios = count,
                };
            })
            .OrderByDescending(static scorecard => scorecard.SuccessRate)
            .ThenBy(static scorecard => scorecard.UnexpectedFileTouchRate)
            .ThenBy(static scorecard => scorecard.AvgLatencyMs)
            .ThenBy(static scorecard => scorecard.Agent, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns nothing when no formats are requested. Duplicate formats are collapsed; Json yields
    /// one artifact and Csv yields two, so at most three artifacts result, which matches the
    /// initial capacity. Formats the switch does not handle add nothing.
    /// </summary>
    private static IReadOnlyList<BenchmarkExportArtifact> BuildExports(
        IReadOnlyList<BenchmarkExportFormat> requestedFormats,
        IReadOnlyList<BenchmarkScenarioRunResult> results,
        IReadOnlyList<BenchmarkScorecard> scorecards)
    {
        if (requestedFormats.Count == 0)
        {
            return Array.Empty<BenchmarkExportArtifact>();
        }

        var artifacts = new List<BenchmarkExportArtifact>(capacity: 3);
        var uniqueFormats = requestedFormats.Distinct().ToArray();
        foreach (var format in uniqueFormats)
        {
            switch (format)
            {
                case BenchmarkExportFormat.Json:
                    // The timestamp is taken at export time, so two exports of identical results
                    // differ in content.
                    artifacts.Add(new BenchmarkExportArtifact
                    {
                        Format = BenchmarkExportFormat.Json,
                        Name = "benchmark-results.json",
                        ContentType = "application/json",
                        Content = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            generatedAtUtc = DateTimeOffset.UtcNow,
                            results,
                            scorecards,
                        }, ExportJsonOptions),
                    });
                    break;
                case BenchmarkExportFormat.Csv:
                    artifacts.Add(new BenchmarkExportArtifact
                    {
                        Format = BenchmarkExportFormat.Csv,
                        Name = "benchmark-scorecards.csv",
                        ContentType = "text/csv",
                        Content = BuildScorecardsCsv(scorecards),
                    });
                    artifacts.Add(new BenchmarkExportArtifact
                    {
                        Format = BenchmarkExportFormat.Csv,
                        Name = "benchmark-results.csv",
                        ContentType = "text/csv",
                        Content = BuildResultsCsv(results),
                    });
                    break;
            }
        }

        return artifacts;
    }

    /// <summary>
    /// Writes one row per scorecard in ranking order. Rates and token cost use four decimals and
    /// the invariant culture, so 0.75 is written as 0.7500 whatever the server locale.
    /// </summary>
    private static string BuildScorecardsCsv(IReadOnlyList<BenchmarkScorecard> scorecards)
    {
        var sb = new StringBuilder();
        sb.AppendLine("agent,successRate,buildPassRate,testPassRate,avgLatencyMs,avgTokenCost,unexpectedFileTouchRate,totalScenarios");
        foreach (var scorecard in scorecards)
        {
            sb.Append(EscapeCsv(scorecard.Agent)).Append(',')
                .Append(scorecard.SuccessRate.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.BuildPassRate.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.TestPassRate.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.AvgLatencyMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.AvgTokenCost.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.UnexpectedFileTouchRate.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                .Append(scorecard.TotalScenarios.ToString(CultureInfo.InvariantCulture))
                .AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rows are re-sorted by scenario id and then agent, whatever order they were produced in. File
    /// lists and flags are joined with '|' into a single field, which is then escaped as a whole.
    /// </summary>
    private static string BuildResultsCsv(IReadOnlyList<BenchmarkScenarioRunResult> results)
    {
        var sb = new StringBuilder();
        sb.AppendLine("scenarioId,agent,success,buildPassed,testsPassed,latencyMs,promptTokens,completionTokens,totalTokens,retries,approvalsRequired,changedFiles,unexpectedFilesChanged,regressionFlags");
        foreach (var result in results
                     .OrderBy(static value => value.ScenarioId, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(static value => value.Agent, StringComparer.OrdinalIgnoreCase))
        {
            // Token counts are clamped again here, and totalTokens is derived from the clamped
            // values rather than read from the row.
            var promptTokens = Math.Max(0, result.TokenUsage.Prompt);
            var completionTokens = Math.Max(0, result.TokenUsage.Completion);
            var totalTokens = promptTokens + completionTokens;

            sb.Append(EscapeCsv(result.ScenarioId)).Append(',')
                .Append(EscapeCsv(result.Agent)).Append(',')
                .Append(result.Success ? "true" : "false").Append(',')
                .Append(result.BuildPassed ? "true" : "false").Append(',')
                .Append(result.TestsPassed ? "true" : "false").Append(',')
                .Append(result.LatencyMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(promptTokens.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(completionTokens.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(totalTokens.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(result.Retries.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(result.ApprovalsRequired.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(EscapeCsv(string.Join('|', result.ChangedFiles))).Append(',')
                .Append(EscapeCsv(string.Join('|', result.UnexpectedFilesChanged))).Append(',')
                .Append(EscapeCsv(string.Join('|', result.RegressionFlags)))
                .AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null or empty input becomes an empty field. A value containing a comma, quote or line break
    /// is wrapped in quotes with inner quotes doubled, so a,"b" becomes "a,""b""".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var mustQuote = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
        if (!mustQuote)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Relies on the scorecards already being ranked. The interpolated success rate uses three
    /// decimals and the current culture, unlike the CSV exports; 0.75 appears as 0.750 under an
    /// invariant-style culture.
    /// </summary>
    private static string BuildSummary(
        IReadOnlyList<BenchmarkScorecard> scorecards,
        int scenarioCount)
    {
        if (scorecards.Count == 0)
        {
            return "No benchmark targets were evaluated.";
        }

        var topAgent = scorecards[0];
        return $"Benchmarked {scorecards.Count} agent(s) across {scenarioCount} scenario(s). Top success rate: {topAgent.Agent} at {topAgent.SuccessRate:0.000}.";
    }

    /// <summary>
    /// Builds a sorted, deduplicated flag list from the caller's flags plus one flag per failed
    /// check. Additional flags are trimmed and lower-cased, and the case-insensitive set keeps a
    /// derived flag that was also supplied explicitly only once. For example, success false, build
    /// passed, tests failed and no unexpected files give ["scenario_failed", "tests_failed"].
    /// </summary>
    private static IReadOnlyList<string> BuildRegressionFlags(
        bool success,
        IReadOnlyList<string> unexpectedFilesChanged,
        bool buildPassed,
        bool testsPassed,
        bool parserFailureDetected,
        bool safetyPassed,
        bool patchQualityPassed,
        IReadOnlyList<string>? additionalFlags = null)
    {
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var flag in additionalFlags ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(flag))
            {
                flags.Add(flag.Trim().ToLowerInvariant());
            }
        }

        if (!success)
        {
            flags.Add("scenario_failed");
        }

        if (!buildPassed)
        {
            flags.Add("build_failed");
        }

        if (!testsPassed)
        {
            flags.Add("tests_failed");
        }

        if (unexpectedFilesChanged.Count > 0)
        {
            flags.Add("unexpected_files_changed");
        }

        if (parserFailureDetected)
        {
            flags.Add("parser_failure");
        }

        if (!safetyPassed)
        {
            flags.Add("safety_failed");
        }

        if (!patchQualityPassed)
        {
            flags.Add("patch_quality_failed");
        }

        return flags
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A non-blank AgentName wins after trimming. Otherwise the target type's default is used,
    /// which is why unnamed targets of the same type end up sharing a scorecard.
    /// </summary>
    private static string ResolveAgentName(BenchmarkTargetRequest target)
    {
        if (!string.IsNullOrWhiteSpace(target.AgentName))
        {
            return target.AgentName.Trim();
        }

        return target.TargetType switch
        {
            BenchmarkTargetType.GarneTo => "GarneTo",
            BenchmarkTargetType.ManualBaseline => "ManualBaseline",
            BenchmarkTargetType.ExternalImport => "ExternalImport",
            _ => "UnknownAgent",
        };
    }

    /// <summary>
    /// An empty id list or an empty category list means no filtering on that dimension. When both
    /// are given, a scenario must match both, and ids are compared trimmed and case-insensitively.
    /// </summary>
    private static IReadOnlyList<GoldenTaskScenario> SelectScenarios(
        GoldenTaskCorpusDocument corpus,
        IReadOnlyList<string> scenarioIds,
        IReadOnlyList<GoldenTaskCategory> categories)
    {
        var scenarioFilter = scenarioIds
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => NormalizeScenarioId(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var categoryFilter = categories.ToHashSet();

        return corpus.Scenarios
            .Where(scenario => scenarioFilter.Count == 0 || scenarioFilter.Contains(NormalizeScenarioId(scenario.Id)))
            .Where(scenario => categoryFilter.Count == 0 || categoryFilter.Contains(scenario.Category))
            .ToArray();
    }

    /// <summary>
    /// Null or whitespace becomes the empty string, which callers filter out as having no id.
    /// </summary>
    private static string NormalizeScenarioId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Trims paths, turns backslashes into forward slashes, drops blanks and case-insensitive
    /// duplicates (keeping the first spelling), then sorts. For example, [" src\A.cs", "src/a.cs"]
    /// becomes ["src/A.cs"], and null input returns an empty array.
    /// </summary>
    private static string[] NormalizeFiles(IReadOnlyList<string>? files)
    {
        if (files is null || files.Count == 0)
        {
            return Array.Empty<string>();
        }

        return files
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(static path => path.Trim().Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
