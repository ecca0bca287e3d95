/*
 * Builds an ordered plan of file-editing steps for requests whose canonical task type is Plan, by
 * calling a language-model executor and validating what it returns. The request intent is enriched
 * in stages: cached or fresh diagnostics, a repository-graph file scope, dependency and impact
 * analysis, and hydrated file excerpts. Each stage returns a new intent record. Scope and impact
 * results are cached in the workspace state service under the session ID plus a text key built
 * from the intent, so the sync call must come before any lookup. After a path-policy gate on the
 * selected files, the executor runs in a retry loop driven by the validator's ShouldRetry flag.
 * The accepted plan is normalized, stripped of steps that only run builds or tests, and checked
 * again before telemetry, audit and the response are produced.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class PlanGenerator : IPlanGenerator
{
    /// <summary>
    /// Length cap for the three log previews (raw payload, first user message, full prompt); longer
    /// text is cut to this many characters and "..." is appended, so a 4500-character payload logs
    /// as its first 4000 characters plus "...".
    /// </summary>
    private const int MaxLoggedPlanPayloadChars = 4000;
    /// <summary>
    /// Character budget for one workspace file's text inside a hydrated planning section; the
    /// excerpt is cut to this length before the symbol facts are prepended, so the facts themselves
    /// do not count against it.
    /// </summary>
    private const int PlanningHydratedContextMaxChars = 5000;
    private readonly IPromptResolver _promptResolver;
    private readonly IAgentExecutor _executor;
    private readonly IPlanValidator _planValidator;
    private readonly IRepositoryGraphService _repositoryGraphService;
    private readonly IDependencyAnalysisService _dependencyAnalysisService;
    private readonly IImpactAnalysisService _impactAnalysisService;
    private readonly ITestDiscoveryService _testDiscoveryService;
    /// <summary>
    /// Holds the per-session caches (graph scope, impact, diagnostics, latest impacted files) that
    /// let repeated calls in the same session skip analysis work.
    /// </summary>
    private readonly IWorkspaceIntelligenceStateService _workspaceIntelligenceStateService;
    private readonly IAgentOptimizationPolicyService _optimizationPolicyService;
    private readonly IAgentSafetyPolicyEngine _safetyPolicyEngine;
    private readonly IAgentTelemetry _telemetry;
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly IAgentAuditTrailService _auditTrailService;
    private readonly ILogger<PlanGenerator> _logger;

    /// <summary>
    /// Only an exact TaskType.Plan passes; a null task type, which is what a missing canonical
    /// envelope yields at the call site, returns false and leads to the skip response.
    /// </summary>
    public static bool ShouldRunPlanner(TaskType? taskType)
    {
        return taskType == TaskType.Plan;
    }

    /// <summary>
    /// The eight leading dependencies are stored as given, while each of the last six optional
    /// services falls back to its shared Null-named instance, so GenerateAsync calls them without
    /// null checks.
    /// </summary>
    public PlanGenerator(
        IPromptResolver promptResolver,
        IAgentExecutor executor,
        IPlanValidator planValidator,
        IRepositoryGraphService repositoryGraphService,
        IDependencyAnalysisService dependencyAnalysisService,
        IImpactAnalysisService impactAnalysisService,
        ITestDiscoveryService testDiscoveryService,
        ILogger<PlanGenerator> logger,
        IWorkspaceIntelligenceStateService? workspaceIntelligenceStateService = null,
        IAgentOptimizationPolicyService? optimizationPolicyService = null,
        IAgentSafetyPolicyEngine? safetyPolicyEngine = null,
        IAgentTelemetry? telemetry = null,
        IAgentPolicyControlService? policyControlService = null,
        IAgentAuditTrailService? auditTrailService = null)
    {
        _promptResolver = promptResolver;
        _executor = executor;
        _planValidator = planValidator;
        _repositoryGraphService = repositoryGraphService;
        _dependencyAnalysisService = dependencyAnalysisService;
        _impactAnalysisService = impactAnalysisService;
        _testDiscoveryService = testDiscoveryService;
        _workspaceIntelligenceStateService = workspaceIntelligenceStateService ?? NullWorkspaceIntelligenceStateService.Instance;
        _optimizationPolicyService = optimizationPolicyService ?? NullAgentOptimizationPolicyService.Instance;
        _safetyPolicyEngine = safetyPolicyEngine ?? NullAgentSafetyPolicyEngine.Instance;
        _telemetry = telemetry ?? NullAgentTelemetry.Instance;
        _policyControlService = policyControlService ?? NullAgentPolicyControlService.Instance;
        _auditTrailService = auditTrailService ?? NullAgentAuditTrailService.Instance;
        _logger = logger;
    }

    /// <summary>
    /// Returns one of three response shapes: "skip-plan" when the task type is not Plan, "error"
    /// when policy or validation stops the plan, and "plan" with steps and test impact. The stream
    /// callback and cancellation token are forwarded to the executor on every attempt.
    /// </summary>
    public async Task<AgentResponse> GenerateAsync(
        AgentIntent intent,
        Func<AgentStreamEvent, Task>? onStream = null,
        CancellationToken cancellationToken = default)
    {
        // Started before the skip check so that the failure responses report elapsed time for the
        // whole call, including analysis and every model attempt.
        var stopwatch = Stopwatch.StartNew();
        // Any task type other than Plan, including a missing canonical envelope, returns at once
        // without touching caches, analysis services or the executor.
        if (!ShouldRunPlanner(intent.CanonicalEnvelope?.ResolvedTaskType))
        {
            _logger.LogInformation(
                "Planner skipped for taskType={TaskType}",
                intent.CanonicalEnvelope?.ResolvedTaskType);
            // The skip response carries all-zero metadata because no model call was made; callers
            // distinguish it by the "skip-plan" type, not by an error field.
            return new AgentResponse
            {
                Type = "skip-plan",
                Content = "Planner skipped for RepoModify; go straight to diff generation.",
                Diff = null,
                Steps = null,
                Metadata = new ResponseMetadata
                {
                    TokensUsed = 0,
                    PromptTokensUsed = 0,
                    CompletionTokensUsed = 0,
                    RetryCount = 0,
                    ExecutionTime = 0
                }
            };
        }

        // Must run before the cache reads below so that scope and impact lookups see repository
        // state for this session.
        _workspaceIntelligenceStateService.SynchronizeRepositoryState(intent.SessionId);
        // Fills in cached diagnostics when the request brings none; the impact cache key built
        // later includes diagnostics, so this has to happen first.
        var intentWithDiagnostics = ApplyDiagnosticsCache(intent);
        // This key leaves out diagnostics and the impact flag, so a change in diagnostics alone
        // does not discard a cached graph scope for the same input, target and discovered files.
        var repositoryScopeCacheKey = BuildRepositoryScopeCacheKey(intentWithDiagnostics);
        if (!_workspaceIntelligenceStateService.TryGetRepositoryGraphScope(
                intentWithDiagnostics.SessionId,
                repositoryScopeCacheKey,
                out var graphScopedFiles))
        {
            // The graph query uses the user's original wording when present and falls back to the
            // objective; 16 is passed as the file limit for the scope.
            graphScopedFiles = _repositoryGraphService.ResolvePlanningFiles(
                string.IsNullOrWhiteSpace(intentWithDiagnostics.OriginalInput) ? intentWithDiagnostics.Objective : intentWithDiagnostics.OriginalInput,
                intentWithDiagnostics.DiscoveredFiles,
                16);
            // The result is cached even when it is empty, so a later call with the same key reuses
            // it instead of querying the graph again.
            _workspaceIntelligenceStateService.SetRepositoryGraphScope(
                intentWithDiagnostics.SessionId,
                repositoryScopeCacheKey,
                graphScopedFiles);
        }
        else
        {
            _optimizationPolicyService.RecordScopeCacheHit(intentWithDiagnostics.SessionId);
        }
        // Folds the scoped files into DiscoveredFiles, so the impact cache key below already
        // reflects the graph scope.
        var intentWithGraphScope = ApplyGraphScope(intentWithDiagnostics, graphScopedFiles);
        var includesImpactAnalysis = _impactAnalysisService.RequiresImpactAnalysis(intentWithGraphScope);
        // Decided from the request text and target, before the cache lookup, so a cache hit still
        // knows whether dependency analysis was wanted for logging.
        var includeDependencyAnalysis = ShouldRunDependencyAnalysisForPlanning(intentWithGraphScope);
        // Unlike the scope key, this key includes up to 80 diagnostics and the impact-analysis
        // flag, so requests that differ only in those do not share an entry.
        var impactCacheKey = BuildImpactCacheKey(intentWithGraphScope, includesImpactAnalysis);
        WorkspaceImpactCacheEntry? cachedImpact;
        DependencyImpactSet impact;
        ImpactAnalysisResult? analysis;
        if (_workspaceIntelligenceStateService.TryGetImpactCache(
                intentWithGraphScope.SessionId,
                impactCacheKey,
                out cachedImpact))
        {
            // Entries written by the miss branch below always hold a DependencyImpact, because
            // impact is either the analysis result or a new empty set there.
            impact = cachedImpact.DependencyImpact!;
            // The cached analysis is used only when this call asks for impact analysis; since the
            // flag is part of the key, a hit with the flag on came from a call that also had it
            // on.
            analysis = includesImpactAnalysis ? cachedImpact.ImpactAnalysis : null;
            _optimizationPolicyService.RecordImpactCacheHit(intentWithGraphScope.SessionId);
        }
        else
        {
            analysis = includesImpactAnalysis
                ? _impactAnalysisService.Analyze(intentWithGraphScope)
                : null;
            // When dependency analysis is not wanted, an empty impact set keeps the later merging
            // code free of null handling.
            impact = includeDependencyAnalysis
                ? _dependencyAnalysisService.AnalyzeImpact(intentWithGraphScope)
                : new DependencyImpactSet();
            // The union of primary, dependent and recommended files is normalized, blanks are
            // dropped and duplicates are removed case-insensitively (first spelling kept), then
            // stored in the cache entry alongside the raw results.
            var impactedFiles = impact.PrimaryFiles.Concat(impact.DependentFiles)
                .Concat(analysis?.RecommendedFiles ?? Array.Empty<string>())
                .Select(ScopedSectionPathRules.NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _workspaceIntelligenceStateService.SetImpactCache(
                intentWithGraphScope.SessionId,
                impactCacheKey,
                new WorkspaceImpactCacheEntry
                {
                    DependencyImpact = impact,
                    ImpactAnalysis = analysis,
                    ImpactedFiles = impactedFiles
                });
        }
        if (!includeDependencyAnalysis)
        {
            _logger.LogInformation(
                "Skipping dependency analysis for planner input. targetPath={TargetPath} objective={Objective}",
                intentWithGraphScope.TargetPath ?? "<none>",
                intentWithGraphScope.Objective);
        }
        // Produces the intent the prompt is built from: merged and scoped file lists, hydrated
        // file excerpts, trimmed impact data and the scope policy's canonical envelope.
        var planningIntent = ApplyPlanningAnalysis(intentWithGraphScope, impact, analysis);
        var resolvedFiles = PlanningTargetResolver.GetRequiredPaths(planningIntent);
        // Recorded before the policy check, so the audit trail lists the selection even when one
        // of its files is then blocked.
        _auditTrailService.Record(
            planningIntent.SessionId,
            "files_selected",
            resolvedFiles,
            $"Planner selected {resolvedFiles.Count} file(s) before prompt generation.");
        // The first file that policy rejects ends the call with a failure response; token counts
        // are zero because no model call has happened yet.
        foreach (var selectedFile in resolvedFiles)
        {
            var policy = _policyControlService.EvaluatePath(selectedFile);
            if (!policy.Allowed)
            {
                _auditTrailService.Record(
                    planningIntent.SessionId,
                    "policy_blocked",
                    resolvedFiles,
                    $"Planner scope blocked by path policy. file={ScopedSectionPathRules.NormalizePath(selectedFile)} reason={policy.Reason}");
                return CreatePlanFailureResponse(0, 0, 0, stopwatch.ElapsedMilliseconds, policy.Reason);
            }
        }

        // An empty resolution leaves the session's previous latest-impacted list in place instead
        // of clearing it.
        if (resolvedFiles.Count > 0)
        {
            _workspaceIntelligenceStateService.SetLatestImpactedFiles(
                planningIntent.SessionId,
                resolvedFiles);
        }
        // Test impact is discovered from the resolved files before planning and returned only with
        // a successful plan.
        var testImpact = _testDiscoveryService.Discover(resolvedFiles);
        _logger.LogInformation(
            "Starting plan generation for {TargetPath}. resolvedFilesCount={ResolvedFilesCount} dependencyDependentCount={DependencyDependentCount} impactRisk={ImpactRisk} resolvedFiles={ResolvedFiles}",
            planningIntent.TargetPath ?? "<none>",
            resolvedFiles.Count,
            impact.DependentFiles.Count,
            analysis?.RiskLevel ?? "none",
            resolvedFiles);
        var prompt = _promptResolver.Resolve(planningIntent, TaskType.Plan);
        // The info-level log shows only the first user message; the full multi-message prompt is
        // written at debug level below.
        _logger.LogInformation(
            "Planner using input: {PlannerInput}",
            BuildPlannerInputPreview(prompt));
        _logger.LogInformation(
            "Planner prompt type: {PromptType}",
            prompt.PromptType);
        _logger.LogDebug(
            "Final planner prompt: {PlannerPrompt}",
            BuildPromptPreview(prompt));
        // Token counters accumulate over every attempt, so the response reports the total spent on
        // retries as well.
        var totalTokens = 0;
        var promptTokens = 0;
        var completionTokens = 0;
        var attempt = 0;
        ExecutionEnvelope execution;
        ValidationReport validation;
        PlanResult? completedPlan;
        ExecutionEnvelope? completedExecution;

        // The loop ends only when a report is valid or has ShouldRetry false; attempt starts at 0,
        // is passed to the executor and grows by one per retry.
        while (true)
        {
            execution = await _executor.ExecuteAsync(
                prompt,
                planningIntent,
                planningIntent.UseLocal,
                attempt,
                onStream,
                cancellationToken);
            // Prompt and completion counts are clamped at zero per attempt while the total is
            // added as reported; an attempt reporting -1 prompt tokens adds 0 to promptTokens.
            totalTokens += execution.ProviderResponse.TotalTokens;
            promptTokens += Math.Max(0, execution.ProviderResponse.PromptTokens);
            completionTokens += Math.Max(0, execution.ProviderResponse.CompletionTokens);
            _logger.LogInformation(
                "Planner raw LLM response for {TargetPath}: {PlanResponsePreview}",
                planningIntent.TargetPath ?? "<none>",
                BuildPayloadPreview(execution));

            // Normalizes the returned plan before validation, so the validator always sees trimmed
            // fields and a lower-case action rather than the raw model shape.
            validation = ValidatePlanAttempt(execution, planningIntent, out completedPlan, out completedExecution);
            if (validation.IsValid || !validation.ShouldRetry)
            {
                break;
            }

            _logger.LogWarning(
                "Retrying plan generation for {TargetPath} after attempt {Attempt}. Issues: {Issues}",
                planningIntent.TargetPath ?? "<none>",
                attempt + 1,
                validation.Issues);
            // The retry prompt receives the normalized envelope when one exists; when the result
            // was not a PlanResult, completedExecution is null and the raw envelope is passed
            // instead.
            prompt = _promptResolver.CreateRetryPrompt(
                planningIntent,
                TaskType.Plan,
                prompt,
                completedExecution ?? execution,
                validation);
            attempt++;
        }

        _logger.LogInformation(
            "Planner validation result for {TargetPath}. isValid={IsValid} stepCount={StepCount} issues={Issues}",
            planningIntent.TargetPath ?? "<none>",
            validation.IsValid,
            completedPlan?.Steps.Count ?? 0,
            validation.Issues);

        // Stopped before both failure and success paths so that telemetry and response metadata
        // report the same elapsed time.
        stopwatch.Stop();
        // A report that is valid but yields a null or empty plan is still treated as a failure,
        // with "no valid steps" as the reason when the report has no issues.
        if (!validation.IsValid || completedPlan is null || completedPlan.Steps.Count == 0)
        {
            var error = BuildPlanFailureReason(validation.Issues);
            _logger.LogWarning(
                "Plan generation failed for {TargetPath}. Reasons: {Reasons}",
                planningIntent.TargetPath ?? "<none>",
                validation.Issues.Count > 0 ? validation.Issues : new[] { error });
            // Step count and output size are reported as 0 on this path, since no plan is
            // accepted.
            EmitPlannerTelemetry(prompt, execution, stopwatch.ElapsedMilliseconds, 0, 0, false, validation.Issues);
            _auditTrailService.Record(
                planningIntent.SessionId,
                "plan_generated",
                resolvedFiles,
                $"Plan generation failed: {error}");
            return CreatePlanFailureResponse(totalTokens, promptTokens, completionTokens, stopwatch.ElapsedMilliseconds, error);
        }

        // Dropping run-the-build or run-the-tests steps happens after validation, so the removed
        // steps have already passed the first check.
        var executablePlan = RemoveValidationOnlySteps(completedPlan);
        if (!ReferenceEquals(executablePlan, completedPlan) &&
            executablePlan.Steps.Count != completedPlan.Steps.Count)
        {
            _logger.LogInformation(
                "Removed validation-only planner step(s) before diff execution. originalStepCount={OriginalStepCount} executableStepCount={ExecutableStepCount}",
                completedPlan.Steps.Count,
                executablePlan.Steps.Count);
            completedPlan = executablePlan;
        }

        // Re-validates the filtered plan, because removing steps can leave it empty or change what
        // the validator sees; the synthetic envelope marks it as parsed on attempt 1.
        var planValidation = RunFinalSanityCheck(completedPlan, planningIntent);
        _logger.LogInformation(
            "Planner final sanity result for {TargetPath}. isValid={IsValid} stepCount={StepCount} issues={Issues}",
            planningIntent.TargetPath ?? "<none>",
            planValidation.IsValid,
            completedPlan.Steps.Count,
            planValidation.Issues);
        // An empty plan fails here even if the validator accepts it, so a plan made only of
        // validation-only steps never reaches diff execution.
        if (!planValidation.IsValid || completedPlan.Steps.Count == 0)
        {
            var error = BuildPlanFailureReason(planValidation.Issues);
            _logger.LogWarning(
                "Plan final validation failed for {TargetPath}. Reasons: {Reasons}",
                planningIntent.TargetPath ?? "<none>",
                planValidation.Issues.Count > 0 ? planValidation.Issues : new[] { error });
            EmitPlannerTelemetry(prompt, execution, stopwatch.ElapsedMilliseconds, completedPlan.Steps.Count, 0, false, planValidation.Issues);
            _auditTrailService.Record(
                planningIntent.SessionId,
                "plan_generated",
                resolvedFiles,
                $"Plan generation failed final sanity checks: {error}");
            return CreatePlanFailureResponse(totalTokens, promptTokens, completionTokens, stopwatch.ElapsedMilliseconds, error);
        }

        _logger.LogInformation(
            "Plan generation succeeded for {TargetPath}. stepCount={StepCount}",
            planningIntent.TargetPath ?? "<none>",
            completedPlan.Steps.Count);
        // The success audit lists the normalized target path of each step, skipping steps whose
        // path normalizes to blank.
        _auditTrailService.Record(
            planningIntent.SessionId,
            "plan_generated",
            completedPlan.Steps
                .Select(static step => ScopedSectionPathRules.NormalizePath(step.TargetPath))
                .Where(static path => !string.IsNullOrWhiteSpace(path))
                .Select(static path => path!)
                .ToArray(),
            $"Plan generated successfully with {completedPlan.Steps.Count} step(s).");

        // The serialized steps are used only to measure output size for telemetry; the response
        // returns the step objects themselves.
        var planPayload = JsonSerializer.Serialize(completedPlan.Steps);
        EmitPlannerTelemetry(prompt, execution, stopwatch.ElapsedMilliseconds, completedPlan.Steps.Count, planPayload.Length, true, Array.Empty<string>());

        return new AgentResponse
        {
            Type = "plan",
            Content = string.Empty,
            Diff = null,
            Steps = completedPlan.Steps,
            TestImpact = testImpact,
            Metadata = new ResponseMetadata
            {
                TokensUsed = totalTokens,
                PromptTokensUsed = promptTokens,
                CompletionTokensUsed = completionTokens,
                RetryCount = 0,
                ExecutionTime = stopwatch.ElapsedMilliseconds
            }
        };
    }

    /// <summary>
    /// Wraps a reason into an "error" response with the same text in Error and Content; a reason of
    /// "no valid steps" becomes "Plan generation failed: no valid steps". Prompt and completion
    /// counts are clamped at zero, while the total is passed through.
    /// </summary>
    private static AgentResponse CreatePlanFailureResponse(
        int totalTokens,
        int promptTokens,
        int completionTokens,
        long executionTime,
        string reason)
    {
        var error = $"Plan generation failed: {reason}";

        return new AgentResponse
        {
            Type = "error",
            Error = error,
            Content = error,
            Diff = null,
            Steps = null,
            Metadata = new ResponseMetadata
            {
                TokensUsed = totalTokens,
                PromptTokensUsed = Math.Max(0, promptTokens),
                CompletionTokensUsed = Math.Max(0, completionTokens),
                RetryCount = 0,
                ExecutionTime = executionTime
            }
        };
    }

    /// <summary>
    /// Builds a fresh envelope around the already-normalized plan, so this check judges only the
    /// filtered steps, not the raw payload or parse state of the last attempt.
    /// </summary>
    private ValidationReport RunFinalSanityCheck(PlanResult plan, AgentIntent intent)
    {
        return _planValidator.Validate(new ExecutionEnvelope
        {
            TaskType = TaskType.Plan,
            Attempt = 1,
            Result = plan,
            ParsedSuccessfully = true
        }, intent);
    }

    /// <summary>
    /// Has three outcomes: a non-plan result goes straight to the validator with both out values
    /// null; a normalization exception becomes an invalid, non-retryable report; otherwise the
    /// validator judges a copy of the envelope that carries the normalized plan.
    /// </summary>
    private ValidationReport ValidatePlanAttempt(
        ExecutionEnvelope execution,
        AgentIntent intent,
        out PlanResult? completedPlan,
        out ExecutionEnvelope? completedExecution)
    {
        // A failed parse or an unexpected result type leaves the validator to decide whether a
        // retry is worthwhile.
        if (execution.Result is not PlanResult planResult)
        {
            completedPlan = null;
            completedExecution = null;
            return _planValidator.Validate(execution, intent);
        }

        // An exception here ends the retry loop, since ShouldRetry is false; the out envelope
        // still records the message as a parse error for callers.
        try
        {
            completedPlan = EnsureCoveredPlan(planResult, intent);
        }
        catch (Exception ex)
        {
            completedPlan = null;
            completedExecution = new ExecutionEnvelope
            {
                TaskType = execution.TaskType,
                Attempt = execution.Attempt,
                RawPayload = execution.RawPayload,
                Result = null,
                ParsedSuccessfully = false,
                ParseError = $"Plan normalization failed: {ex.Message}",
                ProviderResponse = execution.ProviderResponse
            };
            return new ValidationReport
            {
                IsValid = false,
                Issues = [$"Plan normalization failed: {ex.Message}"],
                ShouldRetry = false
            };
        }

        // The copy keeps the original parse status, raw payload and provider response, replacing
        // only Result, so retry prompts and telemetry still see what the model actually sent.
        completedExecution = new ExecutionEnvelope
        {
            TaskType = execution.TaskType,
            Attempt = execution.Attempt,
            RawPayload = execution.RawPayload,
            Result = completedPlan,
            ParsedSuccessfully = execution.ParsedSuccessfully,
            ParseError = execution.ParseError,
            ProviderResponse = execution.ProviderResponse
        };
        return _planValidator.Validate(completedExecution, intent);
    }

    /// <summary>
    /// Returns the same instance when no step is removed, so a reference comparison by the caller
    /// tells whether filtering changed anything.
    /// </summary>
    private static PlanResult RemoveValidationOnlySteps(PlanResult plan)
    {
        var stepsToExecute = plan.Steps
            .Where(step => !IsValidationOnlyStep(step))
            .ToArray();

        if (stepsToExecute.Length != plan.Steps.Count)
        {
            return new PlanResult(stepsToExecute);
        }

        return plan;
    }

    /// <summary>
    /// Flags a modify or generate step whose text only asks to run a build, test or lint command.
    /// "Run dotnet test to verify" matches the command pattern and not the code-change pattern, so
    /// it returns true. "Update the controller method and run tests" also changes code, so it
    /// returns false. "Run the build and update the code if tests fail" changes code but has the
    /// conditional phrase, so it returns true.
    /// </summary>
    private static bool IsValidationOnlyStep(PlanStep step)
    {
        // The prompt's action takes precedence over the step's; steps with any other action, or
        // none, are never treated as validation-only.
        var action = step.Prompt?.Action ?? step.Action ?? string.Empty;
        if (!string.Equals(action, "modify", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "generate", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // string.Join turns null fields into empty strings, so a step with every field null yields
        // only newline characters and is caught by the whitespace check below.
        var combinedText = string.Join(
            "\n",
            step.Plan,
            step.Description,
            step.Context,
            step.Prompt?.Instruction,
            step.Prompt?.Scope,
            step.Prompt?.Context);
        if (string.IsNullOrWhiteSpace(combinedText))
        {
            return false;
        }

        // Matches "run" or "execute" followed within 80 characters by a build, test or lint word,
        // or a tool name such as dotnet or npm followed within 80 characters by build, test, lint
        // or check.
        var mentionsValidationCommand = Regex.IsMatch(
            combinedText,
            @"\b(run|execute)\b[\s\S]{0,80}\b(build|test|tests|validation|validate|lint|typecheck|type-check)\b|\b(dotnet|npm|yarn|pnpm|pytest|mvn|gradle|cargo|go)\b[\s\S]{0,80}\b(build|test|tests|lint|check)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!mentionsValidationCommand)
        {
            return false;
        }

        // A verb such as add, update or refactor followed within 80 characters by a code noun
        // means the step edits code, which keeps it in the plan unless the conditional phrase
        // below is present.
        var changesCode = Regex.IsMatch(
            combinedText,
            @"\b(add|modify|change|update|fix|implement|insert|replace|remove|delete|refactor)\b[\s\S]{0,80}\b(code|file|method|class|controller|service|test method|assert|validation|error handling)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return !changesCode ||
            Regex.IsMatch(
                combinedText,
                @"\bif\s+(?:tests?|build|validation)\s+fail",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Joins all issues with "; ", so two issues "missing target" and "empty instruction" give
    /// "missing target; empty instruction"; with no issues the fixed reason "no valid steps" is
    /// used.
    /// </summary>
    private static string BuildPlanFailureReason(IReadOnlyList<string> issues)
    {
        if (issues.Count > 0)
        {
            return string.Join("; ", issues);
        }

        return "no valid steps";
    }

    /// <summary>
    /// A default JsonElement has ValueKind Undefined and would throw on GetRawText, so it is mapped
    /// to the "&lt;empty&gt;" placeholder like blank text.
    /// </summary>
    private static string BuildPayloadPreview(ExecutionEnvelope execution)
    {
        var raw = execution.RawPayload.ValueKind == JsonValueKind.Undefined
            ? string.Empty
            : execution.RawPayload.GetRawText();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "<empty>";
        }

        return raw.Length <= MaxLoggedPlanPayloadChars
            ? raw
            : raw[..MaxLoggedPlanPayloadChars] + "...";
    }

    /// <summary>
    /// Uses only the first message whose role is "user", compared case-insensitively; no such
    /// message, or blank content, logs "&lt;empty&gt;".
    /// </summary>
    private static string BuildPlannerInputPreview(StructuredPrompt prompt)
    {
        var plannerInput = prompt.Messages
            .FirstOrDefault(message => string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))
            ?.Content
            ?.ToString();
        if (string.IsNullOrWhiteSpace(plannerInput))
        {
            return "<empty>";
        }

        return plannerInput.Length <= MaxLoggedPlanPayloadChars
            ? plannerInput
            : plannerInput[..MaxLoggedPlanPayloadChars] + "...";
    }

    /// <summary>
    /// Each message is rendered as its role in brackets, a newline, then its content, with blank
    /// lines between messages, and the whole text is cut to the log cap.
    /// </summary>
    private static string BuildPromptPreview(StructuredPrompt prompt)
    {
        var combined = string.Join(
            "\n\n",
            prompt.Messages.Select(message => $"[{message.Role}]\n{message.Content}"));
        return combined.Length <= MaxLoggedPlanPayloadChars
            ? combined
            : combined[..MaxLoggedPlanPayloadChars] + "...";
    }

    /// <summary>
    /// A null step list is treated as empty and null entries are dropped before each remaining step
    /// is normalized; the result is always a new PlanResult, even when no steps are left.
    /// </summary>
    private static PlanResult EnsureCoveredPlan(PlanResult plan, AgentIntent intent)
    {
        var normalizedSteps = (plan.Steps ?? Array.Empty<PlanStep>())
            .Where(step => step is not null)
            .Select(NormalizePlanStep)
            .ToList();

        if (normalizedSteps.Count == 0)
        {
            return new PlanResult(Array.Empty<PlanStep>());
        }

        return new PlanResult(normalizedSteps);
    }

    /// <summary>
    /// The step's own fields win over its prompt's here, and the prompt is normalized first so that
    /// fallbacks read already-trimmed values. For a step with Action null and Prompt.Action "
    /// Modify ", the prompt action becomes "modify", and the step's action becomes "modify" as
    /// well.
    /// </summary>
    private static PlanStep NormalizePlanStep(PlanStep step)
    {
        var normalizedPrompt = NormalizePlanStepPrompt(step);
        // The plan text falls back from Plan to Description to the prompt instruction, and
        // Description then falls back to that plan text, so both are non-empty whenever any of the
        // three is set.
        var normalizedPlan = FirstNonEmpty(
            step.Plan,
            step.Description,
            normalizedPrompt.Instruction);
        var normalizedAction = NormalizePlanAction(
            FirstNonEmpty(step.Action, normalizedPrompt.Action));
        var normalizedTargetPath = FirstNonEmpty(step.TargetPath, normalizedPrompt.TargetPath);
        var normalizedScope = FirstNonEmpty(step.Scope, normalizedPrompt.Scope);
        var normalizedContext = FirstNonEmpty(step.Context, normalizedPrompt.Context);

        return new PlanStep
        {
            Plan = normalizedPlan,
            Prompt = normalizedPrompt,
            Description = FirstNonEmpty(step.Description, normalizedPlan),
            TargetPath = normalizedTargetPath,
            Action = normalizedAction,
            Scope = normalizedScope,
            Context = normalizedContext
        };
    }

    private static PlanStepExecutionPrompt NormalizePlanStepPrompt(PlanStep step)
    {
        var prompt = step.Prompt;
        // Here the prompt's own fields take precedence over the step's, the reverse of
        // NormalizePlanStep. Both sides therefore agree when either one is set. A missing
        // step.Prompt is treated as an empty prompt.
        prompt ??= new PlanStepExecutionPrompt();
        var normalizedTargetPath = FirstNonEmpty(prompt.TargetPath, step.TargetPath);
        var normalizedAction = NormalizePlanAction(
            FirstNonEmpty(prompt.Action, step.Action));
        var normalizedScope = FirstNonEmpty(prompt.Scope, step.Scope);
        var normalizedContext = FirstNonEmpty(prompt.Context, step.Context);
        var normalizedInstruction = FirstNonEmpty(prompt.Instruction, step.Description, step.Plan);
        // Blank entries are dropped and duplicates removed case-insensitively, keeping the first
        // spelling; entries are not trimmed or path-normalized here.
        var normalizedAllowedFiles = (prompt.AllowedFiles ?? Array.Empty<string>())
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty allow-list falls back to the single target path, so a step with a target always
        // permits editing at least that file.
        if (normalizedAllowedFiles.Length == 0 &&
            !string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            normalizedAllowedFiles = new[] { normalizedTargetPath! };
        }

        // MemberName and MemberSignatureHint are copied unchanged; every other field is trimmed or
        // rebuilt above.
        return new PlanStepExecutionPrompt
        {
            TargetPath = normalizedTargetPath,
            Action = normalizedAction,
            Instruction = normalizedInstruction,
            Scope = normalizedScope,
            Context = normalizedContext,
            MemberName = prompt.MemberName,
            MemberSignatureHint = prompt.MemberSignatureHint,
            AllowedFiles = normalizedAllowedFiles
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies; FirstNonEmpty("  ", " a ", "b") gives "a".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim()
            ?? string.Empty;
    }

    /// <summary>
    /// Only "modify" and "generate" survive, matched case-insensitively after trimming and returned
    /// in lower case; any other verb, such as "Create", and null both become an empty string.
    /// </summary>
    private static string NormalizePlanAction(string? action)
    {
        return action?.Trim() switch
        {
            _ when string.Equals(action?.Trim(), "modify", StringComparison.OrdinalIgnoreCase) => "modify",
            _ when string.Equals(action?.Trim(), "generate", StringComparison.OrdinalIgnoreCase) => "generate",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Token counts, finish reason and attempt come from the last envelope only, while the response
    /// metadata carries totals over all attempts. Attempt is reported one-based; a parse failure
    /// adds its classification, a "length" finish reason adds "truncated_json", and duplicate flags
    /// are removed case-insensitively.
    /// </summary>
    private void EmitPlannerTelemetry(
        StructuredPrompt prompt,
        ExecutionEnvelope execution,
        long latencyMs,
        int stepCount,
        int outputSize,
        bool isValid,
        IReadOnlyList<string> validationIssues)
    {
        var anomalyFlags = new List<string>();
        if (!execution.ParsedSuccessfully)
        {
            var classification = AgentTelemetryClassifier.ClassifyParseFailure(execution.ParseError);
            if (!string.IsNullOrWhiteSpace(classification))
            {
                anomalyFlags.Add(classification);
            }
        }

        if (string.Equals(execution.ProviderResponse.FinishReason, "length", StringComparison.OrdinalIgnoreCase))
        {
            anomalyFlags.Add("truncated_json");
        }

        _telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "planner_output",
            TaskType = TaskType.Plan,
            PromptType = prompt.PromptType,
            TemplateId = prompt.TemplateId,
            Attempt = execution.Attempt + 1,
            PromptTokenCount = execution.ProviderResponse.PromptTokens,
            CompletionTokenCount = execution.ProviderResponse.CompletionTokens,
            FinishReason = execution.ProviderResponse.FinishReason,
            LatencyMs = latencyMs,
            ParseFailed = !execution.ParsedSuccessfully,
            ParseFailureReason = execution.ParseError,
            ValidationFailed = !isValid,
            ValidationIssues = validationIssues,
            PlannerStepCount = stepCount,
            PlannerOutputSize = outputSize,
            ResponseMode = execution.ProviderResponse.ResponseMode,
            ContextAllocatedTokens = prompt.ContextBudgetSummary?.AllocatedTokens,
            ContextTotalBudget = prompt.ContextBudgetSummary?.TotalBudget,
            ContextCompressedTokens = prompt.ContextBudgetSummary?.CompressedTokens,
            ContextTruncatedTokens = prompt.ContextBudgetSummary?.TruncatedTokens,
            ContextCategoryCount = prompt.ContextBudgetSummary?.CategoryCount,
            AnomalyFlags = anomalyFlags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        });
    }

    /// <summary>
    /// Incoming diagnostics overwrite the session cache and are used as they are. With none
    /// incoming, cached diagnostics are copied into a new intent, and when the cache is empty too
    /// the intent is returned unchanged.
    /// </summary>
    private AgentIntent ApplyDiagnosticsCache(AgentIntent intent)
    {
        if (intent.Diagnostics.Count > 0)
        {
            _workspaceIntelligenceStateService.UpdateDiagnostics(intent.SessionId, intent.Diagnostics);
            return intent;
        }

        var cachedDiagnostics = _workspaceIntelligenceStateService.GetDiagnostics(intent.SessionId);
        if (cachedDiagnostics.Count == 0)
        {
            return intent;
        }

        // Only Diagnostics differs from the source intent; fields not listed in this expression
        // are still copied by the with expression.
        return intent with
        {
            SessionId = intent.SessionId,
            Objective = intent.Objective,
            OriginalInput = intent.OriginalInput,
            TargetPath = intent.TargetPath,
            OutputPath = intent.OutputPath,
            IdeAction = intent.IdeAction,
            RelevantSections = intent.RelevantSections,
            DiscoveredFiles = intent.DiscoveredFiles,
            DependencyImpact = intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = cachedDiagnostics,
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted
        };
    }

    private static string BuildRepositoryScopeCacheKey(AgentIntent intent)
    {
        return BuildCacheKey("repo_scope", intent, includeDiagnostics: false, includeImpactRisk: false);
    }

    private static string BuildImpactCacheKey(AgentIntent intent, bool includesImpactAnalysis)
    {
        return BuildCacheKey("impact", intent, includeDiagnostics: true, includeImpactRisk: includesImpactAnalysis);
    }

    /// <summary>
    /// Decides from the request text whether dependency analysis is worth running. "explain how
    /// dependency injection works" looks conceptual with no repository cue and returns false.
    /// "explain Foo.cs" has a file-name cue, so it returns true. With blank text, a target path or
    /// relevant sections decide. Otherwise a repository cue, target path, relevant section or IDE
    /// action is enough.
    /// </summary>
    private static bool ShouldRunDependencyAnalysisForPlanning(AgentIntent intent)
    {
        var normalizedInput = string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.Objective
            : intent.OriginalInput;
        if (string.IsNullOrWhiteSpace(normalizedInput))
        {
            return !string.IsNullOrWhiteSpace(intent.TargetPath) || intent.RelevantSections.Count > 0;
        }

        var looksLikeConceptOnlyRequest = Regex.IsMatch(
            normalizedInput,
            @"\b(explain|what is|what are|how does|how do|why|walk me through|concept|example|examples|sample|snippet|demo)\b",
            RegexOptions.IgnoreCase);
        // Any of three cues counts as repository work: an editing verb, an @-mention or a file
        // name with a listed extension, or a word such as "in" followed within 30 characters by
        // "project", "repo" or similar.
        var looksLikeRepositoryWorkRequest =
            Regex.IsMatch(normalizedInput, @"\b(update|modify|refactor|apply|change|patch|edit|fix|rename|remove|delete|rewrite|implement|add)\b", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(normalizedInput, @"(^|\s)@[^\s]+|[A-Za-z0-9._/-]+\.(cs|csproj|sln|ts|tsx|js|jsx|json|py|java|go|rb|php|cpp|c|h|md|xml|yml|yaml|sql)\b", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(normalizedInput, @"\b(in|into|within|inside|under)\b[\s\S]{0,30}\b(project|workspace|repo|repository|solution|codebase|folder)\b", RegexOptions.IgnoreCase);

        if (looksLikeConceptOnlyRequest && !looksLikeRepositoryWorkRequest)
        {
            return false;
        }

        return looksLikeRepositoryWorkRequest ||
            !string.IsNullOrWhiteSpace(intent.TargetPath) ||
            intent.RelevantSections.Count > 0 ||
            intent.IdeAction is not null;
    }

    /// <summary>
    /// Joins prefix, target, objective, original input, sorted discovered files, diagnostics and
    /// the impact flag with "::". With already-normalized paths, target "src/a.cs", objective
    /// "Update bug", empty input, files b then a, and no diagnostics, the scope key is
    /// "repo_scope::src/a.cs::Update bug::::src/a.cs|src/b.cs::::impact:off".
    /// </summary>
    private static string BuildCacheKey(string prefix, AgentIntent intent, bool includeDiagnostics, bool includeImpactRisk)
    {
        // Only the first 80 diagnostics contribute, each as file, severity, line, column, code and
        // message; two lists differing only beyond the 80th produce the same key.
        var diagnosticsKey = includeDiagnostics
            ? string.Join("|", intent.Diagnostics.Select(diagnostic =>
                $"{ScopedSectionPathRules.NormalizePath(diagnostic.File)}:{diagnostic.Severity}:{diagnostic.Line}:{diagnostic.Column}:{diagnostic.Code}:{diagnostic.Message}")
                .Take(80))
            : string.Empty;
        // Sorting makes the key independent of discovery order, so the same files in a different
        // order hit the same cache entry.
        var discoveredFilesKey = string.Join("|", intent.DiscoveredFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
        var impactRiskKey = includeImpactRisk
            ? "impact:on"
            : "impact:off";

        return string.Join(
            "::",
            prefix,
            intent.TargetPath ?? string.Empty,
            intent.Objective ?? string.Empty,
            intent.OriginalInput ?? string.Empty,
            discoveredFilesKey,
            diagnosticsKey,
            impactRiskKey).Trim();
    }

    /// <summary>
    /// Merges files in order: discovered, up to 24 diagnostic files, primaries, selected
    /// dependents, then recommendations, keeping the first spelling of each. The scope policy then
    /// narrows the list and supplies the canonical envelope; hydration adds file excerpts; impact
    /// data is rebuilt with normalized paths and capped lists.
    /// </summary>
    private AgentIntent ApplyPlanningAnalysis(
        AgentIntent intent,
        DependencyImpactSet impact,
        ImpactAnalysisResult? analysis)
    {
        var primaryFiles = impact.PrimaryFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        // Dependents are added only when there are primary files and the impact risk is high or
        // medium; a missing analysis means no dependents.
        var includeDependents = primaryFiles.Length > 0 && ShouldIncludeDependentFiles(analysis);
        var dependents = includeDependents
            ? SelectDependentPlanningFiles(impact, analysis, 24)
            : Array.Empty<string>();

        var discoveredFiles = intent.DiscoveredFiles
            .Concat(WorkspaceDiagnosticPrioritizer.ExtractDiagnosticFiles(intent.Diagnostics, 24))
            .Concat(primaryFiles)
            .Concat(dependents)
            .Concat(analysis?.RecommendedFiles ?? Array.Empty<string>())
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var scopedPlanning = PlanningScopeSelectionPolicy.Apply(intent, discoveredFiles);

        var hydratedRelevantSections = HydratePlanningContextSections(
            intent,
            scopedPlanning.DiscoveredFiles,
            scopedPlanning.RelevantSections);

        return intent with
        {
            SessionId = intent.SessionId,
            Objective = intent.Objective,
            OriginalInput = intent.OriginalInput,
            TargetPath = intent.TargetPath,
            IdeAction = intent.IdeAction,
            RelevantSections = hydratedRelevantSections,
            DiscoveredFiles = scopedPlanning.DiscoveredFiles,
            DependencyImpact = new DependencyImpactSet
            {
                PrimaryFiles = primaryFiles,
                DependentFiles = dependents,
                Reasoning = impact.Reasoning
                    .Where(reason => !string.IsNullOrWhiteSpace(reason.File) && !string.IsNullOrWhiteSpace(reason.Reason))
                    .Where(reason => includeDependents &&
                                     dependents.Contains(ScopedSectionPathRules.NormalizePath(reason.File) ?? reason.File, StringComparer.OrdinalIgnoreCase))
                    .Select(reason => new DependencyImpactReason
                    {
                        File = ScopedSectionPathRules.NormalizePath(reason.File) ?? reason.File,
                        Reason = reason.Reason
                    })
                    .ToArray()
            },
            Diagnostics = intent.Diagnostics,
            ImpactAnalysis = analysis is null
                ? null
                : new ImpactAnalysisResult
                {
                    Symbol = analysis.Symbol,
                    Usages = analysis.Usages
                        .Where(usage => !string.IsNullOrWhiteSpace(usage.FilePath) && !string.IsNullOrWhiteSpace(usage.SymbolName) && !string.IsNullOrWhiteSpace(usage.UsageType))
                        .Take(48)
                        .ToArray(),
                    RiskLevel = analysis.RiskLevel,
                    RecommendedFiles = analysis.RecommendedFiles
                        .Select(ScopedSectionPathRules.NormalizePath)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Select(path => path!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(64)
                        .ToArray()
                },
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
            CanonicalEnvelope = scopedPlanning.CanonicalEnvelope
        };
    }

    /// <summary>
    /// Adds a section for each selected file that no existing section covers, built from symbol
    /// facts and a trimmed excerpt of the file on disk. Files outside the snapshot root, missing,
    /// blocked by path policy, unreadable or yielding blank content are skipped without an error.
    /// </summary>
    private IReadOnlyList<CodeContextSection> HydratePlanningContextSections(
        AgentIntent intent,
        IReadOnlyList<string> selectedFiles,
        IReadOnlyList<CodeContextSection> existingSections)
    {
        var requestedFiles = selectedFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (requestedFiles.Length == 0)
        {
            // With nothing requested, the existing sections are returned as given, including any
            // with a blank path or content.
            return existingSections;
        }

        // Sections with a blank path or content are dropped from here on, so their paths do not
        // count as covered and those files can be hydrated again.
        var sections = existingSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Path) && !string.IsNullOrWhiteSpace(section.Content))
            .ToList();
        var sectionPaths = sections
            .Select(section => ScopedSectionPathRules.NormalizePath(section.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var filesToHydrate = requestedFiles
            .Where(path => !sectionPaths.Contains(path))
            .ToArray();

        if (filesToHydrate.Length == 0)
        {
            return sections;
        }

        var snapshot = _repositoryGraphService.GetSnapshot();
        var rootPath = snapshot.RootPath;
        // Without an existing snapshot root nothing can be read, so only the filtered existing
        // sections are returned.
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            return sections;
        }

        foreach (var relativePath in filesToHydrate)
        {
            // A relative path that resolves outside the root gives null and is skipped before any
            // file access.
            var absolutePath = ResolveWorkspaceFile(rootPath, relativePath);
            if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            {
                continue;
            }

            // The policy is checked against the absolute path here, whereas the gate in
            // GenerateAsync checks the resolved relative paths.
            var policy = _policyControlService.EvaluatePath(absolutePath);
            if (!policy.Allowed)
            {
                continue;
            }

            string rawContent;
            try
            {
                // Any read error, such as a locked or deleted file, skips that file instead of
                // failing the plan.
                rawContent = File.ReadAllText(absolutePath);
            }
            catch
            {
                continue;
            }

            var symbolFacts = BuildPlanningSymbolFacts(snapshot, relativePath);
            var hydratedContent = BuildPlanningHydratedContent(symbolFacts, rawContent);
            if (string.IsNullOrWhiteSpace(hydratedContent))
            {
                continue;
            }

            var totalLines = CountLines(rawContent);
            sections.Add(new CodeContextSection
            {
                Path = relativePath,
                StartLine = 1,
                EndLine = Math.Max(1, totalLines),
                Purpose = "planning_workspace_context",
                Source = "workspace_index",
                Content = hydratedContent
            });
        }

        return sections;
    }

    private static string BuildPlanningSymbolFacts(RepositoryIndexSnapshot snapshot, string path)
    {
        var normalizedPath = ScopedSectionPathRules.NormalizePath(path) ?? path;
        var symbols = snapshot.Symbols
            .Where(symbol => string.Equals(
                ScopedSectionPathRules.NormalizePath(symbol.FilePath),
                normalizedPath,
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(symbol => symbol.StartLine)
            .Take(60)
            .Select(symbol =>
            {
                var signature = string.IsNullOrWhiteSpace(symbol.Signature)
                    ? symbol.Name
                    : symbol.Signature.Trim();
                var lineOffset = symbol.StartLine > 0
                    ? $" lines {symbol.StartLine}-{Math.Max(symbol.StartLine, symbol.EndLine)}"
                    : string.Empty;
                return $"- {symbol.SymbolType}: {signature}{lineOffset}";
            })
            .ToArray();

        return symbols.Length == 0
            ? string.Empty
            : "Repository symbol facts:\n" + string.Join('\n', symbols);
    }

    /// <summary>
    /// CRLF and lone CR become LF before trimming, so the 5000-character budget counts the same
    /// text regardless of line-ending style; symbol facts, when present, come first under their own
    /// heading.
    /// </summary>
    private static string BuildPlanningHydratedContent(string symbolFacts, string content)
    {
        var normalizedContent = content.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var trimmedContent = TrimForPlanningContext(normalizedContent, PlanningHydratedContextMaxChars);

        if (string.IsNullOrWhiteSpace(symbolFacts))
        {
            return trimmedContent;
        }

        return symbolFacts + "\n\nFile excerpt:\n" + trimmedContent;
    }

    /// <summary>
    /// Text longer than the limit keeps its first maxChars characters, drops trailing whitespace
    /// and gets "\n..." appended; a 6000-character file keeps at most 5000. Blank or short text is
    /// returned unchanged.
    /// </summary>
    private static string TrimForPlanningContext(string value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxChars)
        {
            return value;
        }

        return value[..maxChars].TrimEnd() + "\n...";
    }

    /// <summary>
    /// Counts newline characters plus one, so "a\nb\n" counts 3 lines; null or empty text counts as
    /// 1.
    /// </summary>
    private static int CountLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 1;
        }

        return content.Count(ch => ch == '\n') + 1;
    }

    private static string? ResolveWorkspaceFile(string rootPath, string relativePath)
    {
        try
        {
            // Forward slashes in the relative path are converted to the platform separator before
            // combining; any exception from path resolution gives null.
            var normalizedRoot = Path.GetFullPath(rootPath);
            var candidate = Path.GetFullPath(Path.Combine(
                normalizedRoot,
                relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // The prefix check compares against the full root, so a relative path containing ".."
            // that resolves outside the root yields null. A separator is required after the root,
            // so a sibling folder whose name starts with the root's name does not pass.
            var rootWithSeparator = Path.EndsInDirectorySeparator(normalizedRoot)
                ? normalizedRoot
                : normalizedRoot + Path.DirectorySeparatorChar;
            return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The risk label is trimmed and lower-cased, so " High " qualifies while "low", an empty label
    /// or a null analysis do not.
    /// </summary>
    private static bool ShouldIncludeDependentFiles(ImpactAnalysisResult? analysis)
    {
        if (analysis is null)
        {
            return false;
        }

        var risk = (analysis.RiskLevel ?? string.Empty).Trim().ToLowerInvariant();
        return risk is "high" or "medium";
    }

    /// <summary>
    /// Puts recommended files that are also dependents first, in recommendation order, then the
    /// other dependents alphabetically, and keeps the first maxFiles. Dependents {c, a, b} with
    /// recommendations {b, x} give [b, a, c], and with maxFiles 2 give [b, a]; without
    /// recommendations the result is simply the first maxFiles alphabetically.
    /// </summary>
    private static string[] SelectDependentPlanningFiles(
        DependencyImpactSet impact,
        ImpactAnalysisResult? analysis,
        int maxFiles)
    {
        var dependentsSet = impact.DependentFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (dependentsSet.Length == 0)
        {
            return Array.Empty<string>();
        }

        var recommended = analysis?.RecommendedFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();

        if (recommended.Length == 0)
        {
            return dependentsSet
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(maxFiles)
                .ToArray();
        }

        var dependentSet = dependentsSet.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var prioritized = recommended
            .Where(dependentSet.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var remaining = dependentsSet
            .Where(path => !prioritized.Contains(path, StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return prioritized.Concat(remaining).Take(maxFiles).ToArray();
    }

    /// <summary>
    /// With an empty graph scope the same intent is returned, leaving its DiscoveredFiles
    /// unnormalized. Otherwise the intent's own files come first, then the graph files, normalized
    /// and deduplicated case-insensitively, so existing entries keep their position.
    /// </summary>
    private static AgentIntent ApplyGraphScope(AgentIntent intent, IReadOnlyList<string> graphScopedFiles)
    {
        if (graphScopedFiles.Count == 0)
        {
            return intent;
        }

        var scopedDiscoveredFiles = intent.DiscoveredFiles
            .Concat(graphScopedFiles)
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return intent with
        {
            SessionId = intent.SessionId,
            Objective = intent.Objective,
            OriginalInput = intent.OriginalInput,
            TargetPath = intent.TargetPath,
            IdeAction = intent.IdeAction,
            RelevantSections = intent.RelevantSections,
            DiscoveredFiles = scopedDiscoveredFiles,
            DependencyImpact = intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = intent.Diagnostics,
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted
        };
    }
}
