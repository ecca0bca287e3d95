using System.Diagnostics;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Requests;

namespace GarneTo.Api.Core.Agent;

// The agent run itself (RunCoreAsync) and the run-lifecycle members RunAsync and the response
// attach steps call.
public sealed partial class AgentOrchestrator
{
    /// <summary>
    /// One run: parse the intent, resolve the task type and scope, answer deterministically where
    /// possible, plan when a plan is required, otherwise prompt the model and validate its reply,
    /// retrying with a repair prompt up to <see cref="MaxExecutionAttempts"/> times. Changed files
    /// then pass validation, targeted tests and review.
    /// </summary>
    private async Task<AgentResponse> RunCoreAsync(
        AgentRequest request,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken,
        AgentRunId idGen)
    {
        // The conversation carries across turns: the session's context is assembled and its record
        // updated, the log's retained turns reach the model with this turn, and the turn's message
        // and reply join the conversation's log.
        var conversationKey = new SessionContextKeyResolver().Resolve(request.SessionId, request.Context.WorkspaceRoot);
        var assembled = _contextAssembler is null ? null : await _contextAssembler.AssembleAsync(request, cancellationToken);
        if (assembled is not null && _sessionContextEngine is not null)
        {
            await _sessionContextEngine.InitializeOrUpdateAsync(request, assembled.ContinuationMode, cancellationToken);
        }

        if (conversationKey is not null && _conversationContextAssembler is not null)
        {
            request.ConversationSoFar ??= string.Join("\n", _conversationContextAssembler
                .Assemble(conversationKey, assembled?.ConversationBudgetTokens ?? 0).Messages.Select(message => $"{message.Role}: {message.Content}"));
        }

        AppendConversationTurn(conversationKey, Persistence.ConversationEntryKind.UserMessage, "user", request.Input, idGen.RunId, request,
            request.SuppressUserMessage ? System.Text.Json.JsonSerializer.SerializeToElement(new { suppressUserMessage = true }) : null);
        var response = await RunTurnAsync(request, onStream, cancellationToken, idGen);
        AppendConversationTurn(conversationKey, Persistence.ConversationEntryKind.AssistantMessage, "assistant", response.Content, idGen.RunId, request);
        return response;
    }

    private readonly Session.IContextAssembler? _contextAssembler;
    private readonly Context.IConversationContextAssembler? _conversationContextAssembler;
    private readonly Persistence.IConversationLog? _conversationLog;
    private readonly GarneTo.Api.Infrastructure.Persistence.IApprovalSettingsStore? _approvalSettings;

    /// <summary>
    /// Whether the user's approval settings allow an in-workspace edit without asking, as the action
    /// gate decides an apply_patch; without settings every edit asks.
    /// </summary>
    private bool EditsApproved(AgentRequest request) => _approvalSettings is not null &&
        Approval.ApprovalDecision.Decide(_approvalSettings.Get(request.ExperienceMode), new HashSet<(Approval.ActionCategory, Approval.ActionScope)>(),
            Approval.AgentToolCatalog.Get("apply_patch"), new Approval.ActionRequest
            {
                ActionId = request.SessionId ?? string.Empty, TaskId = request.SessionId ?? string.Empty, Tool = "apply_patch",
                Parts = [new(Approval.ActionCategory.WriteFile, Approval.ActionScope.Workspace)], Targets = [], Risk = Approval.ActionRisk.Low
            }) is Approval.GateOutcome.Allow;

    private void AppendConversationTurn(string? conversationKey, Persistence.ConversationEntryKind kind, string role, string? content, string taskId, AgentRequest request, System.Text.Json.JsonElement? payload = null)
    {
        if (_conversationLog is not null && conversationKey is not null && !string.IsNullOrWhiteSpace(content))
        {
            _conversationLog.Append(new Persistence.ConversationEntryDraft(
                conversationKey, kind, role, content, TaskId: taskId, Payload: payload, SessionId: request.SessionId, WorkspaceRoot: request.Context.WorkspaceRoot));
        }
    }

    private async Task<AgentResponse> RunTurnAsync(
        AgentRequest request,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken,
        AgentRunId idGen)
    {
        var timer = Stopwatch.StartNew();
        var taskId = idGen.RunId;
        var sessionId = request.SessionId ?? taskId;
        _reconcileRequestContext = request;
        _declaredRequestVerdicts = Array.Empty<CapturedRequestVerdict>();
        _investigationFindings = null!;
        _investigationNoticed = null!;
        _answerOnlyChange = null;
        _changeDiagnosis = null!;
        _reproducingTest = null!;

        // A "continue" after a stop resumes the checkpointed investigation, with what the user
        // queued while it ran.
        RestoreInvestigationContinuationIfApplicable(request);
        ConsumeRunResumeNotesIfApplicable(request);
        var intent = _intentParser.Parse(request);
        // The classifier reads the request's meaning with the target's content and any attached
        // image described; only a task type the caller chose skips the model. Its classification
        // resolves the run's task type, and the scope is resolved for that type.
        HydrateClassifierTargetContext(request);
        await AttachImageDescriptionAsync(request, cancellationToken);
        var classified = await _canonicalIntentClassifier.ClassifyAsync(request, intent, request.TaskType, isExecutionMode: true, cancellationToken);
        var taskType = ResolveTaskTypeFromCanonicalIntent(request, intent, classified, isExecutionMode: true);
        // A write task the client scoped no file for falls through to the workspace scope resolver.
        var resolvedScope = ResolveExecutionScopeOrDiscoverAsync(
            request, intent, CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, taskType), taskType, isExecutionMode: true);
        var scopeDecision = resolvedScope.ScopeDecision;
        // The write then targets its one scoped file.
        intent = IsWriteTask(taskType) ? BuildExecutionIntent(intent, scopeDecision.Files) : intent;
        _auditTrailService.Record(sessionId, AgentAuditEventTypes.PromptReceived, Array.Empty<string>(), BuildAuditPromptSummary(request));
        _auditTrailService.Record(sessionId, AgentAuditEventTypes.ScopeResolved, scopeDecision.Files, $"Task type {taskType}.");
        EmitResolverTelemetry(request, scopeDecision, isExecutionMode: true);

        var deterministic = await TryRunDeterministicExecutionAsync(request, intent, scopeDecision, taskType, cancellationToken);
        if (deterministic is not null)
        {
            deterministic.TaskId ??= taskId;
            return EnrichResponse(deterministic, scopeDecision, _executionStateService.Complete(sessionId));
        }

        if (taskType == TaskType.Plan && !IsPlannerBlockedDuringExecution(request))
        {
            var plan = await _planGenerator.GenerateAsync(intent, onStream, cancellationToken);
            plan.TaskId ??= taskId;
            _auditTrailService.Record(sessionId, AgentAuditEventTypes.PlanGenerated, scopeDecision.Files, $"{plan.Plan.Count} step(s).");
            return EnrichResponse(plan, scopeDecision, _executionStateService.Complete(sessionId));
        }

        var executionPolicy = _executionModePolicyEngine.Resolve(
            CreateExecutionPolicyRequest(request, CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, taskType), intent), scopeDecision, taskType);
        var (ahead, aheadIntent) = await RunAheadOfExecutorAsync(request, intent, classified, taskType, scopeDecision, executionPolicy, taskId, onStream, cancellationToken);
        if (ahead is not null)
        {
            ahead.TaskId ??= taskId;
            return ahead;
        }

        intent = aheadIntent;
        if (IsWriteTask(taskType) && !IsMetaPromptRequest(intent))
        {
            // A write is checked by the execution mode (task type, target path) and by the safety
            // policy (the intent, then its target path) before the model is asked for it.
            var targetPath = intent.TargetPath ?? request.TargetPath;
            var safety = ShouldEvaluateApplyTaskTypePolicy(taskType, intent)
                ? _executionModePolicyEngine.EvaluateTaskType(executionPolicy, taskType)
                : new AgentSafetyResult();
            if (safety.Allowed && ShouldEvaluateTargetPathPolicy(taskType, intent))
            {
                safety = _executionModePolicyEngine.EvaluateTargetPath(executionPolicy, targetPath);
            }

            if (safety.Allowed)
            {
                safety = _safetyPolicyEngine.EvaluateIntent(intent, taskType);
            }

            if (safety.Allowed && !string.IsNullOrWhiteSpace(targetPath))
            {
                safety = _safetyPolicyEngine.EvaluateTargetPath(targetPath, intent.HighRiskApprovalGranted || request.SafetyApproval?.HighRiskApproved == true);
            }

            if (!safety.Allowed)
            {
                _auditTrailService.Record(sessionId, AgentAuditEventTypes.PolicyBlocked, safety.ImpactedPaths, safety.Reason);
                var blocked = safety.RequiresStrongerApproval
                    ? CreateSafetyApprovalRequiredResponse(CanonicalRequestEnvelopeAdapter.FromRequest(request), intent, safety, executionPolicy)
                    : new AgentResponse { Type = "error", Status = AgentRunStates.Failed, Content = safety.Reason, Error = safety.Reason, FailureType = nameof(AgentFailureType.PolicyDenied), Safety = safety, TaskId = taskId };
                return EnrichResponse(blocked, scopeDecision, _executionStateService.Complete(sessionId), executionPolicy.Summary);
            }
        }

        if (taskType == TaskType.Modify || (taskType == TaskType.Fix && !string.IsNullOrWhiteSpace(intent.TargetPath)))
        {
            // The edit is made to the target's current content, so it is loaded before the prompt;
            // a target that cannot be loaded is re-resolved from the workspace by name.
            var (hydrated, hydratedIntent, hydrateError) = EnsureModifyCurrentTargetContext(request, scopeDecision, intent);
            if (!hydrated)
            {
                (hydrated, hydratedIntent, scopeDecision) = TryRecoverModifyTargetContext(request, scopeDecision, intent, taskId);
            }

            if (!hydrated)
            {
                var missing = CreateTaskErrorResponse(hydrateError ?? "The target file could not be loaded.", 0, 0, 0, 0, timer.ElapsedMilliseconds);
                missing.TaskId = taskId;
                return EnrichResponse(missing, scopeDecision, _executionStateService.Complete(sessionId), executionPolicy.Summary);
            }

            intent = hydratedIntent;
        }

        if (!string.IsNullOrWhiteSpace(request.ConversationSoFar))
        {
            // The model reads the turn in the light of the conversation so far.
            intent = intent with { Objective = $"Conversation so far:\n{request.ConversationSoFar}\n\nNow the user says: \"{intent.Objective}\"\nContinue the conversation and respond to the user's latest message using the context above." };
        }

        // An executor-stage request brings a plan's steps back to be run: the plan executor runs
        // them, and their edits are written or held for approval below as a single edit's are.
        var runsPlanSteps = taskType == TaskType.Plan && request.Steps.Count > 0;
        AgentResponse response;
        IAgentExecutionResult? executedResult = null;
        if (runsPlanSteps)
        {
            response = await _planExecutor.ExecuteAsync(sessionId, request.Steps, intent.RelevantSections, request.UseLocal, request.Diagnostics,
                request.OriginalInput ?? request.Input, request.Context.WorkspaceRoot, intent.HighRiskApprovalGranted || request.SafetyApproval?.HighRiskApproved == true,
                executionPolicy, onStream, cancellationToken, taskId);
        }
        else if (taskType is TaskType.Modify or TaskType.Fix
            && await TryPatchingWorkflowAsync(taskId, request, intent, resolvedScope, executionPolicy, onStream, cancellationToken) is { } patched)
        {
            response = patched;
        }
        else
        {
            if (taskType == TaskType.Modify)
            {
                // The single-shot edit carries the change plan's first batch of operations.
                intent = await PrepareModifyIntentForPlannerDrivenFallbackAsync(request, intent, cancellationToken);
            }

            var executionProfile = ResolveExecutionProfile(taskType, request.Stream);
            var prompt = ApplyExecutionProfile(_promptResolver.Resolve(intent, taskType), executionProfile);
            ExecutionEnvelope? execution = null;
            ValidationReport? report = null;
            int totalTokens = 0, promptTokens = 0, completionTokens = 0, attempt = 0;
            for (; attempt < MaxExecutionAttempts; attempt++)
            {
                _executionStateService.Update(sessionId, attempt + 1, isRunning: true);
                var actionId = $"{taskId}:attempt-{attempt + 1}";
                await RecordActionStartedAsync(taskId, actionId, ToActionType(taskType), intent.TargetPath, cancellationToken);
                try
                {
                    execution = RedirectRemovalToDeclaration(
                        await _executor.ExecuteAsync(prompt, intent, request.UseLocal, attempt, onStream, cancellationToken), intent, taskType, request.Context.WorkspaceRoot, logger: _logger);
                }
                catch (Exception ex) when (IsTransientExecutorFailure(ex) && attempt + 1 < MaxExecutionAttempts)
                {
                    // A failure a retry may clear takes the next attempt.
                    continue;
                }

                totalTokens += execution.ProviderResponse.TotalTokens;
                promptTokens += execution.ProviderResponse.PromptTokens;
                completionTokens += execution.ProviderResponse.CompletionTokens;
                report = _validator.Validate(execution, intent);
                await RecordActionOutcomeAsync(taskId, actionId, ToActionType(taskType), intent.TargetPath, new PatchApplyResult(), report, execution, attempt, cancellationToken);
                EmitValidationTelemetry(sessionId, taskType, prompt, execution, report, attempt);
                if (report.IsValid || !report.ShouldRetry || attempt + 1 >= MaxExecutionAttempts)
                {
                    break;
                }

                if (onStream is not null)
                {
                    await onStream(new AgentStreamEvent
                    {
                        Type = "status",
                        TaskId = taskId,
                        Message = BuildRetryNarration(attempt + 1, MaxExecutionAttempts, report, execution)
                    });
                }

                prompt = ApplyExecutionProfile(_promptResolver.CreateRetryPrompt(intent, taskType, prompt, execution, report), executionProfile);
            }

            if (execution?.Result is null || report is null || !report.IsValid)
            {
                var message = execution?.UserVisibleMessage
                    ?? (report is null ? null : BuildRetryReason(report, execution!))
                    ?? execution?.FailureMessage
                    ?? "The model reply could not be used.";
                response = CreateTaskErrorResponse(message, totalTokens, promptTokens, completionTokens, attempt, timer.ElapsedMilliseconds);
                response.FailureType = execution?.FailureType ?? (report is null ? null : InferFailureType(report));
            }
            else
            {
                executedResult = execution.Result;
                response = MapResponse(execution.Result, totalTokens, promptTokens, completionTokens, attempt, timer.ElapsedMilliseconds);
            }

        }

        response.TaskId ??= taskId;
        var safetyFiles = ExtractChangedFilesForSafety(taskType, response, intent, executedResult);
        if (safetyFiles.Count > 0 && !string.IsNullOrWhiteSpace(response.Diff))
        {
            // The change is held to the run's limits (mode, files, lines changed) before it is
            // proposed or written.
            var linesByFile = BuildChangedLinesByFile(safetyFiles, response.Diff, 0);
            var highRiskApproved = intent.HighRiskApprovalGranted || request.SafetyApproval?.HighRiskApproved == true;
            var pureRemoval = executedResult is ModifyResult { AnchorStrategy: ResolvedDeclarationAnchor };
            var (totalLines, retries) = (linesByFile.Values.Sum(), response.Metadata?.RetryCount ?? 0);
            var progress = _executionModePolicyEngine.EvaluateRunProgress(executionPolicy, safetyFiles, linesByFile, totalLines, retries, pureRemoval);
            if (progress.Allowed)
            {
                progress = _safetyPolicyEngine.EvaluateRunProgress(safetyFiles, linesByFile, totalLines, retries, highRiskApproved, isPureResolvedRemoval: pureRemoval);
            }

            if (!progress.Allowed)
            {
                _auditTrailService.Record(sessionId, AgentAuditEventTypes.PolicyBlocked, progress.ImpactedPaths, progress.Reason);
                return EnrichResponse(new AgentResponse { Type = "error", Status = AgentRunStates.Failed, Content = progress.Reason, Error = progress.Reason, FailureType = nameof(AgentFailureType.PolicyDenied), Safety = progress, TaskId = taskId },
                    scopeDecision, _executionStateService.Complete(sessionId), executionPolicy.Summary);
            }
        }

        if (!string.IsNullOrWhiteSpace(response.Diff))
        {
            // A change is proposed, never written here: its patches wait for the user's approval,
            // which applies them.
            var approvalId = taskId + ":approval";
            var workspaceRoot = request.Context.WorkspaceRoot ?? _workspaceExecutionContextAccessor.CurrentWorkspaceRoot;
            var patches = response.PendingApprovalPatches.Count > 0 ? response.PendingApprovalPatches : PendingApprovalPatchReconstructor.TryCreateFromUnifiedDiff(
                taskId, approvalId, workspaceRoot, response.Diff, intent.TargetPath ?? request.TargetPath ?? string.Empty, _logger);
            if (patches.Count > 0)
            {
                response.ApprovalId ??= approvalId;
                response.PendingApprovalPatches = patches;
                response.Status = "ApprovalRequired";
                response.TargetPath ??= intent.TargetPath;
                if (executionPolicy.Summary.CanApplyChanges && EditsApproved(request))
                {
                    // The run's execution mode applies changes and the user's approval settings allow
                    // workspace edits: they are written now, not held for approval.
                    await ApplyPendingPatchesAsync(response, taskId, cancellationToken);
                }
            }
        }
        var changedFiles = runsPlanSteps ? ExtractChangedFilesFromPlanExecution(request.Steps, response) : ExtractChangedFilesFromSingleExecution(taskType, response, intent);
        if (changedFiles.Count > 0)
        {
            _auditTrailService.Record(sessionId, AgentAuditEventTypes.EditsProposed, changedFiles, $"{changedFiles.Count} file(s) changed.");
            if (response.PendingApprovalPatches.Count == 0)
            {
                // Validation and tests check files on disk, so they run only once changes are there.
                response = await AttachValidationAsync(response, changedFiles, sessionId, cancellationToken, request);
                response = await AttachTestsAsync(response, changedFiles, sessionId, cancellationToken, request);
            }
            else
            {
                // Changes prepared but not written say which file the server chose when the client scoped none.
                response.Content = AppendScopeSelectionDisclosure(response.Content ?? string.Empty, HasExplicitClientScope(request), scopeDecision, changedFiles);
            }

            response = AttachReview(response, intent, scopeDecision, request, changedFiles, response.Diff);
            response = AttachPrReviewSummaries(response, intent, request, scopeDecision, changedFiles);
        }

        if (response.FileWritePerformed == true)
        {
            // A change that landed states its outcome: the files written and the build check when one ran;
            // a modify that changed files is followed by its completion summary.
            var completion = ModifyCompletion(response.Summary, response.ChangedFiles, response.Validation, response.FileWritePerformed);
            response.Outcome = completion.Outcome;
            response.Summary = ShouldSummariseModifyCompletion(taskType, response.Type, response.ChangedFiles.Count) ? completion.Summary : response.Summary;
        }
        else if (response.Status == AgentRunStates.Failed && executedResult is not null)
        {
            // Edits that could not be written are described as unapplied changes.
            response.Outcome ??= UnappliedOutcome(request, executedResult, intent.TargetPath, response.Error);
        }

        return EnrichResponse(response, scopeDecision, _executionStateService.Complete(sessionId), executionPolicy.Summary);
    }

    /// <summary>
    /// What runs ahead of the single-shot executor: the classifier's direct answer, a command the
    /// user asked to run, and, for the tasks ShouldRunReadOnlyInvestigation names, the investigation
    /// loop. Its pause, a question about an ambiguous target and a read-only answer end the run;
    /// otherwise its findings carry on into the executor. A loop that returns nothing falls through.
    /// </summary>
    private async Task<(AgentResponse? Response, AgentIntent Intent)> RunAheadOfExecutorAsync(
        AgentRequest request,
        AgentIntent intent,
        CanonicalIntentSummary classified,
        TaskType taskType,
        AgentScopeDecision scopeDecision,
        ExecutionModePolicyContext executionPolicy,
        string taskId,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken)
    {
        var stream = onStream ?? (_ => Task.CompletedTask);
        (AgentResponse?, AgentIntent) Ends(AgentResponse response) =>
            (EnrichResponse(response, scopeDecision, _executionStateService.Complete(request.SessionId ?? taskId), executionPolicy.Summary), intent);
        var envelope = CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, taskType);
        envelope.RequestId = taskId;
        envelope.Intent = classified;
        intent = intent with { CanonicalEnvelope = envelope };
        if (CanReturnClassifierDirectAnswer(request, intent, classified))
        {
            return Ends(BuildClassifierDirectAnswerResponse(classified, taskId));
        }

        if (ShouldRunCommandDirectly(classified.Kind, classified.Operation, classified.ExternalCapability)
            && await TryHandleRunCommandAsync(request, taskId, stream, cancellationToken) is { } ran)
        {
            return Ends(ran);
        }

        // A new app is not built over an existing project's files without asking.
        if (CanonicalIntentClassifier.IsScaffoldIntentKind(classified.Kind) && !HasApprovedClarification(request)
            && BuildScaffoldWorkspaceClarification(request.Context.WorkspaceRoot) is { } scaffoldQuestion)
        {
            return Ends(scaffoldQuestion);
        }

        if (!ShouldRunReadOnlyInvestigation(taskType, classified.Kind, request.Images.Count > 0, classified.ExternalCapability, Safety.RunWritePolicy.ChangesForbidden))
        {
            return (null, intent);
        }

        // The investigation retrieves its evidence slice through the codebase-retrieval seam.
        var investigated = ShouldRunCodebaseRetrieval(taskType, classified.Kind)
            ? MergeRetrievalContext(intent, _codebaseRetrievalService.Retrieve(new CodebaseRetrievalRequest
            {
                SessionId = request.SessionId ?? taskId, WorkspaceRoot = request.Context.WorkspaceRoot ?? string.Empty, Objective = intent.Objective,
                TaskType = taskType, IntentKind = classified.Kind, ScopeFiles = scopeDecision.Files
            }), allowDiscoveredFiles: !IsWriteTask(taskType))
            : intent;

        var contract = _investigationDepthResolver.Resolve(request, intent, WorkspaceMetadata.Empty, classified.ModelInvestigationIntent, resolvedTaskType: taskType, resolvedOperation: classified.Operation, intentKind: classified.Kind);
        var investigation = await InvestigateAsync(request, taskId, investigated, stream, cancellationToken, contract, continuedFrom: null, continuationEvidence: null,
            taskType, classified.Kind, classified.ExternalCapability, scopeDecision, WorkspaceMetadata.Empty);
        if (!investigation.Ran)
        {
            return (null, intent);
        }

        if (investigation.PauseRequested)
        {
            return Ends(BuildPausedResponse(taskId, investigation));
        }

        _investigationFindings = ShowsInvestigationFindings(taskType, request) ? investigation : _investigationFindings;

        // A change is not handed on from an investigation that could not reach a supportable conclusion.
        var incompleteFailure = IncompleteInvestigationFailure(investigation);
        if (IsWriteTask(taskType) && (investigation.ContextHandoffBlocked || incompleteFailure == AgentFailureType.ProviderStopped))
        {
            var incomplete = BuildIncompleteInvestigationMessage(investigation, request.Input);
            return Ends(new AgentResponse { Type = "error", Status = AgentRunStates.Failed, Content = incomplete, Error = incomplete, FailureType = incompleteFailure.ToString(), TaskId = taskId });
        }

        intent = MergeInvestigationContext(intent, investigation);
        var asks = scopeDecision.NeedsClarification || string.Equals(investigation.FinalKind, "clarification_request", StringComparison.OrdinalIgnoreCase);
        var clarifiedTarget = asks ? ResolveClarificationTargetPath(intent, BuildInvestigationEvidenceFiles(intent, scopeDecision, investigation)) : null;
        if (asks && clarifiedTarget is null && !HasApprovedClarification(request))
        {
            var question = ScaffoldClarificationResponse(investigation.ClarificationMessage ?? scopeDecision.ClarificationMessage ?? investigation.FinalContent);
            question.ClarificationOptions = investigation.ClarificationOptions;
            return Ends(question);
        }

        // An ambiguous target the investigation settled is the one the change goes to.
        intent = clarifiedTarget is null ? intent : intent with { TargetPath = clarifiedTarget };
        // Otherwise a write the investigation relocated outside its scope moves to the promoted
        // files, their content grounding the edit.
        if (clarifiedTarget is null && IsWriteTask(taskType) && TryPromoteInvestigatedScope(request, intent, classified.Kind) is { } promoted
            && InvestigationRelocatesTheTarget(scopeDecision.Files, promoted.ScopeFiles, intent.TargetPath, intent.RootCauseSites))
        {
            intent = EnrichIntentWithDiscoveredFiles(intent, promoted.ScopeFiles) with
            {
                TargetPath = promoted.TargetPath,
                RelevantSections = [.. intent.RelevantSections, .. BuildExecutionGroundingSections(request.Context.WorkspaceRoot, promoted.ScopeFiles)]
            };
        }

        // A read-only run answers from what the investigation found.
        return !IsWriteTask(taskType) || IsReadOnlyGenerateIntent(intent) || string.Equals(classified.Kind, "RunCommand", StringComparison.OrdinalIgnoreCase)
            ? (CompleteReadOnlyBestEffortAnswer(request, envelope, scopeDecision, investigation, executionPolicy.Summary), intent)
            : (null, intent);
    }

    /// <summary>
    /// A change to a file first takes the patching workflow (change plan, then the patch engine or
    /// the model's batched edits) at the file the request names; null hands the run back to the
    /// model-driven edit path.
    /// </summary>
    private Task<AgentResponse?> TryPatchingWorkflowAsync(
        string taskId,
        AgentRequest request,
        AgentIntent intent,
        CanonicalScopeResolutionResult resolvedScope,
        ExecutionModePolicyContext executionPolicy,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken)
    {
        var workspaceRoot = request.Context.WorkspaceRoot;
        var targetPath = ResolveModifyTargetPath(request, intent);
        return TryPlanOrExecutePatchingWorkflowAsync(
            taskId, request, intent, resolvedScope, resolvedScope.ScopeDecision.RequiresPlan, executionPolicy,
            _executionStateService.GetState(request.SessionId ?? taskId),
            _targetFileIdentityService.Resolve(workspaceRoot, targetPath),
            _targetFileIdentityService.ResolveCandidates(workspaceRoot, targetPath, request.Context.IdeAction?.TargetPath),
            cancellationToken,
            onStream);
    }

    /// <summary>
    /// Writes the response's patches as an approval would, checkpointed so the task's rollback
    /// restores them; a patch that cannot be applied fails the run, and those written before it are
    /// rolled back.
    /// </summary>
    private async Task ApplyPendingPatchesAsync(AgentResponse response, string taskId, CancellationToken cancellationToken)
    {
        var (_, changed, failure) = await Patching.Engine.ApprovedPatchWriter.WriteAsync(_patchApplicationEngine, _checkpointManager, taskId, response, cancellationToken);
        if (failure is not null)
        {
            response.Type = "error";
            response.Status = AgentRunStates.Failed;
            response.Error = response.Content = failure.FailureMessage ?? "The change could not be applied.";
            response.FailureType = failure.FailureType?.ToString();
            TryRollback(taskId);
        }

        response.PendingApprovalPatches = [];
        response.ApprovalId = null;
        response.RequiresExplicitReview = false;
        response.ChangedFiles = changed;
        response.FileWritePerformed = changed.Count > 0;
        if (response.Status != AgentRunStates.Failed)
        {
            response.Status = "Completed";
            response.Content = "Applied the changes to " + string.Join(", ", response.ChangedFiles) + ".";
        }
    }

    /// <summary>Every run has a session: a request without one runs under its run id.</summary>
    private void EnsureExecutionState(string runId, AgentRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SessionId))
        {
            request.SessionId = runId;
        }
    }

    private void BeginExecutionState(AgentRequest request, string runId) =>
        _executionStateService.Start(request.SessionId ?? runId);

    private static AgentPolicyVeto? NormalizeVeto(AgentPolicyDecision? decision) =>
        decision is null || decision.Allowed
            ? null
            : new AgentPolicyVeto(
                string.IsNullOrWhiteSpace(decision.Reason) ? "Blocked by policy." : decision.Reason,
                null,
                string.IsNullOrWhiteSpace(decision.Policy) ? null : decision.Policy);

    private static AgentResponse BuildPolicyVetoAbort(string reason, string prompt) => new()
    {
        Type = "error",
        Status = AgentRunStates.Failed,
        Content = reason,
        Error = reason,
        FailureType = nameof(AgentFailureType.PolicyDenied),
        FailureReason = reason
    };

    /// <summary>Gives the response its run id and names the state it ends in.</summary>
    private static AgentRunResult EnrichResponseTimings(
        AgentResponse response,
        AgentRunId idGen,
        long? executionElapsedMs,
        long totalOperationElapsedMs)
    {
        response.TaskId ??= idGen.RunId;

        return new AgentRunResult(response, RunLifecycleCoordinator.DetermineEffectiveRunStateStatus(response, new AgentRequest()));
    }

    /// <summary>A failed run without a failure category gets one from its failure type or error text.</summary>
    private static AgentRunResult AttachFailureClassificationIfNeeded(AgentRunResult result)
    {
        var response = result.Response;
        if (!string.Equals(result.RunState, AgentRunStates.Failed, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(response.FailureCategory))
        {
            return result;
        }

        response.FailureCategory = response.FailureType ?? FailureCategories.InternalError;
        response.FailureDiagnosticNext ??= response.Error;
        return result;
    }

    /// <summary>Whether a repair prompt made from this diagnostic would tell the model anything.</summary>
    private static bool RepairPromptWouldSayAnything(string diagnostic)
    {
        var text = diagnostic.Trim();
        return text.Length >= 12
            && text.Any(char.IsLetter)
            && !text.StartsWith("RunLifecycleCoordinator threw", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves the captured requests the run declared verdicts for. Requests stay open when the run
    /// cannot close them; the note tells the user what was resolved and what still waits.
    /// </summary>
    private string? ReconcileCapturedRequests(
        AgentRequest request,
        IReadOnlyList<CapturedRequestVerdict> verdicts,
        bool runCanCloseRequests)
    {
        var workspaceRoot = request.Context.WorkspaceRoot;
        if (_capturedRequests is null || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        var open = _capturedRequests.Open(workspaceRoot, request.SessionId);
        if (open.Count == 0)
        {
            return null;
        }

        var resolved = new List<string>();
        if (runCanCloseRequests)
        {
            foreach (var verdict in verdicts)
            {
                if (!Enum.TryParse<CapturedRequestState>(verdict.State, ignoreCase: true, out var state)
                    || state == CapturedRequestState.Open
                    || open.All(item => item.Id != verdict.Id))
                {
                    continue;
                }

                _capturedRequests.Resolve(workspaceRoot, verdict.Id, state, verdict.Note);
                resolved.Add(verdict.Id);
            }
        }

        var stillOpen = open.Where(item => !resolved.Contains(item.Id)).ToArray();
        if (resolved.Count == 0 && stillOpen.Length == 0)
        {
            return null;
        }

        var lines = new List<string>();
        if (resolved.Count > 0)
        {
            lines.Add($"Resolved {resolved.Count} captured request(s).");
        }

        lines.AddRange(stillOpen.Select(item => $"Still open: {item.Text}"));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Publishes the answer-only route's proposed change as its unified diff.</summary>
    private static void AttachAnswerOnlyChange(
        AgentResponse response,
        (string RelativePath, IReadOnlyList<Narration.ProposedChangeRegion> Regions)? change)
    {
        if (change is not { } proposed || proposed.Regions.Count == 0 || response.Diff is not null)
        {
            return;
        }

        var diff = new System.Text.StringBuilder();
        diff.Append("--- a/").Append(proposed.RelativePath).Append('\n');
        diff.Append("+++ b/").Append(proposed.RelativePath).Append('\n');
        foreach (var region in proposed.Regions)
        {
            var replacement = region.Replacement.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            diff.Append($"@@ -{region.StartLine},{region.EndLine - region.StartLine + 1} +{region.StartLine},{replacement.Length} @@\n");
            foreach (var line in replacement)
            {
                diff.Append('+').Append(line).Append('\n');
            }
        }

        response.Diff = diff.ToString();
    }

    /// <summary>
    /// A build or test block replans the run's plan with a repair step; the recovery summary says
    /// what happens next and the replan's steps come back for the response.
    /// </summary>
    private AgentFailureRecoverySummary ApplyPlanReplanForBlock(
        AgentRequest request,
        string taskId,
        string objective,
        AgentFailureType failureType,
        string failureNote,
        IReadOnlyList<string> changedFiles,
        out IReadOnlyList<PlanStep> replanSteps)
    {
        replanSteps = Array.Empty<PlanStep>();
        var reason = failureType switch
        {
            AgentFailureType.BuildFailed => Planning.PlanReplanningReason.BuildFailed,
            AgentFailureType.TestFailed => Planning.PlanReplanningReason.TestFailed,
            _ => (Planning.PlanReplanningReason?)null
        };
        if (reason is null)
        {
            return new AgentFailureRecoverySummary();
        }

        var plan = _planUpdateService.GetLatestForSession(request.SessionId ?? taskId)
            ?? _planUpdateService.CreatePlan(taskId, objective, Array.Empty<Planning.AgentPlanStep>(), request.SessionId);
        var decision = _planReplanningService.Replan(plan.Id, new Planning.PlanReplanningObservation(reason.Value, failureNote, changedFiles));
        replanSteps = decision.Plan.Steps
            .Where(step => step.Status != Planning.AgentPlanStepStatus.Completed)
            .Select(step => new PlanStep
            {
                Plan = step.Title,
                Description = step.Description,
                TargetPath = step.TargetFiles.FirstOrDefault(),
                Action = "modify"
            })
            .ToArray();
        return new AgentFailureRecoverySummary
        {
            Attempted = decision.Replanned,
            NextAction = decision.Message
        };
    }

    /// <summary>Distinct, normalized, non-blank paths, at most <paramref name="take"/> of them.</summary>
    private static string[] NormalizeDistinctReferenceables(IEnumerable<string?> paths, int take) =>
        NormalizeDistinctPaths(paths.OfType<string>(), take);
}
