/*
 * Saves a snapshot of an investigation run as a checkpoint record, and waits on a background
 * command so the model can be told how it ended. The save step turns the loop's collected state
 * into one record and hands it to the checkpoint store. That record includes sections, evidence,
 * hypotheses, counters, area coverage and session action-awareness data. The wait step finds a
 * background process started earlier for the same task and waits for a ready pattern, an exit or a
 * timeout. It then turns the outcome into a tool observation with a short instruction and the tail
 * of the captured output.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Services;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Shell;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Each call builds a new record with a fresh id, no parent checkpoint and branch "main", so
    /// repeated saves add records rather than update one.
    /// </summary>
    async Task SaveCheckpointAsync(
        LlmInvestigationRequest request,
        string workspaceRoot,
        List<CodeContextSection> sections,
        List<string> observations,
        string finalKind,
        HashSet<string> files,
        string? finalContent,
        List<InvestigationEvidence> evidence,
        List<InvestigationHypothesis> hypotheses,
        int fileReadCount,
        int terminalExecutionCount,
        int retryCount,
        CompletionState state,
        bool wasCompacted,
        int compactionCount,
        int callIndex,
        TimeSpan elapsed,
        HashSet<string> visitedPaths,
        InvestigationAreaCoverageSnapshot? areaCoverage,
        InvestigationPlanState? areaPlan,
        RepositoryInvestigationSnapshot? repositorySnapshot,
        CancellationToken cancellationToken)
    {
        // Without a session id or workspace root there is nothing to key the checkpoint on, so the
        // method returns without saving or logging.
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
            return;

        // Any exception while loading session data, building the record or saving is logged as a
        // warning and swallowed, including cancellation, so the caller never sees a checkpoint
        // failure.
        try
        {
            // The session record is optional: with no session engine it stays null, and the
            // action-awareness and verification fields are then built from null.
            var sessionRecord = _sessionContextEngine is not null
                ? await _sessionContextEngine.GetContextBySessionIdAsync(request.SessionId, cancellationToken)
                : null;

            // "N" formats the GUID as 32 hex digits with no hyphens.
            var checkpointId = Guid.NewGuid().ToString("N");
            // RetryRecovered counts as Completed like Complete, and only Failed maps to
            // FailedRecoverable; timed-out, compacted and any other state leave the run resumable.
            var status = state switch
            {
                CompletionState.Complete => InvestigationCheckpointStatus.Completed,
                CompletionState.PartialTimedOut => InvestigationCheckpointStatus.PartialResumeAvailable,
                CompletionState.PartialCompacted => InvestigationCheckpointStatus.PartialResumeAvailable,
                CompletionState.RetryRecovered => InvestigationCheckpointStatus.Completed,
                CompletionState.Failed => InvestigationCheckpointStatus.FailedRecoverable,
                _ => InvestigationCheckpointStatus.PartialResumeAvailable
            };

            // TargetPath is the first scoped file or null, and sections is copied twice, into
            // RelevantSections and into the nested result. Unresolved areas are those Unstarted or
            // Partial, while covered areas are listed separately. With state PartialTimedOut,
            // callIndex 7 and 12.34s elapsed, the termination reason reads "Investigation timed
            // out after 7 iterations (12.3s)." and the execution summary reads "PartialTimedOut:
            // <files> files, <evidence> evidence items, 7 iterations.".
            var checkpoint = new InvestigationCheckpointRecord
            {
                SchemaVersion = 5,
                CheckpointId = checkpointId,
                SessionId = request.SessionId,
                WorkspaceRoot = workspaceRoot,
                OriginalObjective = request.Objective,
                ContinuationObjective = request.Objective,
                TargetPath = request.ScopedFiles.FirstOrDefault(),
                TaskType = request.TaskType,
                Status = status,
                RemainingPasses = 0,
                TerminationReason = state switch
                {
                    CompletionState.PartialTimedOut => $"Investigation timed out after {callIndex} iterations ({elapsed.TotalSeconds:F1}s).",
                    CompletionState.PartialCompacted => $"Investigation compacted at iteration {callIndex}.",
                    CompletionState.Failed => $"Investigation failed after {callIndex} iterations.",
                    _ => null
                },
                ScopedFiles = request.ScopedFiles,
                RelevantSections = sections.ToArray(),
                Investigation = new LlmInvestigationResult
                {
                    ReasoningState = InvestigationPromptPayload.ReadState(observations),
                    Ran = InvestigationPromptPayload.HasActivity(observations) || !string.IsNullOrWhiteSpace(finalKind),
                    Sections = sections.ToArray(),
                    Files = files.ToArray(),
                    FinalKind = string.IsNullOrWhiteSpace(finalKind) ? null : finalKind,
                    FinalContent = string.IsNullOrWhiteSpace(finalContent) ? null : finalContent,
                    Evidence = evidence.ToArray(),
                    Hypotheses = hypotheses.ToArray(),
                    FileReadCount = fileReadCount,
                    TerminalExecutionCount = terminalExecutionCount,
                    RetryCount = retryCount,
                    CompletionState = state,
                    WasCompacted = wasCompacted,
                    CompactionCount = compactionCount
                },
                ParentCheckpointId = null,
                BranchId = "main",
                ObjectiveId = null,
                VisitedPaths = visitedPaths.ToArray(),
                UnresolvedCoverageAreas = areaCoverage is not null
                    ? areaCoverage.Areas.Where(a => a.Status is InvestigationAreaCoverageStatus.Unstarted or InvestigationAreaCoverageStatus.Partial).Select(a => a.AreaKey).ToArray()
                    : Array.Empty<string>(),
                FrontierSummary = areaCoverage is not null && areaPlan is not null
                    ? _areaCoverageTracker.BuildFrontierSummary(areaCoverage, areaPlan)
                    : state == CompletionState.Complete ? "Contract satisfied." : "Continue unresolved exploration.",
                CompactExecutionSummary = $"{state}: {files.Count} files, {evidence.Count} evidence items, {callIndex} iterations.",
                DistilledKnowledge = null,
                ArchiveId = null,
                CompressionState = "none",
                ArchivedObservationCount = 0,
                DistilledFindingCount = 0,
                RepositorySnapshotSummary = repositorySnapshot is not null ? $"Areas: {repositorySnapshot.Areas.Count}, EntryPoints: {repositorySnapshot.EntryPoints.Count}, Projects: {repositorySnapshot.Projects.Count}, Files: {repositorySnapshot.TotalFiles}" : null,
                RepositoryAreaPlanSummary = areaPlan is not null ? $"Required: {string.Join(", ", areaPlan.RequiredAreas)}, Unstarted: {string.Join(", ", areaPlan.UnstartedAreas)}" : null,
                CoveredArchitectureAreas = areaCoverage is not null
                    ? areaCoverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.Covered).Select(a => a.AreaKey).ToArray()
                    : Array.Empty<string>(),
                AreaCoverageEntries = areaCoverage?.Areas,
                ActionAwarenessState = sessionRecord?.ActionAwarenessState,
                ActionAwarenessSummary = BuildCheckpointActionAwarenessSummary(sessionRecord),
                LastVerificationResult = BuildCheckpointVerificationResult(sessionRecord, request.TaskId)
            };

            // Saved only after the whole record is built, so a failure in any field builder means
            // nothing is stored.
            _checkpointStore.Save(checkpoint);

            // Elapsed time is logged as whole milliseconds truncated to int.
            _logger.LogInformation(
                "Checkpoint saved. checkpointId={CheckpointId} sessionId={SessionId} status={Status} state={State} files={FileCount} evidence={EvidenceCount} iterations={CallIndex} elapsedMs={ElapsedMs}",
                checkpointId,
                request.SessionId,
                status,
                state,
                files.Count,
                evidence.Count,
                callIndex,
                (int)elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // The task id is logged here as well, because the session id alone may not identify
            // which run failed.
            _logger.LogWarning(ex, "Failed to save investigation checkpoint. taskId={TaskId} sessionId={SessionId}", request.TaskId, request.SessionId);
        }
    }

    /// <summary>
    /// Returns a failure observation when background commands are unavailable, when the handle is
    /// unknown or when the wait is reported invalid. Otherwise it reports success as
    /// result.Succeeded, together with a summary written for the model.
    /// </summary>
    async Task<ToolExecutionObservation> WaitForBackgroundOutputAsync(
        LlmInvestigationRequest request,
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        // No background process manager means the tool cannot run at all in this session.
        if (_backgroundProcesses is null)
            return Fail("wait_for_background_output", "Background commands are not available in this session.");

        // The handle is requested as required, but a null value still falls through to an
        // empty-string lookup below.
        var handle = GetString(arguments, "handle", required: true)!;
        // The lookup is keyed by task id, using "unknown" when it is null, and by handle, so a
        // miss is reported as the handle not belonging to this task.
        var process = _backgroundProcesses.Find(request.TaskId ?? "unknown", handle ?? string.Empty);
        if (process is null)
            return Fail("wait_for_background_output", $"No background command with handle '{handle}' belongs to this task.");

        // The timeout is clamped to between 1 and 600 seconds, for example 0 becomes 1s and 1000
        // becomes 600s, and the default is MaxDisplayedEntries.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(GetInt(arguments, "timeoutSeconds", MaxDisplayedEntries), 1, 600));
        // The pattern given in this call is resolved against the one stored when the process was
        // started.
        var pattern = ResolveReadyPattern(GetString(arguments, "readyPattern", false), process.ReadyPattern);
        var result = await _backgroundProcesses.WaitForAsync(process, pattern, timeout, cancellationToken).ConfigureAwait(false);
        // An Invalid outcome stops here with the store's error, or a generic message if none was
        // given.
        if (result.Outcome == BackgroundWaitOutcome.Invalid)
            return Fail("wait_for_background_output", result.Error ?? "The wait could not be performed.");

        // A match with success criteria set tells the model the job is done and not to poll again.
        // An exit without a match separates a stop by the user, which is not to be debugged, from
        // a real exit code. Any other outcome means a timeout with the process still running, for
        // example "within 30s" for a 30-second wait.
        var summary = result.Outcome switch
        {
            BackgroundWaitOutcome.Matched => !string.IsNullOrWhiteSpace(process.SuccessCriteria)
                ? $"'{handle}' MET THE SUCCESS CRITERIA you set when you started it: \"{process.SuccessCriteria}\". "
                  + "It is done — the full text so far is in capturedOutput below; read what you need from it, report the result, and do not wait or read on this handle again."
                : $"'{handle}' produced the expected output — the full text so far is in capturedOutput below; read the value you need from it rather than calling again.",
            BackgroundWaitOutcome.Exited => $"'{handle}' exited with code {result.Process?.ExitCode?.ToString() ?? "unknown"}.",
            BackgroundWaitOutcome.ExitedWithoutMatch => result.Process?.TerminationReason == BackgroundTerminationReason.User
                ? $"'{handle}' was STOPPED BY THE USER before it produced the expected output. This is not a failure and not something to debug. Decide whether the current request still needs it: if it does, say so plainly and start it again; if not, continue without it."
                : $"'{handle}' exited with code {result.Process?.ExitCode?.ToString() ?? "unknown"} WITHOUT ever producing the expected output. It will not appear now.",
            _ => $"'{handle}' did not produce the expected output within {timeout.TotalSeconds:0}s and is still running."
        };

        // Only the tail of the captured output is kept, capped at RuntimeObservationOutputChars,
        // so long logs don't flood the observation.
        var transcript = Tail(result.Output, RuntimeObservationOutputChars);
        // The command falls back to the stored process when the result carries none.
        // SuccessCriteriaMet is true only for a Matched outcome on a process that had success
        // criteria.
        return new ToolExecutionObservation(
            result.Succeeded,
            BuildToolObservation("wait_for_background_output", result.Succeeded, summary,
                new { handle, outcome = result.Outcome.ToString(), running = result.Process?.IsRunning, exitCode = result.Process?.ExitCode, transcript }),
            Array.Empty<string>(),
            new RuntimeToolFacts(result.Process?.Command ?? process.Command, string.Empty, true,
                result.Process?.ExitCode, transcript),
            SuccessCriteriaMet: result.Outcome == BackgroundWaitOutcome.Matched && !string.IsNullOrWhiteSpace(process.SuccessCriteria));
    }
}
