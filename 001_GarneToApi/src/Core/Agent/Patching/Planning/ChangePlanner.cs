using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Nlp;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Stateless apart from the three injected dependencies, so one instance can serve any number of
/// plan requests; every helper except the two async planner paths and the enrichment step is
/// static.
/// </summary>
public sealed class ChangePlanner : IChangePlanner
{
    /// <summary>
    /// Optional model planner. When it is null, typed refactors end in a clarification result, and
    /// every other request is planned by the local heuristics alone.
    /// </summary>
    private readonly IBroadModifyOperationPlanner? _broadModifyOperationPlanner;
    /// <summary>
    /// Read through CurrentValue on each call, so option changes apply to the next plan; a null
    /// monitor makes MultiFileOperationPlanning count as off.
    /// </summary>
    private readonly IOptionsMonitor<ChangePlannerOptions>? _options;
    private readonly ILogger<ChangePlanner> _logger;

    /// <summary>
    /// Every dependency is optional so the class can be built without a container; the logger falls
    /// back to the no-op instance, so the log calls below never need a null check.
    /// </summary>
    public ChangePlanner(
        IBroadModifyOperationPlanner? broadModifyOperationPlanner = null,
        IOptionsMonitor<ChangePlannerOptions>? options = null,
        ILogger<ChangePlanner>? logger = null)
    {
        _broadModifyOperationPlanner = broadModifyOperationPlanner;
        _options = options;
        _logger = logger ?? NullLogger<ChangePlanner>.Instance;
    }

    /// <summary>
    /// Public entry point; all the work happens in BuildPlanCoreAsync, and the returned task
    /// carries either a plan with Success set or a clarification request.
    /// </summary>
    public Task<ChangePlanResult> BuildPlanAsync(PatchIntent intent, CancellationToken cancellationToken)
    {
        return BuildPlanCoreAsync(intent, cancellationToken);
    }

    /// <summary>
    /// Caps for EnrichScopedSectionsWithSource: at most six sections are filled from disk, and
    /// together they may add no more than 120,000 characters to the planning prompt.
    /// </summary>
    private const int MaxPlanningSourceFiles = 6;
    private const int MaxPlanningSourceChars = 120_000;

    /// <summary>
    /// Returns a failed result with RequiresClarification set when the planner is needed but
    /// unusable or yields nothing usable; otherwise it always returns Success with a plan, even if
    /// only the low-confidence catch-all operation was chosen.
    /// </summary>
    private async Task<ChangePlanResult> BuildPlanCoreAsync(PatchIntent intent, CancellationToken cancellationToken)
    {
        // Stops before any file is read when the caller has already cancelled; the same token is
        // passed on to both model-planner calls.
        cancellationToken.ThrowIfCancellationRequested();
        var objective = intent.Objective ?? string.Empty;
        // A blank original request falls back to the objective, so breadth classification,
        // constraint extraction and the planner prompt always get the fullest wording available.
        var originalUserRequest = string.IsNullOrWhiteSpace(intent.OriginalUserRequest) ? objective : intent.OriginalUserRequest;
        // Constraints supplied on the intent win; only when it has none are they pulled from the
        // request by the fixed phrase patterns in ExtractUserConstraints.
        var userConstraints = intent.UserConstraints.Count > 0 ? intent.UserConstraints : ExtractUserConstraints(originalUserRequest);
        // The heuristics below compare with ordinal Contains against this lowercased copy, so
        // their lowercase keywords match regardless of how the user capitalised them; the symbol
        // resolvers and ExtractExpectedSymbols get the raw objective because they depend on case.
        var normalizedObjective = objective.ToLowerInvariant();
        var targetPath = intent.TargetPath ?? string.Empty;
        // An empty target path yields an empty extension, so every extension-based check below
        // simply fails instead of throwing.
        var extension = Path.GetExtension(targetPath).ToLowerInvariant();
        // When the intent names no language, the extension minus its dot is used, so a target of
        // "src/App.cs" gives the language "cs".
        var language = !string.IsNullOrWhiteSpace(intent.Language) ? intent.Language! : extension.TrimStart('.');
        var breadth = ClassifyBreadth(originalUserRequest, targetPath);
        var operations = new List<ChangePlanOperation>();

        // WHY: a resolved multi-file target — a symbol-reference set — is a work
        // set by definition, independent of whatever breadth the user wording
        // reads as. Distinct from relevantSections.Count, which counts every file
        // the pipeline looked at.
        var distinctScopedFiles = CountDistinctScopedFiles(intent, targetPath);
        // Needs both the option and more than one distinct file: with the option on, a target
        // "A.cs" plus sections for "A.cs" and "B.cs" counts 2 and turns this on, while sections
        // that only repeat the target count 1 and leave it off.
        var multiFilePlanning = (_options?.CurrentValue.MultiFileOperationPlanning ?? false)
            && distinctScopedFiles > 1;
        // Exact, case-sensitive string match; these three operation kinds are never produced by
        // the local heuristics, which is why they need the model planner.
        var typedRefactor = intent.ModelChangeOperation is "Rename" or "Move" or "Refactor";
        // Returning here, before the breadth and heuristic logic, keeps a behaviour-preserving
        // refactor from being replaced by a guessed single-file edit.
        if (typedRefactor && _broadModifyOperationPlanner is null)
        {
            return new ChangePlanResult
            {
                Success = false,
                RequiresClarification = true,
                ClarificationMessage = "A resolved operation plan is required for this behavior-preserving code change; the model planner is unavailable."
            };
        }

        // The model planner runs when it exists and any one trigger holds: an explicit planning
        // flag, a typed refactor, broad wording, or multi-file scope. LocalSingleTarget and
        // Unknown breadth alone never trigger it.
        var useBroadPlanner = _broadModifyOperationPlanner is not null
            && (intent.RequiresPlanning
                || typedRefactor
                || breadth is ModifyBreadthClassification.BroadWithinExplicitFile
                    or ModifyBreadthClassification.BroadAcrossWorkspace
                || multiFilePlanning);
        // One structured line records every input to the decision above, so a plan that went to
        // the heuristics instead of the planner can be explained from the logs.
        _logger.LogInformation(
            "Change plan entry. target={TargetPath} requiresPlanning={RequiresPlanning} breadth={Breadth} sections={Sections} scopedFiles={ScopedFiles} scopeIsBroad={ScopeIsBroad} llmPlanning={LlmPlanning} plannerPresent={PlannerPresent}",
            string.IsNullOrWhiteSpace(targetPath) ? "<none>" : targetPath,
            intent.RequiresPlanning,
            breadth,
            intent.RelevantSections.Count,
            distinctScopedFiles,
            multiFilePlanning,
            useBroadPlanner,
            _broadModifyOperationPlanner is not null);
        if (useBroadPlanner)
        {
            // The planner's operations are anchored to a writable file, so a request with no
            // resolved target asks the user for one instead of planning blind.
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return new ChangePlanResult
                {
                    Success = false,
                    RequiresClarification = true,
                    ClarificationMessage = "No writable target could be resolved. Please provide a file or use @file context."
                };
            }

            // Runs before the source lookup so that ResolveSourceContent, and the planner reading
            // the intent, see the sections it fills; it does nothing unless multi-file planning is
            // enabled.
            EnrichScopedSectionsWithSource(intent);
            // The whole target file on disk is preferred over section fragments; only when it
            // cannot be read does the lookup fall back to the override, the longest section, then
            // the disk copy again.
            var planningSource = ResolveFullTargetSourceContent(intent) ?? ResolveSourceContent(intent);
            if (string.IsNullOrWhiteSpace(planningSource))
            {
                return new ChangePlanResult
                {
                    Success = false,
                    RequiresClarification = true,
                    ClarificationMessage = "I could not load enough file context to plan this change safely. Please provide @file context or try again."
                };
            }

            // The null-forgiving operator is backed by useBroadPlanner, which is only true when
            // the planner is present.
            var broadPlan = await _broadModifyOperationPlanner!.PlanAsync(
                intent,
                originalUserRequest,
                planningSource,
                cancellationToken);
            // Logs how many distinct files the planner touched and up to eight of their paths,
            // compared case-insensitively, to keep the line bounded.
            _logger.LogInformation(
                "Change plan from planner. success={Success} clarification={Clarification} operations={Operations} files={Files} paths={Paths}",
                broadPlan.Success,
                broadPlan.RequiresClarification,
                broadPlan.Operations.Count,
                broadPlan.Operations.Select(operation => operation.TargetPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                string.Join(" | ", broadPlan.Operations
                    .Select(operation => operation.TargetPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(8)));

            // A planner clarification is passed straight through, with a generic message when the
            // planner gave none.
            if (broadPlan.RequiresClarification)
            {
                return new ChangePlanResult
                {
                    Success = false,
                    RequiresClarification = true,
                    ClarificationMessage = broadPlan.ClarificationMessage ?? "Modify planning requires clarification."
                };
            }

            // WHY: the planner's first plan can be just one of several files the
            // resolver proved are involved. When it leaves a resolved site
            // uncovered, re-ask once with that fact named before the verifier has
            // to reject the edit as incomplete.
            broadPlan = await ReplanForUncoveredSitesAsync(
                broadPlan, intent, originalUserRequest, planningSource, cancellationToken);

            // A failed or empty planner result contributes nothing here; the heuristic chain below
            // may still fill the list unless the next check returns first.
            if (broadPlan.Success && broadPlan.Operations.Count > 0)
            {
                operations.AddRange(broadPlan.Operations);
            }

            // When planning was demanded or the change is a typed refactor, an empty result
            // becomes a clarification instead of a heuristic guess; requests that reached the
            // planner only through broad wording or multi-file scope fall through to the
            // heuristics.
            if ((intent.RequiresPlanning || typedRefactor) && operations.Count == 0)
            {
                return new ChangePlanResult
                {
                    Success = false,
                    RequiresClarification = true,
                    ClarificationMessage = "I could not derive a safe execution plan from the investigated code context."
                };
            }
        }

        // Logging shortcut: only when nothing is planned yet, the lowercased objective mentions
        // logging, and the target is C# by language name, "cs", or a ".cs" extension.
        if (operations.Count == 0 && LooksLikeAddLogging(normalizedObjective) && IsCSharpTarget(language, targetPath))
        {
            operations.AddRange(BuildCSharpLoggingOperations(intent, objective, targetPath));
            // An empty list means every scanned method already had an equivalent log or offered no
            // anchor, so the code decides here between "already covered" and a plain model edit.
            if (operations.Count == 0)
            {
                // Uses the section-or-disk source rather than the whole file, and any single log
                // line in it is enough to count as existing coverage.
                var seedSource = ResolveSourceContent(intent);
                if (!string.IsNullOrWhiteSpace(seedSource) && HasAnyLoggingEvidence(seedSource))
                {
                    // SafetyDerived authority with AlreadySatisfied set and RequiresLlm cleared,
                    // so this operation counts for strict coverage while telling later stages that
                    // no model edit is needed.
                    operations.Add(CreateOperation(
                    ChangeOperationType.InsertStatement,
                    "Requested logging is already covered",
                    targetPath,
                    ChangeScope.Method,
                    ChangeSize.Tiny,
                    "CSharpAstSymbolPatch",
                    ChangeRiskLevel.Low,
                    authority: OperationPlanAuthority.SafetyDerived,
                    confidence: 1.0,
                    alreadySatisfied: true,
                    requiresLlm: false,
                    existingEvidence: "Existing logging statements already satisfy the requested logging coverage."));
                }
                else
                {
                    // With no usable source both the method name and the body anchor stay null,
                    // and the operation targets only the file.
                    var targetMethodName = !string.IsNullOrWhiteSpace(seedSource)
                        ? InferTargetMethodName(normalizedObjective, seedSource)
                        : null;
                    var methodBody = !string.IsNullOrWhiteSpace(targetMethodName) && !string.IsNullOrWhiteSpace(seedSource)
                        ? ExtractMethodBodyWindow(seedSource, targetMethodName!)
                        : null;
                    // Evidence-free fallback: no coverage site was found, so
                    // this operation is plain model advice.
                    operations.Add(CreateOperation(
                        ChangeOperationType.ModifyMethodBody,
                        "Add logging to method body",
                        targetPath,
                        ChangeScope.Method,
                        ChangeSize.Small,
                        "LlmBatchEdit",
                        ChangeRiskLevel.Low,
                        targetSymbol: targetMethodName,
                        anchorText: methodBody,
                        confidence: 0.45));
                }
            }
        }

        // First-match-wins chain for everything else; the order decides the operation: an editor
        // selection beats a named removal, which beats a model-named operation, an explicit
        // rewrite, a config, test, import, markup or style edit, a method-local edit and finally
        // the catch-all.
        if (operations.Count == 0)
        {
            // Any trace of an editor selection counts: a start line, an end line, or selected
            // text. The range patch gets user authority and full confidence.
            if (intent.SelectionStartLine.HasValue || intent.SelectionEndLine.HasValue || !string.IsNullOrWhiteSpace(intent.SelectedText))
            {
                operations.Add(CreateOperation(
                    ChangeOperationType.ReplaceSelectedRange,
                    "Replace selected range",
                    targetPath,
                    ChangeScope.Selection,
                    ChangeSize.Small,
                    "RangeHashPatch",
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 1.0));
            }
            else if (SymbolRemovalIntent.Resolve(objective) is { } removedSymbol)
            {
                // Type scope, Large size and High risk describe deleting a whole symbol; because a
                // RemoveSymbol operation now exists, the restoration step below will not add a
                // second one.
                operations.Add(CreateOperation(
                    ChangeOperationType.RemoveSymbol,
                    $"Remove {removedSymbol}",
                    targetPath,
                    ChangeScope.Type,
                    ChangeSize.Large,
                    "LlmBatchEdit",
                    ChangeRiskLevel.High,
                    targetSymbol: removedSymbol,
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.9));
            }
            else if (ResolveModelChangeOperation(intent) is { } modelPlanned)
            {
                // Only the names ResolveModelChangeOperation maps reach here; any other model
                // operation name yields null and drops to the wording checks below.
                operations.Add(CreateOperation(
                    modelPlanned.Type,
                    modelPlanned.Description,
                    targetPath,
                    modelPlanned.Scope,
                    modelPlanned.Size,
                    "LlmBatchEdit",
                    modelPlanned.Risk,
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.9));
            }
            else if (LooksLikeExplicitRewrite(normalizedObjective))
            {
                // Exact phrase matches on the lowercased objective; a rewrite is the only locally
                // built operation that lets BuildCoverageRequirement allow a full-file
                // replacement.
                operations.Add(CreateOperation(
                    ChangeOperationType.FullFileRewrite,
                    "Rewrite full file",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.FullRewrite,
                    "LlmBatchEdit",
                    ChangeRiskLevel.High,
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.95));
            }
            else if (LooksLikeConfigValueUpdate(targetPath, normalizedObjective))
            {
                // A config extension alone is enough, so an objective such as "rename the key" on
                // "appsettings.json" becomes a config update and never reaches the later checks.
                operations.Add(CreateOperation(
                    ChangeOperationType.UpdateConfigValue,
                    "Update config value",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.Tiny,
                    "LlmBatchEdit",
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.9));
            }
            else if (LooksLikeTestAddition(targetPath, normalizedObjective))
            {
                // The target path test is a case-insensitive substring, so any path containing
                // "test", such as "Tests/OrderTests.cs", qualifies whatever the objective says.
                operations.Add(CreateOperation(
                    ChangeOperationType.AddTest,
                    "Add test coverage",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.9));
            }
            else if (LooksLikeImportAddition(normalizedObjective))
            {
                // Reached only when the config and test checks failed; the import regex runs on
                // the lowercased objective.
                operations.Add(CreateOperation(
                    ChangeOperationType.AddImport,
                    "Add import/using",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.Tiny,
                    "LlmBatchEdit",
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.95));
            }
            else if (LooksLikeMarkupOrStyleEdit(extension, normalizedObjective))
            {
                // The operation type follows the extension: ".css", ".scss" and ".less" get a
                // style-rule edit, everything else that matched, for example ".tsx" or a "ui"
                // keyword on a ".cs" file, gets a markup edit.
                operations.Add(CreateOperation(
                    extension is ".css" or ".scss" or ".less" ? ChangeOperationType.ModifyStyleRule : ChangeOperationType.ModifyMarkupElement,
                    "Modify UI element/style",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    confidence: 0.65));
            }
            else if (LooksLikeMethodLocalEdit(language, normalizedObjective))
            {
                // Language matching is by substring, so an intent language "csharp" qualifies but
                // the extension-derived "cs" does not, and that case reaches here only through
                // method, function or logging wording.
                var sourceText = ResolveSourceContent(intent);
                var targetMethodName = !string.IsNullOrWhiteSpace(sourceText)
                    ? InferTargetMethodName(normalizedObjective, sourceText)
                    : null;
                var methodBody = !string.IsNullOrWhiteSpace(targetMethodName) && !string.IsNullOrWhiteSpace(sourceText)
                    ? ExtractMethodBodyWindow(sourceText, targetMethodName!)
                    : null;

                // Confidence 0.55 with heuristic authority: the inferred method name and body
                // window are hints that do not enter strict coverage.
                operations.Add(CreateOperation(
                    ChangeOperationType.ModifyMethodBody,
                    "Modify method body",
                    targetPath,
                    ChangeScope.Method,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    targetSymbol: targetMethodName,
                    anchorText: methodBody,
                    confidence: 0.55));
            }
            else
            {
                // Catch-all with the lowest confidence of any branch; it is heuristic advice, so
                // on its own it leaves the plan with no strict coverage requirement.
                operations.Add(CreateOperation(
                    ChangeOperationType.ReplaceStatement,
                    "Apply requested targeted code change",
                    targetPath,
                    ChangeScope.File,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    confidence: 0.35));
            }
        }

        // WHY RenameSymbol is a plan, not a shortcut outside the plan: the
        // rename is expressed as operations the pipeline verifies and retries
        // like any other. Every resolved location gets its own operation — the
        // declaration in the edited file plus the same symbol in other files —
        // so the batch is checked against cross-file root-cause coverage.
        if (SymbolRenameIntent.Resolve(objective) is { } rename
            && !string.IsNullOrWhiteSpace(intent.WorkspaceRoot))
        {
            // Needs a workspace root because reference lookup searches the workspace; the edited
            // file comes first, followed by up to five reference files.
            var renameFilesWithSymbol = ResolveRenameFiles(intent, rename, targetPath);
            // Files that already carry an operation are skipped, so when a heuristic operation
            // already targets the edited file, rename operations are added only for the other
            // files that mention the symbol.
            var alreadyPlanned = operations
                .Select(operation => operation.TargetPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var addedRenameOperations = 0;
            foreach (var renameFile in renameFilesWithSymbol.Where(file => !alreadyPlanned.Contains(file)))
            {
                operations.Add(CreateOperation(
                    ChangeOperationType.RenameSymbol,
                    $"Rename {rename.From} to {rename.To}",
                    renameFile,
                    ChangeScope.File,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    ChangeRiskLevel.Low,
                    targetSymbol: rename.From,
                    authority: OperationPlanAuthority.UserExplicit,
                    confidence: 0.9));
                addedRenameOperations++;
            }

            // Logs how many files were found against how many new operations were added; the two
            // differ by the files that were already planned.
            _logger.LogInformation(
                "Rename intent resolved. from={From} to={To} filesWithSymbol={Files} operationsAdded={Added}",
                rename.From,
                rename.To,
                renameFilesWithSymbol.Count,
                addedRenameOperations);
        }

        // WHY the restoration: the objective names a symbol to delete, which names
        // a removal independently of whatever wording the model planner used. When
        // it planned a rewrite or other file-wide operation instead, the
        // whole-file scope coverage check then rejects the removal as broader than
        // the evidence, and the deletion never runs. A resolved removal target adds
        // the removal operation.
        if (SymbolRemovalIntent.Resolve(objective) is { } removedSymbolProtected
            && !operations.Any(operation => operation.Type == ChangeOperationType.RemoveSymbol))
        {
            // Logged because this operation overrides what the planner or the heuristics chose,
            // which explains why a plan holds a removal that the planner did not emit.
            _logger.LogInformation(
                "Removal intent restored to the plan. symbol={Symbol} operations={Operations} target={TargetPath}",
                removedSymbolProtected,
                operations.Count,
                targetPath);
            // Targets the intent's path rather than any planner path; the Any check above keeps it
            // from duplicating a removal the chain or the planner already produced.
            operations.Add(CreateOperation(
                ChangeOperationType.RemoveSymbol,
                $"Remove {removedSymbolProtected}",
                targetPath,
                ChangeScope.Type,
                ChangeSize.Large,
                "LlmBatchEdit",
                ChangeRiskLevel.High,
                targetSymbol: removedSymbolProtected,
                authority: OperationPlanAuthority.UserExplicit,
                confidence: 0.9));
        }

        // Coverage and expected symbols are derived from the final list, so they reflect the
        // rename and removal additions too.
        var coverageRequirement = BuildCoverageRequirement(operations);
        var expectedSymbols = BuildExpectedSymbols(objective, operations);
        // When the first operation targets another file the plan is re-anchored there: a planner
        // whose first operation edits "B.cs" for an intent aimed at "A.cs" yields a plan
        // TargetPath of "B.cs", listed first in ExpectedFiles.
        var expectedFile = operations.Count > 0 && !string.IsNullOrWhiteSpace(operations[0].TargetPath) && !string.Equals(operations[0].TargetPath, targetPath, StringComparison.OrdinalIgnoreCase)
            ? operations[0].TargetPath
            : targetPath;
        // AllowedStrategies lists each distinct preferred strategy once; because CreateOperation
        // defaults RequiresLlm to true, among locally built operations only the "already covered"
        // logging one leaves UsesLlmFallback false.
        var plan = new ChangePlan
        {
            Objective = objective,
            OriginalUserRequest = originalUserRequest,
            UserConstraints = userConstraints,
            TargetPath = expectedFile,
            Language = language,
            Operations = operations,
            ExpectedFiles = BuildExpectedFiles(expectedFile, operations),
            ExpectedSymbols = expectedSymbols,
            AllowedStrategies = operations
                .Select(o => o.PreferredStrategy)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            CoverageRequirement = coverageRequirement,
            RequiresClarification = false,
            UsesLlmFallback = operations.Any(operation => operation.RequiresLlm)
        };
        return new ChangePlanResult
        {
            Success = true,
            Plan = plan
        };
    }

    /// <summary>
    /// Central factory for locally planned operations. Callers pass only what differs from the
    /// defaults: Low risk, heuristic authority, 0.5 confidence, insertion before the anchor, not
    /// satisfied, and a model edit required.
    /// </summary>
    private static ChangePlanOperation CreateOperation(
        ChangeOperationType type,
        string description,
        string targetPath,
        ChangeScope scope,
        ChangeSize size,
        string strategy,
        ChangeRiskLevel risk = ChangeRiskLevel.Low,
        string? targetSymbol = null,
        string? anchorText = null,
        string? insertText = null,
        string insertPosition = "Before",
        // WHY plan shapes default to heuristic advisory: user authority is
        // only what the user literally asked, and evidence authority is only an
        // AST/verifier site. Everything a shape invents locally is advisory
        // context, so advice is never a truncating allow-list.
        OperationPlanAuthority authority = OperationPlanAuthority.HeuristicAdvisory,
        double confidence = 0.5,
        bool alreadySatisfied = false,
        bool requiresLlm = true,
        string? existingEvidence = null)
    {
        return new ChangePlanOperation
        {
            Type = type,
            Description = description,
            TargetPath = targetPath,
            TargetSymbol = targetSymbol,
            Scope = scope,
            Size = size,
            PreferredStrategy = strategy,
            RiskLevel = risk,
            Authority = authority,
            Confidence = confidence,
            AnchorText = anchorText,
            InsertText = insertText,
            InsertPosition = insertPosition,
            AlreadySatisfied = alreadySatisfied,
            RequiresLlm = requiresLlm,
            ExistingEvidence = existingEvidence
        };
    }

    /// <summary>
    /// Returns one evidence-free method edit when there is no source, an empty list when every
    /// candidate site already logs, or a set of InsertStatement operations anchored on method
    /// starts and commented sections.
    /// </summary>
    private static IReadOnlyList<ChangePlanOperation> BuildCSharpLoggingOperations(
        PatchIntent intent,
        string objective,
        string targetPath)
    {
        // WHY: the objective comes from the original turn request, so a
        // multi-sentence prompt reaches this method as the full request, not a
        // one-line rewrite. "all the required places" therefore registers as a
        // file-wide request and expands to every target method, so the plan adds
        // logging to each one instead of a single method alone.
        var expandFileWide = LooksLikeFileWideLoggingObjective(objective, targetPath);

        // WHY: a file-wide logging request is resolved against the full target
        // file, never against the model-planner context sections, which are
        // capped fragments and slice-line shapes that fragment the adjacent-brace
        // method scan into wrong ranges.
        var sourceContent = expandFileWide
            ? ResolveFullTargetSourceContent(intent) ?? ResolveSourceContent(intent)
            : ResolveSourceContent(intent);
        // Without source text no anchors can be found, so the caller still gets a single
        // model-driven method edit instead of an empty list.
        if (string.IsNullOrWhiteSpace(sourceContent))
        {
            return
            [
                CreateOperation(
                    ChangeOperationType.ModifyMethodBody,
                    "Add logging to method body",
                    targetPath,
                    ChangeScope.Method,
                    ChangeSize.Small,
                    "LlmBatchEdit",
                    confidence: 0.45)
            ];
        }

        // Line splitting below uses '\n' only, so CRLF and lone CR endings are normalised first;
        // without this a file with bare CR endings would read as one long line.
        var normalizedSource = NormalizeLineEndings(sourceContent);
        var operations = new List<ChangePlanOperation>();

        if (expandFileWide)
        {
            // File-wide request: every method window in the target file gets the
            // entry log and a log before each of its existing section comments.
            // Methods the source-text gate deems already satisfied emit nothing,
            // so satisfied files still complete cleanly.
            foreach (var window in ExtractMethodWindows(normalizedSource))
            {
                // Each window is scanned on its own, so both the nearby-log check and the
                // equivalent-label check only see that method's text.
                AddLoggingOperationsForMethod(operations, window.Name, window.Content, targetPath);
            }

            // One operation per distinct target method and anchor.
            return operations
                .DistinctBy(operation => $"{operation.TargetSymbol}|{operation.AnchorText}", StringComparer.Ordinal)
                .ToArray();
        }
        else
        {
            // Falls back to the name "Seed" when nothing can be inferred; if no Seed method exists
            // either, the body lookup returns null and the whole source is scanned as one method.
            var targetMethodName = InferTargetMethodName(objective, normalizedSource) ?? "Seed";
            var focusedMethodContent = ExtractMethodBodyWindow(normalizedSource, targetMethodName) ?? normalizedSource;
            AddLoggingOperationsForMethod(operations, targetMethodName, focusedMethodContent, targetPath);
        }

        return operations;
    }

    // WHY: extracted so the single-method path and the file-wide path (every
    // method window) add the same operations.
    private static void AddLoggingOperationsForMethod(
        List<ChangePlanOperation> operations,
        string methodName,
        string methodContent,
        string targetPath)
    {
        // The start log is skipped when a log line mentioning "database" already sits within a few
        // lines of the method's opening, as HasNearbyEquivalentLog measures it.
        var startAnchor = FindMethodStartAnchor(methodContent, methodName);
        if (!string.IsNullOrWhiteSpace(startAnchor)
            && !HasNearbyEquivalentLog(methodContent, startAnchor, "database", "start"))
        {
            // Inserted after the anchor, which ends with the opening brace, so the new statement
            // becomes the first line of the method body.
            operations.Add(CreateOperation(
                ChangeOperationType.InsertStatement,
                $"Add start log to {methodName}",
                targetPath,
                ChangeScope.Method,
                ChangeSize.Tiny,
                "LlmBatchEdit",
                ChangeRiskLevel.Low,
                targetSymbol: methodName,
                anchorText: startAnchor,
                insertPosition: "After",
                confidence: 0.55));
        }

        // Each qualifying comment becomes its own "log before" operation with the default Before
        // position, so the log lands just above the comment.
        foreach (var section in DiscoverCommentSections(methodContent))
        {
            // A comment such as "// Seed Users!" normalises to "seed users", which is both the
            // operation label and the text searched for in existing logs.
            var normalizedLabel = NormalizeSectionLabel(section.Label);
            // Punctuation-only comments such as "// ----" normalise to empty and are skipped, as
            // are sections whose label already appears in any log line of the method.
            if (string.IsNullOrWhiteSpace(normalizedLabel) || HasEquivalentLogForLabel(methodContent, normalizedLabel))
            {
                continue;
            }

            operations.Add(CreateOperation(
                ChangeOperationType.InsertStatement,
                $"Add log before {normalizedLabel}",
                targetPath,
                ChangeScope.Method,
                ChangeSize.Tiny,
                "LlmBatchEdit",
                ChangeRiskLevel.Low,
                targetSymbol: methodName,
                anchorText: section.AnchorText));
        }
    }

    /// <summary>
    /// Order of precedence: a pipeline override, then the longest non-blank section, then the
    /// target file on disk. Returns null when none of these yields text.
    /// </summary>
    private static string? ResolveSourceContent(PatchIntent intent)
    {
        // WHY: a pipeline-injected override (exactTarget body replacement) must
        // win over the disk copy, because that disk copy is the very text the
        // override exists to supersede.
        if (!string.IsNullOrWhiteSpace(intent.SourceContentOverride))
        {
            return intent.SourceContentOverride;
        }

        // The longest section wins, on the assumption that it holds the most of the file: with
        // sections of 300 and 1,200 characters, the 1,200-character one is used.
        var section = intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .OrderByDescending(section => section.Content.Length)
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(section?.Content))
        {
            return section.Content;
        }

        if (string.IsNullOrWhiteSpace(intent.WorkspaceRoot) || string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            return null;
        }

        try
        {
            // Forward slashes are turned into the platform separator before combining, so a stored
            // "src/App.cs" resolves on any OS.
            var fullTargetPath = Path.GetFullPath(Path.Combine(intent.WorkspaceRoot, intent.TargetPath.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator is what makes the prefix test exact: without it, a root "/ws"
            // would also accept "/ws2/file.cs", and a path climbing out with ".." fails the test.
            var fullWorkspaceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(intent.WorkspaceRoot)) + Path.DirectorySeparatorChar;
            if (!fullTargetPath.StartsWith(fullWorkspaceRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullTargetPath))
            {
                return null;
            }

            return File.ReadAllText(fullTargetPath);
        }
        catch
        {
            // Any path or read exception is treated the same as a missing file, so the caller sees
            // null and moves on to its clarification path.
            return null;
        }
    }

    /// <summary>
    /// Workspace files where <paramref name="rename"/>'s current name occurs —
    /// the planner turns each into its own operation, so the batch is
    /// verifier-checkable against cross-file root-cause coverage.
    /// The edited file always participates first, in case the index has not
    /// caught its latest text.
    /// </summary>
    private static IReadOnlyList<string> ResolveRenameFiles(
        PatchIntent intent, SymbolRenameIntent.Rename rename, string targetPath)
    {
        // The target is added before the lookup, so it survives both a failed lookup and the cap
        // of six applied below.
        var resolvedFiles = new List<string>();
        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            resolvedFiles.Add(targetPath);
        }

        try
        {
            // The current name is searched for across the workspace; each reference's relative
            // path is appended after the edited file, in the order the finder returns them.
            var references = SymbolReferenceFinder.Find(
                intent.WorkspaceRoot!, rename.From, targetPath, null, null, 2000);
            resolvedFiles.AddRange(references.Select(reference => reference.RelativePath));
        }
        catch
        {
            // Reference lookup is best-effort; the edited file is still included.
        }

        // Duplicates are removed case-insensitively before the cap, keeping the first spelling, so
        // the result holds at most six files with the edited file first when there is one.
        return resolvedFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// Root-cause sites the investigation resolved that no planned operation
    /// touches. A resolved file left out looks identical to the unsafe
    /// half-done edit that split tasks exist to prevent.
    /// </summary>
    internal static IReadOnlyList<string> UncoveredRootCauseSites(
        IReadOnlyList<string> rootCauseSites,
        IReadOnlyList<ChangePlanOperation> operations)
    {
        // With no resolved sites there is nothing to cover, so the planner is never re-asked.
        if (rootCauseSites.Count == 0)
        {
            return [];
        }

        // Operation paths are normalised the same way as the sites so the two sides compare on
        // equal footing; the comparison also ignores case.
        var planned = operations
            .Select(operation => operation.TargetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeForCompare)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Sites are returned in their original spelling. For example, sites "/repo/src/A.cs" and
        // "src\B.cs" against one operation on "src/A.cs" leave only "src\B.cs" uncovered.
        return rootCauseSites
            .Where(site => !string.IsNullOrWhiteSpace(site))
            .Where(site => !planned.Contains(NormalizeForCompare(site)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    // WHY: prefix spellings (leading slashes, backslashes, a workspace name
    // before /src/) must not let an already-planned file masquerade as uncovered.
    private static string NormalizeForCompare(string path)
    {
        // For example, "\MyWs\src\Foo.cs" becomes "MyWs/src/Foo.cs" and then "src/Foo.cs". A path
        // already starting with "src/" has no leading "/src/" and stays as it is, and only the
        // first "/src/" segment is used.
        var normalized = path.Replace('\\', '/').Trim().TrimStart('/');
        var srcIndex = normalized.IndexOf("/src/", StringComparison.OrdinalIgnoreCase);
        return srcIndex >= 0 ? normalized[(srcIndex + 1)..] : normalized;
    }

    // WHY: one covered file out of the resolved set leaves the rest silently
    // missing from the plan. The uncovered files are named and the planner
    // asked once more before the verifier has to reject.
    private async Task<BroadModifyOperationPlanResult> ReplanForUncoveredSitesAsync(
        BroadModifyOperationPlanResult broadPlan,
        PatchIntent intent,
        string originalUserRequest,
        string planningSource,
        CancellationToken cancellationToken)
    {
        // Re-asking only makes sense for a successful, non-empty first plan and an investigation
        // that resolved sites; anything else is returned unchanged.
        if (!broadPlan.Success
            || broadPlan.Operations.Count == 0
            || intent.RootCauseSites.Count == 0)
        {
            return broadPlan;
        }

        var uncovered = UncoveredRootCauseSites(intent.RootCauseSites, broadPlan.Operations);
        if (uncovered.Count == 0)
        {
            return broadPlan;
        }

        _logger.LogInformation(
            "Change plan leaves resolved files uncovered; re-asking once. planned={Planned} uncovered={Uncovered} paths={Paths}",
            broadPlan.Operations.Count,
            uncovered.Count,
            string.Join(" | ", uncovered));
        // The uncovered paths are appended to the user's own request text and passed in its place,
        // so the planner sees both the request and the gap it left.
        var coverageRequest =
            originalUserRequest
            + "\n\nThe investigation resolved that this change also has to touch: "
            + string.Join(", ", uncovered)
            + ". Cover those files as well, or leave them out only if changing them is genuinely unnecessary.";
        BroadModifyOperationPlanResult rerun;
        try
        {
            // The null-forgiving operator holds because this method is reached only from the
            // branch where the planner is present.
            rerun = await _broadModifyOperationPlanner!.PlanAsync(
                intent, coverageRequest, planningSource, cancellationToken);
        }
        catch (Exception error)
        {
            // Any exception from the second call is logged and swallowed; the first plan is still
            // valid, so the turn goes on with it.
            _logger.LogWarning(error, "Re-ask for uncovered files failed; keeping the first plan.");
            return broadPlan;
        }

        // A failed or empty second answer is never allowed to replace a usable first plan.
        if (!rerun.Success || rerun.Operations.Count == 0)
        {
            return broadPlan;
        }

        var stillMissing = UncoveredRootCauseSites(intent.RootCauseSites, rerun.Operations);
        // Only uncovered root-cause counts are compared: three uncovered before and one after
        // keeps the re-ask, while two before and two after keeps the first plan. Other files the
        // first plan covered are not part of the comparison.
        var improved = stillMissing.Count < uncovered.Count;
        _logger.LogInformation(
            "Re-ask result. operations={Operations} uncoveredBefore={Before} uncoveredAfter={After} kept={Kept}",
            rerun.Operations.Count,
            uncovered.Count,
            stillMissing.Count,
            improved ? "reask" : "first");
        return improved ? rerun : broadPlan;
    }

    /// <summary>
    /// Counts the target plus every section path, merged case-insensitively but otherwise as
    /// spelled, so "src/A.cs" and "SRC/a.cs" count once while "src/A.cs" and "src\A.cs" count
    /// twice.
    /// </summary>
    private static int CountDistinctScopedFiles(PatchIntent intent, string targetPath)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            files.Add(targetPath);
        }

        foreach (var section in intent.RelevantSections)
        {
            if (!string.IsNullOrWhiteSpace(section?.Path))
            {
                files.Add(section.Path);
            }
        }

        return files.Count;
    }

    /// <summary>
    /// Fill scoped sections that carry neither content nor members from the
    /// real files, so the model planner reads each file's own text instead of a
    /// neighbor section's. Bounded by file count and total chars so large
    /// repositories cannot inflate the prompt.
    /// </summary>
    private void EnrichScopedSectionsWithSource(PatchIntent intent)
    {
        // WHY: enrichment only matters for the multi-file model planner, and its
        // full-file text inflates the planning prompt, so it runs only when
        // multi-file planning is enabled.
        if (_options?.CurrentValue.MultiFileOperationPlanning != true)
        {
            return;
        }

        // Without a workspace root, files cannot be located; without sections, there is nothing to
        // fill. The log records which of the two was the case.
        if (string.IsNullOrWhiteSpace(intent.WorkspaceRoot) || intent.RelevantSections.Count == 0)
        {
            _logger.LogInformation(
                "Multi-file planning found nothing to enrich. workspaceRoot={HasRoot} sections={Sections}",
                !string.IsNullOrWhiteSpace(intent.WorkspaceRoot),
                intent.RelevantSections.Count);
            return;
        }

        // Remaining character allowance, reduced by each file that gets filled.
        var budget = MaxPlanningSourceChars;
        var filled = 0;
        var contentless = 0;
        foreach (var section in intent.RelevantSections)
        {
            // Null sections, sections that already have text, and sections that list members are
            // all left untouched.
            if (section is null || !string.IsNullOrWhiteSpace(section.Content) || (section.Members?.Count ?? 0) > 0)
            {
                continue;
            }

            // Counted even after the caps stop filling, so the log shows how many empty sections
            // went unfilled.
            contentless++;
            if (filled >= MaxPlanningSourceFiles || budget <= 0)
            {
                continue;
            }

            var content = ReadWorkspaceFile(intent.WorkspaceRoot, section.Path);
            // A file longer than the remaining budget is skipped without ending the loop. For
            // example, with 20,000 characters left a 50,000-character file is passed over, and a
            // later 8,000-character file is still filled.
            if (string.IsNullOrEmpty(content) || content.Length > budget)
            {
                continue;
            }

            // Writes into the intent's own section object, so every later reader of
            // RelevantSections in this call, including the planner, sees the file text. An
            // existing Purpose is kept, and Source marks where the text came from.
            section.Content = content;
            section.Purpose = string.IsNullOrWhiteSpace(section.Purpose) ? "scoped_file" : section.Purpose;
            section.Source = "change_planner_scoped_file";
            budget -= content.Length;
            filled++;
        }

        _logger.LogInformation(
            "Multi-file planning enriched scoped sections. contentless={Considered} filled={Filled} sections={Sections} target={TargetPath}",
            contentless,
            filled,
            intent.RelevantSections.Count,
            intent.TargetPath);
    }

    /// <summary>
    /// The plan target comes first, then each operation path in order; duplicates are removed
    /// case-insensitively, keeping the first spelling.
    /// </summary>
    private static string[] BuildExpectedFiles(string? planTargetPath, IReadOnlyList<ChangePlanOperation> operations)
    {
        var files = new List<string>();
        if (!string.IsNullOrWhiteSpace(planTargetPath))
        {
            files.Add(planTargetPath);
        }

        foreach (var operation in operations)
        {
            if (!string.IsNullOrWhiteSpace(operation.TargetPath))
            {
                files.Add(operation.TargetPath!);
            }
        }

        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Uses the same containment rule as the disk lookups above: the resolved path must sit under
    /// the workspace root and exist, otherwise the result is null.
    /// </summary>
    private static string? ReadWorkspaceFile(string workspaceRoot, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot)) + Path.DirectorySeparatorChar;
            return !fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath)
                ? null
                : File.ReadAllText(fullPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only the target file from disk, ignoring the override and the sections, so file-wide
    /// work sees the whole file rather than capped fragments.
    /// </summary>
    private static string? ResolveFullTargetSourceContent(PatchIntent intent)
    {
        if (string.IsNullOrWhiteSpace(intent.WorkspaceRoot) || string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            return null;
        }

        try
        {
            var fullTargetPath = Path.GetFullPath(Path.Combine(intent.WorkspaceRoot, intent.TargetPath.Replace('/', Path.DirectorySeparatorChar)));
            var fullWorkspaceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(intent.WorkspaceRoot)) + Path.DirectorySeparatorChar;
            if (!fullTargetPath.StartsWith(fullWorkspaceRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullTargetPath))
            {
                return null;
            }

            return File.ReadAllText(fullTargetPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Three gates in order: the text must mention logging, must not use method-scoped wording, and
    /// must use file-wide wording. "add logging in all the required places" passes all three, while
    /// "add a start log to the file" fails on "start log".
    /// </summary>
    private static bool LooksLikeFileWideLoggingObjective(string objective, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(objective) || !LooksLikeAddLogging(objective.ToLowerInvariant()))
        {
            return false;
        }

        // WHY: a method-scoped phrasing wins over any file-wide wording.
        if (Regex.IsMatch(
            objective,
            @"\b(minimal|small|single|one\s+log|start\s+log|entry\s+log|inside\s+(?:the\s+)?method|in\s+(?:the\s+)?method|at\s+the\s+start|beginning|before\s+)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return false;
        }

        return Regex.IsMatch(
            objective,
            @"\b(file|file-wide|entire\s+file|whole\s+file|throughout|across|all\s+(?:methods|sections|operations)|all\s+(?:the\s+)?required\s+places|all\s+necessary\s+places|all\s+relevant\s+places|where\s+needed|wherever\s+needed|where\s+appropriate|wherever\s+appropriate)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The checks run in a fixed order, so scoped wording wins: "one log inside the method wherever
    /// needed" is LocalSingleTarget. The file-wide phrases count only with a target path, and the
    /// workspace-wide phrases count only without one; otherwise the result is Unknown.
    /// </summary>
    private static ModifyBreadthClassification ClassifyBreadth(string? originalUserRequest, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(originalUserRequest))
        {
            return ModifyBreadthClassification.Unknown;
        }

        var hasExplicitTarget = !string.IsNullOrWhiteSpace(targetPath);

        if (Regex.IsMatch(
            originalUserRequest,
            @"\b(inside\s+(?:this|the)\s+method|at\s+method\s+start|at\s+the\s+start|one\s+log|single\s+log|minimal\s+single\s+change)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return ModifyBreadthClassification.LocalSingleTarget;
        }

        if (hasExplicitTarget && Regex.IsMatch(
            originalUserRequest,
            @"\b(all\s+(?:the\s+)?required\s+places|all\s+necessary\s+places|all\s+relevant\s+places|where\s+needed|wherever\s+needed|where\s+appropriate|wherever\s+appropriate|throughout\s+this\s+file|across\s+this\s+file|in\s+this\s+file\s+wherever\s+needed|all\s+methods|throughout\s+the\s+file)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return ModifyBreadthClassification.BroadWithinExplicitFile;
        }

        if (!hasExplicitTarget && Regex.IsMatch(
            originalUserRequest,
            @"\b(all\s+controllers|all\s+services|across\s+the\s+workspace|across\s+the\s+repo|throughout\s+the\s+repo|throughout\s+the\s+workspace)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return ModifyBreadthClassification.BroadAcrossWorkspace;
        }

        return ModifyBreadthClassification.Unknown;
    }

    /// <summary>
    /// Matches C# method headers: an access modifier, an optional static and async, a return type
    /// written without spaces, a name, a parameter list with no ')' inside, and then '{'. Each
    /// name's body is found again through ExtractMethodBodyWindow, which always takes the name's
    /// first occurrence, so overloads share one window, and the DistinctBy in the caller merges
    /// their operations.
    /// </summary>
    private static IReadOnlyList<MethodWindow> ExtractMethodWindows(string source)
    {
        var windows = new List<MethodWindow>();
        foreach (Match match in Regex.Matches(
            source,
            @"\b(?:public|private|protected|internal)\s+(?:static\s+)?(?:async\s+)?[\w<>\[\],?]+\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\([^)]*\)\s*\{",
            RegexOptions.CultureInvariant))
        {
            var name = match.Groups["name"].Value;
            var window = ExtractMethodBodyWindow(source, name);
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(window))
            {
                windows.Add(new MethodWindow(name, window!));
            }
        }

        return windows;
    }

    /// <summary>
    /// Three passes: first any declared name that appears in the objective, checking the C#-style
    /// pattern, then the const or let arrow pattern, then the function pattern. Next a Seed method,
    /// and last the first declaration found. The objective check is a case-insensitive substring
    /// test, so a method named "Run" matches an objective saying "rerun".
    /// </summary>
    private static string? InferTargetMethodName(string objective, string source)
    {
        string[] patterns =
        [
            @"\b(?:public|private|protected|internal)\s+(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
            @"\b(?:const|let|var)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>",
            @"\bfunction\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\("
        ];

        foreach (var pattern in patterns)
        {
            foreach (Match match in Regex.Matches(source, pattern, RegexOptions.CultureInvariant))
            {
                var candidate = match.Groups["name"].Value;
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (objective.Contains(candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
        }

        // Seed is preferred over whichever method happens to be declared first whenever the
        // objective names none of them.
        if (Regex.IsMatch(source, @"\bSeed\s*\(", RegexOptions.CultureInvariant))
        {
            return "Seed";
        }

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(source, pattern, RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return match.Groups["name"].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// The window starts at the method name, not at its modifiers, and ends at the brace that
    /// closes the body. It counts every '{' and '}', including any inside strings or comments. In
    /// "Run() { if (x) { y(); } }" the depth goes 1, 2, 1, 0, and the window ends at the last
    /// brace.
    /// </summary>
    private static string? ExtractMethodBodyWindow(string source, string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
        {
            return null;
        }

        string[] patterns =
        [
            @"\b" + Regex.Escape(methodName) + @"\s*\([^)]*\)\s*\{",
            @"\b(?:const|let|var)\s+" + Regex.Escape(methodName) + @"\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>\s*\{",
            @"\bfunction\s+" + Regex.Escape(methodName) + @"\s*\([^)]*\)\s*\{"
        ];

        Match? methodMatch = null;
        foreach (var pattern in patterns)
        {
            // Patterns are tried in order, and the first that matches anywhere in the source wins,
            // so for a name declared several times the earliest C#-style match is the one used.
            methodMatch = Regex.Match(source, pattern, RegexOptions.CultureInvariant);
            if (methodMatch.Success)
            {
                break;
            }
        }

        if (methodMatch is null || !methodMatch.Success)
        {
            return null;
        }

        var startIndex = methodMatch.Index;
        var openBraceIndex = source.IndexOf('{', methodMatch.Index);
        if (openBraceIndex < 0)
        {
            return null;
        }

        var depth = 0;
        for (var index = openBraceIndex; index < source.Length; index++)
        {
            var character = source[index];
            if (character == '{')
            {
                depth++;
            }
            else if (character == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return source[startIndex..(index + 1)];
                }
            }
        }

        // When the braces never balance, the window runs to the end of the source instead of
        // returning null.
        return source[startIndex..];
    }

    private static string? FindMethodStartAnchor(string methodContent, string methodName)
    {
        // Examines at most the first 20 lines and never the last line, because a brace line may
        // still have to follow the header.
        var lines = methodContent.Split('\n');
        for (var index = 0; index < Math.Min(lines.Length - 1, 20); index++)
        {
            // The name must be followed by "(" or a space; windows from ExtractMethodBodyWindow
            // start with the name, so the first line normally passes.
            if (!lines[index].Contains(methodName + "(", StringComparison.Ordinal) &&
                !lines[index].Contains(methodName + " ", StringComparison.Ordinal))
            {
                continue;
            }

            if (lines[index].Contains("{", StringComparison.Ordinal))
            {
                return lines[index];
            }

            // For a header whose brace sits on its own line, up to seven following lines are
            // searched. "Seed(DbContext db)" followed by a line holding just "{" returns both
            // lines, so the anchor ends with the brace.
            for (var next = index + 1; next < Math.Min(lines.Length, index + 8); next++)
            {
                if (lines[next].Trim() == "{")
                {
                    return string.Join('\n', lines[index..(next + 1)]);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A comment counts as a section only when the next line looks like work: it starts with "var "
    /// or "await ", or it contains AddRange or SaveChangesAsync. The last line is never examined
    /// because it has no next line.
    /// </summary>
    private static IReadOnlyList<LoggingSection> DiscoverCommentSections(string methodContent)
    {
        var sections = new List<LoggingSection>();
        var lines = methodContent.Split('\n');
        for (var index = 0; index < lines.Length - 1; index++)
        {
            var trimmed = lines[index].Trim();
            if (!trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            var rawLabel = trimmed[2..].Trim();
            // Comments containing these phrases are skipped even when real work follows them.
            if (string.IsNullOrWhiteSpace(rawLabel) ||
                rawLabel.Contains("already seeded", StringComparison.OrdinalIgnoreCase) ||
                rawLabel.Contains("tables might", StringComparison.OrdinalIgnoreCase) ||
                rawLabel.Contains("check if", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var next = lines[index + 1].TrimStart();
            if (!next.StartsWith("var ", StringComparison.Ordinal) &&
                !next.StartsWith("await ", StringComparison.Ordinal) &&
                !next.Contains("AddRange", StringComparison.Ordinal) &&
                !next.Contains("SaveChangesAsync", StringComparison.Ordinal))
            {
                continue;
            }

            // Keeps the raw comment text as the label, and the comment line joined with its
            // statement line as the anchor, so the insertion point is unambiguous within the
            // method.
            sections.Add(new LoggingSection(rawLabel, lines[index] + "\n" + lines[index + 1]));
        }

        return sections;
    }

    private static bool HasNearbyEquivalentLog(string source, string anchor, string label, string phase)
    {
        var sourceLines = source.Split('\n');
        var anchorLines = anchor.Split('\n');
        var anchorStart = FindAnchorStartLine(sourceLines, anchorLines);
        if (anchorStart < 0)
        {
            return false;
        }

        var start = Math.Max(0, anchorStart - 4);
        var end = Math.Min(sourceLines.Length - 1, anchorStart + anchorLines.Length + 6);
        var normalizedLabel = NormalizeLogIntent(label);
        for (var index = start; index <= end; index++)
        {
            var line = sourceLines[index];
            var normalizedLine = NormalizeLogIntent(line);
            if (IsLogLine(line) && normalizedLine.Contains(normalizedLabel, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first index where every anchor line equals the source line at the same offset,
    /// both trimmed and compared ordinally; the result is -1 when either list is empty or no run
    /// matches.
    /// </summary>
    private static int FindAnchorStartLine(IReadOnlyList<string> sourceLines, IReadOnlyList<string> anchorLines)
    {
        if (sourceLines.Count == 0 || anchorLines.Count == 0)
        {
            return -1;
        }

        for (var index = 0; index <= sourceLines.Count - anchorLines.Count; index++)
        {
            var matches = true;
            for (var offset = 0; offset < anchorLines.Count; offset++)
            {
                if (!string.Equals(sourceLines[index + offset].Trim(), anchorLines[offset].Trim(), StringComparison.Ordinal))
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike the nearby check, this scans the whole method, so a matching log line anywhere in it
    /// counts.
    /// </summary>
    private static bool HasEquivalentLogForLabel(string methodContent, string label)
    {
        var normalizedLabel = NormalizeLogIntent(label);
        foreach (var line in methodContent.Split('\n'))
        {
            if (!IsLogLine(line))
            {
                continue;
            }

            var normalizedLine = NormalizeLogIntent(line);
            if (normalizedLine.Contains(normalizedLabel, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-sensitive substring tests covering several languages' print and log calls;
    /// "_logger.LogInformation(" counts because it contains "logger.Log".
    /// </summary>
    private static bool IsLogLine(string line)
    {
        return line.Contains("Console.WriteLine", StringComparison.Ordinal) ||
               line.Contains("logger.Log", StringComparison.Ordinal) ||
               line.Contains("console.log", StringComparison.Ordinal) ||
               line.Contains("print(", StringComparison.Ordinal) ||
               line.Contains("System.out.println", StringComparison.Ordinal);
    }

    private static bool HasAnyLoggingEvidence(string source)
    {
        // Normalises line endings first so each physical line is tested separately.
        return NormalizeLineEndings(source).Split('\n').Any(IsLogLine);
    }

    private static string NormalizeSectionLabel(string label)
    {
        // Lowercases the label and collapses every run of non-alphanumeric characters to one
        // space, so "Seed Users!" becomes "seed users".
        return Regex.Replace(label.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
    }

    private static string NormalizeLogIntent(string value)
    {
        var normalized = (value ?? string.Empty).ToLowerInvariant();
        normalized = Regex.Replace(normalized, @"[^a-z0-9]+", " ");
        // Collapses the start and finish wording into "seed" so the phase of a log does not
        // matter. For example, Console.WriteLine("Seeding users...") becomes "console writeline
        // seed users", which contains the label "seed users".
        normalized = Regex.Replace(normalized, @"\b(start|starting|started|begin|began|beginning|complete|completed|done|finish|finished|seeded|seeding|seed)\b", "seed");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private static string ToDisplayLabel(string normalizedLabel)
    {
        // Splits on spaces and drops empty pieces, so runs of spaces collapse to one.
        return string.Join(' ', normalizedLabel
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Strict operations decide the thresholds in a fixed order: a full rewrite, then none at all,
    /// then any removal, then the general case. Three strict Small operations give a minimum of 3
    /// added lines, 2 hunks and at most 600 changed lines, while two Tiny ones give 1 line, 1 hunk
    /// and at most 40.
    /// </summary>
    private static ChangePlanCoverageRequirement BuildCoverageRequirement(IReadOnlyList<ChangePlanOperation> operations)
    {
        // WHY: only operations with user, evidence or safety authority drive
        // the diff coverage requirement. Heuristic advice — the evidence-free
        // ModifyMethodBody fallback, for instance — is plain plan context and
        // may be adjusted by the model instead of matched:
        // a matching diff is fine, but skipping it must not fail the turn.
        var activeOperations = operations.Where(IsStrictCoverageOperation).ToArray();
        var requiresFullFileRewrite = activeOperations.Any(o => o.Type == ChangeOperationType.FullFileRewrite);
        if (requiresFullFileRewrite)
        {
            return new ChangePlanCoverageRequirement
            {
                AllowFullFileRewrite = true,
                MinAddedLines = 5,
                MinHunkCount = 1,
                MaxChangedLines = 100000
            };
        }

        // WHY: no strict operations means there is no structural coverage
        // to verify at all — the request still has to be satisfied, and any
        // model edit that does satisfy it may touch whatever the request
        // logically spans, so this floor must not reject a legitimate large
        // response.
        if (activeOperations.Length == 0)
        {
            return new ChangePlanCoverageRequirement
            {
                AllowFullFileRewrite = false,
                MinAddedLines = 0,
                MinHunkCount = 0,
                MaxChangedLines = 600,
                RequireExpectedSymbolTouch = false
            };
        }

        // A removal may delete any amount of code and add none, so it needs only one hunk and gets
        // a ceiling high enough never to bind.
        if (activeOperations.Any(o => o.Type == ChangeOperationType.RemoveSymbol))
        {
            return new ChangePlanCoverageRequirement
            {
                AllowFullFileRewrite = false,
                MinAddedLines = 0,
                MinHunkCount = 1,
                MaxChangedLines = 100000,
                RequireExpectedSymbolTouch = false
            };
        }

        // An operation of Method or Type scope additionally requires the diff to touch one of the
        // expected symbols.
        var allTiny = activeOperations.All(o => o.Size == ChangeSize.Tiny);
        return new ChangePlanCoverageRequirement
        {
            AllowFullFileRewrite = false,
            MinAddedLines = allTiny ? 1 : Math.Max(1, activeOperations.Length),
            MinHunkCount = allTiny ? 1 : Math.Min(activeOperations.Length, 2),
            MaxChangedLines = allTiny ? 40 : 600,
            RequireExpectedSymbolTouch = activeOperations.Any(o => o.Scope is ChangeScope.Method or ChangeScope.Type)
        };
    }

    private static IReadOnlyList<string> BuildExpectedSymbols(string objective, IReadOnlyList<ChangePlanOperation> operations)
    {
        // Heuristic-only plans expect no symbols, matching the relaxed coverage that
        // BuildCoverageRequirement gives them.
        if (!operations.Any(IsStrictCoverageOperation))
        {
            return Array.Empty<string>();
        }

        return ExtractExpectedSymbols(objective);
    }

    private static IReadOnlyList<string> ExtractExpectedSymbols(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return Array.Empty<string>();
        }

        // File names and dotted or slashed paths are blanked first, so "src/Orders.cs" or
        // "Orders.Service.cs" cannot be taken for symbols.
        var sanitized = Regex.Replace(objective, @"\b[\w.\-\\/]+\.\w+\b", " ");
        sanitized = Regex.Replace(sanitized, @"\b[\w.\-]+(?:[\\/][\w.\-]+)+\b", " ");

        var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Add", "Update", "Change", "Modify", "Fix", "Create", "Delete", "Logging", "Validation",
            "Retry", "Error", "Handling", "WebAPI", "Data", "Services", "Controllers", "Models", "DTOs",
            "File", "Class", "Method"
        };

        // A token of three or more characters is kept when it ends in Async, contains an
        // underscore, or starts uppercase and contains a lowercase letter, and is not a stop word.
        // "Fix retry in SubmitOrderAsync and order_total" gives SubmitOrderAsync and order_total.
        // At most six are kept.
        var tokens = Regex.Matches(sanitized, @"\b[A-Za-z_][A-Za-z0-9_]{2,}\b");
        return tokens
            .Select(m => m.Value)
            .Where(symbol => !stopWords.Contains(symbol))
            .Where(symbol =>
                symbol.EndsWith("Async", StringComparison.Ordinal) ||
                symbol.Contains('_', StringComparison.Ordinal) ||
                Regex.IsMatch(symbol, @"^[A-Z][A-Za-z0-9_]*[a-z][A-Za-z0-9_]*$"))
            .Distinct(StringComparer.Ordinal)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// Expects the lowercased objective, because the keyword checks are ordinal; a config extension
    /// on its own is enough.
    /// </summary>
    private static bool LooksLikeConfigValueUpdate(string targetPath, string objective)
    {
        var extension = Path.GetExtension(targetPath).ToLowerInvariant();
        return extension is ".json" or ".yml" or ".yaml" or ".toml" or ".ini" or ".config" ||
               objective.Contains("config", StringComparison.Ordinal) ||
               objective.Contains("appsettings", StringComparison.Ordinal) ||
               objective.Contains("environment variable", StringComparison.Ordinal);
    }

    private static bool LooksLikeImportAddition(string objective)
    {
        // Matches an add verb followed by "using" or "import", or "using" or "import" followed by
        // a dotted lowercase name such as "import foo.bar".
        return Regex.IsMatch(objective, @"\b(add|insert|include|introduce)\s+(a\s+|an\s+|the\s+)?(using|import)\b|\b(using|import)\s+[a-z0-9_.]+", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Any one condition is enough; the language checks are case-insensitive substrings, while the
    /// objective checks expect lowercase text.
    /// </summary>
    private static bool LooksLikeMethodLocalEdit(string language, string objective)
    {
        return language.Contains("csharp", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("ts", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("js", StringComparison.OrdinalIgnoreCase) ||
               objective.Contains("inside method", StringComparison.Ordinal) ||
               objective.Contains("method", StringComparison.Ordinal) ||
               objective.Contains("function", StringComparison.Ordinal) ||
               objective.Contains("add logging", StringComparison.Ordinal) ||
               objective.Contains("insert statement", StringComparison.Ordinal);
    }

    private static bool LooksLikeAddLogging(string objective)
    {
        // Substring tests on lowercased text, so any objective containing "logging" qualifies,
        // whatever verb comes before it.
        return objective.Contains("add logging", StringComparison.Ordinal) ||
               objective.Contains("logging", StringComparison.Ordinal) ||
               objective.Contains("add log", StringComparison.Ordinal) ||
               objective.Contains("start log", StringComparison.Ordinal) ||
               objective.Contains("entry log", StringComparison.Ordinal) ||
               objective.Contains("console log", StringComparison.Ordinal);
    }

    private static bool RequestsConsoleLogging(string objective)
    {
        // True for the explicit phrases or for "console" as a whole word in the lowercased
        // objective.
        return objective.Contains("console logging", StringComparison.Ordinal) ||
               objective.Contains("console log", StringComparison.Ordinal) ||
               objective.Contains("console.writeline", StringComparison.Ordinal) ||
               Regex.IsMatch(objective, @"\bconsole\b", RegexOptions.CultureInvariant);
    }

    private static bool IsCSharpTarget(string language, string targetPath)
    {
        // Any one signal marks the target as C#: a language name containing "csharp", the language
        // "cs", or a ".cs" extension.
        return language.Contains("csharp", StringComparison.OrdinalIgnoreCase)
               || language.Equals("cs", StringComparison.OrdinalIgnoreCase)
               || Path.GetExtension(targetPath).Equals(".cs", StringComparison.OrdinalIgnoreCase);
    }

    private static ModelPlannedOperation? ResolveModelChangeOperation(PatchIntent intent)
    {
        // The name is trimmed but matched case-sensitively; names that are not listed, including
        // Rename, Move and Refactor, give null.
        return intent.ModelChangeOperation?.Trim() switch
        {
            "ModifyMethodBody" => new ModelPlannedOperation(
                ChangeOperationType.ModifyMethodBody,
                "Modify method body",
                ChangeScope.Method,
                ChangeSize.Small,
                ChangeRiskLevel.Low),
            "AddMethod" => new ModelPlannedOperation(
                ChangeOperationType.AddMethod,
                "Add method",
                ChangeScope.Type,
                ChangeSize.Medium,
                ChangeRiskLevel.Low),
            "AddClass" => new ModelPlannedOperation(
                ChangeOperationType.AddClass,
                "Add class",
                ChangeScope.File,
                ChangeSize.Medium,
                ChangeRiskLevel.Low),
            "AddProperty" => new ModelPlannedOperation(
                ChangeOperationType.AddProperty,
                "Add property",
                ChangeScope.Type,
                ChangeSize.Small,
                ChangeRiskLevel.Low),
            "AddImport" => new ModelPlannedOperation(
                ChangeOperationType.AddImport,
                "Add import/using",
                ChangeScope.File,
                ChangeSize.Tiny,
                ChangeRiskLevel.Low),
            "UpdateConfigValue" => new ModelPlannedOperation(
                ChangeOperationType.UpdateConfigValue,
                "Update config value",
                ChangeScope.File,
                ChangeSize.Tiny,
                ChangeRiskLevel.Low),
            "AddTest" => new ModelPlannedOperation(
                ChangeOperationType.AddTest,
                "Add test coverage",
                ChangeScope.File,
                ChangeSize.Small,
                ChangeRiskLevel.Low),
            "ModifyMarkupElement" => new ModelPlannedOperation(
                ChangeOperationType.ModifyMarkupElement,
                "Modify UI element",
                ChangeScope.File,
                ChangeSize.Small,
                ChangeRiskLevel.Low),
            "ModifyStyleRule" => new ModelPlannedOperation(
                ChangeOperationType.ModifyStyleRule,
                "Modify style rule",
                ChangeScope.File,
                ChangeSize.Small,
                ChangeRiskLevel.Low),
            "FullFileRewrite" => new ModelPlannedOperation(
                ChangeOperationType.FullFileRewrite,
                "Rewrite full file",
                ChangeScope.File,
                ChangeSize.FullRewrite,
                ChangeRiskLevel.High),
            _ => null
        };
    }

    private static bool LooksLikeTestAddition(string targetPath, string objective)
    {
        // Any one signal marks the request as a test addition, and the path check ignores case.
        return targetPath.Contains("test", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("add test", StringComparison.Ordinal)
               || objective.Contains("unit test", StringComparison.Ordinal)
               || objective.Contains("coverage", StringComparison.Ordinal);
    }

    private static bool LooksLikeMarkupOrStyleEdit(string extension, string objective)
    {
        // For these extensions the objective is not consulted at all.
        if (extension is ".html" or ".css" or ".scss" or ".less" or ".htm" or ".tsx" or ".jsx" or ".vue" or ".svelte")
        {
            return true;
        }

        // Whole-word checks, so "ui" matches "fix the ui" but not "build".
        return ContainsWord(objective, "style")
               || ContainsWord(objective, "css")
               || ContainsWord(objective, "markup")
               || ContainsWord(objective, "html")
               || ContainsWord(objective, "ui");
    }

    private static bool ContainsWord(string text, string word)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(word))
        {
            return false;
        }

        // The word is escaped, so characters with special meaning in a regex are matched
        // literally.
        return Regex.IsMatch(text, $@"\b{Regex.Escape(word)}\b", RegexOptions.CultureInvariant);
    }

    private static bool LooksLikeExplicitRewrite(string objective)
    {
        // Only these four exact phrases count; a general "rewrite" does not.
        return objective.Contains("rewrite entire file", StringComparison.Ordinal)
               || objective.Contains("full file rewrite", StringComparison.Ordinal)
               || objective.Contains("replace whole file", StringComparison.Ordinal)
               || objective.Contains("regenerate file", StringComparison.Ordinal);
    }

    private static bool IsStrictCoverageOperation(ChangePlanOperation operation)
    {
        // The three authorities that bind a diff to the plan; HeuristicAdvisory operations are
        // left out, so they never set coverage thresholds or expected symbols.
        return operation.Authority is OperationPlanAuthority.UserExplicit
            or OperationPlanAuthority.EvidenceBound
            or OperationPlanAuthority.SafetyDerived;
    }

    private static IReadOnlyList<string> ExtractUserConstraints(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return Array.Empty<string>();
        }

        // Phrases are checked in a fixed order, and each constraint is added at most once: "Keep
        // the change minimal and do it safely" yields "keep the change minimal" and then "safely".
        var constraints = new List<string>();
        AddConstraintIfMatched(constraints, prompt, @"\bminimum necessary changes?\b", "minimum necessary changes");
        AddConstraintIfMatched(constraints, prompt, @"\bkeep the change minimal\b|\bchange minimal\b", "keep the change minimal");
        AddConstraintIfMatched(constraints, prompt, @"\bsmall\b", "small");
        AddConstraintIfMatched(constraints, prompt, @"\bimprove safely\b|\bsafely\b", "safely");
        AddConstraintIfMatched(constraints, prompt, @"\bdo not change behavior\b|\bwithout changing behavior\b", "do not change behavior");
        AddConstraintIfMatched(constraints, prompt, @"\bone suitable\b|\bsuitable place\b", "one suitable place");
        return constraints;
    }

    private static void AddConstraintIfMatched(List<string> constraints, string prompt, string pattern, string value)
    {
        // The pattern ignores case, and a value already in the list is not added a second time, so
        // two patterns for the same constraint still produce one entry.
        if (Regex.IsMatch(prompt, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            && !constraints.Any(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
        {
            constraints.Add(value);
        }
    }

    private static string NormalizeLineEndings(string value)
    {
        // CRLF is replaced before lone CR; in the other order every CRLF would become two newlines
        // and insert blank lines.
        return (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Label is the raw comment text; AnchorText is the comment line joined to the statement line
    /// after it.
    /// </summary>
    private readonly record struct LoggingSection(string Label, string AnchorText);

    /// <summary>
    /// A method name paired with the text that ExtractMethodBodyWindow returned for it.
    /// </summary>
    private readonly record struct MethodWindow(string Name, string Content);

    /// <summary>
    /// Template for a model-named operation; the target path, strategy, authority and confidence
    /// are added when BuildPlanCoreAsync turns it into a ChangePlanOperation.
    /// </summary>
    private readonly record struct ModelPlannedOperation(
        ChangeOperationType Type,
        string Description,
        ChangeScope Scope,
        ChangeSize Size,
        ChangeRiskLevel Risk);
}
