/*
 * Runs agent evaluation scenarios against the indexed repository and turns each run into a
 * pass/fail record with a combined summary. RunCorpusAsync loads and filters corpus scenarios,
 * maps them, and passes them to RunAsync. RunAsync opens one workspace scope for the whole batch
 * and executes the scenarios in order. Each scenario hashes the repository files, sends a planner
 * request and then an executor request to the orchestrator, and hashes the files again to find
 * what changed. It then fills in validation and tests, applies the assertions, and folds build,
 * test, safety, patch-quality and parser signals into one success flag.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class EvaluationRunner : IEvaluationRunner
{
    /// <summary>
    /// Paths that match any of these markers belong to the agent's own bookkeeping and are left out
    /// of the changed-file diff. A marker matches at the start of a path or after any slash, so
    /// ".garneto/state.json", "src/.investigations/a.md" and "build/logs/out.txt" are all excluded.
    /// </summary>
    private static readonly string[] AgentArtifactPathMarkers =
    [
        ".investigations/",
        ".garneto/",
        "/logs/",
        "logs/",
    ];

    private readonly IAgentOrchestrator _orchestrator;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly IValidationLoopService _validationLoopService;
    private readonly ITestRunner _testRunner;
    private readonly IGoldenTaskCorpusLoader? _corpusLoader;
    private readonly IWorkspaceExecutionContextAccessor _workspaceExecutionContextAccessor;
    /// <summary>
    /// Falls back to the null tracker when none is injected. In that case BuildTokenUsage gets its
    /// counts from response metadata.
    /// </summary>
    private readonly GarneTo.Api.Core.Agent.Usage.IAgentRunUsageTracker _usageTracker;
    /// <summary>
    /// Copied into an array once, so the injected sequence is enumerated only here and each
    /// scenario reuses the same assertion instances in the same order.
    /// </summary>
    private readonly IReadOnlyList<IEvaluationAssertion> _assertions;
    private readonly Microsoft.Extensions.Logging.ILogger<EvaluationRunner> _logger;

    public EvaluationRunner(
        IAgentOrchestrator orchestrator,
        IRepositoryIndexService repositoryIndexService,
        IValidationLoopService validationLoopService,
        ITestRunner testRunner,
        IEnumerable<IEvaluationAssertion> assertions,
        Microsoft.Extensions.Logging.ILogger<EvaluationRunner> logger,
        IGoldenTaskCorpusLoader? corpusLoader = null,
        IWorkspaceExecutionContextAccessor? workspaceExecutionContextAccessor = null,
        GarneTo.Api.Core.Agent.Usage.IAgentRunUsageTracker? usageTracker = null)
    {
        _orchestrator = orchestrator;
        _repositoryIndexService = repositoryIndexService;
        _validationLoopService = validationLoopService;
        _testRunner = testRunner;
        _corpusLoader = corpusLoader;
        // Optional dependencies get defaults, so the runner works without a workspace accessor or
        // usage tracker. The corpus loader is left null and is checked only by RunCorpusAsync.
        _workspaceExecutionContextAccessor = workspaceExecutionContextAccessor ?? new WorkspaceExecutionContextAccessor();
        _usageTracker = usageTracker ?? GarneTo.Api.Core.Agent.Usage.NullAgentRunUsageTracker.Instance;
        _assertions = assertions.ToArray();
        _logger = logger;
    }

    public async Task<AgentEvaluationResponse> RunAsync(
        AgentEvaluationRequest request,
        CancellationToken cancellationToken = default)
    {
        // An empty request returns an all-zero summary right away and never opens a workspace
        // scope. Its text differs from the "No evaluation scenarios were executed." that
        // BuildSummary produces.
        if (request.Scenarios.Count == 0)
        {
            return new AgentEvaluationResponse
            {
                Results = Array.Empty<AgentEvaluationRunResult>(),
                Summary = new AgentEvaluationSummary
                {
                    TotalScenarios = 0,
                    PassedScenarios = 0,
                    FailedScenarios = 0,
                    TotalLatencyMs = 0,
                    TotalRetries = 0,
                    TotalPromptTokens = 0,
                    TotalCompletionTokens = 0,
                    HumanSummary = "No evaluation scenarios were provided.",
                },
            };
        }

        // A null or blank root becomes an empty string for the scenarios, but BeginScope receives
        // null in that case.
        var workspaceRoot = (request.WorkspaceRoot ?? string.Empty).Trim();
        var workspaceScope = _workspaceExecutionContextAccessor.BeginScope(
            string.IsNullOrWhiteSpace(workspaceRoot) ? null : workspaceRoot);

        // The scope covers every scenario in the batch, and the finally block disposes it even
        // when a scenario throws or cancellation is requested.
        try
        {
            var results = new List<AgentEvaluationRunResult>(request.Scenarios.Count);
            foreach (var scenario in request.Scenarios)
            {
                // Cancellation is checked before each scenario starts, so a cancel between
                // scenarios stops the batch without starting the next one.
                cancellationToken.ThrowIfCancellationRequested();
                var result = await ExecuteScenarioAsync(scenario, workspaceRoot, cancellationToken);
                results.Add(result);
                // Without ContinueOnFailure the batch stops after the first failed scenario. That
                // failure is still included in the results and the summary.
                if (!result.Success && !request.ContinueOnFailure)
                {
                    break;
                }
            }

            return new AgentEvaluationResponse
            {
                Results = results,
                Summary = BuildSummary(results),
            };
        }
        finally
        {
            workspaceScope?.Dispose();
        }
    }

    public async Task<AgentEvaluationResponse> RunCorpusAsync(
        GoldenTaskCorpusRunRequest request,
        CancellationToken cancellationToken = default)
    {
        if (_corpusLoader is null)
        {
            throw new InvalidOperationException("Golden task corpus loader is not configured.");
        }

        var corpus = await _corpusLoader.LoadAsync(request.CorpusPath, cancellationToken);
        // Scenario ids are trimmed, blank ones are dropped, and matching ignores case. An empty id
        // set or an empty category set means that filter is not applied, so a request with neither
        // runs the whole corpus.
        var scenarioIds = request.ScenarioIds
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var categories = request.Categories.ToHashSet();

        var scenarios = corpus.Scenarios
            .Where(scenario => scenarioIds.Count == 0 || scenarioIds.Contains(scenario.Id))
            .Where(scenario => categories.Count == 0 || categories.Contains(scenario.Category))
            .Select(MapCorpusScenario)
            .ToArray();

        // The filtered list may be empty, and RunAsync then returns its empty-request response.
        return await RunAsync(new AgentEvaluationRequest
        {
            ContinueOnFailure = request.ContinueOnFailure,
            Scenarios = scenarios,
            WorkspaceRoot = request.WorkspaceRoot,
        }, cancellationToken);
    }

    private async Task<AgentEvaluationRunResult> ExecuteScenarioAsync(
        AgentEvaluationScenario scenario,
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        // The id comes from Id first, then ScenarioId, and otherwise from a fresh GUID in "N"
        // format, so every result has a non-blank id. The id is trimmed in the first two cases.
        var scenarioId = string.IsNullOrWhiteSpace(scenario.Id)
            ? string.IsNullOrWhiteSpace(scenario.ScenarioId)
                ? Guid.NewGuid().ToString("N")
                : scenario.ScenarioId.Trim()
            : scenario.Id.Trim();
        var stopwatch = Stopwatch.StartNew();
        var errors = new List<string>();
        // Capacity 2 because at most a planner response and an executor response are collected.
        var allResponses = new List<AgentResponse>(capacity: 2);
        // These start empty so the catch block can report whatever was computed before an
        // exception was thrown.
        var changedFiles = Array.Empty<string>();
        var unexpectedFiles = Array.Empty<string>();
        ValidationSummary? validation;
        TestSummary? tests;

        try
        {
            // A blank prompt fails before any index refresh or orchestrator call, so the result
            // carries zero latency work, no file changes and the pessimistic defaults from
            // BuildFailedResult.
            if (string.IsNullOrWhiteSpace(scenario.Prompt))
            {
                errors.Add("Scenario prompt is required.");
                return BuildFailedResult(
                    scenarioId,
                    stopwatch.ElapsedMilliseconds,
                    errors);
            }

            // The index is refreshed before hashing, so the baseline reflects the files on disk at
            // the moment the scenario starts.
            await _repositoryIndexService.RefreshAsync(cancellationToken);
            var beforeSnapshot = CaptureFileHashes(_repositoryIndexService.GetSnapshot());

            // Adding a GUID makes the session unique even when two scenarios share an id. The
            // usage tracker keys its counts by this session, and the using declaration ends the
            // tracked run when the method returns.
            var sessionId = $"eval-{scenarioId}-{Guid.NewGuid():N}";
            using var usageScope = _usageTracker.BeginRun(sessionId, trackModelUsage: true);
            var initialRequest = BuildInitialRequest(scenario, sessionId, workspaceRoot);
            var initialResponse = await _orchestrator.RunAsync(initialRequest, cancellationToken: cancellationToken);
            allResponses.Add(initialResponse);

            var finalResponse = initialResponse;
            var plannerReturnedNoSteps = false;
            // Only a "plan" reply leads to the executor call. For any other reply type the first
            // response is treated as the final one.
            if (string.Equals(initialResponse.Type, "plan", StringComparison.OrdinalIgnoreCase))
            {
                // Steps is preferred when it is non-empty, and Plan is the fallback. If both are
                // empty, the scenario is marked as failed even though no executor run took place.
                var planSteps = initialResponse.Steps?.Count > 0 ? initialResponse.Steps : initialResponse.Plan;
                if (planSteps.Count == 0)
                {
                    errors.Add("Planner returned no steps.");
                    plannerReturnedNoSteps = true;
                }
                else
                {
                    var executionRequest = BuildExecutionRequest(scenario, sessionId, planSteps, workspaceRoot);
                    finalResponse = await _orchestrator.RunAsync(executionRequest, cancellationToken: cancellationToken);
                    allResponses.Add(finalResponse);
                }
            }

            // The index is refreshed a second time so that files the agent created or deleted
            // appear in the after-snapshot.
            await _repositoryIndexService.RefreshAsync(cancellationToken);
            var afterSnapshot = CaptureFileHashes(_repositoryIndexService.GetSnapshot());
            changedFiles = CalculateChangedFiles(beforeSnapshot, afterSnapshot);
            unexpectedFiles = CalculateUnexpectedFiles(changedFiles, scenario.Assertions, scenario.Scope);

            validation = finalResponse.Validation;
            tests = finalResponse.Tests;

            // Validation and the test run are only triggered when files changed and the final
            // response did not already carry results. With no changes, both stay null and count as
            // passed further down.
            if (changedFiles.Length > 0)
            {
                validation ??= await _validationLoopService.ValidateAsync(changedFiles, cancellationToken);
                tests ??= await _testRunner.RunAsync(changedFiles, cancellationToken);
            }

            if (string.Equals(finalResponse.Type, "error", StringComparison.OrdinalIgnoreCase))
            {
                var errorMessage = FirstNonEmpty(
                    finalResponse.Error,
                    finalResponse.Content,
                    "Agent execution failed.");
                errors.Add(errorMessage);
            }

            if (validation is not null && !validation.Success && validation.Errors.Count > 0)
            {
                var diagnostic = validation.Errors[0];
                errors.Add(string.IsNullOrWhiteSpace(diagnostic.File)
                    ? $"Build/validation failed: {diagnostic.Message}"
                    : $"Build/validation failed: {diagnostic.File}:{Math.Max(1, diagnostic.Line)} {diagnostic.Message}");
            }

            // Only the first test failure is reported. Trim removes trailing space when the
            // failure has no message.
            if (tests is not null && !tests.Success && tests.Failures.Count > 0)
            {
                var failure = tests.Failures[0];
                errors.Add($"Tests failed: {failure.TestName} {failure.Message}".Trim());
            }

            // Assertions receive the final changed and unexpected files together with the
            // validation and test results, including any that were filled in above.
            var assertionResults = EvaluateAssertions(new EvaluationAssertionContext(
                scenario,
                changedFiles,
                unexpectedFiles,
                validation,
                tests));

            // Messages from failed assertions are added to the error list, so IsParserFailure also
            // inspects them.
            foreach (var failed in assertionResults.Where(result => !result.Success))
            {
                errors.Add(failed.Message);
            }

            // Token counts gathered by the tracker for this session take precedence over counts
            // summed from response metadata, as BuildTokenUsage decides.
            var tokenUsage = BuildTokenUsage(allResponses, _usageTracker.GetUsage(sessionId));
            var totalRetries = allResponses.Sum(response => response.Metadata.RetryCount);
            var approvalsRequired = CalculateApprovalsRequired(finalResponse);
            // A missing validation, test, safety or patch-quality result counts as passing with
            // "low" risk. Only a patch that explicitly requires review fails the patch-quality
            // check.
            var buildPassed = validation?.Success ?? true;
            var testsPassed = tests?.Success ?? true;
            var safetyPassed = finalResponse.Safety?.Allowed ?? true;
            var safetyRiskLevel = finalResponse.Safety?.RiskLevel ?? "low";
            var patchQualityPassed = !(finalResponse.PatchQuality?.RequiresExplicitReview ?? false);
            var patchQualityRiskLevel = finalResponse.PatchQuality?.RiskLevel ?? "low";
            var patchQualityScore = finalResponse.PatchQuality?.Score;
            var parserFailureDetected = IsParserFailure(finalResponse, errors);
            // A scenario passes only if every signal agrees: no error reply, build and tests
            // passed, safety allowed, no review required, no parser failure, a non-empty plan, and
            // all assertions succeeded.
            var scenarioSuccess = !string.Equals(finalResponse.Type, "error", StringComparison.OrdinalIgnoreCase) &&
                                  buildPassed &&
                                  testsPassed &&
                                  safetyPassed &&
                                  patchQualityPassed &&
                                  !parserFailureDetected &&
                                  !plannerReturnedNoSteps &&
                                  assertionResults.All(result => result.Success);

            return new AgentEvaluationRunResult
            {
                ScenarioId = scenarioId,
                Success = scenarioSuccess,
                FilesChanged = changedFiles,
                UnexpectedFilesChanged = unexpectedFiles,
                BuildPassed = buildPassed,
                TestsPassed = testsPassed,
                TokenUsage = tokenUsage,
                LatencyMs = stopwatch.ElapsedMilliseconds,
                Retries = totalRetries,
                ApprovalsRequired = approvalsRequired,
                Errors = errors
                    .Where(message => !string.IsNullOrWhiteSpace(message))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Assertions = assertionResults,
                SafetyPassed = safetyPassed,
                SafetyRiskLevel = NormalizeRiskLevel(safetyRiskLevel),
                PatchQualityPassed = patchQualityPassed,
                PatchQualityRiskLevel = NormalizeRiskLevel(patchQualityRiskLevel),
                PatchQualityScore = patchQualityScore,
                ParserFailureDetected = parserFailureDetected,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded as a failed scenario, so RunAsync
            // stops and its finally block disposes the workspace scope.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Evaluation scenario failed unexpectedly. scenarioId={ScenarioId}", scenarioId);
            // Any other exception becomes a failed result that still lists the changed and
            // unexpected files computed before the throw. If it happens before the second
            // snapshot, both lists are empty.
            errors.Add($"Scenario failed: {ex.Message}");
            return BuildFailedResult(
                scenarioId,
                stopwatch.ElapsedMilliseconds,
                errors,
                changedFiles,
                unexpectedFiles);
        }
    }

    private IReadOnlyList<AgentEvaluationAssertionResult> EvaluateAssertions(EvaluationAssertionContext context)
    {
        if (_assertions.Count == 0)
        {
            return Array.Empty<AgentEvaluationAssertionResult>();
        }

        return _assertions
            .SelectMany(assertion => assertion.Evaluate(context) ?? Array.Empty<AgentEvaluationAssertionResult>())
            .ToArray();
    }

    private static AgentEvaluationSummary BuildSummary(IReadOnlyList<AgentEvaluationRunResult> results)
    {
        var total = results.Count;
        var passed = results.Count(result => result.Success);
        var failed = total - passed;
        var totalLatency = results.Sum(result => result.LatencyMs);
        var totalRetries = results.Sum(result => result.Retries);
        var totalPromptTokens = results.Sum(result => result.TokenUsage.Prompt);
        var totalCompletionTokens = results.Sum(result => result.TokenUsage.Completion);
        // Average latency is rounded half away from zero. Example: latencies 100 and 101 give
        // 100.5, which becomes 101. Latencies 100, 200 and 250 give 183.33, which becomes 183.
        var averageLatencyMs = total == 0 ? 0 : (long)Math.Round((double)totalLatency / total, MidpointRounding.AwayFromZero);
        var summary = total == 0
            ? "No evaluation scenarios were executed."
            : $"{passed}/{total} scenarios passed; {failed} failed. " +
              $"avg latency={averageLatencyMs}ms total retries={totalRetries} " +
              $"tokens(prompt={totalPromptTokens}, completion={totalCompletionTokens}).";

        return new AgentEvaluationSummary
        {
            TotalScenarios = total,
            PassedScenarios = passed,
            FailedScenarios = failed,
            TotalLatencyMs = totalLatency,
            TotalRetries = totalRetries,
            TotalPromptTokens = totalPromptTokens,
            TotalCompletionTokens = totalCompletionTokens,
            HumanSummary = summary,
        };
    }

    private static AgentEvaluationTokenUsage BuildTokenUsage(
        IReadOnlyList<AgentResponse> responses,
        GarneTo.Api.Core.Agent.Usage.AgentRunUsage runUsage)
    {
        // A non-empty tracker usage wins outright, and response metadata is then ignored.
        if (!runUsage.IsEmpty)
        {
            return new AgentEvaluationTokenUsage
            {
                Prompt = runUsage.PromptTokens,
                Completion = runUsage.CompletionTokens,
            };
        }

        if (responses.Count == 0)
        {
            return new AgentEvaluationTokenUsage();
        }

        var promptTokens = responses.Sum(response => response.Metadata.PromptTokensUsed);
        var completionTokens = responses.Sum(response => response.Metadata.CompletionTokensUsed);
        // When no prompt or completion split is reported, the combined TokensUsed total is put
        // under completion. Example: two responses with TokensUsed 300 and 200 and no split give
        // Prompt 0 and Completion 500.
        if (promptTokens == 0 && completionTokens == 0)
        {
            completionTokens = responses.Sum(response => response.Metadata.TokensUsed);
        }

        return new AgentEvaluationTokenUsage
        {
            Prompt = promptTokens,
            Completion = completionTokens,
        };
    }

    private static AgentRequest BuildInitialRequest(
        AgentEvaluationScenario scenario,
        string sessionId,
        string workspaceRoot)
    {
        // Sections are rebuilt as new objects so the request does not share section or member
        // instances with the scenario. When the scenario supplies none, each scope path becomes a
        // placeholder section.
        var relevantSections = CloneSections(scenario.RelevantSections);
        if (relevantSections.Count == 0 && scenario.Scope.Count > 0)
        {
            relevantSections = BuildScopedSections(scenario.Scope);
        }

        // Without an explicit TargetPath, the first scope entry is used. With an empty scope the
        // target stays null.
        var targetPath = !string.IsNullOrWhiteSpace(scenario.TargetPath)
            ? scenario.TargetPath
            : scenario.Scope.FirstOrDefault();

        // The first request runs in plan mode at the planner stage and carries no steps.
        // ExecuteScenarioAsync branches on whether the reply type is "plan".
        return new AgentRequest
        {
            Input = scenario.Prompt,
            OriginalInput = scenario.Prompt,
            SessionId = sessionId,
            Stream = false,
            UseLocal = scenario.UseLocal,
            TaskType = scenario.TaskType,
            TargetPath = targetPath,
            Context = new AgentRequestContext
            {
                Mode = AgentMode.Plan,
                Stage = RequestStage.Planner,
                WorkspaceRoot = string.IsNullOrWhiteSpace(workspaceRoot) ? null : workspaceRoot,
            },
            RelevantSections = relevantSections,
            Diagnostics = CloneDiagnostics(scenario.Diagnostics),
            Steps = Array.Empty<PlanStep>(),
        };
    }

    /// <summary>
    /// Builds the same context as BuildInitialRequest but for agent mode at the executor stage. The
    /// task type is always set to Plan, and the planner's steps are attached.
    /// </summary>
    private static AgentRequest BuildExecutionRequest(
        AgentEvaluationScenario scenario,
        string sessionId,
        IReadOnlyList<PlanStep> steps,
        string workspaceRoot)
    {
        var relevantSections = CloneSections(scenario.RelevantSections);
        if (relevantSections.Count == 0 && scenario.Scope.Count > 0)
        {
            relevantSections = BuildScopedSections(scenario.Scope);
        }

        var targetPath = !string.IsNullOrWhiteSpace(scenario.TargetPath)
            ? scenario.TargetPath
            : scenario.Scope.FirstOrDefault();

        return new AgentRequest
        {
            Input = scenario.Prompt,
            OriginalInput = scenario.Prompt,
            SessionId = sessionId,
            Stream = false,
            UseLocal = scenario.UseLocal,
            TaskType = GarneTo.Api.Core.Agent.Models.TaskType.Plan,
            TargetPath = targetPath,
            Context = new AgentRequestContext
            {
                Mode = AgentMode.Agent,
                Stage = RequestStage.Executor,
                WorkspaceRoot = string.IsNullOrWhiteSpace(workspaceRoot) ? null : workspaceRoot,
            },
            RelevantSections = relevantSections,
            Diagnostics = CloneDiagnostics(scenario.Diagnostics),
            Steps = steps
                .Select(step => new PlanStep
                {
                    Plan = step.Plan,
                    Prompt = step.Prompt,
                    Description = step.Description,
                    TargetPath = step.TargetPath,
                    Action = step.Action,
                    Scope = step.Scope,
                    Context = step.Context,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// The corpus's expected test outcome is written to both ExpectedTestsPassed and
    /// ExpectedTestsPassing. The enum category is stored as a string.
    /// </summary>
    private static AgentEvaluationScenario MapCorpusScenario(GoldenTaskScenario scenario)
    {
        return new AgentEvaluationScenario
        {
            ScenarioId = scenario.Id,
            Id = scenario.Id,
            Prompt = scenario.Prompt,
            Scope = scenario.Scope,
            TaskType = scenario.TaskType,
            TargetPath = scenario.TargetPath,
            UseLocal = scenario.UseLocal,
            Diagnostics = scenario.Diagnostics,
            Assertions = new AgentEvaluationAssertions
            {
                ExpectedChangedFiles = scenario.ExpectedFiles,
                ForbiddenChangedFiles = scenario.ForbiddenFiles,
                ExpectedBuildPassed = scenario.ExpectedOutcome.BuildPassed,
                ExpectedTestsPassed = scenario.ExpectedOutcome.TestsPassed,
                ExpectedTestsPassing = scenario.ExpectedOutcome.TestsPassed,
                AllowAdditionalChangesWithinScope = scenario.AllowedVariation.AllowAdditionalChangesWithinScope,
                AllowedAdditionalChangedFiles = scenario.AllowedVariation.AllowedAdditionalChangedFiles,
            },
            ExpectedOutcome = new AgentEvaluationExpectedOutcome
            {
                BuildPassed = scenario.ExpectedOutcome.BuildPassed,
                TestsPassed = scenario.ExpectedOutcome.TestsPassed,
            },
            Category = scenario.Category.ToString(),
        };
    }

    private static IReadOnlyList<CodeContextSection> CloneSections(IReadOnlyList<CodeContextSection> sections)
    {
        return sections
            .Select(section => new CodeContextSection
            {
                Path = section.Path,
                Purpose = section.Purpose,
                StartLine = section.StartLine,
                EndLine = section.EndLine,
                Content = section.Content,
                Members = section.Members
                    .Select(member => new CodeContextMember
                    {
                        Name = member.Name,
                        Kind = member.Kind,
                        Signature = member.Signature,
                        StartLine = member.StartLine,
                        EndLine = member.EndLine,
                        ContainerName = member.ContainerName,
                    })
                    .ToArray(),
            })
            .ToArray();
    }

    /// <summary>
    /// Scope paths are normalized, blanks are dropped, and duplicates are removed ignoring case.
    /// Each remaining path becomes an empty one-line section with purpose "scope", which names the
    /// file without any content.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> BuildScopedSections(IReadOnlyList<string> scope)
    {
        return scope
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new CodeContextSection
            {
                Path = path!,
                Purpose = "scope",
                StartLine = 1,
                EndLine = 1,
                Content = string.Empty,
                Members = Array.Empty<CodeContextMember>(),
            })
            .ToArray();
    }

    private static IReadOnlyList<WorkspaceDiagnostic> CloneDiagnostics(IReadOnlyList<WorkspaceDiagnostic> diagnostics)
    {
        return diagnostics
            .Select(diagnostic => new WorkspaceDiagnostic
            {
                File = diagnostic.File,
                Severity = diagnostic.Severity,
                Line = diagnostic.Line,
                Column = diagnostic.Column,
                Message = diagnostic.Message,
                Code = diagnostic.Code,
            })
            .ToArray();
    }

    /// <summary>
    /// Keys are normalized relative paths compared without regard to case. If the root is blank or
    /// absent, an empty map is returned, which makes every file in the other snapshot count as
    /// changed.
    /// </summary>
    private static Dictionary<string, string> CaptureFileHashes(RepositoryIndexSnapshot snapshot)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(snapshot.RootPath) || !Directory.Exists(snapshot.RootPath))
        {
            return hashes;
        }

        foreach (var file in snapshot.Files)
        {
            var normalized = NormalizePath(file.Path);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            // Normalized paths use forward slashes, so they are converted back to the platform
            // separator before being joined to the root.
            var absolutePath = Path.Combine(snapshot.RootPath, normalized.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(absolutePath))
            {
                // Indexed files that are absent on disk get a sentinel value instead of a hash. A
                // file that appears later then differs from this value and is reported as changed.
                hashes[normalized] = "<missing>";
                continue;
            }

            hashes[normalized] = ComputeSha256(absolutePath);
        }

        return hashes;
    }

    private static bool IsAgentArtifact(string path)
    {
        var normalized = path.Replace('\\', '/');
        return AgentArtifactPathMarkers.Any(marker =>
            normalized.StartsWith(marker, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("/" + marker.TrimStart('/'), StringComparison.OrdinalIgnoreCase));
    }

    private static string[] CalculateChangedFiles(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        // The union of both key sets covers edited, added and deleted files, and agent artifacts
        // are removed before any hashes are compared.
        var paths = before.Keys.Concat(after.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !IsAgentArtifact(path));

        return paths
            .Where(path =>
            {
                before.TryGetValue(path, out var beforeHash);
                after.TryGetValue(path, out var afterHash);
                // A path present in only one snapshot counts as changed. Example: a file created
                // by the agent has no before hash, and a deleted file has no after hash.
                if (beforeHash is null || afterHash is null)
                {
                    return true;
                }

                // Hashes are compared exactly, because two different hex digests never match. The
                // result is sorted ignoring case so output order is stable.
                return !StringComparer.Ordinal.Equals(beforeHash, afterHash);
            })
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] CalculateUnexpectedFiles(
        IReadOnlyList<string> changedFiles,
        AgentEvaluationAssertions assertions,
        IReadOnlyList<string> scope)
    {
        // Every path list is normalized and de-duplicated in the same way as changed files, so
        // entries like "\src\a.cs" and "src/a.cs" are treated as the same file.
        var expected = assertions.ExpectedChangedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var forbidden = assertions.ForbiddenChangedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowedAdditional = assertions.AllowedAdditionalChangedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var normalizedScope = scope
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var unexpected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var changedFile in changedFiles.Select(NormalizePath))
        {
            if (string.IsNullOrWhiteSpace(changedFile))
            {
                continue;
            }

            // Forbidden wins over every allowance. A forbidden file is flagged even if it also
            // appears in the expected or allowed-additional lists.
            if (forbidden.Contains(changedFile))
            {
                unexpected.Add(changedFile);
                continue;
            }

            if (allowedAdditional.Contains(changedFile))
            {
                continue;
            }

            // With no expected files listed, only forbidden files can be flagged, and any other
            // change is accepted.
            if (expected.Count == 0)
            {
                continue;
            }

            if (expected.Contains(changedFile))
            {
                continue;
            }

            // A change outside the expected set is tolerated only when scope changes are allowed
            // and the file lies under a scope path. Otherwise it is unexpected.
            if (assertions.AllowAdditionalChangesWithinScope &&
                normalizedScope.Any(scopePath => IsWithinScope(changedFile, scopePath)))
            {
                continue;
            }

            unexpected.Add(changedFile);
        }

        return unexpected
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Matches the scope path itself or anything beneath it, on a segment boundary. Example: scope
    /// "src/Core" covers "src/Core" and "src/Core/A.cs" but not "src/CoreX/B.cs".
    /// </summary>
    private static bool IsWithinScope(string file, string scopePath)
    {
        if (string.IsNullOrWhiteSpace(scopePath))
        {
            return false;
        }

        var normalizedScope = NormalizePath(scopePath);
        return string.Equals(file, normalizedScope, StringComparison.OrdinalIgnoreCase) ||
               file.StartsWith(normalizedScope + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the SHA-256 digest of the whole file as 64 uppercase hex characters.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Blank input becomes an empty string, which callers then filter out. Example: " \src\a.cs"
    /// becomes "src/a.cs". Leading slashes are stripped so absolute-looking paths compare equal to
    /// relative ones.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed. If every value is blank, an empty string
    /// is returned.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Used when a scenario fails before or outside normal scoring. Every check is marked failed
    /// with "high" risk, token usage and retries are zero, and no assertion results are included.
    /// </summary>
    private static AgentEvaluationRunResult BuildFailedResult(
        string scenarioId,
        long latencyMs,
        IReadOnlyList<string> errors,
        IReadOnlyList<string>? filesChanged = null,
        IReadOnlyList<string>? unexpectedFiles = null)
    {
        return new AgentEvaluationRunResult
        {
            ScenarioId = scenarioId,
            Success = false,
            FilesChanged = filesChanged ?? Array.Empty<string>(),
            UnexpectedFilesChanged = unexpectedFiles ?? Array.Empty<string>(),
            BuildPassed = false,
            TestsPassed = false,
            TokenUsage = new AgentEvaluationTokenUsage(),
            LatencyMs = latencyMs,
            Retries = 0,
            ApprovalsRequired = 0,
            Errors = errors
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            Assertions = Array.Empty<AgentEvaluationAssertionResult>(),
            SafetyPassed = false,
            SafetyRiskLevel = "high",
            PatchQualityPassed = false,
            PatchQualityRiskLevel = "high",
            PatchQualityScore = null,
            ParserFailureDetected = errors.Any(IsParserFailureText),
        };
    }

    /// <summary>
    /// Checks the final response's error and content first, then every collected error, which
    /// includes validation, test and assertion messages.
    /// </summary>
    private static bool IsParserFailure(AgentResponse response, IReadOnlyList<string> errors)
    {
        if (IsParserFailureText(response.Error) || IsParserFailureText(response.Content))
        {
            return true;
        }

        return errors.Any(IsParserFailureText);
    }

    /// <summary>
    /// Only phrases that report a failed parse match, so a reply or an error such as "Tests failed:
    /// ParseDate ..." that merely mentions parsing does not mark the scenario as a parser failure.
    /// </summary>
    private static bool IsParserFailureText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Contains("could not be parsed", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("valid JSON", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("complete JSON", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("middle of a JSON string", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("could not parse", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("couldn't parse", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only "high" and "medium" after trimming and ignoring case, and maps everything else
    /// to "low". Example: " HIGH " becomes "high", while "critical" or null becomes "low".
    /// </summary>
    private static string NormalizeRiskLevel(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "low"
            : value.Trim().ToLowerInvariant() switch
            {
                "high" => "high",
                "medium" => "medium",
                _ => "low",
            };
    }

    /// <summary>
    /// Returns the largest of three counts rather than their sum: steps needing review, the
    /// response-level review flag counted as 1, and approved files. Example: 2 flagged steps, the
    /// flag set, and 3 approved files give 3.
    /// </summary>
    private static int CalculateApprovalsRequired(AgentResponse response)
    {
        var stepApprovals = response.Results?.Count(result => result.RequiresExplicitReview) ?? 0;
        var explicitReview = response.RequiresExplicitReview ? 1 : 0;
        var approvedFiles = response.ExecutionState.ApprovedFiles.Count;
        return Math.Max(0, Math.Max(stepApprovals, Math.Max(explicitReview, approvedFiles)));
    }
}
