/*
 * Answers some requests directly, without a model call, and routes patch execution for the agent
 * orchestrator. TryRunDeterministicExecutionAsync checks the task type and then keyword groups
 * against the request's combined text. The first match runs a validation, usage, dependency or
 * diagnostics service and returns a finished response; no match returns null.
 * ExecutePatchBatchesWithEscalationAsync runs one localized patch attempt and may follow it with
 * one whole-file attempt. It sets the shared intent's WholeFileRewriteAuthorized flag for that
 * attempt and clears it again if the attempt fails. The remaining static helpers decide between
 * planned, batch and tiny edit flows and build no-change responses.
 */
namespace GarneTo.Api.Core.Agent;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Branches are tried in a fixed order and the first match wins: a Validate task, then usage,
    /// dependency and diagnostics keywords. An objective holding both a usage and a dependency
    /// keyword gets a usage search. Every branch records a bypass with fixed estimates and zeroed
    /// token metadata. Null means no deterministic path applied.
    /// </summary>
    private async Task<AgentResponse?> TryRunDeterministicExecutionAsync(
        AgentRequest request,
        AgentIntent intent,
        AgentScopeDecision scopeDecision,
        TaskType taskType,
        CancellationToken cancellationToken)
    {
        // All four texts are joined so that a keyword in any of them counts; null parts become
        // empty strings.
        var normalizedObjective = string.Join(
            '\n',
            request.Input ?? string.Empty,
            request.OriginalInput ?? string.Empty,
            intent.Objective ?? string.Empty,
            intent.OriginalInput ?? string.Empty);

        if (taskType == TaskType.Validate)
        {
            var files = ResolveDeterministicFiles(scopeDecision, intent);
            // With no file to validate, the method returns null instead of running validators on
            // an empty set.
            if (files.Count == 0)
            {
                return null;
            }

            var validation = await _validationLoopService.ValidateAsync(files, cancellationToken);
            // The savings figures are fixed estimates per branch, not measured values.
            _optimizationPolicyService.RecordDeterministicBypass(request.SessionId, llmCallsSaved: 1, estimatedTokenSavings: 2200, latencySavingsMs: 1200);
            // The audit message covers three cases: no applicable validators (null result),
            // success, or the error count.
            _auditTrailService.Record(
                request.SessionId,
                "validation_result",
                files,
                validation == null ? "Deterministic validation skipped; no applicable validators." : validation.Success ? "Deterministic validation completed successfully." : $"Deterministic validation completed with {validation.Errors.Count} error(s).");

            // A skipped validation is reported as "generate", like a success; only a failed
            // validation yields "error".
            return new AgentResponse
            {
                Type = validation == null || validation.Success ? "generate" : "error",
                Content = validation == null ? "Validation skipped: no validation commands were applicable." : validation.Success ? "Validation completed successfully." : "Validation failed.",
                Diff = null,
                Validation = validation,
                Files = files,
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

        if (ContainsAny(normalizedObjective, UsageIntentKeywords))
        {
            // This may be null when no capitalized token or target path is found; the search gets
            // it as given.
            var symbol = ExtractLikelySymbol(intent, request);
            // At most 140 usages are requested, which bounds the serialized Content below.
            var usageResult = _usageSearchService.Search(new UsageSearchQuery
            {
                SessionId = request.SessionId,
                Symbol = symbol,
                TargetPath = intent.TargetPath,
                MaxUsages = 140
            });
            _optimizationPolicyService.RecordDeterministicBypass(request.SessionId, llmCallsSaved: 1, estimatedTokenSavings: 2000, latencySavingsMs: 900);
            // The audit entry and the response's Files use the same chain: normalize, drop blanks,
            // dedupe ignoring case.
            _auditTrailService.Record(
                request.SessionId,
                "files_selected",
                usageResult.Usages.Select(entry => NormalizePath(entry.FilePath)).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                $"Deterministic usage search returned {usageResult.Usages.Count} usage(s).");

            return new AgentResponse
            {
                Type = "generate",
                Content = JsonSerializer.Serialize(usageResult),
                Diff = null,
                Files = usageResult.Usages.Select(entry => NormalizePath(entry.FilePath)).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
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

        if (ContainsAny(normalizedObjective, DependencyIntentKeywords))
        {
            var impact = _dependencyAnalysisService.AnalyzeImpact(intent);
            // Primary files come before dependent ones, and Distinct keeps the first occurrence,
            // so a file in both lists appears once, in its primary position.
            var files = impact.PrimaryFiles
                .Concat(impact.DependentFiles)
                .Select(NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _optimizationPolicyService.RecordDeterministicBypass(request.SessionId, llmCallsSaved: 1, estimatedTokenSavings: 2000, latencySavingsMs: 850);
            _auditTrailService.Record(request.SessionId, "scope_resolved", files, $"Deterministic dependency analysis returned {files.Length} impacted file(s).");

            return new AgentResponse
            {
                Type = "generate",
                Content = JsonSerializer.Serialize(impact),
                Diff = null,
                Files = files,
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

        // Both conditions are needed; a diagnostics keyword with an empty diagnostics list falls
        // through to the final null.
        if (ContainsAny(normalizedObjective, DiagnosticsIntentKeywords) && request.Diagnostics.Count > 0)
        {
            _optimizationPolicyService.RecordDeterministicBypass(request.SessionId, llmCallsSaved: 1, estimatedTokenSavings: 1600, latencySavingsMs: 700);
            // Paths are normalized before the blank filter, so a diagnostic whose file normalizes
            // to blank is dropped from the output.
            var diagnostics = request.Diagnostics
                .Select(diagnostic => new WorkspaceDiagnostic
                {
                    File = NormalizePath(diagnostic.File),
                    Severity = diagnostic.Severity,
                    Line = diagnostic.Line,
                    Column = diagnostic.Column,
                    Message = diagnostic.Message,
                    Code = diagnostic.Code
                })
                .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File))
                .ToArray();

            return new AgentResponse
            {
                Type = "generate",
                Content = JsonSerializer.Serialize(diagnostics),
                Diff = null,
                Files = diagnostics.Select(diagnostic => NormalizePath(diagnostic.File)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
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

        // No deterministic branch matched.
        return null;
    }

    /// <summary>
    /// Scope files come first. The intent's target path is used only when scope gave nothing, and
    /// discovered files are always added. The set ignores case, so "src/A.cs" and "SRC/a.cs" count
    /// as one file once normalized. With empty scope, target "src/A.cs" and discovered files
    /// ["src/a.cs", "src/B.cs"], the result has two files.
    /// </summary>
    private static IReadOnlyList<string> ResolveDeterministicFiles(AgentScopeDecision scopeDecision, AgentIntent intent)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in scopeDecision.Files)
        {
            var normalized = NormalizePath(file);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                files.Add(normalized);
            }
        }

        if (files.Count == 0 && !string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            files.Add(NormalizePath(intent.TargetPath));
        }

        foreach (var file in intent.DiscoveredFiles)
        {
            var normalized = NormalizePath(file);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                files.Add(normalized);
            }
        }

        return files.ToArray();
    }

    /// <summary>
    /// Returns false for every mode.
    /// </summary>
    internal static bool ShouldApplyCompletedFeatures(ExecutionPolicyMode mode) => false;

    private async Task<Patching.Engine.Batching.PatchBatchExecutionResult> ExecutePatchBatchesWithEscalationAsync(
        PatchIntent patchIntent,
        AgentIntent intent,
        ChangePlan plan,
        string taskId,
        CancellationToken cancellationToken,
        Func<AgentStreamEvent, Task>? onStream = null)
    {
        // Only this first attempt streams events; the whole-file attempt passes no callback.
        var result = await _patchBatchExecutor.ExecuteAsync(patchIntent, plan, cancellationToken, onStream);
        _logger.LogInformation(
            "[PATCHROUTE] localized batch outcome. taskId={TaskId} targetPath={TargetPath} success={Success} partial={Partial} failureType={FailureType} status={Status}",
            taskId, plan.TargetPath, result.Success, result.Partial, result.FailureType?.ToString() ?? "(none)", result.ResponseStatus ?? "(none)");
        if (result.Success)
        {
            return result;
        }

        // A localized attempt that failed gets exactly one whole-file attempt;
        // if that one fails as well, the first failure is reported.
        if (!ShouldEscalateToWholeFileRewrite(result, out var declineReason))
        {
            _logger.LogInformation(
                "[PATCHROUTE] not escalating to a whole-file rewrite. taskId={TaskId} targetPath={TargetPath} failureType={FailureType} reason={Reason}",
                taskId, plan.TargetPath, result.FailureType?.ToString() ?? "(none)", declineReason);
            return result;
        }

        // The flag is set on the caller's intent, which outlives this call. It stays true after a
        // successful rewrite and is reset only when the rewrite fails.
        intent.WholeFileRewriteAuthorized = true;
        // The record copy carries the authorization into the executor without changing the
        // caller's patchIntent.
        var wholeFileIntent = patchIntent with { WholeFileRewriteAuthorized = true };
        // The plan is copied field by field. Only the coverage rules change: minimum added lines,
        // hunk count and symbol-touch stay, a full-file rewrite is allowed, and the changed-line
        // cap becomes 100000.
        var wholeFilePlan = new ChangePlan
        {
            Objective = plan.Objective,
            OriginalUserRequest = plan.OriginalUserRequest,
            UserConstraints = plan.UserConstraints,
            TargetPath = plan.TargetPath,
            Language = plan.Language,
            Operations = plan.Operations,
            ExpectedFiles = plan.ExpectedFiles,
            ExpectedSymbols = plan.ExpectedSymbols,
            AllowedStrategies = plan.AllowedStrategies,
            RequiresClarification = plan.RequiresClarification,
            ClarificationMessage = plan.ClarificationMessage,
            UsesLlmFallback = plan.UsesLlmFallback,
            CoverageRequirement = new ChangePlanCoverageRequirement
            {
                MinAddedLines = plan.CoverageRequirement.MinAddedLines,
                MinHunkCount = plan.CoverageRequirement.MinHunkCount,
                RequireExpectedSymbolTouch = plan.CoverageRequirement.RequireExpectedSymbolTouch,
                AllowFullFileRewrite = true,
                MaxChangedLines = 100000
            }
        };
        _logger.LogInformation(
            "[PATCHROUTE] escalating to a whole-file rewrite. taskId={TaskId} targetPath={TargetPath} failureType={FailureType} fileCharacters={FileCharacters} lastStatus={Status}",
            taskId, plan.TargetPath, result.FailureType?.ToString() ?? "(none)", result.OriginalContent.Length, result.ResponseStatus ?? "(none)");
        var wholeFile = await _patchBatchExecutor.ExecuteAsync(wholeFileIntent, wholeFilePlan, cancellationToken, onStream: null);
        _logger.LogInformation(
            "[PATCHROUTE] whole-file rewrite attempt. taskId={TaskId} targetPath={TargetPath} success={Success} status={Status}",
            taskId, plan.TargetPath, wholeFile.Success, wholeFile.ResponseStatus ?? "(none)");
        if (!wholeFile.Success)
        {
            intent.WholeFileRewriteAuthorized = false; // do not leak the permission
            return result; // the first failure is the better one to report
        }

        return wholeFile;
    }

    /// <summary>
    /// Escalation needs three things: a typed failure kind, one of the three patch-shape kinds, and
    /// content no longer than WholeFileRewriteMaxCharacters. The length test is a strict
    /// greater-than, so a PatchAnchorNotFound on a file exactly at the limit still escalates. Every
    /// refusal sets declineReason for the log.
    /// </summary>
    private static bool ShouldEscalateToWholeFileRewrite(Patching.Engine.Batching.PatchBatchExecutionResult result, out string declineReason)
    {
        // A result without a FailureType gives nothing to decide on, so escalation is refused.
        if (result.FailureType is not { } kind)
        {
            declineReason = "no typed failure kind to reason about";
            return false;
        }
        var applies = kind is AgentFailureType.PatchAnchorNotFound
            or AgentFailureType.ContextMismatch
            or AgentFailureType.PatchValidationFailed;
        // LLM failures (truncated, invalid, empty or reasoning-only output) and
        // invented-symbol violations say nothing about patch shape, so a
        // whole-file rewrite is not attempted for them.
        if (!applies)
        {
            declineReason = $"a whole-file rewrite is not the remedy for {kind}";
            return false;
        }
        if (result.OriginalContent.Length > WholeFileRewriteMaxCharacters)
        {
            declineReason =
                $"the file is {result.OriginalContent.Length} characters, past the {WholeFileRewriteMaxCharacters} " +
                "a complete response can carry; it would truncate rather than fail honestly";
            return false;
        }
        // An empty reason goes with a true result; the callers read the reason only on refusal.
        declineReason = string.Empty;
        return true;
    }

    /// <summary>Count a list's distinct, non-blank paths the way the orchestrator does.</summary>
    internal static int CountDistinctForTests(IReadOnlyList<string>? paths) => CountDistinct(paths);

    /// <summary>Does a request have more than one distinct target: any root-cause site, or more than
    /// one distinct discovered file or subject file?</summary>
    internal static bool TakesThePlannedPatchFlow(IReadOnlyList<string>? rootCauseSites, IReadOnlyList<string>? discoveredFiles, IReadOnlyList<string>? subjectFiles)
        => CountDistinct(rootCauseSites) > 0
            || CountDistinct(discoveredFiles) > 1
            || CountDistinct(subjectFiles) > 1;

    /// <summary>
    /// Null counts as zero. Blank paths are dropped before normalization, and the rest are compared
    /// ignoring case. ["src/A.cs", "SRC/a.cs", " "] counts 1 if normalization keeps the first two
    /// equal apart from case.
    /// </summary>
    private static int CountDistinct(IReadOnlyList<string>? paths)
        => paths?.Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() ?? 0;

    /// <summary>
    /// The checks run in order. A target path is required. Structural signals (root-cause sites,
    /// several distinct files, a planned delivery operation) then decide before any wording. Next a
    /// tiny edit excludes the flow, and last the objective's wording decides.
    /// </summary>
    private bool ShouldAttemptPlannedPatchFlow(AgentRequest request, AgentIntent intent)
    {
        // Precedence is the request's target, then the intent's, then the IDE action's; empty when
        // none is set.
        var patchTargetPath = request.TargetPath
            ?? intent.TargetPath
            ?? request.Context.IdeAction?.TargetPath
            ?? string.Empty;
        _logger.LogInformation(
            "Planned patch flow decision inputs. target={TargetPath} discoveredFiles={Discovered} subjectFiles={Subject}",
            string.IsNullOrWhiteSpace(patchTargetPath) ? "<none>" : patchTargetPath,
            intent.DiscoveredFiles?.Count ?? 0,
            intent.SubjectFiles?.Count ?? 0);
        // Without any target path the planned flow is never taken, whatever the other signals say.
        if (string.IsNullOrWhiteSpace(patchTargetPath))
        {
            return false;
        }

        if (TakesThePlannedPatchFlow(intent.RootCauseSites, intent.DiscoveredFiles, intent.SubjectFiles)
            || TakesPlannedDelivery(request.ResolvedOperation))
        {
            return true;
        }

        var selection = intent.IdeAction?.Selection ?? request.Context.IdeAction?.Selection;
        var plainUserObjective = ExtractPlainUserObjective(request, intent);
        var anchoredExplicitFileContext = HasAnchoredExplicitFileContext(request, intent);
        // This check comes after the structural ones, so a tiny edit that spans several discovered
        // files still takes the planned flow.
        if (ModifyPlanningHeuristics.IsTinyDeterministicModify(plainUserObjective, selection))
        {
            return false;
        }

        // Either file-level wording alone, or an explicit anchored file context whose wording
        // needs a plan for that path, selects the plan.
        var llmShouldUsePatchPlan = ModifyPlanningHeuristics.LooksLikeFileLevelModifyObjective(plainUserObjective)
            || (anchoredExplicitFileContext && ModifyPlanningHeuristics.RequiresPlanForExplicitPathModify(plainUserObjective, selection));

        // The logged objective is cut to its first 120 characters.
        _logger.LogInformation(
            "Planned patch flow decision. result={Result} decidedBy=wording objective={Objective}",
            llmShouldUsePatchPlan,
            plainUserObjective.Length <= 120 ? plainUserObjective : plainUserObjective[..120]);

        return llmShouldUsePatchPlan;
    }

    /// <summary>
    /// True only for a plan with exactly one operation, a non-tiny objective with file-level
    /// wording, and an operation that is a body or content update. That operation must also be
    /// generic: no target symbol, or one of the two stock descriptions, compared ignoring case.
    /// </summary>
    private static bool IsSingleCoarseFileLevelModifyPlan(
        ChangePlan plan,
        string objective,
        AgentRequest request)
    {
        if (plan.Operations.Count != 1)
        {
            return false;
        }

        var ideAction = request.Context.IdeAction;
        var selection = ideAction?.Selection;
        if (ModifyPlanningHeuristics.IsTinyDeterministicModify(objective, selection))
        {
            return false;
        }

        if (!ModifyPlanningHeuristics.LooksLikeFileLevelModifyObjective(objective))
        {
            return false;
        }

        var op = plan.Operations[0];
        var isCoarseMethodEdit = op.Type is ChangeOperationType.UpdateMethodBody or ChangeOperationType.UpdateContent;
        var isGenericTouch = string.IsNullOrWhiteSpace(op.TargetSymbol)
            || string.Equals(op.Description, "Modify method body", StringComparison.OrdinalIgnoreCase)
            || string.Equals(op.Description, "Apply requested targeted code change", StringComparison.OrdinalIgnoreCase);

        return isCoarseMethodEdit && isGenericTouch;
    }

    /// <summary>
    /// The batch executor is chosen only for file-level wording with no selected text; a tiny edit
    /// never uses it.
    /// </summary>
    private static bool ShouldUseBatchExecutorForObjective(AgentRequest request, string objective)
    {
        if (ModifyPlanningHeuristics.IsTinyDeterministicModify(objective, request.Context.IdeAction?.Selection))
        {
            return false;
        }

        return ModifyPlanningHeuristics.LooksLikeFileLevelModifyObjective(objective)
            && string.IsNullOrWhiteSpace(request.Context.IdeAction?.Selection?.Content);
    }

    /// <summary>
    /// Takes the first non-blank of the request's original input, the intent's original input, the
    /// request input, then the intent objective. The last fallback is used even if blank, and the
    /// pick is cleaned before returning.
    /// </summary>
    internal static string ExtractPlainUserObjective(AgentRequest request, AgentIntent intent)
    {
        var candidate = !string.IsNullOrWhiteSpace(request.OriginalInput)
            ? request.OriginalInput!
            : !string.IsNullOrWhiteSpace(intent.OriginalInput)
                ? intent.OriginalInput
                : !string.IsNullOrWhiteSpace(request.Input)
                    ? request.Input
                    : intent.Objective;
        return ObjectiveSanitizer.Clean(candidate);
    }

    /// <summary>
    /// Every failure type other than SuggestedCleanup, including none, is reported as
    /// NoChangeNeeded. The message falls back from the user-visible text to the failure text to a
    /// fixed sentence per status. The response states that nothing was written and no rollback
    /// exists.
    /// </summary>
    private static AgentResponse CreatePatchEngineTerminalResponse(
        string taskId,
        string targetPath,
        PatchPlanResult planResult,
        TargetResolutionResult? targetResolution,
        TargetFileIdentity? targetIdentity,
        ExecutionPolicySummary executionPolicy)
    {
        var status = planResult.FailureType == AgentFailureType.SuggestedCleanup ? "SuggestedCleanup" : "NoChangeNeeded";
        var message = planResult.UserVisibleMessage
            ?? planResult.FailureMessage
            ?? (status == "SuggestedCleanup"
                ? "The requested change appears to already exist in duplicate form."
                : "No change is needed.");

        return new AgentResponse
        {
            Type = "modify",
            Status = status,
            FailureType = planResult.FailureType?.ToString(),
            Content = message,
            Message = message,
            UserVisibleMessage = message,
            TaskId = taskId,
            TargetPath = targetPath,
            ChangedFiles = [],
            ApplyMode = executionPolicy.Mode.ToString(),
            FileWritePerformed = false,
            RollbackAvailable = false,
            TimelineAvailable = true,
            TargetResolution = targetResolution,
            TargetFileIdentity = targetIdentity,
            PerFileResults = BuildPerFileResults(targetResolution, targetPath, status, message)
        };
    }

    /// <summary>
    /// Candidate paths keep their order and the primary path is appended last. The second Distinct
    /// keeps first occurrences, so a primary already among the candidates keeps its candidate
    /// position. All entries share the same status and summary, and an empty result is an empty
    /// array.
    /// </summary>
    private static IReadOnlyList<PerFileExecutionResult> BuildPerFileResults(
        TargetResolutionResult? resolution,
        string primaryTargetPath,
        string status,
        string summary)
    {
        var normalizedPrimary = NormalizePath(primaryTargetPath);
        var orderedPaths = (resolution?.Candidates ?? [])
            .Select(candidate => NormalizePath(candidate.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!string.IsNullOrWhiteSpace(normalizedPrimary))
        {
            orderedPaths.Add(normalizedPrimary);
        }

        var paths = orderedPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0)
        {
            return Array.Empty<PerFileExecutionResult>();
        }

        return paths
            .Select(path => new PerFileExecutionResult
            {
                Path = path,
                Status = status,
                ChangedFiles = Array.Empty<string>(),
                Summary = summary,
                Evidence = Array.Empty<string>(),
                Diagnostics = Array.Empty<string>()
            })
            .ToArray();
    }

    private static string? ExtractLikelySymbol(AgentIntent intent, AgentRequest request)
    {
        // Unlike the keyword check, this join uses spaces and leaves out the intent's original
        // input.
        var normalizedObjective = string.Join(
            ' ',
            request.Input ?? string.Empty,
            request.OriginalInput ?? string.Empty,
            intent.Objective ?? string.Empty);

        // Splitting on whitespace, brackets, quotes and punctuation breaks "OrderService.Submit()"
        // into "OrderService" and "Submit".
        var tokens = normalizedObjective.Split([' ', '\t', '\r', '\n', ',', '.', ':', ';', '(', ')', '[', ']', '{', '}', '`', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
        // The first token of at least three characters that starts with a capital is returned.
        // "Find usages of OrderService" yields "Find", since any capitalized word qualifies.
        foreach (var token in tokens)
        {
            if (token.Length < 3)
            {
                continue;
            }

            if (!char.IsUpper(token[0]))
            {
                continue;
            }

            return token;
        }

        // With no capitalized token, the target file's name is used, so "src/Foo.cs" gives "Foo";
        // with neither, the result is null.
        if (!string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            return Path.GetFileNameWithoutExtension(intent.TargetPath);
        }

        return null;
    }
}
