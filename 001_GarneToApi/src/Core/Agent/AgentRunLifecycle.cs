using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Requests;
using GarneTo.Api.Core.Agent.Timeline;

namespace GarneTo.Api.Core.Agent;

// The run lifecycle the orchestrator's RunAsync walks through: run ids, the run-scoped folder, the
// workspace-local artifact surface, the policy veto, the apply state and the run-end metrics.

public static class AgentRunStates
{
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string NeedsDecision = "NeedsDecision";
}

public static class FailureCategories
{
    public const string InternalError = "InternalError";
}

public static class FailureReachedPhases
{
    public const string Outer = "Outer";
}

/// <summary>The run id (the task id when the caller owns one) and the correlation id of one run.</summary>
public sealed record AgentRunId(string RunId, string CorrelationId);

public static class AgentRunIdGenerator
{
    private static readonly AsyncLocal<AgentRunId?> CurrentRun = new();

    /// <summary>The ids of the run the current async flow belongs to.</summary>
    public static AgentRunId? Current => CurrentRun.Value;

    public static AgentRunId Create(AgentRequest request) =>
        CurrentRun.Value = new(
            string.IsNullOrWhiteSpace(request.OwnerTaskId) ? Guid.NewGuid().ToString("N") : request.OwnerTaskId!,
            Guid.NewGuid().ToString("N"));
}

/// <summary>A finished run's response with the run state it ends in; it reads as the response itself.</summary>
public sealed record AgentRunResult(AgentResponse Response, string RunState)
{
    public static implicit operator AgentResponse(AgentRunResult result) => result.Response;
}

/// <summary>Blocks a run that has nothing to work on before any run state exists.</summary>
public static class WorkspaceGate
{
    public static AgentRunResult? TryBlock(AgentRequest request, IReadOnlyList<string> pendingFiles)
    {
        if (!string.IsNullOrWhiteSpace(request.Input) || request.Images.Count > 0 || pendingFiles.Count > 0)
        {
            return null;
        }

        return new AgentRunResult(new AgentResponse
        {
            Type = "error",
            Status = AgentRunStates.Failed,
            Content = "Input is required.",
            Error = "Input is required."
        }, AgentRunStates.Failed);
    }
}

/// <summary>
/// The execution time of one request. With a state service the run's execution state is completed
/// when the scope ends.
/// </summary>
public sealed class ExecutionRequestScope : IDisposable
{
    private readonly Stopwatch _timer = Stopwatch.StartNew();
    private readonly IAgentExecutionStateService? _stateService;
    private readonly string? _stateKey;

    private ExecutionRequestScope(IAgentExecutionStateService? stateService, string? stateKey)
    {
        _stateService = stateService;
        _stateKey = stateKey;
    }

    public long ElapsedMs => _timer.ElapsedMilliseconds;

    public static ExecutionRequestScope SetRequest(AgentRequest request) => new(null, null);

    public static ExecutionRequestScope SetRequest(AgentRequest request, IAgentExecutionStateService stateService, string runId) =>
        new(stateService, string.IsNullOrWhiteSpace(request.SessionId) ? runId : request.SessionId);

    public void Dispose()
    {
        _timer.Stop();
        if (_stateService is not null && _stateKey is not null)
        {
            _stateService.Complete(_stateKey);
        }
    }
}

public static class RunLifecycleCoordinator
{
    /// <summary>The state a finished run is recorded under: its own status, else what its type says.</summary>
    public static string DetermineEffectiveRunStateStatus(AgentResponse response, AgentRequest request)
    {
        if (!string.IsNullOrWhiteSpace(response.Status))
        {
            return response.Status!;
        }

        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return AgentRunStates.Failed;
        }

        return response.NeedsClarification || response.PendingApprovalPatches.Count > 0
            ? AgentRunStates.NeedsDecision
            : AgentRunStates.Completed;
    }
}

/// <summary>One run's folder under .garneto/runs/; null when no workspace resolves.</summary>
public sealed class AgentRunScope
{
    private AgentRunScope(string directory) => Directory = directory;

    public string Directory { get; }

    public static AgentRunScope? Begin(string? workspaceRoot, string runId)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !System.IO.Directory.Exists(workspaceRoot))
        {
            return null;
        }

        AgentStateFolder.KeepOutOfGit(workspaceRoot);
        var directory = Path.Combine(workspaceRoot, ".garneto", "runs", runId);
        System.IO.Directory.CreateDirectory(directory);
        return new AgentRunScope(directory);
    }
}

/// <summary>The workspace-local run document (.garneto/display/index.json) that pollers read.</summary>
public static class AgentArtifactSurfaceCatalog
{
    private static readonly object Gate = new();

    public static void BeginRunSurface(string? workspaceRoot, string runId, string prompt) =>
        Write(workspaceRoot, runId, "RUNNING", prompt);

    public static void RecordRunState(string? workspaceRoot, string runId, string state) =>
        Write(workspaceRoot, runId, state, null);

    private static void Write(string? workspaceRoot, string runId, string state, string? prompt)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return;
        }

        var path = Path.Combine(workspaceRoot, ".garneto", "display", "index.json");
        lock (Gate)
        {
            Dictionary<string, object?> document = new();
            try
            {
                if (File.Exists(path))
                {
                    document = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(path)) ?? new();
                }
            }
            catch (JsonException)
            {
                document = new();
            }

            if (prompt is not null || !string.Equals(document.GetValueOrDefault("runId")?.ToString(), runId, StringComparison.Ordinal))
            {
                document = new() { ["runId"] = runId, ["prompt"] = prompt };
            }

            document["state"] = state;
            document["updatedAt"] = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(document));
        }
    }
}

public static class ArbitrationArtifactKinds
{
    public const string Checkpoint = "checkpoint";
    public const string RunState = "run-state";
    public const string Artifacts = "artifacts";
}

/// <summary>The run whose changes a file's owner record names.</summary>
public sealed record ChangeOwnerRun(string RunId, string Prompt);

/// <summary>
/// Best-effort run artifacts in the run's folder: the checkpoint at the start, state payloads while
/// it runs, and at the end the run's state and changed paths, fanned out per changed path into
/// .garneto/change-memory/files/. A failure here never fails the run.
/// </summary>
public static class ArbitrationRunCatchpoint
{
    public static Task TryCaptureAsync(string? workspaceRoot, AgentRunScope? scope, string runId, CancellationToken cancellationToken) =>
        TryWriteAsync(scope, ArbitrationArtifactKinds.Checkpoint, new Dictionary<string, object?>
        {
            ["runId"] = runId,
            ["workspaceRoot"] = workspaceRoot,
            ["capturedAt"] = DateTimeOffset.UtcNow
        }, cancellationToken);

    public static Task TryAttachAsync(AgentRunScope? scope, string runId, string kind, IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken) =>
        TryWriteAsync(scope, kind, payload, cancellationToken);

    public static async Task TryFinalizeAsync(
        string? workspaceRoot,
        AgentRunScope? scope,
        string runId,
        string status,
        AgentResponse response,
        CancellationToken cancellationToken,
        AgentRequest? stampRequest = null,
        ChangeOwnerRun? ownerRun = null)
    {
        var changed = response.ChangedFiles.Count > 0 ? response.ChangedFiles : response.Files;
        await TryWriteAsync(scope, ArbitrationArtifactKinds.Artifacts, new Dictionary<string, object?>
        {
            ["runId"] = runId,
            ["status"] = status,
            ["prompt"] = stampRequest?.Input,
            ["changedFiles"] = changed,
            ["finishedAt"] = DateTimeOffset.UtcNow
        }, cancellationToken);

        if (ownerRun is null || string.IsNullOrWhiteSpace(workspaceRoot) || response.ChangedFiles.Count == 0)
        {
            return;
        }

        foreach (var file in response.ChangedFiles)
        {
            try
            {
                var key = Regex.Replace(file.Replace('\\', '/').Trim('/'), "[^A-Za-z0-9._-]", "_");
                var path = Path.Combine(workspaceRoot, ".garneto", "change-memory", "files", key + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { file, ownerRun.RunId, ownerRun.Prompt, status, at = DateTimeOffset.UtcNow }), cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static async Task TryWriteAsync(AgentRunScope? scope, string kind, object payload, CancellationToken cancellationToken)
    {
        if (scope is null)
        {
            return;
        }

        try
        {
            await File.WriteAllTextAsync(Path.Combine(scope.Directory, kind + ".json"), JsonSerializer.Serialize(payload), cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>The files a normalized message is addressed to.</summary>
public sealed record MessageAddress(IReadOnlyList<string> Files)
{
    /// <summary>A resumed run that leaves its work untouched is addressed to no files.</summary>
    public static MessageAddress Resolve(IReadOnlyList<string> files, bool resumingUntouched) =>
        new(resumingUntouched ? Array.Empty<string>() : files);
}

/// <summary>Splits a message into its numbered or bulleted sequence entries.</summary>
public static class SequenceParser
{
    private static readonly Regex EntryStart = new(@"^\s*(?:\d+[.)]|[-*])\s+", RegexOptions.Compiled);

    public static string[] Parse(string text)
    {
        var entries = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (EntryStart.IsMatch(line))
            {
                entries.Add(EntryStart.Replace(line, string.Empty).Trim());
            }
            else if (entries.Count > 0 && !string.IsNullOrWhiteSpace(line))
            {
                entries[^1] = entries[^1] + " " + line.Trim();
            }
        }

        return entries.Where(entry => entry.Length > 0).ToArray();
    }
}

public enum AgentApplyWithheldReason
{
    None,
    PolicyMode
}

public sealed record AgentApplyState(bool? Toggle, bool? Effective, AgentApplyWithheldReason Withheld);

public static class AgentResponseScopeEditors
{
    /// <summary>
    /// The apply toggle the request's execution mode asks for, by the mode policy's apply rule; a
    /// mode that does not permit apply withholds it. No mode is no apply signal.
    /// </summary>
    public static AgentApplyState ResolveApplyState(AgentRequest request) => request.ExecutionMode switch
    {
        null => new AgentApplyState(null, null, AgentApplyWithheldReason.None),
        { } mode when ExecutionModePolicyEngine.PermitsApply(mode) => new AgentApplyState(true, null, AgentApplyWithheldReason.None),
        _ => new AgentApplyState(false, null, AgentApplyWithheldReason.PolicyMode)
    };
}

public static class RunApplyState
{
    public static string Render(AgentApplyState state, bool? effective) =>
        $"requested={Word(state.Toggle)}" + (effective is null ? string.Empty : $"; effective={Word(effective)}");

    public static string? RenderWithheld(AgentApplyWithheldReason withheld) =>
        withheld == AgentApplyWithheldReason.None ? null : "withheld: " + withheld;

    private static string Word(bool? toggle) => toggle switch { true => "apply", false => "review", null => "unset" };
}

public static class PhaseRuntimeMetadataWriter
{
    /// <summary>Stamps a stream payload with the time it was written.</summary>
    public static IReadOnlyDictionary<string, object?> EnrichAgentStreamPayload(Dictionary<string, object?> payload)
    {
        payload["emittedAt"] = DateTimeOffset.UtcNow;
        return payload;
    }
}

public static class AgentStreamEventKinds
{
    public const string SectionPatch = "section_patch";
}

public static class ActionEvidenceContractReader
{
    public const string DisplaySectionExecutionActions = "execution-actions";
}

public sealed record AgentPolicyVeto(string Reason, string? BlockedAction, string? MatchedRule);

public sealed record AgentPolicyVetoEvent(
    DateTimeOffset Timestamp,
    string Prompt,
    string Agent,
    string Reason,
    string BlockedAction,
    string MatchedRule,
    string? Detail);

public sealed record AgentAuditEvent(
    DateTimeOffset Timestamp,
    string Prompt,
    string EventType,
    string? Label = null,
    string? Outcome = null,
    string? MatchedRule = null);

public static class AgentAuditOutcomes
{
    public const string Denied = "denied";
}

/// <summary>Per-run path-grounding ambiguity skips; a run with none records nothing.</summary>
public static class ExactPathGroundingMetrics
{
    private static readonly AsyncLocal<List<string>?> Skips = new();

    public static void RecordSkip(string path) => (Skips.Value ??= new()).Add(path);

    public static void RecordRun(string? workspaceRoot, string correlationId)
    {
        var skips = Skips.Value;
        Skips.Value = null;
        if (skips is null || skips.Count == 0 || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        RunMetricsFile.Append(workspaceRoot, "ambiguity_skips", new { correlationId, skips });
    }
}

public sealed record ClassificationCalibrationSnapshot(string CorrelationId, string RunId, int Samples, int Agreements);

/// <summary>The per-run classifier calibration buckets, snapshotted at run end.</summary>
public sealed class ClassificationCalibrationInstruments
{
    public static ClassificationCalibrationInstruments Current { get; } = new();

    private int _samples;
    private int _agreements;

    public void Record(bool agreed)
    {
        Interlocked.Increment(ref _samples);
        if (agreed)
        {
            Interlocked.Increment(ref _agreements);
        }
    }

    public ClassificationCalibrationSnapshot Snapshot(string correlationId, string runId) =>
        new(correlationId, runId, Interlocked.Exchange(ref _samples, 0), Interlocked.Exchange(ref _agreements, 0));
}

public static class ClassificationCalibrationFileWriter
{
    public static void Write(string? workspaceRoot, ClassificationCalibrationSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        var path = Path.Combine(workspaceRoot, ".garneto", "calibration", snapshot.RunId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(snapshot));
    }
}

/// <summary>Buffered classifier evidence of the run, logged at run end.</summary>
public sealed class ClassifierRunDemoInstruments
{
    public static ClassifierRunDemoInstruments Current { get; } = new();

    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _evidence = new();

    public void Add(string evidence) => _evidence.Enqueue(evidence);

    public void Append(string correlationId, ILogger logger)
    {
        while (_evidence.TryDequeue(out var evidence))
        {
            logger.LogInformation("[classifier] {CorrelationId} {Evidence}", correlationId, evidence);
        }
    }
}

internal static class RunMetricsFile
{
    public static void Append(string workspaceRoot, string metric, object record)
    {
        var path = Path.Combine(workspaceRoot, ".garneto", "metrics", metric + ".jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, JsonSerializer.Serialize(record) + Environment.NewLine);
    }
}

/// <summary>The run lifecycle's calls on the existing services, in the form the orchestrator makes them.</summary>
public static class AgentRunServiceExtensions
{
    public static void RecordPolicyVeto(this IAgentTelemetry telemetry, AgentPolicyVetoEvent veto) =>
        telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "policy_veto",
            SessionId = string.Empty,
            RetryReason = veto.Reason,
            AnomalyFlags = [veto.BlockedAction, veto.MatchedRule]
        });

    public static void RecordRunLatency(this IAgentTelemetry telemetry, string runId, DateTimeOffset startedAt, long elapsedMs) =>
        telemetry.Track(new AgentTelemetryEvent { EventName = "run_latency", SessionId = runId, LatencyMs = elapsedMs });

    public static Task RecordBridgeMetricsAsync(this IAgentTelemetry telemetry, string? workspaceRoot, string correlationId, int attempted, int redundantWritePrevented, int deterministicSuccess, CancellationToken cancellationToken)
    {
        if (attempted > 0)
        {
            telemetry.Track(new AgentTelemetryEvent
            {
                EventName = "structural_bridge",
                SessionId = correlationId,
                EditCount = deterministicSuccess,
                Attempt = attempted,
                AnomalyFlags = redundantWritePrevented > 0 ? [$"redundant_write_prevented={redundantWritePrevented}"] : []
            });
        }

        return Task.CompletedTask;
    }

    public static Task RecordClassificationCalibrationAsync(this IAgentTelemetry telemetry, string? workspaceRoot, string correlationId, ClassificationCalibrationSnapshot snapshot, CancellationToken cancellationToken)
    {
        telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "classification_calibration",
            SessionId = correlationId,
            Attempt = snapshot.Samples,
            EditCount = snapshot.Agreements
        });
        return Task.CompletedTask;
    }

    public static void Record(this IAgentAuditTrailService audit, AgentAuditEvent auditEvent, string runId) =>
        audit.Record(
            runId,
            auditEvent.EventType,
            Array.Empty<string>(),
            string.Join(" | ", new[] { auditEvent.Label, auditEvent.Outcome, auditEvent.MatchedRule }.Where(part => !string.IsNullOrWhiteSpace(part))));

    public static AgentTimelineEvent RecordTaskSnapshot(this IAgentTimelineService timeline, string prompt) =>
        timeline.Record(new AgentTimelineEvent
        {
            TaskId = AgentRunIdGenerator.Current?.RunId ?? string.Empty,
            Stage = "task",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Running,
            Title = "USER TASK SNAPSHOT",
            Message = prompt
        });

    /// <summary>The run-start checkpoint; files join it as the run changes them.</summary>
    public static Task<CheckpointSnapshot> CreateAsync(this ICheckpointManager checkpoints, string taskId, Func<AgentStreamEvent, Task>? onStream, CancellationToken cancellationToken) =>
        Task.FromResult(checkpoints.CreateCheckpoint(taskId, Array.Empty<string>()));

    /// <summary>
    /// The run's new-file baseline: its checkpoint, under the run's id, opened as the run starts.
    /// Each file the run writes joins it the moment before it lands (<see cref="FoldIntoBaseline"/>):
    /// an existing file with its content then, a new file as one that did not exist. The task's
    /// rollback so restores the files the run wrote and removes the ones it created. Contents are
    /// taken per written file, not for the whole workspace here: the checkpoint manager keeps every
    /// snapshot for the worker's life, and rollback restores only the files the run wrote.
    /// </summary>
    public static Task CreateNewFileBaselineAsync(this ICheckpointManager checkpoints, CancellationToken cancellationToken)
    {
        if (AgentRunIdGenerator.Current?.RunId is { } runId)
        {
            checkpoints.CreateCheckpoint(runId, Array.Empty<string>());
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Folds the files a run is about to write into the task's latest checkpoint, its baseline (a
    /// new checkpoint when it has none): a file the checkpoint lacks joins it with its content now,
    /// or as one that did not exist.
    /// </summary>
    public static CheckpointSnapshot FoldIntoBaseline(this ICheckpointManager checkpoints, string taskId, IReadOnlyList<string> paths)
    {
        if (checkpoints.GetLatest(taskId) is not { } baseline)
        {
            return checkpoints.CreateCheckpoint(taskId, paths);
        }

        lock (baseline.Files)
        {
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).Where(path => !baseline.Files.Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase))).ToArray())
            {
                var content = File.Exists(path) ? File.ReadAllText(path) : null;
                baseline.Files.Add(new CheckpointFileSnapshot { Path = path, OriginalContent = content ?? string.Empty, OriginalHash = content is null ? string.Empty : new ContentHashService().Compute(content), Existed = content is not null });
            }
        }

        return baseline;
    }

    /// <summary>The run's outcome as an awareness state: its final text, status and changed files.</summary>
    public static AgentActionAwarenessState ProjectOutcome(this IActionAwarenessStateProjector projector, string runId, AgentResponse response) =>
        projector.ApplyExecution(AgentActionAwarenessState.Empty, new AgentActionExecutionResult
        {
            ActionId = runId,
            TaskId = runId,
            ActionType = AgentActionType.Generate,
            Status = string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase) ? AgentActionStatus.Failed : AgentActionStatus.Succeeded,
            FailureType = response.FailureType,
            Message = response.UserVisibleMessage ?? response.Content,
            ChangedFiles = response.ChangedFiles
        });

    /// <summary>Captures each entry of a multi-entry message as an open note of the session.</summary>
    public static IReadOnlyList<CapturedRequest> Write(this ICapturedRequestLedger ledger, AgentRequest request, string input, Func<AgentStreamEvent, Task>? onStream)
    {
        var workspaceRoot = request.Context.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return Array.Empty<CapturedRequest>();
        }

        return SequenceParser.Parse(input)
            .Select(entry => ledger.Capture(workspaceRoot, request.SessionId ?? string.Empty, entry, CapturedRequestKind.Note))
            .ToArray();
    }

    /// <summary>
    /// Waits for the captures of <see cref="Write"/> to be in the ledger. The ledger writes each
    /// capture to its file before Capture returns, so they are there when Write returns.
    /// </summary>
    public static Task SettleWriteAsync(this ICapturedRequestLedger ledger, CancellationToken cancellationToken) => Task.CompletedTask;
}
