/*
 * Resumes and continues multi-pass LLM investigations. It checks a resume request's file scope
 * against a saved checkpoint, and it builds the resume and continuation objective text for the
 * next pass. It also folds each pass's result into a running aggregate, decides whether the
 * investigation contract is met, and maps the aggregate to a checkpoint status. The
 * NextRecommendedAction that the merge writes is the same field that
 * BuildInvestigationContinuationObjective and the checkpoint's resume text read back. The
 * remaining helpers choose LLM execution profiles, collect source-file lists, and resolve a
 * TaskType from the classified intent.
 */
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent
{
    public sealed partial class AgentOrchestrator : IAgentOrchestrator
    {
        /// <summary>
        /// Collects every path the request names (target path, IDE action target, relevant
        /// sections, step targets) and every path the checkpoint recorded, both into
        /// case-insensitive sets. Resume is allowed when either set is empty. Otherwise every
        /// request path must already be in the checkpoint's scope. Example: a request for
        /// {src/A.cs} against a checkpoint of {src/a.cs, src/B.cs} passes because of
        /// OrdinalIgnoreCase, while adding src/C.cs to the request makes it fail.
        /// </summary>
        private static bool IsCompatibleWithInvestigationCheckpointScope(
            AgentRequest request,
            Checkpoints.InvestigationCheckpointRecord checkpoint)
        {
            var requestScope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddNormalizedPath(requestScope, request.TargetPath);
            AddNormalizedPath(requestScope, request.Context?.IdeAction?.TargetPath);
            foreach (var section in request.RelevantSections)
            {
                AddNormalizedPath(requestScope, section.Path);
            }

            foreach (var step in request.Steps)
            {
                AddNormalizedPath(requestScope, step.TargetPath);
            }

            if (requestScope.Count == 0)
            {
                // Keep backward-compatible behavior for pure prompt resume calls.
                return true;
            }

            var checkpointScope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddNormalizedPath(checkpointScope, checkpoint.TargetPath);
            foreach (var section in checkpoint.RelevantSections)
            {
                AddNormalizedPath(checkpointScope, section.Path);
            }

            // A checkpoint that recorded no paths places no limit on what a resume may touch.
            if (checkpointScope.Count == 0)
            {
                return true;
            }

            // Subset check only. The checkpoint may cover more paths than the request, but never
            // fewer.
            return requestScope.All(checkpointScope.Contains);
        }

        /// <summary>
        /// Builds the prompt for a user-driven resume. It appends the prior status, the pass
        /// budget, up to ten inspected files, the remaining gap and the user's follow-up to the
        /// original objective, and it tells the model not to replan.
        /// </summary>
        private static string BuildInvestigationResumeObjective(
            Checkpoints.InvestigationCheckpointRecord checkpoint,
            string followUpPrompt)
        {
            // A zero or negative budget yields a generic budget sentence rather than printing "0
            // passes".
            var remainingPasses = checkpoint.RemainingPasses <= 0
                ? "Resume with the remaining deterministic budget available for this request."
                : $"Remaining investigation passes: {checkpoint.RemainingPasses}.";
            var nextAction = checkpoint.Investigation.NextRecommendedAction
                ?? "Continue unresolved exploration only.";
            // Investigation.Files are taken as stored, while section paths go through
            // NormalizePath. Blanks are dropped before the case-insensitive Distinct and Take(10),
            // so the list holds up to ten distinct non-empty paths.
            var examinedFiles = checkpoint.Investigation.Files
                .Concat(checkpoint.Investigation.Sections.Select(section => NormalizePath(section.Path)))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(10)
                .ToArray();
            var examinedSummary = examinedFiles.Length == 0
                ? "No prior files were captured in the checkpoint."
                : "Files already inspected: " + string.Join(", ", examinedFiles) + ".";
            return $"{checkpoint.OriginalObjective}\n\nResume investigation from the saved checkpoint. Prior status: {checkpoint.Status}. {remainingPasses}\nCompleted coverage so far: {examinedSummary}\nRemaining gaps: {nextAction}\nUser follow-up: {followUpPrompt}\nContinue unresolved exploration only. Do not restart planning from scratch.";
        }

        /// <summary>
        /// The checks run in priority order. A satisfied contract is Completed even if interruption
        /// flags are set. Interruption, invalid JSON or a timeout come next, so a timed-out run
        /// that is also Blocked gets FailedRecoverable rather than FailedTerminal when it has no
        /// partial context. Any other unsatisfied state, such as Incomplete, falls through to
        /// PartialResumeAvailable even with no captured context.
        /// </summary>
        private static Checkpoints.InvestigationCheckpointStatus ResolveInvestigationCheckpointStatus(
            LlmInvestigationResult aggregate)
        {
            if (aggregate.ContractSatisfied)
            {
                return Checkpoints.InvestigationCheckpointStatus.Completed;
            }

            if (aggregate.ProviderInterrupted || aggregate.InvalidJsonError || aggregate.TimedOut)
            {
                return HasPartialInvestigationContext(aggregate)
                    ? Checkpoints.InvestigationCheckpointStatus.PartialResumeAvailable
                    : Checkpoints.InvestigationCheckpointStatus.FailedRecoverable;
            }

            if (aggregate.LifecycleStatus == InvestigationLifecycleStatus.Blocked)
            {
                return HasPartialInvestigationContext(aggregate)
                    ? Checkpoints.InvestigationCheckpointStatus.PartialResumeAvailable
                    : Checkpoints.InvestigationCheckpointStatus.FailedTerminal;
            }

            return Checkpoints.InvestigationCheckpointStatus.PartialResumeAvailable;
        }

        /// <summary>
        /// Any one of these five signals is enough. Whitespace-only FinalContent does not count.
        /// </summary>
        private static bool HasPartialInvestigationContext(LlmInvestigationResult investigation)
        {
            return !string.IsNullOrWhiteSpace(investigation.FinalContent)
                || investigation.ValidatedEvidence.Count > 0
                || investigation.UnverifiedEvidence.Count > 0
                || investigation.Sections.Count > 0
                || investigation.Files.Count > 0;
        }

        /// <summary>
        /// Folds one pass into the running aggregate. Optional text and object fields take the
        /// latest value when it is present and keep the aggregate's value otherwise. Lists are
        /// concatenated and mostly de-duplicated, counters are summed, and failure flags are ORed
        /// so they stay set once any pass raises them. The status fields are then recomputed from
        /// the merged coverage and latest's own claims.
        /// </summary>
        internal static LlmInvestigationResult MergeInvestigationResults(
            LlmInvestigationResult aggregate,
            LlmInvestigationResult latest,
            InvestigationContract contract,
            int pass)
        {
            // ToList makes a new list, so MergeHypotheses works on a copy rather than on the
            // aggregate's own collection.
            var mergedHypotheses = aggregate.Hypotheses.ToList();
            LlmInvestigationLoop.MergeHypotheses(mergedHypotheses, latest.Hypotheses);
            // The with expression starts from latest, so any property not listed here keeps
            // latest's value. SubInvestigations de-duplicate by Id, keeping the aggregate's entry
            // because it comes first. RuntimeObservations are concatenated without de-duplication.
            // ProposedChange is replaced whole whenever latest has any entries. The Evidence lists
            // use Distinct with the element type's default equality.
            var mergedResult = latest with
            {
                ReasoningState = latest.ReasoningState ?? aggregate.ReasoningState,
                CandidatePlan = string.IsNullOrWhiteSpace(latest.CandidatePlan) ? aggregate.CandidatePlan : latest.CandidatePlan,
                CauseStanding = latest.CauseStanding != InvestigationCauseStanding.None ? latest.CauseStanding : aggregate.CauseStanding,
                RuntimeObservations = aggregate.RuntimeObservations.Concat(latest.RuntimeObservations).ToArray(),
                SubInvestigations = aggregate.SubInvestigations.Concat(latest.SubInvestigations).DistinctBy(item => item.Id).ToArray(),
                Reproduction = latest.Reproduction ?? aggregate.Reproduction,
                ProposedChange = latest.ProposedChange.Count > 0 ? latest.ProposedChange : aggregate.ProposedChange,
                Ran = aggregate.Ran || latest.Ran,
                MaxToolCallsReached = aggregate.MaxToolCallsReached || latest.MaxToolCallsReached,
                Sections = MergeSections(aggregate.Sections, latest.Sections),
                Files = aggregate.Files.Concat(latest.Files)
                    .Where(file => !string.IsNullOrWhiteSpace(file))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                FinalKind = string.IsNullOrWhiteSpace(latest.FinalKind) ? aggregate.FinalKind : latest.FinalKind,
                FinalContent = string.IsNullOrWhiteSpace(latest.FinalContent) ? aggregate.FinalContent : latest.FinalContent,
                ClarificationMessage = string.IsNullOrWhiteSpace(latest.ClarificationMessage) ? aggregate.ClarificationMessage : latest.ClarificationMessage,
                Evidence = aggregate.Evidence.Concat(latest.Evidence).Distinct().ToArray(),
                ValidatedEvidence = aggregate.ValidatedEvidence.Concat(latest.ValidatedEvidence).Distinct().ToArray(),
                UnverifiedEvidence = aggregate.UnverifiedEvidence.Concat(latest.UnverifiedEvidence).Distinct().ToArray(),
                Hypotheses = mergedHypotheses.ToArray(),
                LifecycleStatus = latest.LifecycleStatus,
                ContextSufficiency = latest.ContextSufficiency,
                RequiresMoreEvidence = latest.RequiresMoreEvidence,
                NextRecommendedAction = latest.NextRecommendedAction,
                Mode = latest.Mode,
                InvestigationIntent = contract.Intent,
                InvestigationContract = contract,
                PassCount = pass,
                FileReadCount = aggregate.FileReadCount + latest.FileReadCount,
                TerminalExecutionCount = aggregate.TerminalExecutionCount + latest.TerminalExecutionCount,
                TimedOut = aggregate.TimedOut || latest.TimedOut,
                ProviderInterrupted = aggregate.ProviderInterrupted || latest.ProviderInterrupted,
                ProviderFailureMessage = string.IsNullOrWhiteSpace(latest.ProviderFailureMessage)
                    ? aggregate.ProviderFailureMessage
                    : latest.ProviderFailureMessage,
                InvalidJsonError = aggregate.InvalidJsonError || latest.InvalidJsonError,
                RetryCount = aggregate.RetryCount + latest.RetryCount
            };
            // Coverage is measured on the merged result, so files and sections from earlier passes
            // count toward the contract.
            var mergedCoverage = InvestigationCoverageTracker.Build(mergedResult);
            // A proposal counts as satisfying the contract only on latest's own claims: Completed,
            // Sufficient, no more evidence wanted, and a FinalKind of "patch_proposal" or "plan",
            // compared case-insensitively.
            var proposalContractSatisfied = latest.LifecycleStatus == InvestigationLifecycleStatus.Completed
                && latest.ContextSufficiency == InvestigationContextSufficiency.Sufficient
                && !latest.RequiresMoreEvidence
                && (string.Equals(latest.FinalKind, "patch_proposal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(latest.FinalKind, "plan", StringComparison.OrdinalIgnoreCase));
            var causeDecidedByClaim = latest.LifecycleStatus == InvestigationLifecycleStatus.Completed
                && latest.CauseStanding == InvestigationCauseStanding.Confirmed;
            // Any one of three routes satisfies the contract: merged coverage meeting the
            // contract, a finished proposal, or a confirmed-cause claim.
            var contractSatisfied = mergedCoverage.MeetsContract(contract)
                || proposalContractSatisfied
                || (causeDecidedByClaim
                    && (latest.LifecycleStatus != InvestigationLifecycleStatus.Blocked
                        && latest.LifecycleStatus != InvestigationLifecycleStatus.ClarificationRequired));
            // This is computed from latest alone and independently of contractSatisfied. All three
            // of latest's own signals must agree.
            var contextHandoffBlocked = latest.LifecycleStatus == InvestigationLifecycleStatus.Incomplete
                && latest.ContextSufficiency == InvestigationContextSufficiency.Insufficient
                && latest.RequiresMoreEvidence;
            // When the contract is unsatisfied, the lifecycle collapses to Blocked,
            // ClarificationRequired or Incomplete. Example: latest reports Completed and
            // Sufficient with FinalKind "answer", CauseStanding None, and coverage missing an
            // area; the result becomes Incomplete with RequiresMoreEvidence true, and the next
            // action comes from BuildCoverageContinuationMessage.
            return mergedResult with
            {
                ContractSatisfied = contractSatisfied,
                ContextHandoffBlocked = contextHandoffBlocked,
                LifecycleStatus = contractSatisfied
                    ? InvestigationLifecycleStatus.Completed
                    : latest.LifecycleStatus == InvestigationLifecycleStatus.Blocked
                        ? InvestigationLifecycleStatus.Blocked
                        : latest.LifecycleStatus == InvestigationLifecycleStatus.ClarificationRequired
                            ? InvestigationLifecycleStatus.ClarificationRequired
                            : InvestigationLifecycleStatus.Incomplete,
                ContextSufficiency = contractSatisfied
                    ? InvestigationContextSufficiency.Sufficient
                    : latest.ContextSufficiency,
                RequiresMoreEvidence = !contractSatisfied
                    && latest.LifecycleStatus != InvestigationLifecycleStatus.Blocked
                    && latest.LifecycleStatus != InvestigationLifecycleStatus.ClarificationRequired,
                NextRecommendedAction = contractSatisfied
                    ? latest.NextRecommendedAction ?? "Proceed with the verified investigation handoff."
                    : BuildCoverageContinuationMessage(contract, mergedCoverage, pass, latest)
            };
        }

        /// <summary>
        /// The de-duplication key is normalized path, start line, end line, purpose and content
        /// hash, compared case-insensitively. First occurrences win, so left keeps priority. The
        /// same range with a different hash is kept twice.
        /// </summary>
        private static IReadOnlyList<Contracts.Models.CodeContextSection> MergeSections(
            IReadOnlyList<Contracts.Models.CodeContextSection> left,
            IReadOnlyList<Contracts.Models.CodeContextSection> right)
        {
            return left
                .Concat(right)
                .GroupBy(section => $"{NormalizePath(section.Path)}|{section.StartLine}|{section.EndLine}|{section.Purpose}|{section.ContentHash}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
        }

        /// <summary>
        /// Builds the objective for the next automatic pass. It adds the next action, up to 30
        /// already-examined paths, and up to 15 files cited as unverified evidence, so the model
        /// extends rather than repeats earlier work.
        /// </summary>
        private static string BuildInvestigationContinuationObjective(
            string baseObjective,
            LlmInvestigationResult aggregate,
            int nextPass)
        {
            // When the aggregate has no recommended action, this defaults to widening coverage. A
            // supplied action is trimmed.
            var nextAction = string.IsNullOrWhiteSpace(aggregate.NextRecommendedAction)
                ? "Expand coverage into additional relevant files and layers you have NOT yet examined."
                : aggregate.NextRecommendedAction!.Trim();

            // Give the continuation pass the accumulated context (files + evidence) so it
            // builds on prior findings instead of re-discovering from zero.
            var examined = aggregate.Files
                .Concat(aggregate.Sections.Select(section => section.Path ?? string.Empty))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(30)
                .ToArray();
            // The count in the text is the length after the Take(30) cap, not the total number
            // examined. Section paths here are used as stored, without NormalizePath.
            var examinedBlock = examined.Length == 0
                ? string.Empty
                : $"\n\nAlready examined ({examined.Length} file(s)): {string.Join(", ", examined)}. Do NOT re-read these or repeat earlier searches — continue into files/areas you have not yet seen, and let your narration reflect the NEW ground you are covering.";

            // Carry unverified files forward so the next pass verifies cited sources before relying on them.
            var unverifiedFiles = aggregate.UnverifiedEvidence
                .Select(evidence => evidence.File)
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(15)
                .ToArray();
            // The unverified block is omitted entirely when no cited file names remain after blank
            // removal and the cap of 15.
            var unverifiedBlock = unverifiedFiles.Length == 0
                ? string.Empty
                : "\n\nUNVERIFIED — you reported these as sources but never opened them (or they do not exist): " + string.Join(", ", unverifiedFiles) + ". OPEN each one and confirm the behaviour in the actual code, or DROP it from your findings. Do NOT report a source you have not read.";

            // The pass number is printed as given. The examined and unverified blocks carry their
            // own leading blank lines, or are empty.
            return $"{baseObjective}\n\nInvestigation continuation pass {nextPass} — build on what you have already found, do not restart from the objective. Next: {nextAction}{examinedBlock}{unverifiedBlock}";
        }

        /// <summary>
        /// Missing areas are the contract's required areas minus the covered areas, compared
        /// case-insensitively. Example: pass 2 with 5 files and 3 areas, required {api, data} and
        /// covered {API}, gives "Investigation pass 2 gathered 5 file(s) across 3 area(s). Missing
        /// required areas: data." followed by latest's action or the default.
        /// </summary>
        private static string BuildCoverageContinuationMessage(
            InvestigationContract contract,
            InvestigationCoverageSnapshot coverage,
            int pass,
            LlmInvestigationResult latest)
        {
            var missingAreas = contract.RequiredEvidenceAreas
                .Except(coverage.CoveredAreas, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var fallback = $"Investigation pass {pass} gathered {coverage.FilesVisited} file(s) across {coverage.CoverageAreaCount} area(s).";
            if (missingAreas.Length > 0)
            {
                return $"{fallback} Missing required areas: {string.Join(", ", missingAreas)}. {latest.NextRecommendedAction ?? "Continue investigation before planning or execution."}";
            }

            // The summary with evidence categories is used only when latest supplies no
            // NextRecommendedAction; otherwise latest's text is returned unchanged.
            var areaSuffix = "";
            if (latest.ValidatedEvidence.Count > 0)
            {
                var categories = latest.ValidatedEvidence
                    .Select(e => e.Category)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (categories.Length > 0)
                {
                    areaSuffix = " Architecture areas with evidence: " + string.Join(", ", categories) + ".";
                }
            }

            return latest.NextRecommendedAction
                ?? $"{fallback}{areaSuffix} Continue investigation until the assigned coverage contract is satisfied.";
        }

        /// <summary>
        /// Copies the listed properties into a new StructuredPrompt, replacing only
        /// ExecutionProfile. Any StructuredPrompt property not named here takes its default, so new
        /// properties must be added to this list to survive.
        /// </summary>
        private static GarneTo.Api.Core.Agent.Models.StructuredPrompt ApplyExecutionProfile(
            GarneTo.Api.Core.Agent.Models.StructuredPrompt prompt,
            LlmExecutionProfile executionProfile)
        {
            return new StructuredPrompt
            {
                TemplateId = prompt.TemplateId,
                PromptType = prompt.PromptType,
                TaskType = prompt.TaskType,
                MaxCompletionTokens = prompt.MaxCompletionTokens,
                Messages = prompt.Messages,
                ExecutionProfile = executionProfile,
                ContextBudgetSummary = prompt.ContextBudgetSummary,
                IsRetry = prompt.IsRetry
            };
        }

        /// <summary>
        /// Plan and Review get the reasoning profile and Modify gets the structured one. Generate
        /// uses streaming narration only when streaming was requested. Every other task type,
        /// including non-streaming Generate, gets the fast profile.
        /// </summary>
        private static LlmExecutionProfile ResolveExecutionProfile(TaskType taskType, bool streamingRequested)
        {
            return taskType switch
            {
                TaskType.Plan => LlmExecutionProfile.Reasoning,
                TaskType.Review => LlmExecutionProfile.Reasoning,
                TaskType.Modify => LlmExecutionProfile.Structured,
                TaskType.Generate when streamingRequested => LlmExecutionProfile.StreamingNarration,
                _ => LlmExecutionProfile.Fast
            };
        }

        /// <summary>
        /// None and Targeted depths use the fast profile. Every other depth gets the reasoning
        /// profile.
        /// </summary>
        private static LlmExecutionProfile ResolveInvestigationExecutionProfile(InvestigationContract contract)
        {
            return contract.Depth switch
            {
                InvestigationDepth.None => LlmExecutionProfile.Fast,
                InvestigationDepth.Targeted => LlmExecutionProfile.Fast,
                _ => LlmExecutionProfile.Reasoning
            };
        }

        /// <summary>
        /// Combines the investigation's files with the files of validated evidence and the section
        /// paths, capped at 50 distinct entries. Unverified evidence is left out of answer sources.
        /// </summary>
        private static string[] BuildAnswerSourceFiles(LlmInvestigationResult investigation)
        {
            return investigation.Files
                .Concat(investigation.ValidatedEvidence.Select(item => NormalizePath(item.File)))
                .Concat(investigation.Sections.Select(section => NormalizePath(section.Path ?? string.Empty)))
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToArray();
        }

        /// <summary>
        /// Starts with the clarification candidates, then validated and then unverified evidence
        /// files, with no cap. Unlike BuildAnswerSourceFiles, it includes unverified sources.
        /// </summary>
        private static string[] BuildInvestigationEvidenceFiles(
            AgentIntent intent,
            AgentScopeDecision scopeDecision,
            LlmInvestigationResult investigation)
        {
            return BuildClarificationCandidateFiles(intent, scopeDecision)
                .Concat(investigation.ValidatedEvidence.Select(item => NormalizePath(item.File)))
                .Concat(investigation.UnverifiedEvidence.Select(item => NormalizePath(item.File)))
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A fallback is attempted only outside execution mode and below the confidence threshold.
        /// There must also be some scope, either client-supplied or a parsed target path, section
        /// path or IDE action. The classified kind must be GenerateStandaloneArtifact, Explain or
        /// RepoAnalysis.
        /// </summary>
        private static bool ShouldAttemptIntentFallback(
            GarneTo.Api.Contracts.AgentRequest request,
            AgentIntent parsedIntent,
            CanonicalIntentSummary classifiedIntent,
            bool isExecutionMode)
        {
            if (isExecutionMode || classifiedIntent.Confidence >= IntentFallbackConfidenceThreshold)
            {
                return false;
            }

            if (!HasExplicitClientScope(request)
                && string.IsNullOrWhiteSpace(parsedIntent.TargetPath)
                && !parsedIntent.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path))
                && parsedIntent.IdeAction is null)
            {
                return false;
            }

            return string.Equals(classifiedIntent.Kind, "GenerateStandaloneArtifact", StringComparison.OrdinalIgnoreCase)
                || string.Equals(classifiedIntent.Kind, "Explain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(classifiedIntent.Kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rules are tried in order and the first match wins. Explicit execution-mode types come
        /// first, then explicit planning-stage types, then Plan with client scope, then the
        /// classified kind, and finally the injected resolver.
        /// </summary>
        private TaskType ResolveTaskTypeFromCanonicalIntent(
            GarneTo.Api.Contracts.AgentRequest request,
            AgentIntent parsedIntent,
            CanonicalIntentSummary classifiedIntent,
            bool isExecutionMode)
        {
            // In execution mode with an explicit non-Generate type, analysis-style kinds are
            // downgraded to Generate. Modify, Repair, Review and Optimize are kept, and any other
            // type, such as Plan, falls through to the later rules.
            if (isExecutionMode
                && request.TaskType is not null
                && request.TaskType != TaskType.Generate)
            {
                if (string.Equals(classifiedIntent.Kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(classifiedIntent.Kind, "Explain", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(classifiedIntent.Kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase))
                {
                    return TaskType.Generate;
                }

                if (request.TaskType is TaskType.Modify
                    or TaskType.Repair
                    or TaskType.Review
                    or TaskType.Optimize)
                {
                    return request.TaskType.Value;
                }
            }

            // The pattern after "is" groups all four task types with or, so this branch needs a
            // non-null type, the Planning stage, and one of those four types.
            if (request.TaskType is not null
                && request.Context.Stage == RequestStage.Planning
                && request.TaskType is TaskType.Modify
                    or TaskType.Repair
                    or TaskType.Review
                    or TaskType.Optimize)
            {
                if (string.Equals(classifiedIntent.Kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(classifiedIntent.Kind, "Explain", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(classifiedIntent.Kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase))
                {
                    return TaskType.Generate;
                }

                return request.TaskType.Value;
            }

            // An explicit Plan in the Planning stage with client scope stays Plan unless the kind
            // is analysis-style.
            if (request.TaskType == TaskType.Plan
                && request.Context.Stage == RequestStage.Planning
                && HasExplicitClientScope(request)
                && !string.Equals(classifiedIntent.Kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(classifiedIntent.Kind, "Explain", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(classifiedIntent.Kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase))
            {
                return TaskType.Plan;
            }

            if (string.Equals(classifiedIntent.Kind, "RepoPlan", StringComparison.OrdinalIgnoreCase))
            {
                return TaskType.Plan;
            }

            // Kinds that are not repository-scoped never reach the resolver and become Generate.
            if (!IsRepositoryScopedIntentKind(classifiedIntent.Kind))
            {
                return TaskType.Generate;
            }

            // The request is copied for the resolver. Outside execution mode TaskType is cleared,
            // so the resolver infers a type from the input instead of echoing the client's.
            // Request properties not listed here are left at their defaults in the copy.
            var taskTypeInputRequest = new GarneTo.Api.Contracts.AgentRequest
            {
                Input = request.Input,
                OriginalInput = request.OriginalInput,
                SessionId = request.SessionId,
                Stream = request.Stream,
                UseLocal = request.UseLocal,
                TaskType = isExecutionMode ? request.TaskType : null,
                TargetPath = request.TargetPath,
                Context = request.Context,
                RelevantSections = request.RelevantSections,
                Steps = request.Steps,
                Diagnostics = request.Diagnostics,
                Autonomy = request.Autonomy,
                SafetyApproval = request.SafetyApproval,
                ExecutionMode = request.ExecutionMode
            };
            var taskType = _taskTypeResolver.Resolve(taskTypeInputRequest, parsedIntent);
            // InlineEdit and RepoModify kinds imply edits, so a Generate result from the resolver
            // is upgraded to Modify. Any other result is returned as is.
            if (string.Equals(classifiedIntent.Kind, "InlineEdit", StringComparison.OrdinalIgnoreCase)
                && taskType == TaskType.Generate)
            {
                return TaskType.Modify;
            }

            if (string.Equals(classifiedIntent.Kind, "RepoModify", StringComparison.OrdinalIgnoreCase)
                && taskType == TaskType.Generate)
            {
                return TaskType.Modify;
            }

            return taskType;
        }
    }
}
