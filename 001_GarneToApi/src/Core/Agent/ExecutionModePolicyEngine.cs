/*
 * Turns an agent request into an execution-mode policy, then checks planned task types, edit
 * targets and run progress against that policy. Resolve picks the mode, loads the mode's profile
 * from the options, gathers the request's file scope and returns an ExecutionModePolicyContext.
 * The mode comes from an enforced enterprise default if there is one, else from the request's own
 * mode when overrides are allowed, else from InferMode. EvaluateTaskType, EvaluateTargetPath and
 * EvaluateRunProgress only read that context, so Resolve has to run first for each request.
 * Evaluate is a separate check that starts from a mode string instead of a context.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ExecutionModePolicyEngine : IExecutionModePolicyEngine
{
    private readonly ExecutionModePolicyOptions _options;
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly ILogger<ExecutionModePolicyEngine> _logger;

    public ExecutionModePolicyEngine(
        IOptions<ExecutionModePolicyOptions> options,
        ILogger<ExecutionModePolicyEngine> logger,
        IEnterprisePolicyService? enterprisePolicyService = null)
    {
        _options = options.Value;
        // Falls back to NullEnterprisePolicyService.Instance, so later code can call
        // GetEffectivePolicy without a null check.
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _logger = logger;
    }

    public ExecutionModePolicyContext Resolve(
        AgentRequest request,
        AgentScopeDecision scopeDecision,
        TaskType resolvedTaskType)
    {
        if (!_options.Enabled)
        {
            // When the feature is switched off, Resolve hands everything to
            // NullExecutionModePolicyEngine, and none of the profile, scope or logging logic below
            // runs.
            return NullExecutionModePolicyEngine.Instance.Resolve(request, scopeDecision, resolvedTaskType);
        }

        var enterprisePolicy = _enterprisePolicyService.GetEffectivePolicy();
        // An enabled enterprise policy that forbids per-request overrides drops the caller's
        // ExecutionMode, so the mode falls through to inference below.
        var requestedMode = enterprisePolicy.Enabled && !enterprisePolicy.AdminDefaults.AllowPerRequestOverrides
            ? null
            : request.ExecutionMode;
        // For example, with the enterprise policy enabled, overrides disallowed and enforcement
        // off, a request asking for Autonomous gets a null requestedMode, so InferMode decides the
        // mode.
        var executionMode = enterprisePolicy.Enabled && enterprisePolicy.AdminDefaults.EnforceDefaultExecutionMode
            ? enterprisePolicy.AdminDefaults.DefaultExecutionMode
            : requestedMode ?? InferMode(request, scopeDecision, resolvedTaskType);
        var profile = _options.GetProfile(executionMode);
        // PreviewOnly and RequireApproval can always produce a preview even though their default
        // profiles disallow apply; every other mode can preview only when its profile allows
        // applying.
        var canGeneratePreview = executionMode is ExecutionPolicyMode.PreviewOnly or ExecutionPolicyMode.RequireApproval || profile.AllowApply;
        // The two preview modes never apply changes, even if configuration turns on AllowApply for
        // their profiles.
        var canApplyChanges = profile.AllowApply
            && executionMode is not (ExecutionPolicyMode.PreviewOnly or ExecutionPolicyMode.RequireApproval);
        // Any task type other than Modify, Create, Fix or Refactor gets no writable files and
        // CanWrite false. EvaluateRunProgress then rejects any changed file for that task.
        var requestIsWriteTask = IsWriteTask(resolvedTaskType);

        var resolvedScope = CollectResolvedScope(request, scopeDecision);
        // Falls back to a copy of the resolved scope when the request lists no autonomy changed
        // files.
        var changedScope = CollectChangedFileScope(request, resolvedScope);
        var fileScope = ParseFileScope(profile.AllowedFileScope);
        // If the enterprise policy lists allowed scopes and the profile's scope label is not among
        // them, the scope is narrowed to resolved_scope when that label is permitted, else to
        // changed_files. If neither label is listed, the profile's scope is kept.
        if (enterprisePolicy.Enabled
            && enterprisePolicy.AllowedScopes.Count > 0
            && !enterprisePolicy.AllowedScopes.Contains(NormalizeAllowedScopeLabel(fileScope)))
        {
            fileScope = enterprisePolicy.AllowedScopes.Contains("resolved_scope")
                ? ExecutionFileScope.ResolvedScope
                : enterprisePolicy.AllowedScopes.Contains("changed_files")
                    ? ExecutionFileScope.ChangedFiles
                    : fileScope;
        }

        // Any yields an empty candidate set, and in that case RestrictToScopedFiles is false, so
        // the evaluators skip all membership checks.
        var candidateScope = fileScope switch
        {
            ExecutionFileScope.ChangedFiles => changedScope.Count > 0 ? changedScope : resolvedScope,
            ExecutionFileScope.ResolvedScope => resolvedScope,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };

        var restrictToScopedFiles = fileScope != ExecutionFileScope.Any;
        // The sorted copies give the summary a stable, case-insensitive order. The unsorted
        // HashSet is what goes into the context for lookups.
        var scopedFiles = candidateScope
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Readable files are always the whole resolved scope, whatever file scope was chosen.
        var readableFiles = resolvedScope
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var writableFiles = requestIsWriteTask ? scopedFiles : Array.Empty<string>();
        var allowedFileScopeLabel = NormalizeAllowedScopeLabel(fileScope);

        _logger.LogInformation(
            "Resolved execution mode policy. mode={ExecutionMode} fileScope={AllowedFileScope} scopedFiles={ScopedFileCount} apply={AllowApply} repair={AllowRepair} tests={AllowTests} build={AllowBuild}",
            executionMode,
            allowedFileScopeLabel,
            scopedFiles.Length,
            profile.AllowApply,
            profile.AllowRepairLoop,
            profile.AllowTests,
            profile.AllowBuildValidation);

        // Limits are clamped to be non-negative, and a limit of 0 turns the matching cap off in
        // EvaluateRunProgress. The context's ScopedFiles is the case-insensitive HashSet itself,
        // so later Contains checks ignore case.
        return new ExecutionModePolicyContext
        {
            Summary = new ExecutionPolicySummary
            {
                Mode = executionMode,
                AllowedFileScope = allowedFileScopeLabel,
                ScopedFiles = scopedFiles,
                ReadableFiles = readableFiles,
                WritableFiles = writableFiles,
                MaxFilesChanged = Math.Max(0, profile.MaxFilesChanged),
                MaxLinesChangedPerFile = Math.Max(0, profile.MaxLinesChangedPerFile),
                MaxTotalLinesChanged = Math.Max(0, profile.MaxTotalLinesChanged),
                MaxRepairPasses = Math.Max(0, profile.MaxRepairPasses),
                AllowApply = profile.AllowApply,
                AllowRepairLoop = profile.AllowRepairLoop,
                AllowCommands = profile.AllowCommands,
                AllowTests = profile.AllowTests,
                AllowBuildValidation = profile.AllowBuildValidation,
                CanGeneratePreview = canGeneratePreview,
                CanApplyChanges = canApplyChanges,
                CanWrite = requestIsWriteTask
            },
            RestrictToScopedFiles = restrictToScopedFiles,
            ScopedFiles = candidateScope,
            CanGeneratePreview = canGeneratePreview,
            CanApplyChanges = canApplyChanges
        };
    }

    /// <summary>
    /// Modify, Fix and Refactor are still allowed in PreviewOnly and RequireApproval, because those
    /// modes produce a preview instead of applying. Create is not checked here.
    /// </summary>
    public AgentSafetyResult EvaluateTaskType(
        ExecutionModePolicyContext context,
        TaskType taskType)
    {
        var isEditTask = taskType is TaskType.Modify or TaskType.Fix or TaskType.Refactor;
        if (isEditTask
            && !context.Summary.AllowApply
            && context.Summary.Mode is not (ExecutionPolicyMode.PreviewOnly or ExecutionPolicyMode.RequireApproval))
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' does not allow applying code changes.",
                "medium");
        }

        // Validate is judged only on AllowBuildValidation. With the default profiles, ReviewOnly
        // passes, while PreviewOnly and SuggestOnly are denied.
        if (taskType == TaskType.Validate && !context.Summary.AllowBuildValidation)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' does not allow validation/build execution.",
                "medium");
        }

        return Allow();
    }

    public AgentSafetyResult EvaluateTargetPath(
        ExecutionModePolicyContext context,
        string targetPath)
    {
        // A context with file scope any accepts every path, including a blank one.
        if (!context.RestrictToScopedFiles)
        {
            return Allow();
        }

        // When scoping is on but the scope is empty, every edit is denied rather than every edit
        // allowed; this happens when the request names no files at all.
        if (context.ScopedFiles.Count == 0)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' requires explicit scoped files before applying edits.",
                "high");
        }

        // For example, " \src\App.cs" normalizes to "src/App.cs", which matches a scoped
        // "SRC/app.cs" in a context built by Resolve.
        var normalizedPath = NormalizePath(targetPath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' requires a concrete target path for each edit step.",
                "medium");
        }

        if (!context.ScopedFiles.Contains(normalizedPath))
        {
            return Deny(
                $"Target path '{normalizedPath}' is outside execution scope for mode '{context.Summary.Mode}'.",
                "high",
                [normalizedPath]);
        }

        return Allow();
    }

    public AgentSafetyResult EvaluateRunProgress(
        ExecutionModePolicyContext context,
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool isPureResolvedRemoval = false)
    {
        // The checks below run in a fixed order and the first failure is returned, so the reported
        // reason is the earliest rule broken. The paths listed here are the raw changed files, not
        // normalized ones.
        if (!context.Summary.CanWrite && changedFiles.Count > 0)
        {
            return Deny(
                "Task type is read-only and does not allow file changes.",
                "high",
                changedFiles.ToArray());
        }

        if (!context.Summary.CanApplyChanges && changedFiles.Count > 0)
        {
            // In a non-applying mode that can preview, edits are allowed at once, and none of the
            // repair, scope or size checks below run.
            if (context.Summary.CanGeneratePreview)
            {
                return Allow();
            }

            return Deny(
                $"Execution mode '{context.Summary.Mode}' is non-applying; file edits are not allowed.",
                "high",
                NormalizePaths(changedFiles));
        }

        if (repairPasses > 0 && !context.Summary.AllowRepairLoop)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' does not allow repair loops.",
                "medium");
        }

        // A MaxRepairPasses of 0 means no cap, so only AllowRepairLoop limits repairs then. With
        // the ScopedMultiFile defaults, a third pass is denied as 3/2.
        if (context.Summary.MaxRepairPasses > 0 && repairPasses > context.Summary.MaxRepairPasses)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' exceeded max repair passes ({repairPasses}/{context.Summary.MaxRepairPasses}).",
                "high");
        }

        // Normalizing also drops blanks and case-insensitive duplicates, so "src/A.cs" and
        // "\src\a.cs" count as one file toward MaxFilesChanged. With a cap of 3, four distinct
        // files are denied as 4/3.
        var normalizedChangedFiles = NormalizePaths(changedFiles);
        if (context.RestrictToScopedFiles && normalizedChangedFiles.Length > 0)
        {
            var outOfScope = normalizedChangedFiles
                .Where(file => !context.ScopedFiles.Contains(file))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (outOfScope.Length > 0)
            {
                return Deny(
                    "Edit modifies files outside execution scope.",
                    "high",
                    outOfScope);
            }
        }

        if (context.Summary.MaxFilesChanged > 0 && normalizedChangedFiles.Length > context.Summary.MaxFilesChanged)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' exceeded max files changed ({normalizedChangedFiles.Length}/{context.Summary.MaxFilesChanged}).",
                "high",
                normalizedChangedFiles);
        }

        // Lines in files that DocumentFileTools.IsDocumentation flags do not count toward the
        // total, and the result is floored at 0. For example, 700 changed lines with 150 in a doc
        // file gives 550, which is under the default cap of 600.
        totalChangedLines = Math.Max(
            0,
            totalChangedLines - changedLinesByFile
                .Where(entry => DocumentFileTools.IsDocumentation(entry.Key))
                .Sum(entry => entry.Value));

        if (context.Summary.MaxTotalLinesChanged > 0 && totalChangedLines > context.Summary.MaxTotalLinesChanged)
        {
            return Deny(
                $"Execution mode '{context.Summary.Mode}' exceeded max total lines changed ({totalChangedLines}/{context.Summary.MaxTotalLinesChanged}).",
                "high",
                normalizedChangedFiles);
        }

        // Skip per-file line check for pure resolved-removal operations (delete/truncate only).
        if (context.Summary.MaxLinesChangedPerFile > 0 && !isPureResolvedRemoval)
        {
            // Documentation files are skipped here as well; the first non-doc file over the limit,
            // in the dictionary's enumeration order, is the one reported.
            var perFileOverflow = changedLinesByFile
                .Where(entry => !DocumentFileTools.IsDocumentation(entry.Key))
                .Select(entry => new KeyValuePair<string, int>(NormalizePath(entry.Key), entry.Value))
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Key))
                .FirstOrDefault(entry => entry.Value > context.Summary.MaxLinesChangedPerFile);

            // When no entry overflows, FirstOrDefault returns a default pair whose Key is null,
            // and this blank check reads that as no overflow.
            if (!string.IsNullOrWhiteSpace(perFileOverflow.Key))
            {
                return Deny(
                    $"Execution mode '{context.Summary.Mode}' exceeded max lines changed per file ({perFileOverflow.Value}/{context.Summary.MaxLinesChangedPerFile}) for '{perFileOverflow.Key}'.",
                    "high",
                    [perFileOverflow.Key]);
            }
        }

        return Allow();
    }

    /// <summary>
    /// Gathers normalized paths, compared without case, from the scope decision, the request's
    /// target path, its relevant sections and each step's target path; blank paths are dropped.
    /// </summary>
    private static HashSet<string> CollectResolvedScope(AgentRequest request, AgentScopeDecision scopeDecision)
    {
        var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in scopeDecision.Files)
        {
            AddPath(scope, file);
        }

        AddPath(scope, request.TargetPath);
        foreach (var section in request.RelevantSections)
        {
            AddPath(scope, section.Path);
        }

        foreach (var step in request.Steps)
        {
            AddPath(scope, step.TargetPath);
        }

        return scope;
    }

    private static HashSet<string> CollectChangedFileScope(AgentRequest request, IReadOnlySet<string> fallbackScope)
    {
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null Autonomy block counts as no changed files.
        foreach (var path in request.Autonomy?.ChangedFiles ?? Array.Empty<string>())
        {
            AddPath(changed, path);
        }

        return changed.Count > 0
            ? changed
            : new HashSet<string>(fallbackScope, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Review tasks become ReviewOnly. Otherwise, autonomy or more than one scoped file selects
    /// ScopedMultiFile, and a single file or an empty scope selects SafeApply. For example, a Fix
    /// task with autonomy off and two files gives ScopedMultiFile.
    /// </summary>
    private static ExecutionPolicyMode InferMode(
        AgentRequest request,
        AgentScopeDecision scopeDecision,
        TaskType resolvedTaskType)
    {
        if (resolvedTaskType == TaskType.Review)
        {
            return ExecutionPolicyMode.ReviewOnly;
        }

        if (request.Autonomy?.Enabled == true || scopeDecision.Files.Count > 1)
        {
            return ExecutionPolicyMode.ScopedMultiFile;
        }

        return ExecutionPolicyMode.SafeApply;
    }

    internal static ExecutionPolicyMode InferModeForTest(
        AgentRequest request,
        AgentScopeDecision scopeDecision,
        TaskType resolvedTaskType)
    {
        return InferMode(request, scopeDecision, resolvedTaskType);
    }

    internal static ExecutionPolicyMode ResolveModeForTest(
        AgentRequest request,
        AgentScopeDecision scopeDecision,
        TaskType resolvedTaskType)
    {
        // Makes the same mode choice as Resolve, but without the enterprise policy step.
        return request.ExecutionMode ?? InferMode(request, scopeDecision, resolvedTaskType);
    }

    internal static bool PermitsApply(ExecutionPolicyMode mode)
    {
        // Decides from the mode alone, not the profile, so turning on AllowApply in configuration
        // for these four modes does not change the answer.
        return mode is not (ExecutionPolicyMode.PreviewOnly or ExecutionPolicyMode.RequireApproval or ExecutionPolicyMode.SuggestOnly or ExecutionPolicyMode.ReviewOnly);
    }

    private static ExecutionFileScope ParseFileScope(string? value)
    {
        // Blank or unrecognized values fall back to ResolvedScope; matching ignores case and
        // surrounding spaces.
        if (string.IsNullOrWhiteSpace(value))
        {
            return ExecutionFileScope.ResolvedScope;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "any" => ExecutionFileScope.Any,
            "changed_files" => ExecutionFileScope.ChangedFiles,
            "resolved_scope" => ExecutionFileScope.ResolvedScope,
            _ => ExecutionFileScope.ResolvedScope
        };
    }

    private static string NormalizeAllowedScopeLabel(ExecutionFileScope scope)
    {
        // These labels match the strings ParseFileScope accepts and the enterprise AllowedScopes
        // entries that Resolve compares against.
        return scope switch
        {
            ExecutionFileScope.Any => "any",
            ExecutionFileScope.ChangedFiles => "changed_files",
            _ => "resolved_scope"
        };
    }

    private static void AddPath(ISet<string> collection, string? path)
    {
        var normalized = NormalizePath(path);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            collection.Add(normalized);
        }
    }

    private static string[] NormalizePaths(IEnumerable<string> paths)
    {
        return paths
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static AgentSafetyResult Allow()
    {
        return new AgentSafetyResult
        {
            Allowed = true,
            Reason = "Execution policy checks passed.",
            RiskLevel = "low",
            RequiresStrongerApproval = false,
            ImpactedPaths = Array.Empty<string>()
        };
    }

    private static AgentSafetyResult Deny(
        string reason,
        string riskLevel,
        IReadOnlyList<string>? impactedPaths = null)
    {
        return new AgentSafetyResult
        {
            Allowed = false,
            Reason = reason,
            RiskLevel = string.IsNullOrWhiteSpace(riskLevel) ? "high" : riskLevel.ToLowerInvariant(),
            RequiresStrongerApproval = false,
            ImpactedPaths = impactedPaths ?? Array.Empty<string>()
        };
    }

    private static string NormalizePath(string? path)
    {
        // Trims the path, turns backslashes into "/" and strips leading slashes, so "/src/a.cs"
        // and "src/a.cs" compare equal. Null or whitespace gives an empty string, which callers
        // treat as no path.
        return string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    private static bool IsWriteTask(TaskType taskType)
    {
        return taskType is TaskType.Modify or TaskType.Create or TaskType.Fix or TaskType.Refactor;
    }

    public PolicyEvaluationResult Evaluate(AgentRequest request, string? mode = null)
    {
        var triggeredPolicies = new List<string>();
        // Ignores the enterprise policy and file scope and decides only on the profile's
        // AllowApply.
        if (!_options.Enabled)
        {
            return new PolicyEvaluationResult
            {
                Allowed = true,
                Reason = "Execution mode policy is disabled.",
                RiskLevel = "low",
                AffectedPaths = Array.Empty<string>(),
                TriggeredPolicies = Array.Empty<string>()
            };
        }

        triggeredPolicies.Add("execution_mode_policy");

        // The strings must match these lowercase names exactly. A null or unknown string uses the
        // request's mode, else AutoApplySafe.
        var executionMode = mode switch
        {
            "preview_only" => ExecutionPolicyMode.PreviewOnly,
            "require_approval" => ExecutionPolicyMode.RequireApproval,
            "auto_apply_safe" => ExecutionPolicyMode.AutoApplySafe,
            "auto_apply_with_checkpoint" => ExecutionPolicyMode.AutoApplyWithCheckpoint,
            "suggest_only" => ExecutionPolicyMode.SuggestOnly,
            "safe_apply" => ExecutionPolicyMode.SafeApply,
            "changed_files_only" => ExecutionPolicyMode.ChangedFilesOnly,
            "scoped_multi_file" => ExecutionPolicyMode.ScopedMultiFile,
            "review_only" => ExecutionPolicyMode.ReviewOnly,
            "autonomous" => ExecutionPolicyMode.Autonomous,
            _ => request.ExecutionMode ?? ExecutionPolicyMode.AutoApplySafe
        };
        var profile = _options.GetProfile(executionMode);

        var affectedPaths = new List<string>();
        if (request.TargetPath is not null) affectedPaths.Add(request.TargetPath);
        foreach (var step in request.Steps)
        {
            if (!string.IsNullOrWhiteSpace(step.TargetPath)) affectedPaths.Add(step.TargetPath);
        }

        // Only AllowApply is checked here, so PreviewOnly and RequireApproval are denied, unlike
        // in Resolve, where they can still preview.
        if (!profile.AllowApply)
        {
            return new PolicyEvaluationResult
            {
                Allowed = false,
                Reason = $"Execution mode '{executionMode}' does not allow applying changes.",
                RiskLevel = "medium",
                AffectedPaths = affectedPaths,
                TriggeredPolicies = triggeredPolicies
            };
        }

        return new PolicyEvaluationResult
        {
            Allowed = true,
            Reason = $"Execution mode '{executionMode}' policy checks passed.",
            RiskLevel = "low",
            AffectedPaths = affectedPaths,
            TriggeredPolicies = triggeredPolicies
        };
    }

    /// <summary>
    /// Any turns scope restriction off; the other two values choose which collected set becomes the
    /// scoped files.
    /// </summary>
    private enum ExecutionFileScope
    {
        Any = 0,
        ChangedFiles = 1,
        ResolvedScope = 2
    }
}
