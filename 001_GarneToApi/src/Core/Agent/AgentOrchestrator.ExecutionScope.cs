/*
 * Helpers for the agent orchestrator that decide which files an execution may touch, recognise
 * meta prompts and planner-blocked requests, pick mutation targets, and build approval, error and
 * telemetry output. BuildExecutionScopeDecision turns plan steps, an explicit target and context
 * sections into a normalised file scope. BuildExecutionIntent or EnrichIntentWithDiscoveredFiles
 * then fold that scope into the intent. ResolveMutationTargetPath and ResolveMutationPaths pick
 * write targets from the canonical envelope first and the intent after it. EnrichResponse reads
 * instance fields filled earlier in the run (reconcile context, findings, reproducing test, change
 * diagnosis) and stamps scope data onto the outgoing response.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Returns true on the first term found as a case-insensitive substring. A null or blank value,
    /// or an empty term list, gives false.
    /// </summary>
    private static bool ContainsAny(string? value, IReadOnlyList<string> terms)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var term in terms)
        {
            if (value.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void SetRequestStage(AgentRequest request, RequestStage stage)
    {
        // Creates the context on demand, so callers need not check for null. Only Stage is changed
        // and Mode keeps its current value.
        request.Context ??= new AgentRequestContext();
        request.Context.Stage = stage;
    }

    private static void SetRequestMode(AgentRequest request, AgentMode mode)
    {
        request.Context ??= new AgentRequestContext();
        request.Context.Mode = mode;
    }

    /// <summary>
    /// This check can change the request, because it attaches an empty context when none exists.
    /// The derived-planner exception is tested first, so it wins over any execution stage or mode.
    /// </summary>
    private static bool IsPlannerBlockedDuringExecution(AgentRequest request)
    {
        request.Context ??= new AgentRequestContext();
        if (ShouldAllowDerivedPlannerInvocation(request))
        {
            return false;
        }

        // Four stage values count as execution. Execution mode alone also blocks the planner,
        // whatever the stage is.
        return request.Context.Stage is RequestStage.Execution or RequestStage.Executor or RequestStage.Execute or RequestStage.Reconciliation
            || request.Context.Mode == AgentMode.Execution;
    }

    private static bool ShouldAllowDerivedPlannerInvocation(AgentRequest request)
    {
        // A Modify request with no steps returns true, so the planner is not blocked. A Plan
        // request, or any request that already has steps, returns false.
        return request.TaskType != TaskType.Plan
            && request.Steps.Count == 0;
    }

    // Broader marker list than ConversationalRequestClassifier.IsUserProvidedPromptTemplate (that
    // one is deliberately tuned for "definitely not an agent" on structured context blocks such
    // as "Response Contract:" / "Operating Mode" / "Code Context" — which a /compact or memory
    // prompt doesn't contain). This is specifically for slash-command/memory prompts like
    // /compact's summarization template, which read as a Generate request to the rest of the
    // classification logic and would otherwise enter the full GENERATE pipeline (code context
    // fallback, mutation safety gating, validation mode).
    private static bool IsMetaPromptRequest(AgentIntent intent)
    {
        // A marker in either the rewritten objective or the raw user input is enough.
        return ContainsMetaPromptMarker(intent.Objective)
            || ContainsMetaPromptMarker(intent.OriginalInput);
    }

    private static bool ContainsMetaPromptMarker(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Four fixed phrases are matched case-insensitively anywhere in the text. Recognising
        // another template means adding a clause here.
        return value.Contains("New messages to incorporate:", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Summarize the conversation into compact technical memory", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Previous context summary:", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Conversation summary:", StringComparison.OrdinalIgnoreCase);
    }

    private static AgentScopeDecision BuildExecutionScopeDecision(
        IReadOnlyList<PlanStep> steps,
        string? targetPath,
        IReadOnlyList<CodeContextSection> relevantSections,
        TaskType? resolvedTaskType,
        string objective,
        AgentIdeSelectionContext? selection)
    {
        var stepTargets = steps
            .Select(step => step.TargetPath)
            .OfType<string>()
            .ToArray();
        // A blank explicit target adds nothing, so it cannot add an empty entry to the scope.
        var explicitTargets = string.IsNullOrWhiteSpace(targetPath)
            ? Array.Empty<string>()
            : new[] { targetPath };
        var contextTargets = relevantSections
            .Select(section => section.Path)
            .OfType<string>()
            .ToArray();
        var scopedContextTargets = explicitTargets
            .Concat(contextTargets)
            .ToArray();
        // The `is ... or ...` pattern binds tighter than &&. This needs both context paths and one
        // of the four mutating task types. A null task type never matches.
        var hasConcreteMutationIntent = contextTargets.Length > 0
            && resolvedTaskType is TaskType.Generate or TaskType.Modify or TaskType.Refactor or TaskType.MultiFileEdit;
        // When this is false, context and explicit targets are dropped entirely, and the scope
        // holds only plan-step targets.
        var shouldRequireScopedExistingContext = stepTargets.Length > 0
            || hasConcreteMutationIntent
            || ShouldHonorAmbientExecutionContextAsScope(objective ?? string.Empty, selection, scopedContextTargets);
        // Step targets come first, then context paths, then the explicit target. Distinct is
        // case-insensitive and keeps the first spelling. If normalisation leaves them as is, steps
        // ["src/A.cs"], context ["src/a.cs","src/B.cs"] and explicit "src/B.cs" give
        // ["src/A.cs","src/B.cs"].
        var scopedFiles = stepTargets
            .Concat(shouldRequireScopedExistingContext ? contextTargets : Array.Empty<string>())
            .Concat(shouldRequireScopedExistingContext ? explicitTargets : Array.Empty<string>())
            .Select(ScopedSectionPathRules.NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Confidence is binary: 1 when any file is scoped, otherwise 0. A null task type is
        // reported as Generate. A plan is required only for Modify, and only when the modify
        // heuristic agrees. This decision never asks for clarification.
        return new AgentScopeDecision
        {
            Files = scopedFiles,
            Confidence = scopedFiles.Length > 0 ? 1d : 0d,
            ResolvedTaskType = resolvedTaskType ?? TaskType.Generate,
            RequiresPlan = resolvedTaskType == TaskType.Modify
                && ModifyPlanningHeuristics.RequiresPlanForExplicitPathModify(objective ?? string.Empty, selection),
            NeedsClarification = false
        };
    }

    /// <summary>
    /// Selected IDE content wins on its own, even with no context paths. Otherwise the objective
    /// must point at the context: an '@' mention, a phrase such as "this file", or a full path or
    /// bare file name. For example, "fix Foo.cs" with context path "src/Foo.cs" matches through
    /// Path.GetFileName.
    /// </summary>
    private static bool ShouldHonorAmbientExecutionContextAsScope(
        string objective,
        AgentIdeSelectionContext? selection,
        IReadOnlyList<string> contextPaths)
    {
        if (!string.IsNullOrWhiteSpace(selection?.Content))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(objective) || contextPaths.Count == 0)
        {
            return false;
        }

        if (objective.Contains('@')
            || objective.Contains("this file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("current file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("active file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("selected", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return contextPaths.Any(path =>
            objective.Contains(path, StringComparison.OrdinalIgnoreCase)
            || objective.Contains(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
    }

    private static AgentIntent BuildExecutionIntent(AgentIntent intent, IReadOnlyList<string> scopedFiles)
    {
        var subjectFiles = scopedFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Diagnostic files are capped at MaxPromotedInvestigationScopeFiles. They are used only
        // when no scoped file survives normalisation.
        var diagnosticFiles = WorkspaceDiagnosticPrioritizer
            .ExtractDiagnosticFiles(intent.Diagnostics, MaxPromotedInvestigationScopeFiles)
            .Select(ScopedSectionPathRules.NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var candidateSubjectFiles = subjectFiles.Length > 0
            ? subjectFiles
            : diagnosticFiles.Length > 0 ? diagnosticFiles : [];
        // Fallback order is scoped files, then diagnostic files, then the intent's existing
        // discovered files.
        var discoveredFiles = candidateSubjectFiles.Length > 0
            ? candidateSubjectFiles
            : intent.DiscoveredFiles;

        // An existing TargetPath is kept. Otherwise a target is set only when exactly one file was
        // discovered, so scoped ["a.cs","b.cs"] leaves it null. SubjectFiles holds only the scoped
        // files, never diagnostic ones.
        return intent with
        {
            TargetPath = !string.IsNullOrWhiteSpace(intent.TargetPath)
                ? intent.TargetPath
                : discoveredFiles.Count == 1
                    ? discoveredFiles[0]
                    : null,
            DiscoveredFiles = discoveredFiles,
            SubjectFiles = subjectFiles
        };
    }

    private static AgentRequest CreateExecutionPolicyRequest(
        AgentRequest request,
        CanonicalRequestEnvelope canonicalEnvelope,
        AgentIntent intent)
    {
        // When the request already has a target, or none can be resolved, the same request
        // instance is returned unchanged.
        if (!string.IsNullOrWhiteSpace(request.TargetPath))
        {
            return request;
        }

        var executableTargetPath = ResolveMutationTargetPath(
            canonicalEnvelope,
            intent,
            request.TargetPath,
            request.Context?.IdeAction?.TargetPath);
        if (string.IsNullOrWhiteSpace(executableTargetPath))
        {
            return request;
        }

        // The copy carries only the properties listed here. Any other AgentRequest property takes
        // its default in the copy, so new properties must be added here to survive. Context and
        // the collections are the same objects as in the original.
        return new AgentRequest
        {
            Input = request.Input,
            OriginalInput = request.OriginalInput,
            SessionId = request.SessionId,
            Stream = request.Stream,
            UseLocal = request.UseLocal,
            ProviderSelection = request.ProviderSelection,
            TemplateId = request.TemplateId,
            AppDepth = request.AppDepth,
            DesignDocuments = request.DesignDocuments,
            Images = request.Images,
            TaskType = request.TaskType,
            TargetPath = executableTargetPath,
            Context = request.Context,
            RelevantSections = request.RelevantSections,
            Steps = request.Steps,
            Diagnostics = request.Diagnostics,
            Autonomy = request.Autonomy,
            SafetyApproval = request.SafetyApproval,
            ExecutionMode = request.ExecutionMode
        };
    }

    private static string? ResolveMutationTargetPath(
        CanonicalRequestEnvelope canonicalEnvelope,
        AgentIntent intent,
        string? requestTargetPath,
        string? ideTargetPath)
    {
        // Precedence is envelope output, intent output, intent target, request target, then IDE
        // action target. The ?? operator skips only null, not blank strings.
        return canonicalEnvelope.Output.TargetPath
            ?? intent.OutputPath
            ?? intent.TargetPath
            ?? requestTargetPath
            ?? ideTargetPath;
    }

    /// <summary>
    /// Three tiers are tried in order: envelope output target plus writable files, then intent
    /// output and target paths, then discovered files. A later tier runs only when every earlier
    /// one added nothing. The case-insensitive set removes duplicates.
    /// </summary>
    private static IReadOnlyList<string> ResolveMutationPaths(AgentIntent intent)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var canonicalEnvelope = intent.CanonicalEnvelope;

        if (!string.IsNullOrWhiteSpace(canonicalEnvelope?.Output.TargetPath))
        {
            paths.Add(NormalizePath(canonicalEnvelope.Output.TargetPath)!);
        }

        if (canonicalEnvelope?.Scope.WritableFiles is not null)
        {
            foreach (var writableFile in canonicalEnvelope.Scope.WritableFiles)
            {
                if (!string.IsNullOrWhiteSpace(writableFile))
                {
                    paths.Add(NormalizePath(writableFile)!);
                }
            }
        }

        if (paths.Count == 0)
        {
            // Example: with no envelope paths, OutputPath "out.cs" and TargetPath "in.cs" yield
            // both paths, and discovered files are ignored.
            if (!string.IsNullOrWhiteSpace(intent.OutputPath))
            {
                paths.Add(NormalizePath(intent.OutputPath)!);
            }

            if (!string.IsNullOrWhiteSpace(intent.TargetPath))
            {
                paths.Add(NormalizePath(intent.TargetPath)!);
            }
        }

        if (paths.Count == 0)
        {
            foreach (var discoveredFile in intent.DiscoveredFiles)
            {
                if (!string.IsNullOrWhiteSpace(discoveredFile))
                {
                    paths.Add(NormalizePath(discoveredFile)!);
                }
            }
        }

        return paths.ToArray();
    }

    private static AgentResponse CreateSafetyApprovalRequiredResponse(
        CanonicalRequestEnvelope canonicalEnvelope,
        AgentIntent intent,
        AgentSafetyResult safety,
        ExecutionModePolicyContext executionPolicy)
    {
        // The intent's own target and its IDE action target serve as the last two fallbacks.
        var executableTargetPath = ResolveMutationTargetPath(
            canonicalEnvelope,
            intent,
            intent.TargetPath,
            intent.IdeAction?.TargetPath);
        var impactedPaths = safety.ImpactedPaths
            .Select(NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Both ChangedFiles and Files receive the same list of impacted paths, and
        // FileWritePerformed is false. ApprovalId is built from the request id, so request "r1"
        // gets "r1:approval:safety".
        return new AgentResponse
        {
            Type = "approval_required",
            Status = "ApprovalRequired",
            Content = safety.Reason,
            Message = safety.Reason,
            UserVisibleMessage = safety.Reason,
            Error = null,
            FailureType = null,
            Safety = safety,
            RequiresExplicitReview = true,
            ApprovalId = canonicalEnvelope.RequestId + ":approval:safety",
            TaskId = canonicalEnvelope.RequestId,
            TargetPath = executableTargetPath,
            ChangedFiles = impactedPaths,
            Files = impactedPaths,
            ApplyMode = executionPolicy.Summary.Mode.ToString(),
            FileWritePerformed = false,
            TimelineAvailable = true,
            RollbackAvailable = false
        };
    }

    /// <summary>
    /// Unlike BuildExecutionIntent, this overwrites TargetPath even when one is set, leaving it
    /// null when several files are found. It does not touch SubjectFiles, and it returns the intent
    /// unchanged when neither source yields files.
    /// </summary>
    private AgentIntent EnrichIntentWithDiscoveredFiles(
        AgentIntent intent,
        IReadOnlyList<string> scopedFiles)
    {
        var subjectFiles = scopedFiles
            .Select(ScopedSectionPathRules.NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var diagnosticFiles = WorkspaceDiagnosticPrioritizer
            .ExtractDiagnosticFiles(intent.Diagnostics, MaxPromotedInvestigationScopeFiles)
            .Select(ScopedSectionPathRules.NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (subjectFiles.Length > 0)
        {
            return intent with
            {
                TargetPath = subjectFiles.Length == 1 ? subjectFiles[0] : null!,
                DiscoveredFiles = subjectFiles
            };
        }

        if (diagnosticFiles.Length > 0)
        {
            return intent with
            {
                TargetPath = diagnosticFiles.Length == 1 ? diagnosticFiles[0] : null!,
                DiscoveredFiles = diagnosticFiles
            };
        }

        return intent;
    }

    private void EmitResolverTelemetry(AgentRequest request, AgentScopeDecision scopeDecision, bool isExecutionMode)
    {
        var anomalyFlags = new List<string>();
        // scope_pollution needs a broad request that still resolved files at confidence below 0.7.
        // Decisions from BuildExecutionScopeDecision have confidence 1 whenever they hold files,
        // so they never raise it.
        if (scopeDecision.IsBroadRequest && scopeDecision.Files.Count > 0 && scopeDecision.Confidence < 0.7)
        {
            anomalyFlags.Add("scope_pollution");
        }

        _telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "file_resolver_output",
            SessionId = request.SessionId,
            TaskType = scopeDecision.ResolvedTaskType,
            FileResolverOutput = scopeDecision.Files.Take(MaxPromotedInvestigationScopeFiles).ToArray(),
            AnomalyFlags = anomalyFlags,
            ResponseMode = isExecutionMode ? "execution_scope" : "resolved_scope"
        });
    }

    private void EmitValidationTelemetry(
        string sessionId,
        TaskType taskType,
        StructuredPrompt prompt,
        ExecutionEnvelope execution,
        ValidationReport validation,
        int attempt)
    {
        // Successful validations emit nothing, so every event tracked here is a failure.
        if (validation.IsValid)
        {
            return;
        }

        var anomalyFlags = new List<string>();
        var parseFailureReason = AgentTelemetryClassifier.ClassifyParseFailure(execution.ParseError);
        if (!string.IsNullOrWhiteSpace(parseFailureReason))
        {
            anomalyFlags.Add(parseFailureReason);
        }

        // A finish reason of "length" means output hit the token limit. It is flagged as truncated
        // JSON.
        if (string.Equals(execution.ProviderResponse.FinishReason, "length", StringComparison.OrdinalIgnoreCase))
        {
            anomalyFlags.Add("truncated_json");
        }

        _telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "validation_failure",
            SessionId = sessionId,
            TaskType = taskType,
            PromptType = prompt.PromptType,
            TemplateId = prompt.TemplateId,
            Attempt = attempt,
            CompletionTokenCount = execution.ProviderResponse.CompletionTokens,
            FinishReason = execution.ProviderResponse.FinishReason,
            ParseFailed = !execution.ParsedSuccessfully,
            ParseFailureReason = execution.ParseError,
            ValidationFailed = true,
            ValidationIssues = validation.Issues,
            RetryReason = BuildRetryReason(validation, execution),
            ResponseMode = execution.ProviderResponse.ResponseMode,
            AnomalyFlags = anomalyFlags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        });
    }

    // Warm-tone, plain-English rendering of a failed attempt, surfaced mid-stream as a
    // `narration` event. `validation.Issues[0]` is always a literal
    // `failureType=<triggerCondition>: <reason>` line — `triggerCondition` is the exact string
    // `RepairStrategyEngine` switches on to choose a repair instruction, so it is internal
    // machinery, not user prose, and must never be surfaced directly either.
    // This is one short, human-readable sentence of progress, nothing more.
    internal static string BuildRetryNarration(int attempt, int maxAttempts, ValidationReport validation, ExecutionEnvelope execution)
    {
        // Fallback order is first validation issue, user-visible message, parse error, then a
        // fixed sentence. Each ?? skips only null.
        var rawReason = validation.Issues.FirstOrDefault()
            ?? execution.UserVisibleMessage
            ?? execution.ParseError
            ?? "the proposed change did not pass the safety checks";

        // Strip the internal `failureType=<condition>: ` prefix if present — keep only the
        // human-readable reason that follows it.
        var prefixSeparatorIndex = rawReason.IndexOf(':');
        // Example: "failureType=missing_file: The file was not found" becomes "The file was not
        // found". The last guard keeps the text whole when the colon is its final character, which
        // avoids an empty reason.
        if (rawReason.StartsWith("failureType=", StringComparison.OrdinalIgnoreCase)
            && prefixSeparatorIndex > 0
            && prefixSeparatorIndex < rawReason.Length - 1)
        {
            rawReason = rawReason[(prefixSeparatorIndex + 1)..].Trim();
        }

        // The reason is cut at 240 characters before an ellipsis is added, so it is at most 241
        // characters long.
        const int maxReasonLength = 240;
        if (rawReason.Length > maxReasonLength)
        {
            rawReason = rawReason[..maxReasonLength].TrimEnd() + "…";
        }

        // For example: "Attempt 2 of 3 didn't pass the checks — The file was not found Rewriting
        // it now."
        return $"Attempt {attempt} of {maxAttempts} didn't pass the checks — {rawReason} Rewriting it now.";
    }

    private static string? BuildRetryReason(ValidationReport validation, ExecutionEnvelope execution)
    {
        // Checks run in order. A validator that disables retry outranks a parse failure, which
        // outranks the issue list.
        if (!validation.ShouldRetry)
        {
            return "retry_disabled_by_validator";
        }

        if (!execution.ParsedSuccessfully || !string.IsNullOrWhiteSpace(execution.ParseError))
        {
            return "parse_failure";
        }

        if (validation.Issues.Count == 0)
        {
            return "validation_failed";
        }

        // The first issue is returned raw, including any failureType= prefix, because this value
        // feeds telemetry rather than the user.
        return validation.Issues[0];
    }

    private static AgentResponse CreateTaskErrorResponse(
        string message,
        int totalTokens,
        int promptTokens,
        int completionTokens,
        int retryCount,
        long executionTime)
        => new()
        {
            Type = "error",
            Content = message,
            Diff = null,
            Metadata = new ResponseMetadata
            {
                TokensUsed = totalTokens,
                PromptTokensUsed = Math.Max(0, promptTokens),
                CompletionTokensUsed = Math.Max(0, completionTokens),
                RetryCount = Math.Max(0, retryCount),
                ExecutionTime = executionTime
            }
        };

    private AgentResponse EnrichResponse(
        AgentResponse response,
        AgentScopeDecision scopeDecision,
        AgentExecutionState executionState,
        ExecutionPolicySummary? executionPolicy = null)
    {
        // Reconcile pass runs here for ALL exit paths (success, error, validate-only, etc.).
        // Source of truth for captured-request status: _reconcileRequestContext is set by
        // ExecuteAsync at request start and is null-safe — pass no-ops when not set.
        if (_reconcileRequestContext is not null)
        {
            // This is computed before reconciling, from the response as it stands at this point.
            var runCanCloseRequests = RunCanCloseRequests(response);

            var reconcileNote = ReconcileCapturedRequests(
                _reconcileRequestContext,
                _declaredRequestVerdicts,
                runCanCloseRequests);
            if (!string.IsNullOrWhiteSpace(reconcileNote))
            {
                // The reconcile note is appended after a blank line, or becomes the whole message
                // when none exists.
                response.UserVisibleMessage = string.IsNullOrWhiteSpace(response.UserVisibleMessage)
                    ? reconcileNote
                    : response.UserVisibleMessage + Environment.NewLine + Environment.NewLine + reconcileNote;
            }
        }

        InvestigationDiagnosis.AttachFindings(response, _investigationFindings);
        AttachAnswerOnlyChange(response, _answerOnlyChange);
        InvestigationDiagnosis.AttachNoticed(response, _investigationNoticed);
        // Values already on the response are kept. The run's captured values fill in only when the
        // response has none.
        response.ReproducingTest ??= _reproducingTest;
        response.ChangeDiagnosis ??= _changeDiagnosis;
        // Scope fields overwrite whatever the response carried. NeedsClarification is ORed
        // instead, so this step can set it but never clear it.
        response.Files = scopeDecision.Files;
        response.Confidence = scopeDecision.Confidence;
        response.ExecutionState = executionState;
        response.ResolvedTaskType = scopeDecision.ResolvedTaskType;
        response.RequiresPlan = scopeDecision.RequiresPlan;
        response.NeedsClarification = response.NeedsClarification || scopeDecision.NeedsClarification;
        response.ClarificationMessage ??= scopeDecision.ClarificationMessage;

        if (executionPolicy is not null)
        {
            response.ExecutionPolicy = executionPolicy;
        }

        // Steps stand in for Plan only when Plan is empty.
        if (response.Plan.Count == 0 && response.Steps is not null)
        {
            response.Plan = response.Steps;
        }

        // The canonical envelope is built last so it reflects every field set above. An envelope
        // already on the response is kept as is.
        response.Canonical ??= CanonicalResponseEnvelopeAdapter.FromAgentResponse(response);

        return response;
    }
}
