/*
 * Maps agent execution results to API responses and enriches those responses with validation,
 * test, review and PR-summary output. It also makes sure a modify task has the current content of
 * its target file. MapResponse picks the response type and text for each result kind. The Attach*
 * methods return early on responses whose Type is "error". Otherwise they fill in and return the
 * same response object, and AttachReview reads the Validation and Tests already on it. When the
 * target file cannot be loaded, TryRecoverModifyTargetContext re-runs
 * EnsureModifyCurrentTargetContext against up to three re-resolved paths. The remaining helpers
 * cover policy checks, request scope, failure-type inference and rollback.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Models;
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Every arm fills the same metadata. Prompt tokens, completion tokens and retry count are
    /// clamped at zero, while total tokens and execution time pass through as given. Only the
    /// modify arm adds anchor, fallback and patch-quality metadata. An AnchorConfidence of zero or
    /// less becomes null, so a missing score is not reported as 0. An invalid ValidationResult
    /// becomes an "error" response whose content is its issues joined by "; ". Any other result
    /// type becomes an "error" response with a fixed message.
    /// </summary>
    private static GarneTo.Api.Contracts.AgentResponse MapResponse(IAgentExecutionResult result, int totalTokens, int promptTokens, int completionTokens, int retryCount, long executionTime)
    {
        // For modify results, the type is chosen in this order: conflict, then no-changes
        // (reported as plain "modify"), then fallback_required, then partial_update, else modify.
        // Content is chosen in a different order, and the review check comes before the fallback
        // check. For example, a result with FallbackRequired and RequiresExplicitReview both set
        // gets Type "fallback_required" but the patch-quality review text as Content. The diff is
        // returned only for a plain modify; conflict, no-change, partial and fallback responses
        // carry null.
        return result switch
        {
            GarneTo.Api.Core.Agent.Models.GenerateResult generateResult => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = "generate",
                Content = generateResult.BuildUserContent(),
                Diff = null,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime
                }
            },
            GarneTo.Api.Core.Agent.Models.FixResult fixResult => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = "fix",
                Content = fixResult.Content,
                Diff = null,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime
                }
            },
            GarneTo.Api.Core.Agent.Models.ModifyResult modifyResult => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = modifyResult.Conflict is not null
                    ? "conflict"
                    : modifyResult.NoChangesDetected
                        ? "modify"
                    : modifyResult.FallbackRequired
                        ? "fallback_required"
                        : modifyResult.IsPartialUpdate
                        ? "partial_update"
                        : "modify",
                Content = modifyResult.Conflict?.Reason
                    ?? (modifyResult.NoChangesDetected
                        ? "No changes were necessary; the requested update is already present."
                        : modifyResult.RequiresExplicitReview
                            ? BuildPatchQualityReviewMessage(modifyResult.PatchQuality)
                    : modifyResult.FallbackRequired
                        ? (modifyResult.FallbackReason ?? "Automatic anchoring could not be completed. Manual selection is required.")
                    : (modifyResult.IsPartialUpdate
                            ? (modifyResult.PartialUpdateContent ?? "Prepared localized changes are ready for review.")
                            : "Prepared changes are ready for review.")),
                Diff = modifyResult.Conflict is not null || modifyResult.NoChangesDetected || modifyResult.IsPartialUpdate || modifyResult.FallbackRequired
                    ? null
                    : modifyResult.Diff,
                Conflict = modifyResult.Conflict,
                // A conflict prepared no change, so the run it ends fails, for its reason.
                Status = modifyResult.Conflict is not null ? AgentRunStates.Failed : null,
                Error = modifyResult.Conflict?.Reason,
                PatchQuality = modifyResult.PatchQuality,
                RequiresExplicitReview = modifyResult.RequiresExplicitReview,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime,
                    DiffFallbackUsed = modifyResult.UsedFullSectionFallback,
                    DiffSourcePurpose = modifyResult.SourcePurpose,
                    AnchorStrategy = modifyResult.AnchorStrategy,
                    AnchorConfidence = modifyResult.AnchorConfidence > 0 ? modifyResult.AnchorConfidence : null,
                    PatchQuality = modifyResult.PatchQuality
                }
            },
            GarneTo.Api.Core.Agent.Models.PlanResult planResult => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = "plan",
                Content = string.Empty,
                Diff = null,
                Plan = planResult.Steps,
                Steps = planResult.Steps,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime
                }
            },
            GarneTo.Api.Core.Agent.Models.ValidationResult validationResult => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = validationResult.IsValid ? "generate" : "error",
                Content = validationResult.IsValid ? validationResult.Content : string.Join("; ", validationResult.Issues),
                Diff = null,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime
                }
            },
            _ => new GarneTo.Api.Contracts.AgentResponse
            {
                Type = "error",
                Content = "Unsupported result type.",
                Diff = null,
                Metadata = new GarneTo.Api.Contracts.Models.ResponseMetadata
                {
                    TokensUsed = totalTokens,
                    PromptTokensUsed = Math.Max(0, promptTokens),
                    CompletionTokensUsed = Math.Max(0, completionTokens),
                    RetryCount = Math.Max(0, retryCount),
                    ExecutionTime = executionTime
                }
            }
        };
    }

    /// <summary>
    /// Builds the review-required text. When there is no score it returns a generic message;
    /// otherwise it reports the score and risk level and appends the strongest signal's message.
    /// </summary>
    private static string BuildPatchQualityReviewMessage(GarneTo.Api.Contracts.Models.PatchQualityScore? patchQuality)
    {
        if (patchQuality is null)
        {
            return "Patch quality confidence is low. Explicit review is required before apply.";
        }

        // Signals with blank messages are ignored, and the highest Weight wins. OrderByDescending
        // is stable, so among equal weights the first one listed is used. With no usable signal,
        // topSignal is null.
        var topSignal = patchQuality.Signals
            .Where(signal => !string.IsNullOrWhiteSpace(signal.Message))
            .OrderByDescending(signal => signal.Weight)
            .Select(signal => signal.Message)
            .FirstOrDefault();
        var signalSuffix = string.IsNullOrWhiteSpace(topSignal)
            ? string.Empty
            : $" {topSignal}";

        // The score is formatted to three decimals, so 0.4 prints as "0.400". The suffix already
        // carries its leading space.
        return $"Patch quality score {patchQuality.Score:0.000} ({patchQuality.RiskLevel}) is below auto-apply threshold. Explicit review is required before apply.{signalSuffix}";
    }

    /// <summary>
    /// Produces a string identifying a provider response: the raw JSON when a payload is present,
    /// otherwise the text content, otherwise an empty string.
    /// </summary>
    private static string BuildExecutionFingerprint(GarneTo.Api.Core.Agent.Models.ExecutionEnvelope execution)
    {
        // A default JsonElement has ValueKind Undefined, and GetRawText would throw on it. That is
        // why the raw payload is used only when it was actually set.
        return execution.RawPayload.ValueKind != System.Text.Json.JsonValueKind.Undefined
            ? execution.RawPayload.GetRawText()
            : execution.ProviderResponse.TextContent ?? string.Empty;
    }

    /// <summary>
    /// Resolves a failure-type name in three steps. An explicit, non-Unknown FailureType wins.
    /// Otherwise the first issue that carries a "failureType=" marker supplies the value. If
    /// neither gives one, PatchValidationFailed is returned.
    /// </summary>
    private static string InferFailureType(GarneTo.Api.Core.Agent.Models.ValidationReport validation)
    {
        if (validation.FailureType is { } failureType && failureType != AgentFailureType.Unknown)
        {
            return failureType.ToString();
        }

        const string marker = "failureType=";
        foreach (var issue in validation.Issues)
        {
            // The marker is matched case-insensitively anywhere in the issue text.
            var markerIndex = issue.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                continue;
            }

            // The whole remainder after the marker is taken, trimmed. For example, "rejected
            // failureType=AnchorMissing" yields "AnchorMissing", and "failureType=X see log"
            // yields "X see log".
            var value = issue[(markerIndex + marker.Length)..].Trim();
            // A marker followed by nothing but whitespace does not count, and the scan moves on to
            // the next issue.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return AgentFailureType.PatchValidationFailed.ToString();
    }

    /// <summary>
    /// Ensures the intent carries the current content of the modify target. It returns the success
    /// flag, the intent to continue with, and an error message when it fails. Scaffold intents need
    /// no existing file and pass straight through.
    /// </summary>
    private (bool Success, GarneTo.Api.Core.Agent.Models.AgentIntent Intent, string? Error) EnsureModifyCurrentTargetContext(
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent)
    {
        if (CanonicalIntentClassifier.IsScaffoldIntentKind(intent.CanonicalEnvelope?.Intent.Kind))
        {
            return (true, intent, null);
        }

        // TargetPath takes precedence, and OutputPath is used when no target path is set.
        var target = intent.TargetPath ?? intent.OutputPath;
        if (string.IsNullOrWhiteSpace(target))
        {
            return (false, intent, "Target path is missing for modify task.");
        }

        var normalizedTargetPath = NormalizePath(target);
        // The target counts as loaded only if a section with the same normalized path, compared
        // case-insensitively, has non-blank content. A section with an empty body is hydrated
        // again.
        var alreadyLoaded = intent.RelevantSections.Any(section =>
            string.Equals(NormalizePath(section.Path), normalizedTargetPath, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(section.Content));
        if (alreadyLoaded)
        {
            return (true, intent, null);
        }

        // Hydration is limited to the scope decision's files. A true return with a null context is
        // still treated as a failure.
        if (!_currentFileContextHydrator.TryHydrate(request.Context.WorkspaceRoot, target, scopeDecision.Files, out var currentTargetContext, out var error)
            || currentTargetContext is null)
        {
            // A non-existent target that the request explicitly asks to create is not an
            // error — let it through as a new-file creation.
            if (string.Equals(error, "Target file does not exist in workspace.", StringComparison.Ordinal)
                && ShouldAllowMissingTargetFileForNewFileRequest(request, intent))
            {
                // This sets the flag on the caller's intent instance itself rather than on a copy,
                // and that same instance is returned.
                intent.IsNewFileCreation = true;
                return (true, intent, null);
            }

            // The hydrator's message is preferred, and the generic text is used only when no error
            // was given.
            return (false, intent, error ?? "Current target file context could not be loaded.");
        }

        // Every existing section for the target path is dropped, including ones with blank
        // content. The fresh context is then appended last, so the target appears exactly once.
        var updatedSections = intent.RelevantSections
            .Where(section => !string.Equals(NormalizePath(section.Path), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .ToList();
        updatedSections.Add(currentTargetContext);

        // Only TargetPath and RelevantSections differ from the source intent. TargetPath is pinned
        // to the resolved target, which may have come from OutputPath.
        var updatedIntent = intent with
        {
            SessionId = intent.SessionId,
            Objective = intent.Objective,
            OriginalInput = intent.OriginalInput,
            TargetPath = target,
            OutputPath = intent.OutputPath,
            IdeAction = intent.IdeAction,
            RelevantSections = updatedSections,
            DiscoveredFiles = intent.DiscoveredFiles,
            RootCauseSites = intent.RootCauseSites,
            DependencyImpact = intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = intent.Diagnostics,
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
            CanonicalEnvelope = intent.CanonicalEnvelope
        };

        return (true, updatedIntent, null);
    }

    /// <summary>
    /// Attempts recovery when the target context could not be loaded. It tries candidate paths in
    /// order, and the first one for which EnsureModifyCurrentTargetContext succeeds returns its
    /// intent together with a scope rewritten to that path. If none works, the inputs are returned
    /// unchanged with Recovered false.
    /// </summary>
    private (bool Recovered, GarneTo.Api.Core.Agent.Models.AgentIntent Intent, GarneTo.Api.Core.Agent.Models.AgentScopeDecision ScopeDecision) TryRecoverModifyTargetContext(
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        string taskId)
    {
        // The named target could not be loaded. Before giving up, re-resolve the
        // intended source file from the workspace by name and continue on it.
        var workspaceRoot = request.Context?.WorkspaceRoot;
        var requestedTarget = intent.TargetPath ?? intent.OutputPath;
        // Without a workspace root or a requested path there is nothing to search for.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(requestedTarget))
        {
            return (false, intent, scopeDecision);
        }

        TargetResolutionResult resolution;
        try
        {
            // The IDE action's target path is passed along as an extra hint for resolution.
            resolution = _targetFileIdentityService.ResolveCandidates(
                workspaceRoot,
                requestedTarget,
                request.Context?.IdeAction?.TargetPath);
        }
        catch (Exception searchEx)
        {
            // A failing search is logged and treated as no recovery, so the caller keeps its
            // original failure.
            _logger.LogWarning(searchEx, "ContextInsufficient recovery search failed. taskId={TaskId} target={Target}", taskId, requestedTarget);
            return (false, intent, scopeDecision);
        }

        // Candidates are tried in this order: the requested path itself (now checked against a
        // corrected scope), the resolver's selected target, then its other candidates.
        var candidates = new List<string> { requestedTarget };
        if (!string.IsNullOrWhiteSpace(resolution.SelectedTarget))
        {
            candidates.Add(resolution.SelectedTarget);
        }

        candidates.AddRange(resolution.Candidates
            .Select(candidate => candidate.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path)));

        // Blank paths are skipped, and duplicates are removed by case-insensitive string
        // comparison without path normalization. At most three attempts are made. For example,
        // requested "Foo.cs", selected "src/Foo.cs" and candidates ["src/Foo.cs", "tests/Foo.cs",
        // "lib/Foo.cs"] try Foo.cs, src/Foo.cs and tests/Foo.cs.
        foreach (var candidatePath in candidates
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(3))
        {
            // The scope is corrected before the context check because hydration is restricted to
            // the scope's files.
            var correctedScope = CorrectScopeTargetPath(scopeDecision, requestedTarget, candidatePath);
            var correctedIntent = intent with
            {
                SessionId = intent.SessionId,
                Objective = intent.Objective,
                OriginalInput = intent.OriginalInput,
                TargetPath = candidatePath,
                OutputPath = intent.OutputPath,
                IdeAction = intent.IdeAction,
                RelevantSections = intent.RelevantSections,
                DiscoveredFiles = intent.DiscoveredFiles,
                RootCauseSites = intent.RootCauseSites,
                DependencyImpact = intent.DependencyImpact,
                ImpactAnalysis = intent.ImpactAnalysis,
                Diagnostics = intent.Diagnostics,
                UseLocal = intent.UseLocal,
                HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
                CanonicalEnvelope = intent.CanonicalEnvelope
            };

            var recovered = EnsureModifyCurrentTargetContext(request, correctedScope, correctedIntent);
            // A failed candidate is skipped silently. Only the final outcome is visible to the
            // caller.
            if (!recovered.Success)
            {
                continue;
            }

            // The timeline event and log entry are written only for the candidate that succeeded.
            _timelineService.Record(new AgentTimelineEvent
            {
                TaskId = taskId,
                Stage = "context_recovered",
                Type = AgentTimelineEventType.Recovery,
                Status = AgentTimelineStatus.Running,
                Title = "Context Recovered",
                Message = $"The requested target could not be loaded; re-resolved it to '{candidatePath}' by searching the workspace, and continued.",
                FilePath = candidatePath
            });
            _logger.LogInformation("ContextInsufficient recovered by workspace re-resolution. taskId={TaskId} from={From} to={To}", taskId, requestedTarget, candidatePath);
            // The intent returned here may have IsNewFileCreation set, if the candidate was
            // accepted as a new-file request.
            return (true, recovered.Intent, correctedScope);
        }

        return (false, intent, scopeDecision);
    }

    /// <summary>
    /// Rewrites the scope's file list so it points at the corrected path, copying every other scope
    /// field unchanged.
    /// </summary>
    private static GarneTo.Api.Core.Agent.Models.AgentScopeDecision CorrectScopeTargetPath(
        GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
        string requestedTargetPath,
        string correctedPath)
    {
        var requestedFileName = Path.GetFileName(NormalizePath(requestedTargetPath));
        // Matching is by file name only, compared case-insensitively, so every scope entry with
        // the same name is replaced. For example, ["a/Foo.cs", "b/Bar.cs"] with requested
        // "x/Foo.cs" and corrected "src/Foo.cs" becomes ["src/Foo.cs", "b/Bar.cs"].
        var correctedFiles = scopeDecision.Files
            .Select(file => string.Equals(Path.GetFileName(NormalizePath(file)), requestedFileName, StringComparison.OrdinalIgnoreCase)
                ? correctedPath
                : file)
            .ToList();

        // When no scope entry shared the file name, the corrected path is appended so hydration
        // can still reach it.
        if (!correctedFiles.Any(file => string.Equals(NormalizePath(file), NormalizePath(correctedPath), StringComparison.OrdinalIgnoreCase)))
        {
            correctedFiles.Add(correctedPath);
        }

        return new GarneTo.Api.Core.Agent.Models.AgentScopeDecision
        {
            Files = correctedFiles,
            Confidence = scopeDecision.Confidence,
            IsBroadRequest = scopeDecision.IsBroadRequest,
            RequiresPlan = scopeDecision.RequiresPlan,
            NeedsClarification = scopeDecision.NeedsClarification,
            ClarificationMessage = scopeDecision.ClarificationMessage,
            FolderPath = scopeDecision.FolderPath,
            ResolvedTaskType = scopeDecision.ResolvedTaskType
        };
    }

    /// <summary>
    /// Decides whether a missing target may be treated as a new file. The target must have a file
    /// name with an extension, and the request text must mention that file. The text must also
    /// match one of the new-file regexes.
    /// </summary>
    private static bool ShouldAllowMissingTargetFileForNewFileRequest(
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent)
    {
        var target = intent.TargetPath ?? intent.OutputPath;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        var targetFileName = System.IO.Path.GetFileName(target);
        if (string.IsNullOrWhiteSpace(targetFileName) || !System.IO.Path.HasExtension(targetFileName))
        {
            return false;
        }

        // The original user input is preferred, and the objective is used when the input is blank.
        var requestText = string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.Objective
            : intent.OriginalInput;
        if (string.IsNullOrWhiteSpace(requestText))
        {
            return false;
        }

        var fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(targetFileName);
        // A literal mention of the full file name is enough. Otherwise the bare name must be found
        // as a keyword. For "Helpers.cs", either "Helpers.cs" or the keyword "Helpers" in the text
        // qualifies.
        var mentionsTarget = requestText.Contains(targetFileName, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(fileNameWithoutExtension) && KeywordMatcher.ContainsKeyword(requestText, fileNameWithoutExtension, StringComparison.OrdinalIgnoreCase));
        if (!mentionsTarget)
        {
            return false;
        }

        return ExplicitNewFileRegex.IsMatch(requestText) || NewFileActionRegex.IsMatch(requestText);
    }

    /// <summary>
    /// Rolls back a task's changes without overwriting files the user has modified. Any exception
    /// is swallowed so it cannot replace the error that triggered the rollback.
    /// </summary>
    private void TryRollback(string taskId)
    {
        try
        {
            _rollbackManager.Rollback(taskId, allowOverwriteUserModifiedFiles: false);
        }
        catch
        {
            // Best effort rollback; primary failure remains the execution error.
        }
    }

    /// <summary>
    /// Runs validation over the changed files and records the outcome on the response. It returns
    /// the same response object, unchanged when the type is error, no files changed, or validation
    /// produced nothing.
    /// </summary>
    private async Task<GarneTo.Api.Contracts.AgentResponse> AttachValidationAsync(
        GarneTo.Api.Contracts.AgentResponse response,
        IReadOnlyList<string> changedFiles,
        string sessionId,
        CancellationToken cancellationToken,
        GarneTo.Api.Contracts.AgentRequest? request = null)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        if (changedFiles.Count == 0)
        {
            return response;
        }

        var validation = await _validationLoopService.ValidateAsync(changedFiles, cancellationToken);
        if (validation is null)
        {
            return response;
        }

        response.Validation = validation;
        // The verification outcome is recorded before the audit entry. The audit kind is
        // "build_result" on success and "validation_result" on failure.
        await RecordVerificationOutcomeAsync(response, changedFiles, "validation", validation.Success, cancellationToken);
        _auditTrailService.Record(
            sessionId,
            validation.Success ? "build_result" : "validation_result",
            changedFiles,
            validation.Success
                ? "Validation/build checks succeeded."
                : $"Validation/build checks failed with {validation.Errors.Count} diagnostic(s).");
        // A failed validation with an empty error list adds no note and triggers no replan.
        if (!validation.Success && validation.Errors.Count > 0)
        {
            var firstError = validation.Errors[0];
            var firstErrorLocation = string.IsNullOrWhiteSpace(firstError.File)
                ? firstError.Message
                : $"{firstError.File}:{Math.Max(1, firstError.Line)} {firstError.Message}";
            var failureNote = "Validation failed after changes. First error: " + firstErrorLocation;
            // The note is appended after a blank line so the existing content is kept.
            response.Content = string.IsNullOrWhiteSpace(response.Content)
                ? failureNote
                : response.Content + "\n\n" + failureNote;

            // Replanning needs the request, so callers that omit it get only the note.
            if (request is not null)
            {
                var recovery = ApplyPlanReplanForBlock(
                    request,
                    response.TaskId ?? string.Empty,
                    request.OriginalInput ?? request.Input ?? "",
                    AgentFailureType.BuildFailed,
                    failureNote,
                    changedFiles,
                    out var replanSteps);

                if (recovery.Attempted)
                {
                    // An earlier recovery on the response is kept, and the replan steps fill the
                    // plan only when it is empty.
                    response.Recovery ??= recovery;
                    if (response.Plan.Count == 0)
                    {
                        response.Plan = replanSteps;
                    }
                }
            }
        }

        return response;
    }

    /// <summary>
    /// Runs targeted tests over the changed files. The skip rules and recovery handling match
    /// AttachValidationAsync, but failures are reported as TestFailed.
    /// </summary>
    private async Task<GarneTo.Api.Contracts.AgentResponse> AttachTestsAsync(
        GarneTo.Api.Contracts.AgentResponse response,
        IReadOnlyList<string> changedFiles,
        string sessionId,
        CancellationToken cancellationToken,
        GarneTo.Api.Contracts.AgentRequest? request = null)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        if (changedFiles.Count == 0)
        {
            return response;
        }

        var tests = await _testRunner.RunAsync(changedFiles, cancellationToken);
        if (tests is null)
        {
            return response;
        }

        response.Tests = tests;
        await RecordVerificationOutcomeAsync(response, changedFiles, "test", tests.Success, cancellationToken);
        _auditTrailService.Record(
            sessionId,
            "test_result",
            changedFiles,
            tests.Success
                ? $"Targeted tests passed. testsRun={tests.TestsRun}."
                : $"Targeted tests failed. testsRun={tests.TestsRun}, failures={tests.Failures.Count}.");
        // Test impact is filled from the run only when nothing set it earlier, with an empty
        // reasoning list.
        response.TestImpact ??= new TestImpactSummary
        {
            ImpactedTests = tests.ImpactedTests,
            Reasoning = Array.Empty<TestImpactReason>()
        };

        if (!tests.Success && tests.Failures.Count > 0)
        {
            var firstFailure = tests.Failures[0];
            // The first failure is shown with its test name, and with its file when one is known.
            var firstFailureText = string.IsNullOrWhiteSpace(firstFailure.File)
                ? $"{firstFailure.TestName}: {firstFailure.Message}"
                : $"{firstFailure.TestName} ({firstFailure.File}): {firstFailure.Message}";
            var failureNote = "Targeted tests failed after changes. First failure: " + firstFailureText;
            response.Content = string.IsNullOrWhiteSpace(response.Content)
                ? failureNote
                : response.Content + "\n\n" + failureNote;

            if (request is not null)
            {
                var recovery = ApplyPlanReplanForBlock(
                    request,
                    response.TaskId ?? string.Empty,
                    request.OriginalInput ?? request.Input ?? "",
                    AgentFailureType.TestFailed,
                    failureNote,
                    changedFiles,
                    out var replanSteps);

                if (recovery.Attempted)
                {
                    response.Recovery ??= recovery;
                    if (response.Plan.Count == 0)
                    {
                        response.Plan = replanSteps;
                    }
                }
            }
        }

        return response;
    }

    /// <summary>
    /// Runs code-review risk analysis over the resolved review scope. It uses whatever Validation
    /// and Tests the response holds at call time, so attaching them first lets the analysis see
    /// them.
    /// </summary>
    private GarneTo.Api.Contracts.AgentResponse AttachReview(
        GarneTo.Api.Contracts.AgentResponse response,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
        GarneTo.Api.Contracts.AgentRequest request,
        IReadOnlyList<string> changedFiles,
        string? diff)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        var reviewScope = ResolveReviewScope(scopeDecision, request, intent, changedFiles);
        // With an empty review scope the response is returned without a review.
        if (reviewScope.Count == 0)
        {
            return response;
        }

        var executionIntent = BuildExecutionIntent(intent, reviewScope);
        response.Review = _codeReviewRiskAnalysisService.Analyze(new CodeReviewRequest
        {
            Intent = executionIntent,
            Scope = reviewScope,
            ChangedFiles = changedFiles,
            Diff = diff,
            Validation = response.Validation,
            Tests = response.Tests
        });

        return response;
    }

    /// <summary>
    /// Generates PR, reviewer and review-mode summaries from the response as it stands at call
    /// time, and overwrites those three fields.
    /// </summary>
    private GarneTo.Api.Contracts.AgentResponse AttachPrReviewSummaries(
        GarneTo.Api.Contracts.AgentResponse response,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
        IReadOnlyList<string> changedFiles)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        var generated = _prReviewSummaryService.Generate(new PrReviewSummaryRequest
        {
            Request = request,
            Intent = intent,
            Response = response,
            ScopeFiles = scopeDecision.Files,
            ChangedFiles = changedFiles
        });

        response.PrSummary = generated.PrSummary;
        response.ReviewerSummary = generated.ReviewerSummary;
        response.ReviewModeOutput = generated.ReviewModeOutput;
        return response;
    }

    /// <summary>
    /// Checks each scope path against policy, stopping at the first path that is denied. That
    /// denial is audited with the full file list and returned. An empty list passes.
    /// </summary>
    private AgentPolicyDecision EvaluateScopePaths(string sessionId, IReadOnlyList<string> files)
    {
        foreach (var file in files)
        {
            var decision = _policyControlService.EvaluatePath(file);
            if (!decision.Allowed)
            {
                _auditTrailService.Record(
                    sessionId,
                    "policy_blocked",
                    files,
                    $"Scope path policy blocked execution for '{NormalizePath(file)}'. reason={decision.Reason}");
                return decision;
            }
        }

        return new AgentPolicyDecision { Allowed = true, Reason = "Policy checks passed.", Policy = "none" };
    }

    /// <summary>
    /// Gathers the request's target path, section paths and step target paths into one normalized,
    /// case-insensitively de-duplicated list. Summary sections are left out. HashSet enumeration
    /// order is unspecified, so callers should not rely on the order of the list.
    /// </summary>
    private static IReadOnlyList<string> CollectRequestScope(GarneTo.Api.Contracts.AgentRequest request)
    {
        var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(request.TargetPath)
            && !ScaffoldRunHistory.IsSummarySection(request.TargetPath))
        {
            scope.Add(NormalizePath(request.TargetPath));
        }

        foreach (var section in request.RelevantSections)
        {
            if (!string.IsNullOrWhiteSpace(section.Path)
                && !ScaffoldRunHistory.IsSummarySection(section.Path))
            {
                scope.Add(NormalizePath(section.Path));
            }
        }

        foreach (var step in request.Steps)
        {
            if (!string.IsNullOrWhiteSpace(step.TargetPath)
                && !ScaffoldRunHistory.IsSummarySection(step.TargetPath))
            {
                scope.Add(NormalizePath(step.TargetPath));
            }
        }

        return [.. scope];
    }
}
