/*
 * Tracks how much of a conversation's retained context is in use, and compacts it, rolls it over
 * into a new conversation or deletes it. Each public entry point resolves a conversation key from
 * the session id and workspace, then does its work while holding that key's semaphore from _gates.
 * Usage comes from the conversation log: raw messages after the latest summary's covered range,
 * plus the summary itself, measured against MaxRetainedTokens. Every status calculation saves the
 * session record and bumps its version. Compaction runs through an optional compactor, and
 * rollover seeds a child conversation with a summary entry built from handoff memory.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent.Context;

public sealed class ConversationContextService : IConversationContextService
{
    /// <summary>
    /// Rollover summaries start with this prefix. BuildHandoffMemory drops any assistant first line
    /// that starts with it, so an earlier handoff summary is not carried forward again as a
    /// decision.
    /// </summary>
    public const string MemoryPrefix = "[GarneTo conversation memory]";

    private readonly ConversationContextOptions _options;
    private readonly ISessionContextStore _sessions;
    private readonly ISessionContextKeyResolver _keys;
    private readonly ICompressionArchiveStore _archives;
    private readonly ILogger<ConversationContextService> _logger;
    private readonly IConversationPromptFootprintRecorder _promptFootprints;
    private readonly Persistence.IConversationLog _conversationLog;
    private readonly IConversationContextAssembler _conversationContextAssembler;
    private readonly IConversationCompactor? _conversationCompactor;
    /// <summary>
    /// Holds one SemaphoreSlim(1,1) per conversation key, with keys compared case-insensitively so
    /// differently cased keys share a gate. These gates are not reentrant: code that already holds
    /// a gate calls only private helpers that take no gate, and calling a public method for the
    /// same key from inside would wait forever.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);

    public ConversationContextService(
        IOptions<ConversationContextOptions> options,
        ISessionContextStore sessions,
        ISessionContextKeyResolver keys,
        ICompressionArchiveStore archives,
        ILogger<ConversationContextService> logger,
        Persistence.IConversationLog conversationLog,
        IConversationContextAssembler conversationContextAssembler,
        IConversationPromptFootprintRecorder? promptFootprints = null,
        IConversationCompactor? conversationCompactor = null)
    {
        // Validation runs here, so bad configuration throws when the service is constructed rather
        // than on first use.
        _options = Validate(options.Value);
        _sessions = sessions;
        _keys = keys;
        _archives = archives;
        _logger = logger;
        // A missing recorder is replaced by a null-object recorder, so the Peak, LatestWindow and
        // Delete calls further down need no null checks.
        _promptFootprints = promptFootprints ?? NullConversationPromptFootprintRecorder.Instance;
        _conversationLog = conversationLog;
        _conversationContextAssembler = conversationContextAssembler;
        _conversationCompactor = conversationCompactor;
    }

    /// <summary>
    /// Even a status read is a write: CalculateAndPersistStatusAsync saves the session record,
    /// recomputes NewThreadRecommended and increments the version.
    /// </summary>
    public async Task<ConversationContextStatus> GetStatusAsync(string? sessionId, string? workspaceRoot, CancellationToken cancellationToken = default)
    {
        // ResolveKey throws ArgumentException before any gate is taken if neither id nor workspace
        // resolves to a key.
        var key = ResolveKey(sessionId, workspaceRoot);
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await CalculateAndPersistStatusAsync(key, workspaceRoot, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Compaction runs only when forced or when usage reaches CompactionPercent. For example, with
    /// MaxRetainedTokens 10,000 and CompactionPercent 80, 7,900 retained tokens is 79% and the
    /// method returns the retained messages unchanged.
    /// </summary>
    public async Task<ConversationContextUpdateResult> RecordAndCompactIfNeededAsync(string? sessionId, string? workspaceRoot, bool force = false, CancellationToken cancellationToken = default)
    {
        var key = ResolveKey(sessionId, workspaceRoot);
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var status = await CalculateAndPersistStatusAsync(key, workspaceRoot, cancellationToken);
            if (!force && status.UsagePercent < _options.CompactionPercent)
            {
                return new ConversationContextUpdateResult(status, false, AssembleRetainedMessages(key));
            }

            // Without a compactor, compaction is a no-op.
            if (_conversationCompactor is null)
            {
                return new ConversationContextUpdateResult(status, false, AssembleRetainedMessages(key));
            }

            return await CompactAppendOnlyAsync(key, workspaceRoot, status, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Moves the session's compaction state through "compressing" and then to "idle", "failed" or
    /// "compacted". The record is saved before the compactor runs, so the in-progress state is
    /// stored while it works. Every save increments the version, and callers must already hold the
    /// key's gate.
    /// </summary>
    private async Task<ConversationContextUpdateResult> CompactAppendOnlyAsync(
        string key, string? workspaceRoot, ConversationContextStatus status, CancellationToken cancellationToken)
    {
        var context = await LoadOrCreateSessionAsync(key, workspaceRoot, cancellationToken);
        context.ConversationCompactionState = "compressing";
        context.ConversationContextVersion++;
        await _sessions.SaveAsync(context, cancellationToken);
        // The null-forgiving operator relies on RecordAndCompactIfNeededAsync having returned
        // early when no compactor is configured.
        var result = await _conversationCompactor!.CompactAsync(key, cancellationToken);
        if (!result.Compacted)
        {
            // A result with no failure reason ends as "idle" with no new-thread recommendation. A
            // failure reason ends as "failed", and CalculateAndPersistStatusAsync keeps
            // recommending a new thread for as long as the state stays "failed".
            context.ConversationCompactionState = string.IsNullOrWhiteSpace(result.FailureReason) ? "idle" : "failed";
            context.NewThreadRecommended = !string.IsNullOrWhiteSpace(result.FailureReason);
            context.ConversationContextVersion++;
            await _sessions.SaveAsync(context, cancellationToken);
            // Returns the status measured before the attempt, since nothing was compacted.
            return new ConversationContextUpdateResult(status, false, AssembleRetainedMessages(key));
        }

        context.ConversationCompactionCount++;
        context.ConversationLastCompactedAtUtc = DateTimeOffset.UtcNow;
        context.ConversationCompactionState = "compacted";
        context.ConversationContextVersion++;
        await _sessions.SaveAsync(context, cancellationToken);
        // Status is measured again because the compactor's appended summary changes the
        // raw/distilled split. This also saves the record once more and bumps the version a
        // further time.
        var refreshed = await CalculateAndPersistStatusAsync(key, workspaceRoot, cancellationToken);
        _logger.LogInformation(
            "Conversation context compacted by appending a cited summary. conversationId={ConversationId} summaryCount={SummaryCount}",
            key,
            context.ConversationCompactionCount);
        return new ConversationContextUpdateResult(refreshed, true, AssembleRetainedMessages(key));
    }

    /// <summary>
    /// Lets the assembler choose messages within the MaxRetainedTokens budget and copies only role
    /// and content. ToArray fixes the result, so enumerating it again does not call the assembler
    /// again.
    /// </summary>
    private IReadOnlyList<Persistence.ConversationTranscriptMessage> AssembleRetainedMessages(string key) =>
        _conversationContextAssembler.Assemble(key, _options.MaxRetainedTokens)
            .Messages.Select(message => new Persistence.ConversationTranscriptMessage(message.Role, message.Content))
            .ToArray();

    /// <summary>
    /// Only the source key's gate is held; the child key is never locked here. The order of steps
    /// is fixed: build memory from the source's retained transcript, append the summary to the
    /// child's log, save the child record, link the source to the child, then measure the child's
    /// status.
    /// </summary>
    public async Task<ConversationRolloverResult> RolloverAsync(string? sessionId, string? workspaceRoot, string? newSessionId = null, CancellationToken cancellationToken = default)
    {
        var key = ResolveKey(sessionId, workspaceRoot);
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var source = await LoadOrCreateSessionAsync(key, workspaceRoot, cancellationToken);
            var transcript = AssembleRetainedMessages(key);
            // A blank newSessionId gets a generated id: "conversation-" followed by a GUID in 32
            // hex digits. A supplied id is trimmed. Either way it passes through the key resolver
            // with the same workspace.
            var childSessionId = string.IsNullOrWhiteSpace(newSessionId) ? $"conversation-{Guid.NewGuid():N}" : newSessionId.Trim();
            var childKey = ResolveKey(childSessionId, workspaceRoot);
            var memory = BuildHandoffMemory(source, key, childKey, transcript);
            var summary = BuildMemorySummary(memory, _options.HandoffMemoryMaxTokens);

            // The child inherits the source's objectives and work state. ToList gives the child
            // its own list instances, so later edits to one record's lists do not touch the other.
            // If the source has no active work item, a new id is generated, while ParentWorkItemId
            // keeps the source's value even when blank.
            var childContext = new SessionContextRecord
            {
                SessionId = childKey,
                WorkspaceRoot = workspaceRoot ?? source.WorkspaceRoot,
                ActiveObjective = source.ActiveObjective,
                OriginalObjective = source.OriginalObjective,
                ActiveWorkItemId = string.IsNullOrWhiteSpace(source.ActiveWorkItemId) ? Guid.NewGuid().ToString("N") : source.ActiveWorkItemId,
                ParentWorkItemId = source.ActiveWorkItemId,
                BranchId = source.BranchId,
                ParentBranchId = source.ParentBranchId,
                ObjectiveLineage = source.ObjectiveLineage.ToList(),
                ActiveArtifactTargets = source.ActiveArtifactTargets.ToList(),
                LastCheckpointId = source.LastCheckpointId,
                UnresolvedWorkSummary = source.UnresolvedWorkSummary,
                KeyFindingsSummary = source.KeyFindingsSummary,
                LastTaskType = source.LastTaskType,
                LastResolvedFiles = source.LastResolvedFiles.ToList(),
                CompletedChangeSummary = source.CompletedChangeSummary.ToList(),
                RemainingIssueSummary = source.RemainingIssueSummary.ToList(),
                ParentConversationId = key,
                HandoffMemoryId = memory.MemoryId,
                ContinuationReason = "context_rollover",
                HandoffMemory = memory,
                ConversationMemorySummary = summary,
                ConversationCompactionState = "handoff",
                ConversationMaximumTokens = _options.MaxRetainedTokens,
                ConversationContextVersion = 1,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            // The payload's coveredThroughEntryId of 0 makes CalculateLogTokens count every later
            // child entry as raw. This summary, whose kind contributes no raw tokens, is counted
            // as distilled. The idempotency key is derived from the source conversation key.
            _conversationLog.Append(new Persistence.ConversationEntryDraft(
                childKey,
                Persistence.ConversationEntryKind.Summary,
                "assistant",
                MemoryPrefix + "\n" + summary,
                IdempotencyKey: "rollover:" + key,
                Payload: System.Text.Json.JsonSerializer.SerializeToElement(new { coveredThroughEntryId = 0L, archiveMessageIds = Array.Empty<string>(), parentConversationId = key, handoffMemoryId = memory.MemoryId }),
                SessionId: childSessionId,
                WorkspaceRoot: workspaceRoot,
                Title: BuildRolloverTitle(source)));
            // The child record is saved before the source records the child's id.
            await _sessions.SaveAsync(childContext, cancellationToken);
            source.ChildConversationId = childKey;
            // The recommendation is cleared because a child now exists. The next status
            // calculation on the source sets it again if usage is still at or above
            // CompactionPercent.
            source.NewThreadRecommended = false;
            source.ConversationContextVersion++;
            await _sessions.SaveAsync(source, cancellationToken);

            // This loads the child record saved just above and increments its version from 1 to 2.
            var status = await CalculateAndPersistStatusAsync(childKey, workspaceRoot, cancellationToken);
            return new ConversationRolloverResult
            {
                SourceConversationId = key,
                NewSessionId = childSessionId,
                NewConversationId = childKey,
                HandoffMemoryId = memory.MemoryId,
                Summary = summary,
                ContextStatus = status
            };
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<bool> DeleteAsync(string? sessionId, string? workspaceRoot, CancellationToken cancellationToken = default) =>
        DeleteByKeyAsync(ResolveKey(sessionId, workspaceRoot), cancellationToken);

    /// <summary>
    /// Counts only keys whose log deletion returned true. Project conversations and failed
    /// deletions are not counted. A pass that deletes nothing ends the loop, because relisting the
    /// same undeletable conversations would otherwise repeat forever. For example, if a pass
    /// deletes 497 of 500 listings and the next pass lists only the 3 project conversations, the
    /// count stays at 497 and the loop stops.
    /// </summary>
    public async Task<int> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        var deleted = 0;
        while (true)
        {
            // Cancellation is checked once per pass; gate waits inside DeleteByKeyAsync also
            // observe the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Each pass asks again for the first 500 listings and stops when the log lists none
            // or a pass deletes nothing.
            var page = _conversationLog.List(500);
            if (page.Count == 0)
            {
                break;
            }
            var deletedBefore = deleted;
            foreach (var listing in page)
            {
                if (await DeleteByKeyAsync(listing.ConversationKey, cancellationToken))
                {
                    deleted++;
                }
            }
            if (deleted == deletedBefore)
            {
                break;
            }
        }
        return deleted;
    }

    /// <summary>
    /// Removes archives, the session record, prompt footprints and finally the log, all under the
    /// key's gate. The return value reflects only the log deletion.
    /// </summary>
    private async Task<bool> DeleteByKeyAsync(string key, CancellationToken cancellationToken)
    {
        // Project-scoped conversations are not deleted here.
        if (_conversationLog.IsProjectConversation(key))
        {
            return false;
        }
        // The gate is taken after the project check, so project conversations are rejected without
        // waiting on another operation.
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            await _archives.DeleteBySessionAsync(key, cancellationToken);
            await _sessions.DeleteAsync(key, cancellationToken);
            _promptFootprints.Delete(key);
            return _conversationLog.Delete(key);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Retained tokens are raw plus distilled. The checked addition throws OverflowException
    /// instead of wrapping. Usage is rounded to two decimals: 4,500 retained of 10,000 gives 45.0.
    /// The zero guard cannot trigger once Validate has passed.
    /// </summary>
    private async Task<ConversationContextStatus> CalculateAndPersistStatusAsync(string key, string? workspaceRoot, CancellationToken cancellationToken)
    {
        var (rawTokens, distilledTokens) = CalculateLogTokens(key);
        var retainedTokens = checked(rawTokens + distilledTokens);
        var usagePercent = _options.MaxRetainedTokens == 0 ? 0 : Math.Round(retainedTokens * 100.0 / _options.MaxRetainedTokens, 2);
        var context = await LoadOrCreateSessionAsync(key, workspaceRoot, cancellationToken);
        context.ConversationMaximumTokens = _options.MaxRetainedTokens;
        context.ConversationRawTokens = rawTokens;
        context.ConversationDistilledTokens = distilledTokens;
        context.ConversationRetainedTokens = retainedTokens;
        // Recomputed on every call rather than only set. Usage at or above CompactionPercent, or a
        // "failed" compaction state, makes it true; otherwise an earlier true value is cleared.
        context.NewThreadRecommended = usagePercent >= _options.CompactionPercent || context.ConversationCompactionState == "failed";
        context.ConversationContextVersion++;
        await _sessions.SaveAsync(context, cancellationToken);
        var peak = _promptFootprints.Peak(key);
        // Prompt usage is based on the recorded peak prompt. A peak of 96,000 tokens in a
        // 128,000-token window gives 75.0, and a missing peak or non-positive window gives 0.
        var promptUsagePercent = peak is null || peak.ModelContextWindowTokens <= 0 ? 0 : Math.Round(peak.PromptTokens * 100.0 / peak.ModelContextWindowTokens, 2);
        // AvailableTokens stops at 0 when retained tokens exceed the maximum, while UsagePercent
        // can go above 100.
        return new ConversationContextStatus
        {
            ConversationId = key,
            PeakPromptTokens = peak?.PromptTokens ?? 0,
            ModelContextWindowTokens = peak?.ModelContextWindowTokens ?? 0,
            PromptUsagePercent = promptUsagePercent,
            ContextWindow = ContextWindowStatus(_promptFootprints.LatestWindow(key)),
            MaximumTokens = _options.MaxRetainedTokens,
            RawTokens = rawTokens,
            DistilledTokens = distilledTokens,
            RetainedTokens = retainedTokens,
            AvailableTokens = Math.Max(0, _options.MaxRetainedTokens - retainedTokens),
            UsagePercent = usagePercent,
            WarningPercent = _options.WarningPercent,
            CompactionPercent = _options.CompactionPercent,
            CriticalPercent = _options.CriticalPercent,
            CompactionState = context.ConversationCompactionState,
            CompactionCount = context.ConversationCompactionCount,
            LastCompactedAt = context.ConversationLastCompactedAtUtc,
            NewThreadRecommended = context.NewThreadRecommended,
            Version = context.ConversationContextVersion
        };
    }

    /// <summary>
    /// Returns null when there is no reading or the window size is not positive, which also
    /// prevents division by zero below.
    /// </summary>
    private ConversationContextWindowStatus? ContextWindowStatus(ContextWindowReading? reading)
    {
        if (reading is null || reading.WindowTokens <= 0)
        {
            return null;
        }
        // Reserves the share of the window above CompactionPercent, multiplying in long so large
        // windows do not overflow int. For a 200,000-token window at 80%, the buffer is 40,000;
        // with 150,000 used, free tokens are 10,000 and usage is 75.0.
        var compactionBufferTokens = (int)((long)reading.WindowTokens * Math.Clamp(100 - _options.CompactionPercent, 0, 100) / 100L);
        return new ConversationContextWindowStatus
        {
            UsedTokens = reading.UsedTokens,
            WindowTokens = reading.WindowTokens,
            UsagePercent = Math.Round(reading.UsedTokens * 100.0 / reading.WindowTokens, 2),
            CompactionBufferTokens = compactionBufferTokens,
            FreeTokens = Math.Max(0, reading.WindowTokens - reading.UsedTokens - compactionBufferTokens),
            Parts = reading.Parts.Select(part => new ConversationContextWindowPart(part.Part, part.Tokens)).ToArray(),
            MeasuredAt = reading.MeasuredAt
        };
    }

    /// <summary>
    /// Reads the whole log into memory in pages of 5,000. The last EntryId seen is passed as the
    /// next cursor. Reading stops on an empty page or a page shorter than 5,000.
    /// </summary>
    private (int RawTokens, int DistilledTokens) CalculateLogTokens(string key)
    {
        var entries = new List<Persistence.ConversationEntry>();
        var cursor = 0L;
        while (true)
        {
            var page = _conversationLog.Read(key, cursor, 5000);
            if (page.Count == 0)
            {
                break;
            }
            entries.AddRange(page);
            cursor = page[^1].EntryId;
            if (page.Count < 5000)
            {
                break;
            }
        }
        // Only the latest summary counts. Its payload's coveredThroughEntryId marks the entries it
        // replaces; a missing payload, a non-object payload or a non-integer value leaves 0, and
        // negative values are raised to 0. For example, a summary covering entries through 120
        // leaves entries from 121 onward counted as raw.
        var summary = entries.LastOrDefault(entry => entry.Kind == Persistence.ConversationEntryKind.Summary);
        long coveredThrough = 0;
        if (summary?.Payload is { } payload && payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            payload.TryGetProperty("coveredThroughEntryId", out var cover) && cover.TryGetInt64(out var number))
        {
            coveredThrough = Math.Max(0, number);
        }
        // Only user and assistant messages, and events that ConversationToolWork.Describe
        // recognises, add raw tokens. Every other entry kind, summaries included, adds 0.
        var rawTokens = entries.Where(entry => entry.EntryId > coveredThrough).Sum(entry => entry.Kind switch
        {
            Persistence.ConversationEntryKind.UserMessage or Persistence.ConversationEntryKind.AssistantMessage => TokenEstimator.Estimate(entry.Content),
            Persistence.ConversationEntryKind.Event when ConversationToolWork.Describe(entry) is { } work => TokenEstimator.Estimate(work.Full),
            _ => 0
        });
        var distilledTokens = summary is null ? 0 : TokenEstimator.Estimate(summary.Content);
        return (rawTokens, distilledTokens);
    }

    /// <summary>
    /// Decisions are the first lines of the last eight assistant messages whose first line is not
    /// blank and is not an earlier memory summary. Pending and completed work fall back to
    /// splitting the free-text summaries when their lists are empty. Relevant files put resolved
    /// files ahead of artifact targets, remove case-insensitive duplicates and keep at most 50. The
    /// next action falls back from the first pending item to the frontier summary to a fixed
    /// default sentence.
    /// </summary>
    private static ConversationHandoffMemory BuildHandoffMemory(SessionContextRecord context, string sourceConversationId, string targetConversationId, IReadOnlyList<Persistence.ConversationTranscriptMessage> messages)
    {
        var decisions = messages
            .Where(message => message.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase))
            .Select(message => FirstLine(message.Content))
            .Where(text => !string.IsNullOrWhiteSpace(text) && !text.StartsWith(MemoryPrefix, StringComparison.Ordinal))
            .TakeLast(8)
            .ToArray();
        var pending = context.RemainingIssueSummary.Count > 0 ? context.RemainingIssueSummary : SplitSummary(context.UnresolvedWorkSummary);
        var completed = context.CompletedChangeSummary.Count > 0 ? context.CompletedChangeSummary : SplitSummary(context.KeyFindingsSummary);
        return new ConversationHandoffMemory
        {
            SourceConversationId = sourceConversationId,
            TargetConversationId = targetConversationId,
            WorkspaceIdentity = context.WorkspaceRoot,
            ActiveObjective = context.ActiveObjective,
            OriginalObjective = context.OriginalObjective,
            CompletedWork = completed,
            PendingWork = pending,
            Decisions = decisions,
            Constraints = Array.Empty<string>(),
            RelevantFiles = context.LastResolvedFiles.Concat(context.ActiveArtifactTargets).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToArray(),
            UnresolvedIssues = pending,
            VerificationState = context.LastVerificationPassed ? ["Latest verification passed."] : Array.Empty<string>(),
            LastCheckpointId = context.LastCheckpointId,
            NextRecommendedAction = pending.FirstOrDefault() ?? context.ActiveFrontierSummary ?? "Continue the active objective."
        };
    }

    /// <summary>
    /// Sections with no non-blank values are left out, including the checkpoint section when no
    /// checkpoint id is set.
    /// </summary>
    private static string BuildMemorySummary(ConversationHandoffMemory memory, int maxTokens)
    {
        var builder = new StringBuilder();
        builder.AppendLine("## Context carried forward");
        AppendSection(builder, "Active objective", [memory.ActiveObjective]);
        AppendSection(builder, "Completed work", memory.CompletedWork);
        AppendSection(builder, "Pending work", memory.PendingWork);
        AppendSection(builder, "Recent decisions", memory.Decisions);
        AppendSection(builder, "Relevant files", memory.RelevantFiles);
        AppendSection(builder, "Verification", memory.VerificationState);
        AppendSection(builder, "Next recommended action", [memory.NextRecommendedAction]);
        if (!string.IsNullOrWhiteSpace(memory.LastCheckpointId))
        {
            AppendSection(builder, "Latest checkpoint", [memory.LastCheckpointId]);
        }
        // Uses four characters per token, with a floor of 1,000 characters: 200 tokens allows
        // 1,000 characters and 2,000 tokens allows 8,000. Truncation cuts by character count and
        // can end mid-line.
        var maxCharacters = Math.Max(1_000, maxTokens * 4);
        return Truncate(builder.ToString().Trim(), maxCharacters);
    }

    private static void AppendSection(StringBuilder builder, string title, IEnumerable<string> values)
    {
        // Keeps the first of any case-insensitive duplicates, caps each section at 25 lines and
        // trims each line. An empty result writes no heading.
        var lines = values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Take(25).ToArray();
        if (lines.Length == 0) return;
        builder.AppendLine($"### {title}");
        foreach (var line in lines) builder.AppendLine($"- {line.Trim()}");
    }

    /// <summary>
    /// A newly built record is not saved here; the callers save it after changing it.
    /// </summary>
    private async Task<SessionContextRecord> LoadOrCreateSessionAsync(string key, string? workspaceRoot, CancellationToken cancellationToken)
    {
        return await _sessions.LoadAsync(key, cancellationToken) ?? new SessionContextRecord
        {
            SessionId = key,
            WorkspaceRoot = workspaceRoot ?? string.Empty,
            ConversationMaximumTokens = _options.MaxRetainedTokens,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    private string ResolveKey(string? sessionId, string? workspaceRoot) =>
        _keys.Resolve(sessionId, workspaceRoot) ??
        throw new ArgumentException("A conversation session id or workspace is required.");

    /// <summary>
    /// Splits on carriage returns, line feeds and semicolons, so "fix tests; update docs" becomes
    /// two items; at most 25 items are kept.
    /// </summary>
    private static IReadOnlyList<string> SplitSummary(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(25).ToArray();

    /// <summary>
    /// Returns the first non-blank trimmed line, or an empty string when there is none.
    /// </summary>
    private static string FirstLine(string value) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? string.Empty;
    /// <summary>
    /// Objectives longer than the room left after "Continued: " are cut so the whole title is at
    /// most 80 characters.
    /// </summary>
    private static string BuildRolloverTitle(SessionContextRecord source) =>
        Truncate(string.IsNullOrWhiteSpace(source.ActiveObjective) ? "Continued conversation" : "Continued: " + source.ActiveObjective, 80);

    /// <summary>
    /// Cuts at exactly maxLength characters with no marker added.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// Requires a positive MaxRetainedTokens and 1 ≤ WarningPercent &lt; CompactionPercent &lt;
    /// CriticalPercent ≤ 100. It also requires 0 &lt; CompactionTargetPercent &lt;
    /// CompactionPercent and a positive handoff budget. For example, 70/80/95 with a target of 50
    /// passes, while a target of 80 fails.
    /// </summary>
    private static ConversationContextOptions Validate(ConversationContextOptions options)
    {
        if (options.MaxRetainedTokens <= 0 || options.WarningPercent is < 1 or > 100 ||
            options.CompactionPercent <= options.WarningPercent || options.CriticalPercent <= options.CompactionPercent ||
            options.CriticalPercent > 100 || options.CompactionTargetPercent <= 0 ||
            options.CompactionTargetPercent >= options.CompactionPercent || options.HandoffMemoryMaxTokens <= 0)
        {
            throw new InvalidOperationException("ConversationContext configuration is invalid.");
        }
        return options;
    }
}
