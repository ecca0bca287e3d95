/*
 * Appends one JSON line per stream event or usage summary to a per-task file under a single
 * directory, and deletes aged files on request. Both write paths build an anonymous record,
 * serialize it with the Web defaults, resolve the task's file path through a cache, and append
 * while holding one shared lock. The usage summary is written at most once per task, but the claim
 * is released when the write fails so a later call can try again. RemoveOldTraces runs separately
 * from the write paths and judges age by each file's last write time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Agent.Observability;

/// <summary>
/// Persists an AgentTask's user-visible trail as a date-partitioned JSONL file.
///
/// This is deliberately a capped product trace, not the full telemetry system.
/// Whole prompts, model reasoning, file contents, diffs, and command output are
/// never stored here.
/// Field lengths and list sizes are capped so the file stays skimmable and a
/// runaway event cannot balloon it.
///
/// A failed write is swallowed: observability must never disturb the run it
/// observes. Each event is appended the instant it is produced.
/// </summary>
public sealed class RunTraceWriter
{
    private readonly string _directory;
    /// <summary>
    /// Caches each task's file path on its first write, so the UTC date prefix is fixed at that
    /// moment and every later line for the task lands in the same file even after the date changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pathByTask;
    /// <summary>
    /// Marks tasks whose usage line has been claimed; only the presence of a key matters, and the
    /// byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _usageWritten;
    /// <summary>
    /// One lock serves all tasks, so no two appends from this instance run at the same time.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// MaxFieldCharacters limits the clipped text fields, and MaxListItems limits the files and
    /// targets lists.
    /// </summary>
    private const int MaxFieldCharacters = 1000;
    private const int MaxListItems = 10;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public RunTraceWriter(string directory)
    {
        _directory = directory;
        _pathByTask = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        _usageWritten = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    }

    public string Directory => _directory;

    /// <summary>
    /// Writes a single run_usage line for a task; the status is optional and may be null in the
    /// output.
    /// </summary>
    public void WriteUsage(string taskId, AgentRunUsage usage, string? status = null)
    {
        // Skips blank ids and usage with nothing to report: no counters, no phase timing and no
        // proof metrics.
        if (string.IsNullOrWhiteSpace(taskId)
            || (usage.IsEmpty && usage.PhaseWallTime is null && usage.ProofMetrics is null))
        {
            return;
        }

        // The claim is taken before writing, so a second call for the same task returns here even
        // if it races the first.
        if (!_usageWritten.TryAdd(taskId, 0))
        {
            return;
        }

        try
        {
            // Only the per-model entries carry cached prompt tokens; the top-level totals list
            // prompt and completion tokens alone.
            var record = new
            {
                ts = DateTimeOffset.UtcNow,
                kind = "run_usage",
                status,
                llmCalls = usage.LlmCalls,
                promptTokens = usage.PromptTokens,
                completionTokens = usage.CompletionTokens,
                phaseWallTime = usage.PhaseWallTime,
                subInvestigations = usage.SubInvestigations,
                proofMetrics = usage.ProofMetrics,
                byModel = usage.ByModel.Select(model => new
                {
                    model = model.Model,
                    calls = model.Calls,
                    promptTokens = model.PromptTokens,
                    cachedPromptTokens = model.CachedPromptTokens,
                    completionTokens = model.CompletionTokens
                }).ToArray()
            };
            var line = JsonSerializer.Serialize(record, Json);
            var file = _pathByTask.GetOrAdd(taskId, id =>
                Path.Combine(_directory, $"{DateTime.UtcNow:yyyyMMdd}-{SafeName(id)}.jsonl"));
            lock (_sync)
            {
                // Creating the directory inside the lock recreates it if it was removed between
                // writes; the call does nothing when it already exists.
                System.IO.Directory.CreateDirectory(_directory);
                File.AppendAllText(file, line + "\n");
            }
        }
        catch (Exception)
        {
            // Releasing the claim lets a later WriteUsage call for this task retry instead of
            // staying silently skipped.
            _usageWritten.TryRemove(taskId, out _);
        }
    }

    /// <summary>
    /// Appends one capped line for a stream event; blank ids are ignored, and any exception thrown
    /// while building, serializing or appending is swallowed.
    /// </summary>
    public void Write(string taskId, AgentStreamEvent streamEvent)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        try
        {
            // Three text fields are clipped: the message, the narration text and the system-step
            // subject. The files and action targets keep only their first ten entries, and every
            // other value is copied as it is. Each nested object is null when its source is null.
            var record = new
            {
                ts = DateTimeOffset.UtcNow,
                eventType = streamEvent.EventName,
                phase = streamEvent.Type,
                taskStatus = streamEvent.TaskStatus,
                step = streamEvent.CurrentStep,
                progress = streamEvent.Progress,
                message = Clip(streamEvent.Message),
                narration = streamEvent.Narration is null
                    ? null
                    : new
                    {
                        type = streamEvent.Narration.EventType,
                        text = Clip(streamEvent.Narration.Content),
                        relatedFile = streamEvent.Narration.RelatedFile
                    },
                files = streamEvent.Files?.Take(MaxListItems).ToArray(),
                actionRequest = streamEvent.ActionRequest is null
                    ? null
                    : new
                    {
                        id = streamEvent.ActionRequest.ActionId,
                        tool = streamEvent.ActionRequest.Tool,
                        targets = streamEvent.ActionRequest.Targets.Take(MaxListItems).ToArray()
                    },
                actionDecision = streamEvent.ActionDecision is null
                    ? null
                    : new
                    {
                        id = streamEvent.ActionDecision.ActionId,
                        decision = streamEvent.ActionDecision.Decision,
                        source = streamEvent.ActionDecision.Source
                    },
                actionResult = streamEvent.ActionResult is null
                    ? null
                    : new
                    {
                        id = streamEvent.ActionResult.ActionId,
                        tool = streamEvent.ActionResult.ToolName,
                        status = streamEvent.ActionResult.Status.ToString(),
                        targetPath = streamEvent.ActionResult.TargetPath
                    },
                systemStep = streamEvent.SystemStep is null
                    ? null
                    : new
                    {
                        id = streamEvent.SystemStep.Id,
                        kind = streamEvent.SystemStep.Kind,
                        outcome = streamEvent.SystemStep.Outcome,
                        file = streamEvent.SystemStep.File,
                        subject = Clip(streamEvent.SystemStep.Subject),
                        proof = streamEvent.SystemStep.Proof,
                        reusedExecutionId = streamEvent.SystemStep.ReusedExecutionId,
                        durationMs = streamEvent.SystemStep.DurationMs
                    }
            };

            var line = JsonSerializer.Serialize(record, Json);
            // Uses the same path factory as WriteUsage, so whichever call runs first for a task
            // decides the file name.
            var file = _pathByTask.GetOrAdd(taskId, id =>
                Path.Combine(_directory, $"{DateTime.UtcNow:yyyyMMdd}-{SafeName(id)}.jsonl"));

            lock (_sync)
            {
                System.IO.Directory.CreateDirectory(_directory);
                File.AppendAllText(file, line + "\n");
            }
        }
        catch (Exception)
        {
            // By design: a trace failure must not reach the run it instruments.
        }
    }

    /// <summary>
    /// Deletes every .jsonl file in the directory whose last write time is older than now minus
    /// maximumAge, whichever task or instance wrote it. The date in the name plays no part, and a
    /// file that is still being appended stays fresh. A task whose path is still cached gets its
    /// file created again on its next write.
    /// </summary>
    public void RemoveOldTraces(TimeSpan maximumAge)
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                return;
            }

            // For example, a maximumAge of seven days removes files that have not been modified
            // during the last seven days.
            var cutoff = DateTime.UtcNow - maximumAge;
            foreach (var file in System.IO.Directory.EnumerateFiles(_directory, "*.jsonl"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception)
        {
            // Retention is best-effort and must not block reads or writes.
        }
    }

    /// <summary>
    /// Text longer than 1000 characters keeps its first 1000 and gains an ellipsis, giving 1001
    /// characters. Null and shorter text pass through unchanged.
    /// </summary>
    private static string? Clip(string? text) =>
        text is not null && text.Length > MaxFieldCharacters
            ? text[..MaxFieldCharacters] + "…"
            : text;

    /// <summary>
    /// Replaces every character other than a letter, a digit, '-' or '_' with '_', so "run 7/x"
    /// becomes "run_7_x" and the id cannot add path separators.
    /// </summary>
    private static string SafeName(string taskId) =>
        new(taskId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}
