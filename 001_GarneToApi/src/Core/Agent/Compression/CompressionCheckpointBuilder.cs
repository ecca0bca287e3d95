/*
 * Turns a compaction request into a persisted investigation checkpoint. Most fields are copied
 * straight from the request. The embedded investigation result is filled with fixed values that
 * describe one completed compaction with no evidence, hypotheses or sections. Each call mints a
 * fresh checkpoint id and keeps no state between calls.
 */
using System.Linq;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Builds the v3 checkpoint a compacted run persists. An investigation checkpoint that preserves
/// evidence state is always recorded as completed, never as a failure.
/// </summary>
public sealed class CompressionCheckpointBuilder : ICompressionCheckpointBuilder
{
    /// <summary>
    /// The compact execution summary is stored twice: as the investigation's final content and as
    /// the checkpoint's own summary. The archive id is taken from the manifest only when a manifest
    /// is present.
    /// </summary>
    public InvestigationCheckpointRecord Build(CompressionCheckpointBuildRequest request)
    {
        // A null distilled knowledge or a null manifest gives zero here instead of throwing. For
        // example, knowledge holding 4 validated findings and no manifest records
        // DistilledFindingCount 4, ArchivedObservationCount 0 and ArchiveId null.
        var validatedFindingsCount = request.DistilledKnowledge?.ValidatedFindings.Count ?? 0;
        var archivedObservationCount = request.ArchiveManifest?.ObservationCount ?? 0;

        // The "N" format gives 32 hex digits without hyphens. FileReadCount,
        // TerminalExecutionCount and RetryCount are fixed at zero and CompactionCount at 1,
        // whatever happened in the run. Files gets a new array built from VisitedPaths, while
        // VisitedPaths itself is stored as given.
        return new InvestigationCheckpointRecord
        {
            SchemaVersion = 3,
            CheckpointId = Guid.NewGuid().ToString("N"),
            SessionId = request.SessionId,
            WorkspaceRoot = request.WorkspaceRoot,
            OriginalObjective = request.OriginalObjective,
            ContinuationObjective = request.ContinuationObjective,
            TargetPath = request.TargetPath,
            TaskType = request.TaskType,
            // A compacted run that still ships a response is COMPLETED, never INCOMPLETE.
            Status = InvestigationCheckpointStatus.Completed,
            RemainingPasses = 0,
            TerminationReason = null,
            ScopedFiles = request.ScopedFiles,
            RelevantSections = Array.Empty<GarneTo.Api.Contracts.Models.CodeContextSection>(),
            Investigation = new LlmInvestigationResult
            {
                Ran = true,
                Sections = Array.Empty<GarneTo.Api.Contracts.Models.CodeContextSection>(),
                Files = request.VisitedPaths.ToArray(),
                FinalKind = "compression_checkpoint",
                FinalContent = request.CompactExecutionSummary,
                Evidence = Array.Empty<InvestigationEvidence>(),
                Hypotheses = Array.Empty<InvestigationHypothesis>(),
                FileReadCount = 0,
                TerminalExecutionCount = 0,
                RetryCount = 0,
                CompletionState = CompletionState.Complete,
                WasCompacted = true,
                CompactionCount = 1,
            },
            ParentCheckpointId = null,
            BranchId = "main",
            ObjectiveId = null,
            VisitedPaths = request.VisitedPaths,
            UnresolvedCoverageAreas = request.UnresolvedCoverageAreas,
            FrontierSummary = request.FrontierSummary,
            CompactExecutionSummary = request.CompactExecutionSummary,
            DistilledKnowledge = request.DistilledKnowledge,
            ArchiveId = request.ArchiveManifest?.ArchiveId,
            CompressionState = request.CompressionState,
            ArchivedObservationCount = archivedObservationCount,
            DistilledFindingCount = validatedFindingsCount,
        };
    }
}
