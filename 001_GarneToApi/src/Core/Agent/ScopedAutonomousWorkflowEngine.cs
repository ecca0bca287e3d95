/*
 * Runs an autonomous edit workflow confined to an explicit set of files. It resolves a bounded
 * scope, then loops: it asks the plan generator for steps, keeps only steps that target scoped
 * files, executes them and validates the changed files. When validation fails, it feeds the errors
 * back as a narrower repair intent. Plans, results and changed files build up across iterations
 * and are attached to the last execution response with a run summary. Paths are compared after
 * normalizing separators and leading slashes, without regard to case.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class ScopedAutonomousWorkflowEngine : IScopedAutonomousWorkflowEngine
{
    private readonly IPlanGenerator _planGenerator;
    private readonly IPlanExecutor _planExecutor;
    private readonly IValidationLoopService _validationLoopService;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly AutonomousWorkflowOptions _options;
    private readonly AgentSafetyOptions _safetyOptions;
    private readonly ILogger<ScopedAutonomousWorkflowEngine> _logger;

    public ScopedAutonomousWorkflowEngine(
        IPlanGenerator planGenerator,
        IPlanExecutor planExecutor,
        IValidationLoopService validationLoopService,
        IRepositoryIndexService repositoryIndexService,
        IOptions<AutonomousWorkflowOptions> options,
        ILogger<ScopedAutonomousWorkflowEngine> logger,
        IOptions<AgentSafetyOptions>? safetyOptions = null)
    {
        _planGenerator = planGenerator;
        _planExecutor = planExecutor;
        _validationLoopService = validationLoopService;
        _repositoryIndexService = repositoryIndexService;
        _options = options.Value;
        _safetyOptions = safetyOptions?.Value ?? new AgentSafetyOptions();
        _logger = logger;
    }

    public async Task<AgentResponse> RunAsync(
        ScopedAutonomousWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        // This early exit returns a bare error with no AutonomousRun summary, unlike the later
        // autonomy errors.
        if (!_options.Enabled)
        {
            return CreateErrorResponse("Scoped autonomous execution is disabled.");
        }

        // A missing autonomy block becomes a new request with Enabled set, so the clamps below
        // work from whatever that fresh instance carries.
        var autonomy = context.Request.Autonomy ?? new Contracts.Models.AutonomousExecutionRequest { Enabled = true };
        // Example: with no requested value, default 5 and absolute 10, the result is 5; a request
        // of 0 gives 1 and a request of 50 gives 10.
        var maxSteps = ClampMaxSteps(autonomy.MaxSteps, _options.DefaultMaxSteps, _options.AbsoluteMaxSteps);
        var maxRepairCycles = ClampMaxSteps(autonomy.MaxRepairCycles, _options.DefaultMaxRepairCycles, _options.AbsoluteMaxRepairCycles);

        var executionPolicy = context.ExecutionPolicy;
        if (_safetyOptions.Enabled)
        {
            // A MaxRepairPasses of zero or less still allows one pass. Example: 3 requested cycles
            // with MaxRepairPasses 2 gives 2.
            maxRepairCycles = Math.Min(maxRepairCycles, Math.Max(1, _safetyOptions.MaxRepairPasses));
        }

        // This check runs before scope resolution, so the error reports the policy's scoped files
        // and zero repair cycles rather than the resolved scope.
        if (executionPolicy is not null && !executionPolicy.Summary.AllowApply)
        {
            return CreateAutonomyError(
                $"Execution mode '{executionPolicy.Summary.Mode}' does not allow applying autonomous edits.",
                executionPolicy.Summary.ScopedFiles,
                maxSteps,
                0,
                stepsExecuted: 0);
        }

        if (executionPolicy is not null && !executionPolicy.Summary.AllowRepairLoop)
        {
            maxRepairCycles = 0;
        }

        var resolvedScope = ResolveBoundedScope(context, autonomy);
        if (resolvedScope.Count == 0)
        {
            return CreateAutonomyError(
                "Autonomous execution requires an explicit bounded scope (changed files, selected folder, or resolved files).",
                [],
                maxSteps,
                maxRepairCycles);
        }

        if (resolvedScope.Count > _options.MaxScopeFiles)
        {
            return CreateAutonomyError(
                $"Scoped autonomous execution exceeds the safety limit ({resolvedScope.Count}/{_options.MaxScopeFiles} files). Narrow the scope and retry.",
                resolvedScope,
                maxSteps,
                maxRepairCycles);
        }

        var scopedIntent = BuildScopedIntent(context.Intent, resolvedScope);

        // The step budget counts executed plan steps, not loop iterations.
        var executedSteps = 0;
        var repairCycles = 0;
        // This set collects files across all iterations without regard to case, so a repaired file
        // is recorded once.
        var filesChanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var aggregatePlan = new List<PlanStep>();
        var aggregateResults = new List<PlanStepResult>();
        ValidationSummary? latestValidation = null;
        AgentResponse? latestExecution = null;

        while (executedSteps < maxSteps)
        {
            var remainingSteps = maxSteps - executedSteps;
            // The generator is not told the remaining budget; surplus steps are cut afterwards by
            // FilterAndLimitSteps.
            var generation = await _planGenerator.GenerateAsync(
                scopedIntent,
                context.OnStream,
                cancellationToken);

            // A non-plan reply after at least one execution ends the run with the work already
            // done. On the first iteration it becomes the error, using the generator's content
            // when present.
            if (!string.Equals(generation.Type, "plan", StringComparison.OrdinalIgnoreCase))
            {
                if (latestExecution is not null)
                {
                    break;
                }

                return CreateAutonomyError(
                    string.IsNullOrWhiteSpace(generation.Content) ? "Autonomous planning failed." : generation.Content,
                    resolvedScope,
                    maxSteps,
                    maxRepairCycles,
                    latestValidation,
                    executedSteps,
                    filesChanged);
            }

            var boundedSteps = FilterAndLimitSteps(generation.Steps ?? [], resolvedScope, remainingSteps);
            if (boundedSteps.Count == 0)
            {
                break;
            }

            aggregatePlan.AddRange(boundedSteps);

            latestExecution = await _planExecutor.ExecuteAsync(
                context.Request.SessionId,
                boundedSteps,
                scopedIntent.RelevantSections,
                context.Request.UseLocal,
                scopedIntent.Diagnostics,
                string.IsNullOrWhiteSpace(context.Request.OriginalInput)
                    ? context.Request.Input
                    : context.Request.OriginalInput,
                context.Request.Context.WorkspaceRoot,
                context.Request.SafetyApproval?.HighRiskApproved == true,
                executionPolicy,
                context.OnStream,
                cancellationToken);

            foreach (var changedFile in ExtractChangedFilesFromPlanExecution(boundedSteps, latestExecution))
            {
                filesChanged.Add(changedFile);
            }

            aggregateResults.AddRange(latestExecution.Results ?? []);
            // The filtered count never exceeds remainingSteps, so executedSteps cannot pass
            // maxSteps.
            executedSteps += boundedSteps.Count;

            if (latestExecution.RequiresExplicitReview)
            {
                _logger.LogInformation(
                    "Scoped autonomous execution paused for explicit review. scopeFiles={ScopeFiles} stepsExecuted={StepsExecuted}",
                    resolvedScope.Count,
                    executedSteps);
                break;
            }

            // Validation is skipped (null) when the policy forbids build validation, and
            // ValidateWithinScopeAsync also returns null when no scoped file changed; either way
            // the loop stops below.
            latestValidation = executionPolicy is not null && !executionPolicy.Summary.AllowBuildValidation
                ? null
                : await ValidateWithinScopeAsync(filesChanged, resolvedScope, cancellationToken);

            // Example with maxRepairCycles 2: a failed validation after the first execution starts
            // repair 1, another failure starts repair 2, and the third failure stops because
            // repairCycles is 2.
            if (latestValidation is null || latestValidation.Success || repairCycles >= maxRepairCycles)
            {
                break;
            }

            // Only recommended files inside the original bounded scope can be repaired, so the
            // repair pass cannot widen the edit area.
            var repairScope = latestValidation.RecommendedFiles
                .Select(NormalizePath)
                .Where(path => resolvedScope.Contains(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (repairScope.Length == 0)
            {
                break;
            }

            // The repair intent is built from the current intent, so each later cycle's "Original
            // objective" holds the previous repair objective. The cycle number passed in starts at
            // 1.
            scopedIntent = BuildRepairIntent(scopedIntent, repairScope, latestValidation, repairCycles + 1);
            repairCycles++;
        }

        var finalResponse = latestExecution ?? CreateErrorResponse("Scoped autonomous execution completed without executable steps.");
        // The aggregated plan and results replace the executor's last-iteration values only when
        // something was collected.
        finalResponse.Plan = aggregatePlan.Count > 0 ? aggregatePlan : finalResponse.Plan;
        finalResponse.Steps = aggregatePlan.Count > 0 ? aggregatePlan : finalResponse.Steps;
        finalResponse.Results = aggregateResults.Count > 0 ? aggregateResults : finalResponse.Results;
        // Validation is always overwritten, including with null when validation was skipped.
        finalResponse.Validation = latestValidation;
        finalResponse.AutonomousRun = new AutonomousRunSummary
        {
            Scope = resolvedScope,
            StepsExecuted = executedSteps,
            FilesChanged = filesChanged.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray(),
            ValidationResult = latestValidation,
            RepairCycles = repairCycles,
            MaxSteps = maxSteps,
            MaxRepairCycles = maxRepairCycles
        };
        finalResponse.ExecutionPolicy = executionPolicy?.Summary ?? finalResponse.ExecutionPolicy;

        _logger.LogInformation(
            "Scoped autonomous execution completed. scopeFiles={ScopeFiles} stepsExecuted={StepsExecuted} repairCycles={RepairCycles}/{MaxRepairCycles} filesChanged={FilesChanged}",
            resolvedScope.Count,
            executedSteps,
            repairCycles,
            maxRepairCycles,
            finalResponse.AutonomousRun.FilesChanged);

        return finalResponse;
    }

    /// <summary>
    /// Builds the scope as the union of changed files, resolved files, scope-decision files and the
    /// files under the selected folder, deduplicated without regard to case and sorted. The
    /// intent's target path is used only when all of these are empty.
    /// </summary>
    private IReadOnlyList<string> ResolveBoundedScope(
        ScopedAutonomousWorkflowContext context,
        Contracts.Models.AutonomousExecutionRequest autonomy)
    {
        var candidateFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var changed in autonomy.ChangedFiles)
        {
            var normalized = NormalizePath(changed);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                candidateFiles.Add(normalized);
            }
        }

        foreach (var resolved in autonomy.ResolvedFiles)
        {
            var normalized = NormalizePath(resolved);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                candidateFiles.Add(normalized);
            }
        }

        foreach (var scoped in context.ScopeDecision.Files)
        {
            var normalized = NormalizePath(scoped);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                candidateFiles.Add(normalized);
            }
        }

        if (!string.IsNullOrWhiteSpace(autonomy.SelectedFolder))
        {
            var selectedFolder = NormalizePath(autonomy.SelectedFolder);
            // A folder that normalizes to empty (such as "/") or to "." is ignored, so selecting
            // the repository root does not pull in every indexed file.
            if (!string.IsNullOrWhiteSpace(selectedFolder) && selectedFolder != "/" && selectedFolder != ".")
            {
                // The trailing slash keeps "src/App" from matching "src/Application/x.cs".
                var prefix = selectedFolder.EndsWith("/", StringComparison.Ordinal) ? selectedFolder : selectedFolder + "/";
                var snapshot = _repositoryIndexService.GetSnapshot();
                foreach (var file in snapshot.Files)
                {
                    var normalized = NormalizePath(file.Path);
                    if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        candidateFiles.Add(normalized);
                    }
                }
            }
        }

        if (candidateFiles.Count == 0 && !string.IsNullOrWhiteSpace(context.Intent.TargetPath))
        {
            candidateFiles.Add(NormalizePath(context.Intent.TargetPath));
        }

        return candidateFiles
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Narrows the intent to the scope. Sections without a path are kept, and sections with a path
    /// are kept only if it is in scope. An out-of-scope target path is replaced by the sole scope
    /// file, or cleared when the scope has several files.
    /// </summary>
    private static AgentIntent BuildScopedIntent(AgentIntent intent, IReadOnlyList<string> scope)
    {
        var scopeSet = scope.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var relevantSections = intent.RelevantSections
            .Where(section =>
            {
                var path = NormalizePath(section.Path);
                return string.IsNullOrWhiteSpace(path) || scopeSet.Contains(path);
            })
            .ToArray();

        // When it is kept, the target path is passed on as given, not in normalized form.
        var targetPath = !string.IsNullOrWhiteSpace(intent.TargetPath) &&
                         scopeSet.Contains(NormalizePath(intent.TargetPath))
            ? intent.TargetPath
            : scope.Count == 1 ? scope[0] : null;

        return intent with
        {
            TargetPath = targetPath,
            RelevantSections = relevantSections,
            DiscoveredFiles = scope
        };
    }

    /// <summary>
    /// Turns validation errors into a repair intent. At most 120 errors become diagnostics, and
    /// line and column are raised to at least 1. The base diagnostics are reused only when there
    /// are no errors. Root-cause sites are cleared for the repair pass.
    /// </summary>
    private static AgentIntent BuildRepairIntent(
        AgentIntent baseIntent,
        IReadOnlyList<string> repairScope,
        ValidationSummary validation,
        int repairCycle)
    {
        var diagnostics = validation.Errors
            .Take(120)
            .Select(error => new WorkspaceDiagnostic
            {
                File = NormalizePath(error.File),
                Severity = "error",
                Line = Math.Max(1, error.Line),
                Column = Math.Max(1, error.Column),
                Message = error.Message,
                Code = string.IsNullOrWhiteSpace(error.Code) ? null : error.Code
            })
            .ToArray();

        var repairObjective = $"Repair cycle {repairCycle}: fix compile/lint issues in scoped files only.";
        if (!string.IsNullOrWhiteSpace(baseIntent.Objective))
        {
            repairObjective += "\n\nOriginal objective: " + baseIntent.Objective;
        }

        var repairIntent = baseIntent with
        {
            Objective = repairObjective,
            TargetPath = repairScope.Count == 1 ? repairScope[0] : null,
            RelevantSections = baseIntent.RelevantSections
                .Where(section =>
                {
                    var path = NormalizePath(section.Path);
                    return string.IsNullOrWhiteSpace(path) ||
                           repairScope.Contains(path, StringComparer.OrdinalIgnoreCase);
                })
                .ToArray(),
            DiscoveredFiles = repairScope,
            Diagnostics = diagnostics.Length > 0 ? diagnostics : baseIntent.Diagnostics
        };

        return repairIntent with
        {
            RootCauseSites = []
        };
    }

    /// <summary>
    /// Drops steps without a target and steps outside the scope, keeps the generator's order and
    /// takes the first `limit`. Example: 6 steps with 4 in scope and limit 3 keeps the first 3
    /// in-scope steps.
    /// </summary>
    private static IReadOnlyList<PlanStep> FilterAndLimitSteps(
        IReadOnlyList<PlanStep> steps,
        IReadOnlyList<string> scope,
        int limit)
    {
        if (steps.Count == 0 || scope.Count == 0 || limit <= 0)
        {
            return [];
        }

        var scopeSet = scope.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return steps
            .Where(step => !string.IsNullOrWhiteSpace(step.TargetPath))
            .Where(step => scopeSet.Contains(NormalizePath(step.TargetPath)))
            .Take(limit)
            .ToArray();
    }

    /// <summary>
    /// Validates only changed files that are also in scope, in sorted order, and returns null when
    /// there is nothing to validate.
    /// </summary>
    private async Task<ValidationSummary?> ValidateWithinScopeAsync(
        IReadOnlySet<string> changedFiles,
        IReadOnlyList<string> scope,
        CancellationToken cancellationToken)
    {
        if (changedFiles.Count == 0)
        {
            return null;
        }

        var scopeSet = scope.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var filesToValidate = changedFiles
            .Where(scopeSet.Contains)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (filesToValidate.Length == 0)
        {
            return null;
        }

        return await _validationLoopService.ValidateAsync(filesToValidate, cancellationToken);
    }

    /// <summary>
    /// Counts "modify" results unless their content reports no changes, and counts every "generate"
    /// or "fix" result; other result types are ignored. If none qualify, every step target is
    /// counted instead, so a pass where all modifications reported no changes still lists its
    /// targets.
    /// </summary>
    private static IReadOnlyList<string> ExtractChangedFilesFromPlanExecution(
        IReadOnlyList<PlanStep> steps,
        AgentResponse response)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var result in response.Results ?? [])
        {
            if (string.IsNullOrWhiteSpace(result.TargetPath))
            {
                continue;
            }

            if (string.Equals(result.Type, "modify", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsNoChangeMessage(result.Content))
                {
                    files.Add(NormalizePath(result.TargetPath));
                }

                continue;
            }

            if (string.Equals(result.Type, "generate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result.Type, "fix", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(NormalizePath(result.TargetPath));
            }
        }

        if (files.Count > 0)
        {
            return files.ToArray();
        }

        foreach (var step in steps)
        {
            if (!string.IsNullOrWhiteSpace(step.TargetPath))
            {
                files.Add(NormalizePath(step.TargetPath));
            }
        }

        return files.ToArray();
    }

    private static bool IsNoChangeMessage(string? content)
    {
        return !string.IsNullOrWhiteSpace(content) &&
               content.Contains("No changes were necessary", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is also used for repair cycles, so a requested cycle count is never below 1 unless the
    /// execution policy later sets it to 0. Math.Clamp throws if hardLimit is below 1.
    /// </summary>
    private static int ClampMaxSteps(int? requested, int fallback, int hardLimit)
    {
        var resolved = requested ?? fallback;
        return Math.Clamp(resolved, 1, hardLimit);
    }

    private static AgentResponse CreateErrorResponse(string message)
    {
        return new AgentResponse
        {
            Type = "error",
            Content = message,
            Diff = null
        };
    }

    /// <summary>
    /// RepairCycles is always 0 here, since these errors are returned before any repair pass or at
    /// the first planning step.
    /// </summary>
    private static AgentResponse CreateAutonomyError(
        string message,
        IReadOnlyList<string> scope,
        int maxSteps,
        int maxRepairCycles,
        ValidationSummary? validation = null,
        int stepsExecuted = 0,
        IReadOnlySet<string>? filesChanged = null)
    {
        return new AgentResponse
        {
            Type = "error",
            Content = message,
            Diff = null,
            Validation = validation,
            AutonomousRun = new AutonomousRunSummary
            {
                Scope = scope,
                StepsExecuted = stepsExecuted,
                FilesChanged = filesChanged?.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray() ?? [],
                ValidationResult = validation,
                RepairCycles = 0,
                MaxSteps = maxSteps,
                MaxRepairCycles = maxRepairCycles
            }
        };
    }

    /// <summary>
    /// Example: " \src\a.cs " becomes "src/a.cs". Trimming whitespace before the leading slashes
    /// lets a leading space no longer shield the slash, and an empty result means the path is
    /// treated as absent.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').Trim().TrimStart('/');
    }
}
