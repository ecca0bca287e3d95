using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Safety;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Runs the investigation as a loop of model passes, merging each pass into one accumulated
    /// result. It returns early on a refuted regression, a stop request or a pause, and may stretch
    /// the pass budget when a generated test opens a new lead.
    /// </summary>
    private async Task<LlmInvestigationResult> InvestigateAsync(
        AgentRequest request,
        string taskId,
        AgentIntent intent,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken,
        InvestigationContract investigationContract,
        LlmInvestigationResult? continuedFrom,
        string? continuationEvidence,
        TaskType taskType,
        string intentKind,
        ExternalCapabilityNeed externalCapability,
        AgentScopeDecision scopeDecision,
        WorkspaceMetadata? investigationWorkspaceMetadata)
    {
        var objectiveIdentity = ExtractPlainUserObjective(request, intent);
        var executionProfile = ResolveInvestigationExecutionProfile(investigationContract);
        var accumulated = LlmInvestigationResult.Empty with
        {
            InvestigationIntent = investigationContract.Intent,
            InvestigationContract = investigationContract,
            Mode = investigationContract.ToMode(),
        };
        // At least one pass always runs, even when the contract gives zero or a negative count.
        var maxPasses = Math.Max(1, investigationContract.MaxPasses);
        // The plan is only built when an index service exists and gives a snapshot. Otherwise
        // checkpoints are saved with a null plan.
        var repositoryPlanSnapshot = _repositoryIndexService?.GetSnapshot() is { } repositoryIndexSnapshot
            ? BuildRepositoryPlanForInvestigation(repositoryIndexSnapshot)
            : null;
        var pendingUserNotes = new List<string>();
        var pendingSteerDirectives = new List<string>();
        var carriedEvidence = new List<string>();
        var generationAttempted = false;
        RedGateResult? generatedFailingTest = null;
        RedGateResult? unprovenTest = null;
        var investigationNotices = new List<InvestigationNotice>();

        for (var pass = 1; pass <= maxPasses; pass++)
        {
            // The first pass uses the plain objective. Later passes get a continuation objective
            // built from what has been gathered so far.
            var passObjective = pass == 1
                ? objectiveIdentity
                : BuildInvestigationContinuationObjective(objectiveIdentity, accumulated, pass);
            passObjective = AppendSteeringContext(passObjective, pendingUserNotes, pendingSteerDirectives);
            // Under the read-only policy the model is told to return its proposed change rather than make it.
            if (RunWritePolicy.ChangesForbidden)
            {
                passObjective += Environment.NewLine + Environment.NewLine +
                    "THE USER WANTS THE CHANGE SHOWN, NOT MADE: their files stay exactly as they are. When your final answer proposes a code\r\n" +
                    "change, also return \"proposed_change\": [{\"file\": \"path/in/workspace\", \"start_line\": N, \"end_line\": M,\r\n" +
                    "\"replacement\": \"the complete new text for lines N..M\"}] - one entry per region, with the line numbers of the file as\r\n" +
                    "you read it, the replacement covering exactly those lines and keeping the file's indentation. The user is shown each\r\n" +
                    "region's current lines taken from the file, with your replacement beside them, to apply by hand.";
            }
            if (carriedEvidence.Count > 0)
            {
                passObjective += Environment.NewLine + Environment.NewLine +
                                 string.Join(Environment.NewLine, carriedEvidence);
            }

            var openRequests = DescribeOpenRequests(request);
            if (!string.IsNullOrWhiteSpace(openRequests))
            {
                passObjective += Environment.NewLine + Environment.NewLine + openRequests;
            }
            var midPassStopRequested = false;
            string? stopAcknowledgement = null;

            var passResult = await _llmInvestigationLoop.InvestigateAsync(
                new LlmInvestigationRequest
                {
                    TaskId = taskId,
                    OwnerTaskId = request.OwnerTaskId,
                    SessionId = request.SessionId,
                    WorkspaceRoot = request.Context.WorkspaceRoot ?? string.Empty,
                    Objective = passObjective,
                    Conversation = request.ConversationSoFar,
                    ProjectMemory = request.ProjectMemory,
                    ObjectiveIdentity = objectiveIdentity,
                    ContinuedFrom = pass == 1 ? continuedFrom : null,
                    ContinuationEvidence = pass == 1 ? continuationEvidence : null,
                    TaskType = taskType,
                    IntentKind = intentKind,
                    ExternalCapability = externalCapability,
                    InvestigationIntent = investigationContract.Intent,
                    InvestigationContract = investigationContract,
                    ExecutionProfile = executionProfile,
                    UseLocal = intent.UseLocal,
                    DeliverablePath = request.TargetPath,
                    ScopedFiles = scopeDecision.Files,
                    ExistingSections = accumulated.Sections.Count > 0 ? accumulated.Sections : intent.RelevantSections,
                    Images = request.Images,
                    UseOwnKey = request.ProviderSelection?.UseOwnKey ?? false,
                    ProviderId = request.ProviderSelection?.ProviderId ?? string.Empty,
                    ExperienceMode = request.ExperienceMode,
                    WorkspaceMetadata = investigationWorkspaceMetadata,
                    Mode = investigationContract.ToMode(),
                },
                onStream,
                async () =>
                {
                    // The user's pending steering reaches the pass between its steps; a stop asked for
                    // mid-pass takes the paused path after the pass returns, with its acknowledgement.
                    var steer = await DrainSteeringAsync(request, taskId, passObjective, intent, onStream, cancellationToken);
                    midPassStopRequested |= steer.StopRequested;
                    stopAcknowledgement ??= steer.StopAcknowledgement;
                    return steer;
                },
                cancellationToken);

            // The regression prover enriches the pass result before it is merged, so its findings
            // become part of the accumulated result.
            if (_regressionProof is not null && request.PreClassifiedIntent?.ModelRegression == true)
            {
                passResult = await _regressionProof.EnrichAsync(request, passResult, onStream, cancellationToken);
            }

            accumulated = MergeInvestigationResults(accumulated, passResult, investigationContract, pass);
            // Any verdict other than "holds" ends the investigation after this pass, whatever pass
            // number it is, with no checkpoint saved.
            if (request.RegressionEvidence is not null && request.RegressionEvidence.Verdict != "holds")
            {
                return accumulated with
                {
                    // The prover set out to prove a change caused the behaviour, and showed that it did not. The
                    // reasoning that led to that finding is not something to build - carrying it forward would hand it
                    // to the executor as if it were a diagnosis of the code.
                    FinalKind = "clarification_request",
                    ClarificationMessage = passResult.ClarificationMessage,
                    FinalContent = passResult.FinalContent,
                };
            }
            if (passResult.CapturedRequestVerdicts.Count > 0)
            {
                // Verdicts from a pass are kept only when the pass gives some. A later pass with
                // none leaves the earlier ones in place.
                _declaredRequestVerdicts = passResult.CapturedRequestVerdicts;
            }

            if (midPassStopRequested)
            {
                // Notes and directives gathered by the earlier between-pass drains are folded into
                // the objective that gets saved, so a resumed run sees them.
                var finalObjective = AppendSteeringContext(passObjective, pendingUserNotes, pendingSteerDirectives);
                PersistInvestigationCheckpoint(
                    request,
                    intent,
                    taskType,
                    scopeDecision,
                    objectiveIdentity,
                    finalObjective,
                    accumulated,
                    maxPasses - pass,
                    repositoryPlanSnapshot);
                SaveRunResumeState(request, "investigation", finalObjective, pendingUserNotes);
                _logger.LogInformation(
                    "Investigation paused mid-pass because the user asked to stop. taskId={TaskId}",
                    taskId);
                return accumulated with
                {
                    PauseRequested = true,
                    PauseAcknowledgement = stopAcknowledgement,
                    PendingUserNotes = pendingUserNotes.ToArray(),
                };
            }

            // A checkpoint is saved after every pass before the drain, so a stop arriving during
            // the drain can resume from this pass's merged result.
            PersistInvestigationCheckpoint(
                request,
                intent,
                taskType,
                scopeDecision,
                objectiveIdentity,
                passObjective,
                accumulated,
                maxPasses - pass,
                repositoryPlanSnapshot);

            var drainResult = await _interjectionCoordinator.DrainAsync(
                taskId,
                passObjective,
                intent.UseLocal,
                request.ProviderSelection,
                onStream,
                cancellationToken);
            RecordCapturedRequests(request, drainResult);
            // Notes and directives add up across passes. AppendSteeringContext at the start of the
            // next pass puts them into that pass's objective.
            pendingUserNotes.AddRange(drainResult.Notes);
            pendingSteerDirectives.AddRange(drainResult.SteerDirectives);

            if (drainResult.StopRequested)
            {
                var finalObjective = AppendSteeringContext(passObjective, pendingUserNotes, pendingSteerDirectives);
                PersistInvestigationCheckpoint(
                    request,
                    intent,
                    taskType,
                    scopeDecision,
                    objectiveIdentity,
                    finalObjective,
                    accumulated,
                    maxPasses - pass,
                    repositoryPlanSnapshot);
                SaveRunResumeState(request, "investigation", finalObjective, pendingUserNotes);
                return accumulated with
                {
                    PauseRequested = true,
                    PauseAcknowledgement = drainResult.StopAcknowledgement,
                    PendingUserNotes = pendingUserNotes.ToArray(),
                };
            }

            var lifecycleCompleted = passResult.LifecycleStatus == InvestigationLifecycleStatus.Completed;
            var contextSufficient = passResult.ContextSufficiency == InvestigationContextSufficiency.Sufficient;
            // A pass counts as finished only when its lifecycle completed and its context was
            // judged sufficient. The method decides from that, the pass number and the budget.
            var shouldRunAnotherPass = ShouldRunAnotherInvestigationPass(
                passResult,
                accumulated,
                lifecycleCompleted && contextSufficient,
                pass,
                maxPasses);
            _logger.LogInformation(
                "Investigation pass outcome. taskId={TaskId} pass={Pass} maxPasses={MaxPasses} ran={Ran} lifecycle={Lifecycle} sufficiency={Sufficiency} contractSatisfied={ContractSatisfied} filesRead={FilesRead} evidence={Evidence} anotherPass={AnotherPass}",
                taskId,
                pass,
                maxPasses,
                passResult.Ran,
                passResult.LifecycleStatus,
                passResult.ContextSufficiency,
                accumulated.ContractSatisfied,
                passResult.Sections.Count,
                passResult.Evidence.Count,
                shouldRunAnotherPass);

            if (!shouldRunAnotherPass)
            {
                // A failing test is a finding only when it was watched going red BEFORE anything changed and then turned
                // green against the candidate. A test the investigation wrote because the code was easier to reason about
                // failing always fails - it is then a one-sided argument, not a proof of the cause.
                if (!generationAttempted && ShouldPutTheCauseToATest(accumulated, request.TaskType == TaskType.Fix ? TaskType.Fix : taskType))
                {
                    generationAttempted = true;
                    var requested = RequestedFailingTest(request);
                    // A test the user asked for comes first, then one carried over from the
                    // continued run. A new one is generated only when neither exists.
                    requested ??= CarriedFailingTest(continuedFrom, request.Context?.WorkspaceRoot);
                    var generation = requested ?? await _hypothesisReproduction
                        .ReproduceAsync(request, accumulated, onStream, cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "Unconfirmed cause put to a test. taskId={TaskId} pass={Pass} outcome={Outcome}",
                        taskId,
                        pass,
                        generation?.Outcome.ToString() ?? "<none>");
                    // The attempt does not vanish when it fails - what the model offered and what the runner said about it
                    // each become a notice the user is shown.
                    investigationNotices.AddRange(HypothesisReproduction.NoticesFrom(generation));
                    // A test that failed for another reason does not confirm the cause, but it is
                    // kept so TestToCarry can still pass it on when nothing better exists.
                    if (generation is { Outcome: RedGateOutcome.FailedForAnotherReason })
                    {
                        unprovenTest = generation;
                    }
                    if (generation?.Outcome == RedGateOutcome.FailedAsExpected)
                    {
                        generatedFailingTest = generation;
                        if (!HypothesisReproduction.RunsElsewhere(generation, passResult))
                        {
                            accumulated = accumulated with
                            {
                                ReproducingTest = generation,
                                ReproductionConfirmsLead = true,
                            };
                        }
                        else
                        {
                            // The test is a new lead of its own, and has to be followed to its source rather than taken as the reading.
                            if (pass >= maxPasses)
                            {
                                // A test that fails for the expected reason but runs somewhere
                                // other than the lead named is followed up rather than accepted.
                                // The budget is extended by one so the continue below still gets a
                                // pass, even when this was meant to be the last.
                                maxPasses = pass + 1;
                            }

                            carriedEvidence.Add(HypothesisReproduction.DescribeAsEvidence(generation, passResult));
                            // This skips the break, so the loop goes on to another pass with the
                            // new evidence. Because generationAttempted is already true, no second
                            // test is generated on a later pass.
                            continue;
                        }
                    }
                    else if (generation is { Outcome: RedGateOutcome.PassedUnexpectedly })
                    {
                        // The test passed, so there is a path of execution behind the reported symptom, and the lead named
                        // was not it. But the reported action reaches the code MORE than one way - the same evaluation runs
                        // adjudication, a manual check and a run - and a test that took the wrong one says nothing about the
                        // code at all: "the symptom does not happen there" is then false, and going on to settle the lead
                        // produces a wrong answer declared with full confidence. Whether the test drove the reported action is
                        // therefore asked for, and reported either way.
                        var performed = await _hypothesisReproduction
                            .PerformedTheReportedActionAsync(request, passResult, generation, cancellationToken)
                            .ConfigureAwait(false);
                        _logger.LogInformation(
                            "A test of the cause passed before any change. taskId={TaskId} performedTheReportedAction={Performed} standing={Standing}",
                            taskId,
                            performed?.ToString() ?? "<unknown>",
                            accumulated.CauseStanding);

                        // The STANDING is what licenses settling on a passing test at all - not how the model phrased a
                        // settled question. A hypothesis that was TESTED has not been settled, whatever the model wrote down.
                        var settledOnEvidence = accumulated.CauseStanding == InvestigationCauseStanding.Confirmed;
                        // Settling on a passing test is allowed only when the test is known to
                        // have performed the reported action and the cause already stands
                        // Confirmed. In every other case another pass is granted and the passing
                        // test is handed to the model as evidence.
                        if (performed != false || !settledOnEvidence)
                        {
                            if (pass >= maxPasses)
                            {
                                maxPasses = pass + 1;
                            }

                            var tried = generation.Test;
                            var testContent = tried is null
                                ? " "
                                : $" The test ({tried.RelativePath}), so you can see what it did:\n{tried.Content}\n";
                            carriedEvidence.Add(performed == false
                                ? "A test of the reported scenario, written where your leading lead points, PASSED before any change - but it did not perform the action the user reported, so it neither confirms nor refutes that lead. " +
                                  generation.Explanation + testContent +
                                  "Settle the lead from the code the reported action actually runs through."
                                : "A test of the reported scenario, written where your leading lead points, PASSED before any change - so the reported symptom does not happen there, and that lead is refuted. " +
                                  generation.Explanation + testContent +
                                  "Find where the reported behaviour actually comes from.");
                            continue;
                        }

                        // Nulling the local only drops it from what follows here. The notices
                        // built from it were already added above.
                        generation = null;
                    }
                    else
                    {
                        // No test was written, or the runner could not take one - the code is not modified to find out.
                        // "Couldn't be written" must not read like "the code avoids the condition": it says the cause stands
                        // UNCONFIRMED, and the user is shown it stood UNTESTED.
                        generation = null;
                    }
                }
                else if (generatedFailingTest is not null
                         && accumulated.CauseStanding == InvestigationCauseStanding.Unconfirmed
                         && HypothesisReproduction.ExercisesTheLead(generatedFailingTest, passResult))
                {
                    // A failing test from an earlier pass still confirms the lead when this pass
                    // leaves the cause Unconfirmed and the test exercises the lead the pass
                    // settled on.
                    accumulated = accumulated with { ReproductionConfirmsLead = true };
                }

                break;
            }
        }

        // Notices are added to the accumulated ones and de-duplicated by concern. When there are
        // no new notices, the existing array is returned as it is.
        return accumulated with
        {
            PendingUserNotes = pendingUserNotes.ToArray(),
            ReproducingTest = HypothesisReproduction.TestToCarry(accumulated.ReproducingTest, generatedFailingTest, unprovenTest),
            Noticed = investigationNotices.Count == 0
                ? accumulated.Noticed
                : accumulated.Noticed
                    .Concat(investigationNotices)
                    .DistinctBy(notice => notice.Concern)
                    .ToArray(),
        };
    }
}
