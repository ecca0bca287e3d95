/*
 * Decides whether a code-change request can be served by the deterministic patch engine before the
 * language-model modify flow, and if so builds an approval preview instead of editing files.
 * Control passes through a chain of gates, then a PatchIntent built from the request, then the
 * change planner. From there it takes one of two routes: the batch executor for plans that are
 * large, span several files or need the model, or a single plan-and-preview through the patch
 * application engine. Each stage records a timeline event under the task id. A null result hands
 * the request back to the caller's other route, and every response built here reports
 * FileWritePerformed as false.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Safety;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Engine.Batching;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using System;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Returns a finished AgentResponse when this route handles the request, or null when the
    /// caller should go on to its regular modify path. It can also set intent.IsNewFileCreation as
    /// a side effect. Credit exhaustion and cancellation during batch execution escape as
    /// exceptions instead of becoming null.
    /// </summary>
    private async Task<AgentResponse?> TryPlanOrExecutePatchingWorkflowAsync(
        string taskId,
        AgentRequest request,
        AgentIntent intent,
        CanonicalScopeResolutionResult resolvedScope,
        bool requiresPlan,
        ExecutionModePolicyContext executionPolicy,
        AgentExecutionState executionContext,
        TargetFileIdentity? targetIdentity,
        TargetResolutionResult targetResolution,
        CancellationToken cancellationToken,
        Func<AgentStreamEvent, Task>? onStream)
    {
        // The planned route is forced either by the investigation's scope (root-cause sites,
        // discovered files and subject files) or by a resolved operation that asks for planned
        // delivery.
        var plannedPatchByScope = TakesThePlannedPatchFlow(intent.RootCauseSites, intent.DiscoveredFiles, intent.SubjectFiles)
            || TakesPlannedDelivery(request.ResolvedOperation);
        // Bails out in two cases. The first is when the pre-LLM bypass is switched off and neither
        // planning nor the scope calls for this route. The second is when
        // ShouldAttemptPlannedPatchFlow rejects the request, and that check applies even when
        // planning is required.
        if ((!_enablePatchEnginePreLlmBypass && !requiresPlan && !plannedPatchByScope)
            || !ShouldAttemptPlannedPatchFlow(request, intent))
        {
            return null;
        }

        // This is logged only when the scope alone pushed the request onto this route, so logs
        // show why a request that needed no plan was planned anyway.
        if (!requiresPlan && plannedPatchByScope)
        {
            _logger.LogInformation(
                "Resolved scope forced the planned patch flow. rootCauseSites={RootCauseSites} discovered={Discovered} subject={Subject}",
                CountDistinct(intent.RootCauseSites),
                CountDistinct(intent.DiscoveredFiles),
                CountDistinct(intent.SubjectFiles));
        }

        // An empty workspace root or target path makes the next check bail out, so a missing value
        // never reaches the planner as a null.
        var workspaceRoot = request.Context.WorkspaceRoot ?? string.Empty;
        // The target comes from the first non-null source: the request, then the intent, then the
        // IDE action's target. If none is set it becomes empty, which ends the workflow just
        // below.
        var targetPath = request.TargetPath ?? intent.TargetPath ?? request.Context.IdeAction?.TargetPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        // Unless planned delivery was requested, the bypass may only edit a file that the
        // investigation named as a root-cause site. Any other target is logged and passed to the
        // validated path.
        if (!TakesPlannedDelivery(request.ResolvedOperation)
            && !BypassMayTargetFile(intent.RootCauseSites, targetPath))
        {
            _logger.LogInformation(
                "Patch-engine bypass declined: {TargetPath} is not where the investigation concluded the cause is ({Sites}); falling through to the validated path. taskId={TaskId}",
                targetPath,
                string.Join(", ", intent.RootCauseSites),
                taskId);
            return null;
        }

        // A target that was resolved but does not exist on disk is treated as a new-file request
        // when the request allows it. This does not apply under planned delivery, which keeps
        // going with the missing file.
        if (targetIdentity is not null
            && !targetIdentity.Exists
            && !TakesPlannedDelivery(request.ResolvedOperation)
            && ShouldAllowMissingTargetFileForNewFileRequest(request, intent))
        {
            // The flag is set on the shared intent object, so the caller sees it after the null
            // return and can take its file-creation route.
            intent.IsNewFileCreation = true;
            return null;
        }

        // The preflight event is recorded only after every cheap early exit. Requests turned away
        // above therefore leave no patch-engine trace on the timeline.
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "patch_engine_preflight_started",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Running,
            Title = "Patch Engine Preflight Started",
            Message = "Trying deterministic patch engine before LLM modify flow.",
            FilePath = targetPath,
        });

        // The plain objective feeds the intent below. It also decides whether the batch executor
        // is used and whether the plan counts as coarse.
        var objective = ExtractPlainUserObjective(request, intent);
        // Language is set to "csharp" only for a .cs extension in any letter case, for example
        // "Foo.CS", and is null otherwise. RequireApproval is true in the ReviewedGeneration and
        // Chat modes. OriginalUserRequest falls back to the objective when the raw input is blank.
        var patchIntent = new PatchIntent
        {
            WorkspaceRoot = workspaceRoot,
            TargetPath = targetPath,
            Objective = objective,
            OriginalUserRequest = string.IsNullOrWhiteSpace(request.OriginalInput) ? objective : request.OriginalInput,
            TaskType = TaskType.Modify,
            Language = Path.GetExtension(targetPath).Equals(".cs", StringComparison.OrdinalIgnoreCase) ? "csharp" : null,
            ActiveFile = request.Context.IdeAction?.TargetPath,
            SelectedText = request.Context.IdeAction?.Selection?.Content,
            SelectionStartLine = request.Context.IdeAction?.Selection?.StartLine,
            SelectionEndLine = request.Context.IdeAction?.Selection?.EndLine,
            RelevantSections = intent.RelevantSections,
            EstablishedCause = intent.EstablishedCause,
            EstablishedTestPath = intent.EstablishedTestPath,
            LargeImplementation = IsLargeImplementationBuild(request.ResolvedOperation),
            ContinuesOtherWork = WorkOrigin.ContinuesOtherWork(request),
            RequiresPlanning = requiresPlan,
            RequireApproval = executionPolicy.Summary.Mode is ExecutionPolicyMode.ReviewedGeneration or ExecutionPolicyMode.Chat,
            ApplyCompletedFeatures = ShouldApplyCompletedFeatures(executionPolicy.Summary.Mode),
            SessionId = request.SessionId ?? string.Empty,
            ModelChangeOperation = request.PreClassifiedIntent?.ModelChangeOperation,
            TaskId = taskId,
        };

        // The change planner can answer in three ways: it asks for clarification, returns no plan,
        // or returns an operation list that decides the route below.
        var changePlanResult = await _changePlanner.BuildPlanAsync(
            patchIntent,
            cancellationToken);
        var changePlan = changePlanResult.Plan;
        // Clarification is checked before the null-plan case, so a clarification request ends the
        // workflow even when no plan came back.
        if (changePlanResult.RequiresClarification)
        {
            // This is a terminal error response carrying the planner's message, or a generic text
            // when none is given. Rollback is reported as unavailable because nothing has been
            // prepared yet.
            return new AgentResponse
            {
                Type = "error",
                Status = "ChangePlanRequiresClarification",
                FailureType = AgentFailureType.ChangePlanRequiresClarification.ToString(),
                Content = changePlanResult.ClarificationMessage ?? "Change plan requires clarification.",
                Message = changePlanResult.ClarificationMessage ?? "Change plan requires clarification.",
                UserVisibleMessage = changePlanResult.ClarificationMessage ?? "Change plan requires clarification.",
                ClarificationMessage = changePlanResult.ClarificationMessage ?? "Change plan requires clarification.",
                NeedsClarification = true,
                TargetPath = targetPath,
                Files = string.IsNullOrWhiteSpace(targetPath) ? Array.Empty<string>() : new[] { targetPath },
                TaskId = taskId,
                TimelineAvailable = true,
                RollbackAvailable = false,
            };
        }

        // A missing plan is not fatal. It is logged here, and execution continues to the engine's
        // own planning step with the intent built above, which has no ChangePlan.
        if (changePlan is null)
        {
            // The discovered-file count only chooses between a warning and an informational log.
            // Both branches continue the same way.
            var scopedFiles = CountDistinct(intent.DiscoveredFiles);
            if (scopedFiles > 1)
            {
                _logger.LogWarning(
                    "No change plan was produced for a change spanning {ScopedFiles} files; falling back to the single-edit modify route, which cannot express a multi-edit change. taskId={TaskId} target={TargetPath}",
                    scopedFiles,
                    taskId,
                    targetPath);
            }
            else
            {
                _logger.LogInformation(
                    "No change plan produced; single-edit modify route. taskId={TaskId} target={TargetPath}",
                    taskId,
                    targetPath);
            }
        }

        // With a plan in hand, the intent is rebuilt. It keeps the fields set above and adds the
        // plan's request text, constraints, operations, first operation, coverage requirement and
        // allowed strategies.
        if (changePlan is not null)
        {
            // The rebuilt intent replaces the first one, so the batch executor and the engine's
            // PlanAsync further down both see the plan data.
            patchIntent = new PatchIntent
            {
                WorkspaceRoot = patchIntent.WorkspaceRoot,
                TargetPath = patchIntent.TargetPath,
                Objective = patchIntent.Objective,
                OriginalUserRequest = changePlan.OriginalUserRequest,
                UserConstraints = changePlan.UserConstraints,
                TaskType = patchIntent.TaskType,
                Language = patchIntent.Language,
                ActiveFile = patchIntent.ActiveFile,
                SelectedText = patchIntent.SelectedText,
                SelectionStartLine = patchIntent.SelectionStartLine,
                SelectionEndLine = patchIntent.SelectionEndLine,
                TargetHashBefore = patchIntent.TargetHashBefore,
                RelevantSections = patchIntent.RelevantSections,
                EstablishedCause = patchIntent.EstablishedCause,
                EstablishedTestPath = patchIntent.EstablishedTestPath,
                LargeImplementation = patchIntent.LargeImplementation,
                ContinuesOtherWork = patchIntent.ContinuesOtherWork,
                StructuredOperations = patchIntent.StructuredOperations,
                LegacyEdits = patchIntent.LegacyEdits,
                RequireApproval = patchIntent.RequireApproval,
                RequiresPlanning = patchIntent.RequiresPlanning,
                ApplyCompletedFeatures = patchIntent.ApplyCompletedFeatures,
                SessionId = patchIntent.SessionId,
                ModelChangeOperation = patchIntent.ModelChangeOperation,
                TaskId = patchIntent.TaskId,
                ChangePlan = changePlan,
                OperationBatch = changePlan.Operations,
                CurrentOperation = changePlan.Operations.FirstOrDefault(),
                CoverageRequirement = changePlan.CoverageRequirement,
                AllowedStrategyList = changePlan.AllowedStrategies,
            };

            // These are descriptions of up to MaxOperationsPerBatch operations, used only in logs
            // and timeline data. Math.Max keeps at least one even when the option is zero or
            // negative.
            var currentOperationBatch = changePlan.Operations
                .Take(Math.Max(1, _patchBatchExecutionOptions.MaxOperationsPerBatch))
                .Select(operation => operation.Description)
                .ToArray();
            // This alone only counts when the plan has more than one operation; see the condition
            // below.
            var objectiveUsesBatchExecutor = ShouldUseBatchExecutorForObjective(request, objective);
            var requiresLlmOperation = changePlan.Operations.Any(operation => operation.RequiresLlm);
            // Operations are grouped by target path, ignoring case, so "src/A.cs" and "SRC/a.cs"
            // count as one file. More than one group means the plan touches several files.
            var mixesTargetFiles = changePlan.Operations
                .GroupBy(operation => operation.TargetPath, StringComparer.OrdinalIgnoreCase)
                .Count() > 1;
            // The && binds tighter than the ||. For example, with MaxOperationsPerBatch set to 3,
            // a four-operation single-file plan uses the batch executor because 4 > 3. A
            // two-operation single-file plan without model-owned steps does so only when the
            // objective asks for it. Any multi-file plan or model-owned operation always selects
            // it.
            var usesPatchBatchExecutor = objectiveUsesBatchExecutor && changePlan.Operations.Count > 1
                || changePlan.Operations.Count > _patchBatchExecutionOptions.MaxOperationsPerBatch
                || mixesTargetFiles
                || requiresLlmOperation;

            // This records the plan size and the chosen route before any execution, so the
            // timeline shows the decision even if execution throws.
            _timelineService.Record(new AgentTimelineEvent
            {
                TaskId = taskId,
                Stage = "patch_change_plan_ready",
                Type = AgentTimelineEventType.Observation,
                Status = AgentTimelineStatus.Running,
                Title = "Patch Change Plan Ready",
                Message = $"Planned {changePlan.Operations.Count} operation(s) before execution.",
                FilePath = targetPath,
                Data = new
                {
                    operationCount = changePlan.Operations.Count,
                    usesPatchBatchExecutor,
                    operations = currentOperationBatch,
                },
            });
            // The plan's own target path can differ from the request's target. Both are logged so
            // the two can be compared.
            var changePlanTargetPath = changePlan.TargetPath;
            _logger.LogInformation(
                "[PATCHROUTE] change plan ready. taskId={TaskId} targetPath={TargetPath} planTargetPath={PlanTargetPath} changePlanOperationCount={ChangePlanOperationCount} usesPatchBatchExecutor={UsesPatchBatchExecutor} current_operation_batch={CurrentOperationBatch}",
                taskId,
                targetPath,
                changePlanTargetPath,
                changePlan.Operations.Count,
                usesPatchBatchExecutor,
                string.Join(" | ", currentOperationBatch));
            // A single coarse file-level operation is handed back to model-based localized
            // editing. This check only runs when the batch executor was not chosen, so a coarse
            // but multi-file plan still goes to the batch route.
            if (!usesPatchBatchExecutor
                && IsSingleCoarseFileLevelModifyPlan(changePlan, objective, request))
            {
                _timelineService.Record(new AgentTimelineEvent
                {
                    TaskId = taskId,
                    Stage = "patch_engine_preflight_skipped",
                    Type = AgentTimelineEventType.Observation,
                    Status = AgentTimelineStatus.Running,
                    Title = "Patch Engine Preflight Skipped",
                    Message = "Change plan is too coarse for deterministic patch preview; falling back to LLM localized edit generation.",
                    FilePath = targetPath,
                    Data = new
                    {
                        reason = "single_coarse_file_level_modify_plan",
                        operationCount = changePlan.Operations.Count,
                        operations = currentOperationBatch,
                    },
                });
                _logger.LogInformation(
                    "[PATCHROUTE] skipping deterministic patch engine because plan is too coarse. taskId={TaskId} targetPath={TargetPath} planTargetPath={PlanTargetPath} objective={Objective}",
                    taskId,
                    targetPath,
                    changePlanTargetPath,
                    objective);
                return null;
            }

            // The batch route always ends inside this block. It either returns a full response or
            // returns null to fall back, and it never reaches the single-preview engine below.
            if (usesPatchBatchExecutor)
            {
                _timelineService.Record(new AgentTimelineEvent
                {
                    TaskId = taskId,
                    Stage = "patch_batch_execution_started",
                    Type = AgentTimelineEventType.Stage,
                    Status = AgentTimelineStatus.Running,
                    Title = "Patch Batch Execution Started",
                    Message = "Executing patch preview across multiple batches.",
                    FilePath = targetPath,
                    Data = new
                    {
                        targetPath,
                        operationCount = changePlan.Operations.Count,
                        batchCount = changePlan.Operations.Count,
                        currentOperationBatch,
                    },
                });
                // Declared outside the try so the result remains in scope after the handlers,
                // which both leave the method.
                PatchBatchExecutionResult batchPreview;
                try
                {
                    // The escalation wrapper runs every batch of the plan and returns per-batch
                    // results plus aggregate content, diff and coverage.
                    batchPreview = await ExecutePatchBatchesWithEscalationAsync(
                        patchIntent,
                        intent,
                        changePlan,
                        taskId,
                        cancellationToken,
                        onStream);
                }
                catch (ManagedCreditsExhaustedException)
                {
                    // Out of credits is the one failure that must reach the
                    // user as-is: the fallback below re-drives the same models
                    // against the same wall and turns an explainable stop into
                    // a generic one while burning the call to find it out.
                    throw;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation propagates; only a failure falls back to raw generation.
                    _timelineService.Record(new AgentTimelineEvent
                    {
                        TaskId = taskId,
                        Stage = "patch_batch_execution_start_failed",
                        Type = AgentTimelineEventType.Failure,
                        Status = AgentTimelineStatus.Blocked,
                        Title = "Patch Batch Execution Start Failed",
                        Message = "Patch batch executor was unavailable before execution start; falling back to raw modify generation.",
                        FilePath = targetPath,
                        Data = new
                        {
                            failureType = "patch_batch_executor_unavailable",
                            error = ex.Message,
                            operationCount = changePlan.Operations.Count,
                            operations = currentOperationBatch,
                        },
                    });
                    // The full exception is logged here, but only its message goes into the
                    // timeline data.
                    _logger.LogWarning(ex, "[PATCHROUTE] patch batch executor unavailable before execution start. Falling back to raw modify generation. taskId={TaskId} targetPath={TargetPath} planTargetPath={PlanTargetPath} operationCount={OperationCount}", taskId, targetPath, changePlanTargetPath, changePlan.Operations.Count);
                    // Null sends the request to raw modify generation, as the timeline entry above
                    // states.
                    return null;
                }
                // This detects a batch executor that has no model configured: every batch failed
                // with that specific message, matched ignoring case. The Count > 0 guard is needed
                // because All is true for an empty list, which would misread a run with no
                // batches.
                if (!batchPreview.Success
                    && batchPreview.BatchResults.Count > 0
                    && batchPreview.BatchResults.All(result =>
                        result.FailureMessage?.Contains("LLM batch execution is not configured", StringComparison.OrdinalIgnoreCase) == true))
                {
                    _timelineService.Record(new AgentTimelineEvent
                    {
                        TaskId = taskId,
                        Stage = "patch_batch_execution_unavailable",
                        Type = AgentTimelineEventType.Observation,
                        Status = AgentTimelineStatus.Running,
                        Title = "Patch Batch Execution Unavailable",
                        Message = "LLM-owned batch execution is unavailable; falling back to the normal modify executor path.",
                        FilePath = targetPath,
                        Data = new
                        {
                            reason = "llm_batch_execution_not_configured",
                            operationCount = changePlan.Operations.Count,
                            operations = currentOperationBatch,
                        },
                    });
                    _logger.LogInformation("[PATCHROUTE] LLM batch executor unavailable; falling back to raw modify generation. taskId={TaskId} targetPath={TargetPath} planTargetPath={PlanTargetPath} operationCount={OperationCount}", taskId, targetPath, changePlanTargetPath, changePlan.Operations.Count);
                    // Like the exception path, this falls back to the normal modify executor
                    // instead of reporting the configuration failure as a task error.
                    return null;
                }
                // Batches have already finished by this point. Each one gets a started event and a
                // result event, recorded after the fact in the order the executor returned them.
                foreach (var batch in batchPreview.BatchResults)
                {
                    _timelineService.Record(new AgentTimelineEvent
                    {
                        TaskId = taskId,
                        Stage = "patch_batch_started",
                        Type = AgentTimelineEventType.Stage,
                        Status = AgentTimelineStatus.Running,
                        Title = "Patch Batch Started",
                        Message = $"Batch {batch.BatchIndex} started.",
                        FilePath = batch.TargetPath,
                        Data = new
                        {
                            batchIndex = batch.BatchIndex,
                            operationCount = batch.BatchOperations.Count,
                            operations = batch.BatchOperations.Select(operation => operation.Description).ToArray(),
                            previewHash = batch.InputContentHash,
                        },
                    });
                    // A failed batch uses its own failure message when one is present. Otherwise
                    // it uses a message that names the batch index.
                    _timelineService.Record(new AgentTimelineEvent
                    {
                        TaskId = taskId,
                        Stage = batch.Success ? "patch_batch_succeeded" : "patch_batch_failed",
                        Type = batch.Success ? AgentTimelineEventType.Stage : AgentTimelineEventType.Failure,
                        Status = batch.Success ? AgentTimelineStatus.Succeeded : AgentTimelineStatus.Blocked,
                        Title = batch.Success ? "Patch Batch Succeeded" : "Patch Batch Failed",
                        Message = batch.Success
                            ? $"Batch {batch.BatchIndex} completed successfully."
                            : batch.FailureMessage ?? $"Batch {batch.BatchIndex} failed.",
                        FilePath = batch.TargetPath,
                        Data = new
                        {
                            batchIndex = batch.BatchIndex,
                            totalBatches = batchPreview.BatchResults.Count,
                            operationCount = batch.BatchOperations.Count,
                            operations = batch.BatchOperations.Select(operation => operation.Description).ToArray(),
                            previewHash = batch.InputContentHash,
                            resultHash = batch.OutputContentHash,
                            status = batch.Success ? "success" : "failed",
                            coverageStatus = batch.CoverageReport?.Status.ToString(),
                        },
                    });
                }

                // The overall event is Blocked when the run stopped for approval, because work is
                // waiting on the user. Otherwise it is Succeeded, even for a partial run.
                _timelineService.Record(new AgentTimelineEvent
                {
                    TaskId = taskId,
                    Stage = batchPreview.Partial ? "patch_batch_execution_partial" : "patch_batch_execution_completed",
                    Type = AgentTimelineEventType.Stage,
                    Status = batchPreview.ResponseStatus is "ApprovalRequired" or "PartialApprovalRequired"
                        ? AgentTimelineStatus.Blocked
                        : AgentTimelineStatus.Succeeded,
                    Title = batchPreview.Partial ? "Patch Batch Execution Partial" : "Patch Batch Execution Completed",
                    Message = batchPreview.UserVisibleMessage,
                    FilePath = targetPath,
                    Data = new
                    {
                        coverageStatus = batchPreview.FinalCoverageReport.Status.ToString(),
                        completedOperations = batchPreview.CompletedOperations.Count,
                        pendingOperations = batchPreview.PendingOperations.Count,
                    },
                });

                // Every batch patch shares this approval id. For example, task "t1" gives
                // "t1:approval:batch", with patch ids "t1:approval:batch:patch:0", ":1" and so on,
                // numbered by each file's position in FileResults.
                var approvalId = $"{taskId}:approval:batch";
                // The first failed batch, if any, supplies FailedBatchIndex in the batch summary.
                // It is null when every batch succeeded.
                var firstFailedBatch = batchPreview.BatchResults.FirstOrDefault(result => !result.Success);
                // The response type is "modify" only when the executor asks for full or partial
                // approval, and "error" for any other status. ChangedFiles lists the per-file
                // results, or just the target when there are none.
                var batchResponse = new AgentResponse
                {
                    Type = batchPreview.ResponseStatus is "ApprovalRequired" or "PartialApprovalRequired" ? "modify" : "error",
                    Status = batchPreview.ResponseStatus,
                    FailureType = batchPreview.FailureType?.ToString(),
                    Content = batchPreview.UserVisibleMessage,
                    Message = batchPreview.UserVisibleMessage,
                    UserVisibleMessage = batchPreview.UserVisibleMessage,
                    TaskId = taskId,
                    TargetPath = targetPath,
                    ChangedFiles = batchPreview.FileResults.Count > 0
                        ? batchPreview.FileResults.Select(file => file.TargetPath).ToArray()
                        : new[] { targetPath },
                    Diff = batchPreview.UnifiedDiff,
                    ApprovalId = approvalId,
                    PendingApprovalPatches = batchPreview.ResponseStatus is "ApprovalRequired" or "PartialApprovalRequired"
                        ? batchPreview.FileResults.Count > 0
                            ? batchPreview.FileResults.Select((file, index) => new PendingApprovalPatch
                            {
                                TaskId = taskId,
                                ApprovalId = approvalId,
                                PatchId = $"{approvalId}:patch:{index}",
                                WorkspaceRoot = request.Context.WorkspaceRoot ?? string.Empty,
                                TargetPath = file.TargetPath,
                                OriginalHash = file.OriginalHash,
                                ProposedHash = file.ProposedHash,
                                ProposedContent = file.ProposedContent,
                                Diff = file.UnifiedDiff,
                            }).ToArray()
                            : new[]
                            {
                                new PendingApprovalPatch
                                {
                                    // When the executor gave no per-file results, one patch is
                                    // built from the aggregate original hash, final proposed
                                    // content and diff against the request's target.
                                    TaskId = taskId,
                                    ApprovalId = approvalId,
                                    PatchId = $"{approvalId}:patch:0",
                                    WorkspaceRoot = request.Context.WorkspaceRoot ?? string.Empty,
                                    TargetPath = targetPath,
                                    OriginalHash = batchPreview.OriginalHash,
                                    ProposedHash = batchPreview.FinalProposedHash,
                                    ProposedContent = batchPreview.FinalProposedContent,
                                    Diff = batchPreview.UnifiedDiff,
                                },
                            }
                        : Array.Empty<PendingApprovalPatch>(),
                    ApplyMode = executionPolicy.Summary.Mode.ToString(),
                    FileWritePerformed = false,
                    RollbackAvailable = false,
                    TimelineAvailable = true,
                    TargetResolution = targetResolution,
                    TargetFileIdentity = targetIdentity,
                    PerFileResults = BuildPerFileResults(targetResolution, targetPath, "Planned", "Planned patch execution across resolved candidates."),
                    PlannedOperations = changePlan.Operations.Select(operation => new ChangePlanOperationSummary
                    {
                        Type = operation.Type.ToString(),
                        Description = operation.Description,
                        TargetPath = operation.TargetPath,
                    }).ToArray(),
                    CompletedOperations = batchPreview.CompletedOperations.Select(operation => operation.Description).ToArray(),
                    PendingOperations = batchPreview.PendingOperations.Select(operation => operation.Description).ToArray(),
                    Coverage = new PatchCoverageSummary
                    {
                        Status = batchPreview.FinalCoverageReport.Status.ToString(),
                        CompletedOperations = batchPreview.CompletedOperations.Select(operation => operation.Description).ToArray(),
                        PendingOperations = batchPreview.PendingOperations.Select(operation => operation.Description).ToArray(),
                        Warnings = batchPreview.FinalCoverageReport.CoverageWarnings,
                        Errors = batchPreview.FinalCoverageReport.CoverageErrors,
                        CoverageScore = batchPreview.FinalCoverageReport.CoverageScore,
                        ExpectedFiles = batchPreview.FinalCoverageReport.ExpectedFiles,
                        ActualChangedFiles = batchPreview.FinalCoverageReport.ActualChangedFiles,
                        ExpectedSymbols = batchPreview.FinalCoverageReport.ExpectedSymbols,
                        ActualTouchedSymbols = batchPreview.FinalCoverageReport.ActualTouchedSymbols,
                    },
                    PatchCoverageReport = new PatchCoverageReportSummary
                    {
                        IsComplete = batchPreview.FinalCoverageReport.IsComplete,
                        IsPartial = batchPreview.FinalCoverageReport.IsPartial,
                        IsUnsafe = batchPreview.FinalCoverageReport.IsUnsafe,
                        CoverageScore = batchPreview.FinalCoverageReport.CoverageScore,
                        Status = batchPreview.FinalCoverageReport.Status.ToString(),
                        OperationResults = batchPreview.FinalCoverageReport.OperationResults.Select(operation => new OperationCoverageResultSummary
                        {
                            OperationId = operation.OperationId,
                            OperationType = operation.OperationType.ToString(),
                            TargetPath = operation.TargetPath,
                            TargetSymbol = operation.TargetSymbol,
                            Satisfied = operation.Satisfied,
                            PartiallySatisfied = operation.PartiallySatisfied,
                            Evidence = operation.Evidence,
                            MissingReason = operation.MissingReason,
                            AddedEvidenceLines = operation.AddedEvidenceLines,
                            RemovedEvidenceLines = operation.RemovedEvidenceLines,
                        }).ToArray(),
                        ExpectedFiles = batchPreview.FinalCoverageReport.ExpectedFiles,
                        ActualChangedFiles = batchPreview.FinalCoverageReport.ActualChangedFiles,
                        ExpectedSymbols = batchPreview.FinalCoverageReport.ExpectedSymbols,
                        ActualTouchedSymbols = batchPreview.FinalCoverageReport.ActualTouchedSymbols,
                        Warnings = batchPreview.FinalCoverageReport.CoverageWarnings,
                        Errors = batchPreview.FinalCoverageReport.CoverageErrors,
                    },
                    DiffStats = new DiffStatsSummary
                    {
                        Added = batchPreview.DiffStats.Added,
                        Removed = batchPreview.DiffStats.Removed,
                        Hunks = batchPreview.DiffStats.Hunks,
                    },
                    BatchExecution = new PatchBatchExecutionSummary
                    {
                        TotalBatches = batchPreview.BatchResults.Count,
                        CompletedBatches = batchPreview.BatchResults.Count(result => result.Success),
                        FailedBatchIndex = firstFailedBatch?.BatchIndex,
                        Results = batchPreview.BatchResults.Select(result => new PatchBatchResultSummary
                        {
                            BatchIndex = result.BatchIndex,
                            Success = result.Success,
                            Status = result.Success ? "Succeeded" : "Failed",
                            Partial = result.Partial,
                            TargetPath = result.TargetPath,
                            CompletedOperations = result.CompletedOperations.Select(operation => operation.Description).ToArray(),
                            PendingOperations = result.PendingOperations.Select(operation => operation.Description).ToArray(),
                            FailureType = result.FailureType?.ToString(),
                            FailureMessage = result.FailureMessage,
                        }).ToArray(),
                    },
                    Validation = new ValidationSummary
                    {
                        PatchValidated = batchPreview.FinalCoverageReport.Status is PatchCoverageStatus.FullPatchPreview or PatchCoverageStatus.PartialPatchPreview
                            or PatchCoverageStatus.MultiTargetPatchPreview or PatchCoverageStatus.MultiTargetPartialPatchPreview,
                        BuildRan = false,
                        TestRan = false,
                        Success = batchPreview.ResponseStatus is "ApprovalRequired" or "PartialApprovalRequired",
                    },
                };
                // In the batch response, PatchValidated is true only for the four preview coverage
                // statuses. Success mirrors whether approval is pending, and build and tests are
                // reported as not run.
                return batchResponse;
            }
        }

        // This is reached either with no change plan, or with a plan the batch executor did not
        // take. In the second case the intent carries ChangePlan, which later enables coverage
        // validation.
        var patchPlanResult = await _patchApplicationEngine.PlanAsync(
            patchIntent,
            cancellationToken);
        var patchPlan = patchPlanResult.Plan;
        // Only two failure types end the task here: all strategies failing, or coverage failing.
        // Every other planning failure records a skip and falls back to the model.
        if (!patchPlanResult.Success || patchPlan is null)
        {
            // A complete plan that could not be previewed must not be handed to the
            // language model afterwards.
            if (patchPlanResult.FailureType is
                    AgentFailureType.AllPatchStrategiesFailed
                    or AgentFailureType.PatchCoverageFailed)
            {
                // The terminal response reports the engine's failure together with the resolved
                // target and the policy summary, instead of retrying through generation.
                return CreatePatchEngineTerminalResponse(
                    taskId,
                    targetPath,
                    patchPlanResult,
                    targetResolution,
                    targetIdentity,
                    executionPolicy.Summary);
            }

            // This is marked Running, not Failure, because the task goes on through the fallback
            // route after this skip.
            _timelineService.Record(new AgentTimelineEvent
            {
                TaskId = taskId,
                Stage = "patch_engine_preflight_skipped",
                Type = AgentTimelineEventType.Observation,
                Status = AgentTimelineStatus.Running,
                Title = "Patch Engine Preflight Skipped",
                Message = patchPlanResult.FailureMessage ?? "Patch engine could not produce a deterministic plan.",
                FilePath = targetPath,
                Data = new
                {
                    failureType = patchPlanResult.FailureType,
                    attempts = patchPlanResult.Attempts,
                },
            });
            // Null lets the caller's model modify flow take over from here.
            return null;
        }

        // Preview produces the proposed content, hashes and unified diff that the approval
        // response hands to the client.
        var patchPreview = await _patchApplicationEngine.PreviewAsync(
            patchPlan,
            cancellationToken);
        // A failed preview is also only an observation. The request falls back to the model flow
        // instead of ending.
        if (!patchPreview.Success)
        {
            _timelineService.Record(new AgentTimelineEvent
            {
                TaskId = taskId,
                Stage = "patch_engine_preview_failed",
                Type = AgentTimelineEventType.Observation,
                Status = AgentTimelineStatus.Running,
                Title = "Patch Engine Preview Failed",
                Message = patchPreview.FailureMessage ?? "Patch engine preview failed.",
                FilePath = targetPath,
                Data = new
                {
                    failureType = patchPreview.FailureType,
                    attempts = patchPlanResult.Attempts,
                },
            });
            return null;
        }

        // The event includes the engine's FileWritten flag, so the timeline shows whether the
        // preview step touched the file.
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "patch_engine_preview_succeeded",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Succeeded,
            Title = "Patch Engine Preview Succeeded",
            Message = $"Patch preview generated using {patchPreview.Strategy}.",
            FilePath = targetPath,
            Data = new
            {
                patchId = patchPreview.PatchId,
                strategy = patchPreview.Strategy,
                attempts = patchPlanResult.Attempts,
                fileWritten = patchPreview.FileWritten,
            },
        });

        // Only the ReviewedGeneration and Chat modes get an approval response. In any other mode,
        // a successful preview still ends in the null return at the bottom.
        if (executionPolicy.Summary.Mode is ExecutionPolicyMode.ReviewedGeneration or ExecutionPolicyMode.Chat)
        {
            // For example, task "t1" with patch "p9" gives the approval id "t1:approval:p9".
            var approvalId = $"{taskId}:approval:{patchPreview.PatchId}";
            // Coverage exists only when the intent carries a change plan. Without one, the
            // coverage, diff-stat and operation fields of the response stay null or empty.
            var coverage = patchIntent.ChangePlan is null
                ? null
                : _patchCoverageValidator.Validate(patchIntent.ChangePlan, patchPreview);
            // This is the default status, used when none of the coverage checks below applies.
            var responseStatus = "ApprovalRequired";
            // The partial-preview wording is chosen only for the two partial coverage statuses. A
            // null coverage result gets the plain prepared-changes wording.
            var completionMessage = coverage?.Status is PatchCoverageStatus.PartialPatchPreview
                or PatchCoverageStatus.MultiTargetPartialPatchPreview
                    ? "Patch preview is partially complete. Review completed and pending operations before approval."
                    : "I prepared changes but have not written them yet.";

            // These coverage results mean the patch changed too much, changed nothing useful or
            // failed coverage. They turn the response into a PatchCoverageFailed error with no
            // pending patch.
            var policyRequiresApproval = coverage?.Status is PatchCoverageStatus.OverApplied
                or PatchCoverageStatus.UnsafeUnrelatedChanges
                or PatchCoverageStatus.FormattingOnlyNoise
                or PatchCoverageStatus.NoOp
                or PatchCoverageStatus.PatchCoverageFailed;
            // A full-rewrite result is still an error, but unlike the statuses above it keeps the
            // pending patch, so the rewrite can be approved explicitly.
            var requiresFullRewriteApproval = coverage?.Status is PatchCoverageStatus.FullRewriteNotAllowed
                or PatchCoverageStatus.FullRewriteRequiresExplicitApproval;
            // A clarification result from coverage is reported the same way as the planner's
            // clarification, and no patch is offered.
            var requiresClarification = coverage?.Status is PatchCoverageStatus.RequiresClarification
                or PatchCoverageStatus.ChangePlanRequiresClarification;

            _timelineService.Record(new AgentTimelineEvent
            {
                TaskId = taskId,
                Stage = "approval_required",
                Type = AgentTimelineEventType.Stage,
                Status = AgentTimelineStatus.Blocked,
                Title = "Approval Required",
                Message = "I prepared changes but have not written them yet.",
                FilePath = targetPath,
                Narration = AgentNarrationFactory.CreateLlmSummary(
                    taskId,
                    "llm_summary",
                    patchPreview.UserVisibleMessage,
                    targetPath),
                Data = new
                {
                    approvalId,
                    patchId = patchPreview.PatchId,
                    strategy = patchPreview.Strategy.ToString(),
                },
            });

            // The counts below only feed the log line, and an absent diff counts as empty, so
            // every count is zero.
            var diffText = patchPreview.UnifiedDiff ?? string.Empty;
            var diffLength = diffText.Length;
            // Counts hunk headers: lines that start with "@@" and a whitespace character and
            // contain a later "@@".
            var hunkCount = System.Text.RegularExpressions.Regex.Matches(
                diffText,
                @"^@@\s.*@@",
                System.Text.RegularExpressions.RegexOptions.Multiline).Count;
            // Counts lines starting with "+", except "+++" followed by whitespace, such as the
            // file header "+++ b/x.cs". A line like "+foo" is counted.
            var addedLines = System.Text.RegularExpressions.Regex.Matches(
                diffText,
                @"^\+(?!\+\+\s)",
                System.Text.RegularExpressions.RegexOptions.Multiline).Count;
            // Counts lines starting with "-", except "---" followed by whitespace, such as the
            // file header "--- a/x.cs".
            var removedLines = System.Text.RegularExpressions.Regex.Matches(
                diffText,
                @"^-(?!--\s)",
                System.Text.RegularExpressions.RegexOptions.Multiline).Count;
            // The status and changed-file count are logged as fixed values; the response's own
            // status is worked out below.
            _logger.LogInformation(
                "[APPRDBG] patch-engine approval preview returned. taskId={TaskId} status={Status} applyMode={ApplyMode} changedFiles={ChangedFiles} targetPath={TargetPath} diffLength={DiffLength} hunkCount={HunkCount} added={Added} removed={Removed}",
                taskId,
                "ApprovalRequired",
                executionPolicy.Summary.Mode.ToString(),
                1,
                targetPath,
                diffLength,
                hunkCount,
                addedLines,
                removedLines);
            // Status precedence is full rewrite first, then clarification, then coverage failure,
            // then the default ApprovalRequired. FailureType follows the same order and is null
            // only when none of the three applies, which is also the only case with type "modify".
            return new AgentResponse
            {
                Type = policyRequiresApproval || requiresClarification || requiresFullRewriteApproval ? "error" : "modify",
                Status = requiresFullRewriteApproval
                    ? "FullRewriteRequiresExplicitApproval"
                    : requiresClarification
                        ? "ChangePlanRequiresClarification"
                        : policyRequiresApproval
                            ? "PatchCoverageFailed"
                            : responseStatus,
                FailureType = requiresFullRewriteApproval
                    ? AgentFailureType.FullRewriteRequiresExplicitApproval.ToString()
                    : requiresClarification
                        ? AgentFailureType.ChangePlanRequiresClarification.ToString()
                        : policyRequiresApproval
                            ? AgentFailureType.PatchCoverageFailed.ToString()
                            : null,
                Content = completionMessage,
                Message = completionMessage,
                UserVisibleMessage = completionMessage,
                TaskId = taskId,
                TargetPath = targetPath,
                ChangedFiles = new[] { targetPath },
                Diff = patchPreview.UnifiedDiff,
                ApprovalId = approvalId,
                PendingApprovalPatches = policyRequiresApproval || requiresClarification
                    ? Array.Empty<PendingApprovalPatch>()
                    : new[]
                    {
                        new PendingApprovalPatch
                        {
                            // Target, hashes and content come from the preview, not from the
                            // request's target path, so the approved patch matches exactly what
                            // was previewed.
                            TaskId = taskId,
                            ApprovalId = approvalId,
                            PatchId = patchPreview.PatchId,
                            WorkspaceRoot = request.Context.WorkspaceRoot ?? string.Empty,
                            TargetPath = patchPreview.TargetPath,
                            OriginalHash = patchPreview.OriginalHash,
                            ProposedHash = patchPreview.ProposedHash,
                            ProposedContent = patchPreview.ProposedContent,
                            Diff = patchPreview.UnifiedDiff,
                        },
                    },
                ApplyMode = executionPolicy.Summary.Mode.ToString(),
                FileWritePerformed = false,
                RollbackAvailable = false,
                TimelineAvailable = true,
                TargetResolution = targetResolution,
                TargetFileIdentity = targetIdentity,
                PerFileResults = BuildPerFileResults(targetResolution, targetPath, "Planned", "Prepared approval preview across resolved candidates."),
                PlannedOperations = patchIntent.ChangePlan?.Operations.Select(operation => new ChangePlanOperationSummary
                {
                    Type = operation.Type.ToString(),
                    Description = operation.Description,
                    TargetPath = operation.TargetPath,
                }).ToArray() ?? Array.Empty<ChangePlanOperationSummary>(),
                CompletedOperations = coverage?.CompletedOperations ?? Array.Empty<string>(),
                PendingOperations = coverage?.PendingOperations ?? Array.Empty<string>(),
                Coverage = coverage is null
                    ? null
                    : new PatchCoverageSummary
                    {
                        Status = coverage.Status.ToString(),
                        CompletedOperations = coverage.CompletedOperations,
                        PendingOperations = coverage.PendingOperations,
                        Warnings = coverage.CoverageWarnings,
                        Errors = coverage.CoverageErrors,
                        CoverageScore = coverage.CoverageScore,
                        ExpectedFiles = coverage.Report.ExpectedFiles,
                        ActualChangedFiles = coverage.Report.ActualChangedFiles,
                        ExpectedSymbols = coverage.Report.ExpectedSymbols,
                        ActualTouchedSymbols = coverage.Report.ActualTouchedSymbols,
                    },
                PatchCoverageReport = coverage is null
                    ? null
                    : new PatchCoverageReportSummary
                    {
                        IsComplete = coverage.Report.IsComplete,
                        IsPartial = coverage.Report.IsPartial,
                        IsUnsafe = coverage.Report.IsUnsafe,
                        CoverageScore = coverage.Report.CoverageScore,
                        Status = coverage.Report.Status.ToString(),
                        OperationResults = coverage.Report.OperationResults.Select(operation => new OperationCoverageResultSummary
                        {
                            OperationId = operation.OperationId,
                            OperationType = operation.OperationType.ToString(),
                            TargetPath = operation.TargetPath,
                            TargetSymbol = operation.TargetSymbol,
                            Satisfied = operation.Satisfied,
                            PartiallySatisfied = operation.PartiallySatisfied,
                            Evidence = operation.Evidence,
                            MissingReason = operation.MissingReason,
                            AddedEvidenceLines = operation.AddedEvidenceLines,
                            RemovedEvidenceLines = operation.RemovedEvidenceLines,
                        }).ToArray(),
                        ExpectedFiles = coverage.Report.ExpectedFiles,
                        ActualChangedFiles = coverage.Report.ActualChangedFiles,
                        ExpectedSymbols = coverage.Report.ExpectedSymbols,
                        ActualTouchedSymbols = coverage.Report.ActualTouchedSymbols,
                        Warnings = coverage.Report.CoverageWarnings,
                        Errors = coverage.Report.CoverageErrors,
                    },
                DiffStats = coverage is null
                    ? null
                    : new DiffStatsSummary
                    {
                        Added = coverage.AddedLines,
                        Removed = coverage.RemovedLines,
                        Hunks = coverage.HunkCount,
                    },
                Validation = new ValidationSummary
                {
                    PatchValidated = patchPreview.PatchValidated,
                    BuildRan = false,
                    TestRan = false,
                    Success = patchPreview.PatchValidated,
                },
            };
        }

        // This is reached after a successful preview outside the ReviewedGeneration and Chat
        // modes. The caller continues on its regular path.
        return null;
    }
}
