/*
 * Decides when an agent's working context should be compressed, and carries out that compression.
 * EvaluateAsync reads the token estimate, iteration count and phase or investigation state and
 * picks one trigger. It uses the context window as the token ceiling, or the request budget when
 * no window is set. CompressAsync distills the investigation into findings, archives the raw
 * observations and builds a checkpoint that references both results. The class keeps no mutable
 * state between calls.
 */
using System.Collections.Immutable;
using global::GarneTo.Api.Core.Agent.Checkpoints;
using global::GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Compression;

public sealed class ContextCompressionCoordinator : IContextCompressionCoordinator
{
    /// <summary>
    /// Iteration checkpoints are considered only on multiples of this value, such as iterations 4,
    /// 8 and 12.
    /// </summary>
    private const int IterationCheckpointInterval = 4;
    /// <summary>
    /// Fraction of the ceiling at which the context counts as under pressure. With a 100000-token
    /// ceiling the threshold is 97000, and an estimate of exactly 97000 already qualifies because
    /// the comparison is &gt;=.
    /// </summary>
    private const double BudgetThresholdRatio = 0.97;

    /// <summary>
    /// EvaluateAsync uses none of these services; only CompressAsync calls them.
    /// </summary>
    private readonly IInvestigationDistillationService _distillationService;
    private readonly ICompressionArchiveStore _archiveStore;
    private readonly ICompressionCheckpointBuilder _checkpointBuilder;
    private readonly ILogger<ContextCompressionCoordinator> _logger;

    public ContextCompressionCoordinator(
        IInvestigationDistillationService distillationService,
        ICompressionArchiveStore archiveStore,
        ICompressionCheckpointBuilder checkpointBuilder,
        ILogger<ContextCompressionCoordinator> logger)
    {
        _distillationService = distillationService;
        _archiveStore = archiveStore;
        _checkpointBuilder = checkpointBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Returns false whenever the ceiling is zero or negative, so a context with neither a window
    /// size nor a request budget never triggers pressure-based compression.
    /// </summary>
    private static bool IsUnderPressure(CompressionEvaluationContext context)
    {
        return Ceiling(context) > 0 && context.EstimatedTokenCount >= Ceiling(context) * BudgetThresholdRatio;
    }

    /// <summary>
    /// Prefers the context window and falls back to the request budget only when the window is zero
    /// or negative. For example, a window of 0 and a budget of 8000 give a ceiling of 8000 and a
    /// pressure threshold of 7760.
    /// </summary>
    private static int Ceiling(CompressionEvaluationContext context)
    {
        if (context.ContextWindowTokens <= 0)
            return context.RequestBudgetThreshold;
        return context.ContextWindowTokens;
    }

    /// <summary>
    /// Checks triggers in a fixed priority order and returns the first match as an already
    /// completed task, so nothing here awaits. The final budget check is the same test as
    /// IsUnderPressure, so the phase and iteration checks only decide which trigger is reported.
    /// With a ceiling of 100000 and 98000 estimated tokens, iteration 8 reports IterationCheckpoint
    /// and iteration 9 (without phase completion) reports BudgetThreshold.
    /// </summary>
    public Task<CompressionDecision> EvaluateAsync(CompressionEvaluationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Investigation-complete trigger: highest priority. When an investigation
        // loop completes with real coverage, the agent has learned things about the
        // codebase. That knowledge should be scrubbed down to its essence and kept —
        // otherwise it stays forgotten and the next turn re-explores everything from
        // scratch. This fires regardless of token pressure because it's about the
        // boundary being crossed, not about the context being full.
        if (context.Trigger == CompressionTrigger.InvestigationComplete)
        {
            return Task.FromResult(new CompressionDecision
            {
                ShouldCompress = true,
                Trigger = CompressionTrigger.InvestigationComplete,
                Reason = $"Investigation finished after {context.IterationCount} iterations with {context.EvidenceCount} evidence items; recording what it established for the next turn."
            });
        }

        // Phase boundary with pressure check
        if (context.IsPhaseCompletion && IsUnderPressure(context))
        {
            // A phase completion below the threshold also fails the later pressure-based checks,
            // so it ends in the no-compression result.
            return Task.FromResult(new CompressionDecision
            {
                ShouldCompress = true,
                Trigger = CompressionTrigger.PhaseCompletion,
                Reason = $"Phase completed after {context.IterationCount} iterations with {context.EvidenceCount} evidence items, " +
                         $"and context is under pressure ({context.EstimatedTokenCount} of {Ceiling(context)} tokens)."
            });
        }

        // Iteration checkpoint
        if (context.IterationCount > 0 && context.IterationCount % IterationCheckpointInterval == 0 && IsUnderPressure(context))
        {
            // Iteration 0 is excluded by the positive-count check, even though 0 % 4 is 0.
            return Task.FromResult(new CompressionDecision
            {
                ShouldCompress = true,
                Trigger = CompressionTrigger.IterationCheckpoint,
                Reason = $"Iteration checkpoint at iteration {context.IterationCount} with context {context.EstimatedTokenCount} of {Ceiling(context)} tokens."
            });
        }

        // Budget threshold
        if (Ceiling(context) > 0 && context.EstimatedTokenCount >= Ceiling(context) * BudgetThresholdRatio)
        {
            // The P0 format shows the ratio as a whole percentage (97 for 0.97), with the percent
            // sign placed by the current culture.
            return Task.FromResult(new CompressionDecision
            {
                ShouldCompress = true,
                Trigger = CompressionTrigger.BudgetThreshold,
                Reason = $"Estimated token count ({context.EstimatedTokenCount}) exceeds {BudgetThresholdRatio:P0} of the {Ceiling(context)}-token ceiling."
            });
        }

        // Reached only when the trigger is not InvestigationComplete and either the estimate is
        // below the threshold or the ceiling is not positive.
        return Task.FromResult(new CompressionDecision
        {
            ShouldCompress = false,
            Trigger = CompressionTrigger.None,
            Reason = "No compression trigger conditions met."
        });
    }

    /// <summary>
    /// Runs distillation, archiving and checkpoint building in that order, because the checkpoint
    /// needs both the distilled knowledge and the archive manifest. There is no catch block, so an
    /// exception from any of the three collaborators propagates and no result is returned. Success
    /// is set only on the path that finishes.
    /// </summary>
    public async Task<CompressionResult> CompressAsync(CompressionRequest request, CancellationToken cancellationToken = default)
    {
        // The token is checked here and passed to the archive save. The distillation and
        // checkpoint steps are synchronous and do not observe it.
        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation(
            "Starting durable compression. taskId={TaskId} trigger={Trigger} observations={ObsCount} evidence={EvCount} hypotheses={HypCount}",
            request.TaskId, request.Trigger, request.Observations.Count, request.Evidence.Count, request.Hypotheses.Count);

        // Step 1: Distill into essential findings
        var distilledKnowledge = _distillationService.Distill(new InvestigationDistillationInput
        {
            TaskId = request.TaskId,
            SessionId = request.SessionId,
            Evidence = request.Evidence,
            Hypotheses = request.Hypotheses,
            Observations = request.Observations,
            VisitedPaths = request.VisitedPaths,
            UnresolvedCoverageAreas = request.UnresolvedCoverageAreas,
            FrontierSummary = request.FrontierSummary,
            CompactExecutionSummary = request.CompactExecutionSummary
        });

        // This summary, rather than the WorkingSummary field of the distilled state, becomes the
        // result's Summary.
        var workingSummary = _distillationService.BuildWorkingSummary(distilledKnowledge);

        _logger.LogInformation(
            "Distillation complete. findings={FindingCount} rejected={RejectedCount} openQuestions={QuestionCount} recommendations={RecCount}",
            distilledKnowledge.ValidatedFindings.Count,
            distilledKnowledge.RejectedHypotheses.Count,
            distilledKnowledge.OpenQuestions.Count,
            distilledKnowledge.RecommendedNextActions.Count);

        // Step 2: Archive raw discovery data
        var archiveRequest = new CompressionArchiveWriteRequest
        {
            TaskId = request.TaskId,
            SessionId = request.SessionId,
            Observations = request.Observations,
            ToolOutputs = Array.Empty<string>(),
        };

        // Only observations are archived, and tool outputs are passed as an empty array. The
        // returned manifest supplies the archive id and the observation count reported in the
        // result.
        var archiveManifest = await _archiveStore.SaveAsync(archiveRequest, cancellationToken);

        _logger.LogInformation(
            "Archive complete. archiveId={ArchiveId} archivedObservations={ObsCount}",
            archiveManifest.ArchiveId, archiveManifest.ObservationCount);

        // Step 3: Build compression checkpoint referencing distilled knowledge and archive
        var buildRequest = new CompressionCheckpointBuildRequest
        {
            SessionId = request.SessionId,
            WorkspaceRoot = request.WorkspaceRoot,
            OriginalObjective = request.Objective,
            ContinuationObjective = request.Objective,
            TargetPath = request.VisitedPaths.FirstOrDefault(),
            TaskType = TaskType.Generate,
            ScopedFiles = request.VisitedPaths.ToArray(),
            VisitedPaths = request.VisitedPaths,
            UnresolvedCoverageAreas = request.UnresolvedCoverageAreas,
            FrontierSummary = request.FrontierSummary,
            CompactExecutionSummary = request.CompactExecutionSummary,
            DistilledKnowledge = distilledKnowledge,
            ArchiveManifest = archiveManifest,
            CompressionState = "distilled",
        };

        // The request above reuses the objective as both the original and the continuation
        // objective. It takes the first visited path as the target, which is null when no paths
        // were visited, and copies the visited paths into ScopedFiles. It also fixes the task type
        // to Generate and the state to "distilled".
        var checkpoint = _checkpointBuilder.Build(buildRequest);

        _logger.LogInformation(
            "Compression checkpoint built. checkpointId={CheckpointId} compressionState={CompressionState}",
            checkpoint.CheckpointId, checkpoint.CompressionState);

        // ArchivedObservationCount comes from the archive manifest and DistilledFindingCount from
        // the distilled findings, not from the request, so each reflects what that step reports.
        return new CompressionResult
        {
            Success = true,
            DistilledKnowledge = distilledKnowledge,
            ArchiveManifest = archiveManifest,
            CheckpointId = checkpoint.CheckpointId,
            ArchivedObservationCount = archiveManifest.ObservationCount,
            DistilledFindingCount = distilledKnowledge.ValidatedFindings.Count,
            Summary = workingSummary,
        };
    }
}
