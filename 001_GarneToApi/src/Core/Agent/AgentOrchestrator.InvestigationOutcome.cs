using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Configuration;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core;
using GarneTo.Api.Core.Agent.Diagnostics;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Contracts;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Maps an agent's <c>&lt;request-status&gt;</c> declaration onto the ledger's own vocabulary. Unrecognized
    /// values fall back to <see cref="GarneTo.Api.Core.Agent.Requests.CapturedRequestState.Open"/>, which is
    /// always the safe default.
    /// </summary>
    private static bool TryReadDeclaredState(
        string declared,
        out GarneTo.Api.Core.Agent.Requests.CapturedRequestState state)
    {
        // A null declaration falls to the default branch because the null-conditional yields null
        // and matches no case.
        switch (declared?.Trim().ToLowerInvariant())
        {
            case "done":
                state = GarneTo.Api.Core.Agent.Requests.CapturedRequestState.Done;
                return true;
            case "deferred":
                state = GarneTo.Api.Core.Agent.Requests.CapturedRequestState.Deferred;
                return true;
            case "dropped":
                state = GarneTo.Api.Core.Agent.Requests.CapturedRequestState.Dropped;
                return true;
            // Returns false so callers can tell an unrecognized value from a real "open"
            // declaration, even though the state is still set.
            default:
                state = GarneTo.Api.Core.Agent.Requests.CapturedRequestState.Open;
                return false;
        }
    }

    /// <summary>
    /// True when a run's terminal status actually addresses what the user queued. A run that could not be
    /// completed — blocked, failed, cancelled, stopped at a failing gate — did not deal with anything,
    /// so closing a queued request then would resolve it as handled when it was merely stranded, and the
    /// request would not resurface. Only a run that ended delivering may close queued requests.
    /// </summary>
    internal static bool RunCanCloseRequests(GarneTo.Api.Contracts.AgentResponse response)
    {
        // Status comparison is case-sensitive while the type check ignores case; any status not
        // listed here, including an empty one, counts as delivering.
        var succeeded = !string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase)
            && response.Status is not ("Blocked" or "Failed" or "PatchCoverageFailed" or "FailedValidation"
                or "FailedMaxAttempts" or "Cancelled");
        return succeeded;
    }

    /// <summary>
    /// Records the notes and steering directives drained from the interjection channel in the captured-request
    /// ledger for the request's workspace. Nothing is recorded without a ledger or a workspace root.
    /// </summary>
    private void RecordCapturedRequests(GarneTo.Api.Contracts.AgentRequest request, GarneTo.Api.Core.Agent.Interjection.InterjectionHandlingResult handling)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (_capturedRequests is null || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        foreach (var note in handling.Notes)
        {
            // A missing session id is recorded as an empty string rather than skipping the
            // capture.
            _capturedRequests.Capture(workspaceRoot, request.SessionId ?? string.Empty, note, GarneTo.Api.Core.Agent.Requests.CapturedRequestKind.Note);
        }
        foreach (var steer in handling.SteerDirectives)
        {
            _capturedRequests.Capture(workspaceRoot, request.SessionId ?? string.Empty, steer, GarneTo.Api.Core.Agent.Requests.CapturedRequestKind.Steer);
        }
    }

    /// <summary>
    /// Resolves which task id owns the interjection channel for this run. A queued batch belongs to the task it
    /// was queued against (<see cref="GarneTo.Api.Contracts.AgentRequest.OwnerTaskId"/>) rather than to the
    /// handler's own id; the handler id is used only when no owner task is given.
    /// </summary>
    internal static string ResolveInterjectionTaskId(GarneTo.Api.Contracts.AgentRequest request, string requestId)
        => string.IsNullOrWhiteSpace(request.OwnerTaskId) ? requestId : request.OwnerTaskId;

    /// <summary>
    /// Pulls pending steering from the run's interjection channel, records it, and returns the drained messages
    /// together with any stop request. A failed drain yields no steering.
    /// </summary>
    private async Task<InvestigationSteerResult> DrainSteeringAsync(
        GarneTo.Api.Contracts.AgentRequest request,
        string taskId,
        string objective,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken)
    {
        try
        {
            var handling = await _interjectionCoordinator.DrainAsync(
                ResolveInterjectionTaskId(request, taskId),
                objective,
                intent.UseLocal,
                request.ProviderSelection,
                onStream,
                cancellationToken);

            // Notes come before steer directives here, while AppendSteeringContext puts directives
            // first.
            var messages = handling.Notes
                .Concat(handling.SteerDirectives)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .ToArray();

            _logger.LogInformation(
                "Steering drained mid-investigation. drainTaskId={DrainTaskId} requestId={RequestId} messages={Count} stop={Stop} coordinator={Coordinator}",
                ResolveInterjectionTaskId(request, taskId),
                taskId,
                messages.Length,
                handling.StopRequested,
                _interjectionCoordinator.GetType().Name);

            RecordCapturedRequests(request, handling);

            return new InvestigationSteerResult(messages, handling.StopRequested, handling.StopAcknowledgement);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Steering drain failed mid-investigation. taskId={TaskId}",
                taskId);
            return InvestigationSteerResult.None;
        }
    }

    /// <summary>
    /// A request carries an explicit experience mode when the client sends one. Requests that send nothing — older
    /// clients, the harnesses — are ordinary requests, and those are exactly what simple mode exists to serve.
    /// </summary>
    internal static bool IsSimpleExperience(GarneTo.Api.Contracts.AgentRequest request)
        => string.IsNullOrWhiteSpace(request.ExperienceMode)
            || string.Equals(request.ExperienceMode.Trim(), "simple", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When the provider stops without a usable answer, the reply says what the run did before it stopped —
    /// the commands it ran and what they showed. Each record is one line of `command - outcome`, plus the
    /// last line of output it produced when there is one: enough to see where the run actually got to, not a
    /// transcript. At most the last eight commands are listed.
    /// </summary>
    private static string RanBeforeTheStop(LlmInvestigationResult investigation)
    {
        // TakeLast keeps the most recent eight, in their original order; commands that never ran
        // or are blank are skipped.
        var ran = investigation.RuntimeObservations
            .Where(observation => observation.Ran && !string.IsNullOrWhiteSpace(observation.Command))
            .TakeLast(8)
            .ToList();
        if (ran.Count == 0)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder("\n\nWhat ran before it stopped:");
        foreach (var observation in ran)
        {
            builder.Append("\n- `").Append(observation.Command.Trim().ReplaceLineEndings(" ")).Append('`');
            // A missing exit code is reported as still running.
            builder.Append(observation.ExitCode is { } exitCode ? $" - exit {exitCode}" : " - still running");

            // Only the last non-empty trimmed output line is shown, cut to 160 characters plus an
            // ellipsis.
            var lastLine = observation.CapturedOutput
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault();
            if (lastLine is not null)
            {
                builder.Append(": ").Append(lastLine.Length > 160 ? lastLine[..160] + "..." : lastLine);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only a provider interruption or terminal provider failure is blamed on the provider;
    /// everything else counts as insufficient context.
    /// </summary>
    internal static AgentFailureType IncompleteInvestigationFailure(LlmInvestigationResult investigation)
        => investigation.ProviderInterrupted || investigation.ProviderFailureTerminal
            ? AgentFailureType.ProviderStopped
            : AgentFailureType.ContextInsufficient;

    /// <summary>
    /// The reply when an investigation could not reach a supportable conclusion.
    ///
    /// The reply must say what happened and what to do next, so it names what failed, shows what actually ran, and
    /// ends with one concrete action.
    /// </summary>
    internal static string BuildIncompleteInvestigationMessage(
        LlmInvestigationResult investigation,
        string? userObjective = null)
    {
        var finalContent = investigation.FinalContent;

        // Model text is discarded when it claims the run can move on or only restates the
        // objective, so it cannot reach the user as an answer.
        var modelAnswer = !string.IsNullOrWhiteSpace(finalContent)
            && !ClaimsTheRunCanMoveOn(finalContent)
            && !IsUserObjectiveEcho(finalContent, userObjective)
            ? finalContent.Trim()
            : null;

        // A next-step line that claims the run can move on is dropped just like a model answer that claims it,
        // as is one that only echoes the user's objective.
        var nextAction = !string.IsNullOrWhiteSpace(investigation.NextRecommendedAction)
            && !ClaimsTheRunCanMoveOn(investigation.NextRecommendedAction)
            && !IsUserObjectiveEcho(investigation.NextRecommendedAction, userObjective)
                ? investigation.NextRecommendedAction!.Trim()
                : null;

        // An interrupted provider takes precedence over every other outcome; the provider's own
        // failure message outranks the model's answer.
        if (investigation.ProviderInterrupted)
        {
            var reason = string.IsNullOrWhiteSpace(investigation.ProviderFailureMessage)
                ? modelAnswer ?? "The AI model stopped responding before the run finished."
                : investigation.ProviderFailureMessage!;

            // A cutoff says what stopped the run; this adds what the run did before it stopped. With nothing run
            // the message ends at the cutoff.
            return reason + RanBeforeTheStop(investigation);
        }

        // After several passes without a satisfied contract, the next step or the model's answer is used when there is
        // one; otherwise the reply says the coverage contract was not met.
        if (investigation.PassCount > 1 && !investigation.ContractSatisfied)
        {
            return nextAction
                ?? modelAnswer
                ?? $"Investigation exhausted {investigation.PassCount} pass(es) without satisfying the required coverage contract. "
                + "Review the gathered evidence and narrow or clarify the request before execution.";
        }

        // A working next step outranks the model's answer, which outranks the generic explanations below.
        if (nextAction is not null)
        {
            return nextAction;
        }

        if (modelAnswer is not null)
        {
            return modelAnswer;
        }

        // Unverified evidence is checked before a timeout, so a run that both timed out and
        // produced unverified findings reports the findings.
        if (investigation.UnverifiedEvidence.Count > 0)
        {
            return AppendPlanToReason(
                "Investigation produced findings that could not be verified from gathered file evidence. "
                + "Gather more direct repository evidence before planning or execution.",
                investigation.CandidatePlan);
        }

        if (investigation.TimedOut)
        {
            return AppendPlanToReason(
                "Investigation timed out before enough evidence was gathered. "
                + "Retry investigation before continuing.",
                investigation.CandidatePlan);
        }

        return AppendPlanToReason(
            "Not enough evidence was gathered from the repository to answer this confidently.",
            investigation.CandidatePlan);
    }

    private static bool ClaimsTheRunCanMoveOn(string text) =>
        // Wording that mentions a handoff or starts by telling the run to proceed is not taken as an answer.
        text.Contains("handoff", StringComparison.OrdinalIgnoreCase)
        || text.TrimStart().StartsWith("proceed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The model sometimes answers with a restatement of the user's question, which is not an answer.
    ///
    /// The two count as the same text when they are identical after normalizing whitespace, case and terminating
    /// punctuation, or when an objective of at least 40 characters appears in the candidate with no more than 32
    /// characters added. Containment alone would not do: a genuine answer routinely quotes the question before
    /// responding to it.
    /// </summary>
    internal static bool IsUserObjectiveEcho(string? candidate, string? userObjective)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(userObjective))
        {
            return false;
        }

        // Whitespace runs collapse to one space and trailing ".", "!" and "?" are removed, so "Why
        // does X fail?" and "why  does x fail" compare equal.
        static string NormalizeForComparison(string value)
            => string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Trim()
                .TrimEnd('.', '!', '?')
                .ToUpperInvariant();

        var normalizedCandidate = NormalizeForComparison(candidate);
        var normalizedObjective = NormalizeForComparison(userObjective);

        if (string.Equals(normalizedCandidate, normalizedObjective, StringComparison.Ordinal))
        {
            return true;
        }

        // A restatement adds very little to the question; an answer that quotes its question adds much more, so the
        // small allowance keeps such answers from being caught.
        return normalizedObjective.Length >= 40
            && normalizedCandidate.Contains(normalizedObjective, StringComparison.Ordinal)
            && normalizedCandidate.Length - normalizedObjective.Length <= 32;
    }

    /// <summary>
    /// A read-only run that could not reach a supportable conclusion must not report failure, and must not strand
    /// the evidence it did gather. Surface what was found directly and complete the run rather than leaving it
    /// blocked.
    /// </summary>
    private AgentResponse CompleteReadOnlyBestEffortAnswer(
        AgentRequest request,
        CanonicalRequestEnvelope canonicalEnvelope,
        AgentScopeDecision scopeDecision,
        LlmInvestigationResult investigation,
        GarneTo.Api.Contracts.Models.ExecutionPolicySummary executionPolicySummary)
    {
        var content = BuildReadOnlyBestEffortAnswer(investigation);

        // Status is set to completed before the observation and timeline entries, so the run never
        // appears blocked even though the investigation fell short.
        _runtimeStore.UpdateStatus(canonicalEnvelope.RequestId, AgentRuntimeStatus.Completed);
        _runtimeStore.RecordObservation(canonicalEnvelope.RequestId, new AgentObservation
        {
            Type = "investigation_read_only_answer",
            Message = content,
            Source = nameof(AgentOrchestrator)
        });
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = canonicalEnvelope.RequestId,
            Stage = "investigation_answer",
            Type = AgentTimelineEventType.Observation,
            Status = AgentTimelineStatus.Succeeded,
            Title = "Answer From Investigation",
            Message = content,
            FilePath = investigation.Files.FirstOrDefault()
        });

        // The session state is completed before it is read back for the response, so the response
        // reflects the finished state.
        _executionStateService.Complete(request.SessionId);
        SetRequestStage(request, RequestStage.Finalization);
        return EnrichResponse(new AgentResponse
        {
            Type = "generate",
            Status = "Completed",
            Content = content,
            Message = content,
            UserVisibleMessage = content,
            Diff = null,
            // Files the answer actually rests on.
            Files = BuildAnswerSourceFiles(investigation),
            ChangedFiles = Array.Empty<string>(),
            TimelineAvailable = true,
            RollbackAvailable = false
        }, scopeDecision, _executionStateService.GetState(request.SessionId), executionPolicySummary);
    }

    private static string BuildReadOnlyBestEffortAnswer(LlmInvestigationResult investigation)
    {
        var builder = new StringBuilder();
        var finalContent = investigation.FinalContent;
        if (!string.IsNullOrWhiteSpace(finalContent) && !ClaimsTheRunCanMoveOn(finalContent))
        {
            builder.Append(finalContent.Trim());
        }

        // Model text of 400 characters or more counts as a full answer; below that, the gathered evidence is listed too.
        var modelAnswerGiven = builder.Length >= 400;

        // Validated evidence replaces raw evidence whenever any exists; the two are never mixed.
        // At most the eight highest-confidence findings are kept.
        var evidence = (investigation.ValidatedEvidence.Count > 0
            ? investigation.ValidatedEvidence
            : investigation.Evidence)
            .Where(finding => !string.IsNullOrWhiteSpace(finding.Finding))
            .OrderByDescending(finding => finding.Confidence)
            .Take(8)
            .ToList();

        if (evidence.Count > 0 && !modelAnswerGiven)
        {
            if (builder.Length > 0)
            {
                builder.AppendLine().AppendLine();
            }

            var distinctFiles = evidence
                .Select(finding => NormalizePath(finding.File))
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The file is named once in the heading only when every finding comes from that same
            // file; two findings from one file still get per-line file labels.
            var singleFile = distinctFiles.Count == 1 && distinctFiles.Count == evidence.Count
                ? distinctFiles[0]
                : null;

            builder.AppendLine(
                singleFile is null
                    ? "Here is what I found in the code:"
                    : $"Here is what I found in `{singleFile}`:");

            foreach (var finding in evidence)
            {
                var file = NormalizePath(finding.File);
                builder.Append("- ");
                if (singleFile is null && !string.IsNullOrWhiteSpace(file))
                {
                    builder.Append('`').Append(file).Append("`: ");
                }

                builder.AppendLine(finding.Finding.Trim());
            }
        }

        // Reached only when there was no usable model text and no non-blank evidence.
        if (builder.Length == 0)
        {
            return "I looked through the code but couldn't gather enough evidence to answer that confidently. " +
                   "Try narrowing the question to a specific file, feature, or symbol and I'll dig into it directly.";
        }

        return builder.ToString().TrimEnd();
    }

    private bool TryCompleteArtifactOnlyFallback(
        AgentRequest request,
        CanonicalRequestEnvelope canonicalEnvelope,
        AgentIntent intent,
        AgentScopeDecision scopeDecision,
        LlmInvestigationResult investigation,
        out AgentResponse response)
    {
        response = new AgentResponse();

        // Only write tasks may produce a fallback document; read-only runs take the best-effort
        // answer path instead.
        if (!IsWriteTask(scopeDecision.ResolvedTaskType))
        {
            return false;
        }

        // An explicit target path on the request wins over the one resolved from the envelope and
        // intent.
        var targetPath = request.TargetPath
            ?? ResolveMutationTargetPath(
                canonicalEnvelope,
                intent,
                request.TargetPath,
                request.Context?.IdeAction?.TargetPath);

        if (!IsArtifactOnlyFallbackTarget(canonicalEnvelope, targetPath))
        {
            return false;
        }

        // At least one piece of gathered context is required, so an empty summary file is never
        // written.
        if (!HasPartialArtifactContext(investigation))
        {
            return false;
        }

        var workspaceRoot = ResolveExecutionWorkspaceRoot(request, intent);
        if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return false;
        }

        // Policy is checked on the path as requested, before it is resolved against the workspace
        // root.
        var policyDecision = _policyControlService.EvaluatePath(targetPath);
        if (!policyDecision.Allowed)
        {
            return false;
        }

        var normalizedWorkspaceRoot = Path.GetFullPath(workspaceRoot);
        // A rooted target is taken as given and a relative one is resolved against the workspace
        // root; GetFullPath collapses ".." segments so the prefix check below sees the real
        // location.
        var resolvedTargetPath = Path.IsPathRooted(targetPath)
            ? Path.GetFullPath(targetPath)
            : Path.GetFullPath(Path.Combine(normalizedWorkspaceRoot, targetPath));

        // A plain StartsWith on the root would also match a sibling such as "root2"; the trailing
        // separator makes only paths under the root pass, and the root itself never passes.
        var workspaceRootPrefix = Path.EndsInDirectorySeparator(normalizedWorkspaceRoot)
            ? normalizedWorkspaceRoot
            : normalizedWorkspaceRoot + Path.DirectorySeparatorChar;
        // Comparison ignores case, so on a case-sensitive file system a root differing only in
        // case still counts as containing the target.
        if (!resolvedTargetPath.StartsWith(workspaceRootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The document is built before the write fence is consulted, so a refusal still costs the
        // build but writes nothing.
        var document = BuildArtifactOnlyFallbackDocument(targetPath, investigation);
        // The write goes through the run's write fence before anything touches disk.
        if (!GarneTo.Api.Core.Agent.Safety.RunWritePolicy.MayWrite(
            resolvedTargetPath,
            nameof(AgentOrchestrator) + ".ArtifactFallback",
            out var refusal))
        {
            _logger.LogWarning("{Refusal}", refusal);
            return false;
        }

        _logger.LogInformation(
            "[WORKSPACEWRITE] writer={Writer} path={Path} bytes={Bytes}",
            nameof(AgentOrchestrator) + ".ArtifactFallback",
            resolvedTargetPath,
            document?.Length ?? 0);

        // GetDirectoryName is non-null here because the path passed the containment check and so
        // lies under the root, never at a drive or filesystem root.
        Directory.CreateDirectory(Path.GetDirectoryName(resolvedTargetPath)!);
        File.WriteAllText(resolvedTargetPath, document);

        // The document is reported as delivered only if it landed on disk as written.
        var carried = AppliedChangeInspector.Inspect(
            new[]
            {
                new AppliedChangeInspector.IntendedWrite(resolvedTargetPath, document)
            },
            absolutePath => File.Exists(absolutePath) ? File.ReadAllText(absolutePath) : null);
        if (!carried.AllLanded)
        {
            _logger.LogWarning(
                "Artifact fallback document did not land as written; not reporting it as delivered. path={Path}",
                resolvedTargetPath);
            return false;
        }

        // The reported path is relative to the workspace root; the later fallbacks apply only if
        // normalization yields null.
        var relativePath = NormalizePath(Path.GetRelativePath(normalizedWorkspaceRoot, resolvedTargetPath))
            ?? NormalizePath(targetPath)
            ?? targetPath;
        var userMessage = BuildArtifactOnlyFallbackUserMessage(relativePath, investigation);

        response = new AgentResponse
        {
            Type = "generate",
            Status = "Completed",
            Content = userMessage,
            Message = userMessage,
            UserVisibleMessage = userMessage,
            TargetPath = relativePath,
            Files = new[] { relativePath },
            ChangedFiles = new[] { relativePath },
            FileWritePerformed = true,
            TimelineAvailable = true,
            RollbackAvailable = false,
            Metadata = new ResponseMetadata()
        };

        return true;
    }

    private static bool IsArtifactOnlyFallbackTarget(CanonicalRequestEnvelope canonicalEnvelope, string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return false;
        }

        // An artifact-only request accepts any extension; otherwise only plain document extensions
        // qualify.
        if (canonicalEnvelope.Output.ArtifactOnly)
        {
            return true;
        }

        var extension = Path.GetExtension(targetPath);
        return string.Equals(extension, ".md", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".markdown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".rst", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".adoc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasPartialArtifactContext(LlmInvestigationResult investigation)
        => !string.IsNullOrWhiteSpace(investigation.FinalContent)
            || investigation.ValidatedEvidence.Count > 0
            || investigation.UnverifiedEvidence.Count > 0
            || investigation.Sections.Count > 0
            || investigation.Files.Count > 0;

    private static string BuildArtifactOnlyFallbackUserMessage(string targetPath, LlmInvestigationResult investigation)
    {
        var hasSufficientContext = HasSufficientArtifactFallbackContext(investigation);

        // A provider failure message, when present, is used as the reason even if the provider was
        // not marked interrupted.
        var reason = investigation.ProviderFailureMessage
            ?? (investigation.ProviderInterrupted
                ? hasSufficientContext
                    ? "The deeper follow-up investigation was interrupted, but the gathered context was already sufficient to save a usable summary."
                    : "The investigation provider was interrupted after some context had already been gathered."
                : hasSufficientContext
                    ? "The gathered investigation context was sufficient to save a usable summary."
                    : "The full investigation could not complete, but enough context was gathered to save a useful partial summary.");

        if (!hasSufficientContext)
        {
            return $"I saved a partial investigation summary to {targetPath} using the context gathered before the deeper run stopped. {reason} If you want, I can investigate further for more detailed context and improvement points.";
        }

        return $"I saved an investigation summary to {targetPath} using the context already gathered before the deeper run stopped. {reason} If you want, I can investigate further for more detailed context and improvement points.";
    }

    private static string BuildArtifactOnlyFallbackDocument(string targetPath, LlmInvestigationResult investigation)
    {
        var hasSufficientContext = HasSufficientArtifactFallbackContext(investigation);
        var builder = new StringBuilder();
        builder.AppendLine(hasSufficientContext
            ? "# Investigation Summary"
            : "# Partial Investigation Summary");
        builder.AppendLine();
        builder.AppendLine(hasSufficientContext
            ? "This file was generated from investigation context that was already sufficient to save a usable summary."
            : "This file was generated from the context gathered before the full investigation could complete.");
        builder.AppendLine($"Target artifact: {targetPath}");

        if (investigation.ProviderInterrupted)
        {
            builder.AppendLine();
            builder.AppendLine($"Interruption: {investigation.ProviderFailureMessage ?? "The investigation provider was interrupted after partial context was gathered."}");
        }

        if (!string.IsNullOrWhiteSpace(investigation.FinalContent))
        {
            builder.AppendLine();
            builder.AppendLine("## Summary");
            builder.AppendLine();
            builder.AppendLine(investigation.FinalContent.Trim());
        }

        if (investigation.ValidatedEvidence.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Verified Findings");
            builder.AppendLine();
            foreach (var evidence in investigation.ValidatedEvidence)
            {
                builder.Append("- ");
                builder.Append(evidence.Finding);
                if (!string.IsNullOrWhiteSpace(evidence.File))
                {
                    builder.Append(" (");
                    builder.Append(evidence.File);
                    if (evidence.StartLine.HasValue)
                    {
                        builder.Append(":");
                        builder.Append(evidence.StartLine.Value);
                        // A range is shown only when the end differs from the start; an end line
                        // without a start line is never printed.
                        if (evidence.EndLine.HasValue && evidence.EndLine.Value != evidence.StartLine.Value)
                        {
                            builder.Append("-");
                            builder.Append(evidence.EndLine.Value);
                        }
                    }
                    builder.Append(")");
                }
                builder.AppendLine();
            }
        }

        if (investigation.UnverifiedEvidence.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Provisional Findings");
            builder.AppendLine();
            foreach (var evidence in investigation.UnverifiedEvidence)
            {
                builder.Append("- ");
                builder.Append(evidence.Finding);
                if (!string.IsNullOrWhiteSpace(evidence.File))
                {
                    builder.Append(" (");
                    builder.Append(evidence.File);
                    builder.Append(")");
                }
                if (!string.IsNullOrWhiteSpace(evidence.VerificationNote))
                {
                    builder.Append(" - ");
                    builder.Append(evidence.VerificationNote);
                }
                builder.AppendLine();
            }
        }

        if (investigation.Hypotheses.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Working Hypotheses");
            builder.AppendLine();
            foreach (var hypothesis in investigation.Hypotheses)
            {
                builder.AppendLine($"- {hypothesis.Statement} ({hypothesis.Status}, confidence {hypothesis.Confidence:0.00})");
            }
        }

        // Section paths are normalized but investigation files are not, so the two may differ in
        // form and both appear.
        var inspectedFiles = investigation.Files
            .Concat(investigation.Sections.Select(section => NormalizePath(section.Path)))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (inspectedFiles.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Files Inspected So Far");
            builder.AppendLine();
            foreach (var file in inspectedFiles)
            {
                builder.AppendLine($"- {file}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("## Next Step");
        builder.AppendLine();
        builder.AppendLine("If you want, I can investigate further for more detailed context and improvement points.");

        // Trailing whitespace is trimmed and exactly one newline is appended, so the file always
        // ends in a single line break.
        return builder.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Either a satisfied contract or a sufficient context rating is enough to call the summary
    /// complete rather than partial.
    /// </summary>
    private static bool HasSufficientArtifactFallbackContext(LlmInvestigationResult investigation)
        => investigation.ContractSatisfied
            || investigation.ContextSufficiency == InvestigationContextSufficiency.Sufficient;

    /// <summary>
    /// Appends direction the user sent mid-run to the objective: redirects first, then additional notes, each as a
    /// bulleted list.
    /// </summary>
    private static string AppendSteeringContext(
        string objective,
        IReadOnlyList<string>? pendingNotes,
        IReadOnlyList<string>? steerDirectives)
    {
        var builder = new System.Text.StringBuilder(objective);

        // Redirects are appended before notes so the newest change of direction is stated first.
        if (steerDirectives is { Count: > 0 })
        {
            var directives = string.Join("\n", steerDirectives.Select(s => "- " + s.Trim()));
            builder.Append("\n\nThe user redirected you while you were working — adjust to this now:\n").Append(directives);
        }

        if (pendingNotes is { Count: > 0 })
        {
            var notes = string.Join("\n", pendingNotes.Select(note => "- " + note.Trim()));
            builder.Append("\n\nThe user also added the following — account for these as well:\n").Append(notes);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Records where a run that did not finish stopped, so a later "continue" can resume it. Nothing is saved
    /// without a session and a workspace root.
    /// </summary>
    private void SaveRunResumeState(
        GarneTo.Api.Contracts.AgentRequest request,
        string phase,
        string objective,
        IReadOnlyList<string>? pendingNotes,
        int? completedPlanSteps = null,
        int? completedScaffoldStages = null)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        _runResumeStateStore.Save(new GarneTo.Api.Core.Agent.Interjection.RunResumeState
        {
            SessionId = request.SessionId,
            WorkspaceRoot = workspaceRoot,
            Phase = phase,
            Objective = objective,
            PendingNotes = pendingNotes?.ToArray() ?? [],
            CompletedPlanSteps = completedPlanSteps,
            CompletedScaffoldStages = completedScaffoldStages
        });
    }

    /// <summary>
    /// The reply when a run stopped because the user asked it to: acknowledge plainly and say how to continue,
    /// rather than reporting a partial investigation as an answer to a question nobody asked.
    /// </summary>
    private static AgentResponse BuildPausedResponse(string taskId, LlmInvestigationResult investigation)
    {
        var message = string.IsNullOrWhiteSpace(investigation.PauseAcknowledgement)
            ? "Paused at your request — say \"continue\" whenever you want me to pick up where I left off."
            : investigation.PauseAcknowledgement;

        // Files from both verified and unverified evidence are listed, plus inspected files,
        // without duplicates ignoring case.
        var files = investigation.ValidatedEvidence
            .Concat(investigation.UnverifiedEvidence)
            .Select(evidence => evidence.File)
            .Concat(investigation.Files)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new AgentResponse
        {
            Type = "resolution",
            Status = "Paused",
            TaskId = taskId,
            Content = message,
            Message = message,
            UserVisibleMessage = message,
            Files = files,
            ChangedFiles = Array.Empty<string>(),
            TimelineAvailable = true,
            RollbackAvailable = false,
            CanRetry = true
        };
    }
}
