/*
 * Keeps an in-memory, per-session record of pilot-mode activity (agent runs, file review decisions
 * and user feedback) and exports it as JSON or CSV. RecordRun turns an agent response into a
 * PilotRunRecord: it takes the audit trail from the response or from the audit service, cuts the
 * prompt to length and redacts it through the policy service, and collects edits, diffs and the
 * resolved file scope. Sessions live in a concurrent dictionary, and each SessionState has its own
 * lock object that guards its lists. Each list is trimmed oldest-first, and the number of sessions
 * is capped by evicting the least recently updated ones. Reads copy the lists under that lock, and
 * Export builds all its artifacts from one GetSessions result. When pilot mode is off, RecordRun
 * and RecordReviewDecision return silently, the reads return null or empty, and RecordFeedback and
 * Export throw.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class PilotModeService : IPilotModeService
{
    /// <summary>
    /// Fallback key from ResolveSessionId when every candidate is null or whitespace, so calls
    /// without any session id all share one bucket.
    /// </summary>
    private const string AnonymousSessionKey = "__anonymous__";

    /// <summary>
    /// Shared by every JSON export; it sets only indentation and no naming policy, so serialized
    /// properties keep their C# names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly PilotModeOptions _options;
    private readonly IAgentAuditTrailService _auditTrailService;
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly ILogger<PilotModeService> _logger;
    /// <summary>
    /// Keys are compared case-insensitively, so "Abc" and "abc" reach the same SessionState once
    /// ResolveSessionId has trimmed them. The dictionary only protects the key set; the lists
    /// inside each value are guarded by that value's Sync lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionState> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public PilotModeService(
        IOptions<PilotModeOptions> options,
        IAgentAuditTrailService auditTrailService,
        IAgentPolicyControlService policyControlService,
        ILogger<PilotModeService> logger)
    {
        // options.Value is read once here, so every limit below comes from this single snapshot of
        // PilotModeOptions.
        _options = options.Value;
        _auditTrailService = auditTrailService;
        _policyControlService = policyControlService;
        _logger = logger;
    }

    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Nothing is recorded when pilot mode is off or the response is null. A null request is
    /// allowed: the prompt is then empty and the task type falls back to taskType or "unknown".
    /// </summary>
    public void RecordRun(AgentRequest request, AgentResponse response, string? taskId = null, string? taskType = null, string? sessionId = null)
    {
        if (!IsEnabled || response == null)
        {
            return;
        }

        // The explicit sessionId wins over the request's own id. For example (null, " s1 ")
        // resolves to "s1", and (null, null) resolves to the anonymous key.
        var resolvedSessionId = ResolveSessionId(sessionId, request?.SessionId);
        // GetOrAdd runs before the cap check, so a new session counts toward the limit that
        // EnforceSessionCap then applies by evicting the sessions updated longest ago.
        var state = _sessions.GetOrAdd(resolvedSessionId, _ => new SessionState());
        EnforceSessionCap();

        // The normalized trail feeds the approval and rejection counts, the resolved scope and the
        // stored record.
        var auditTrail = NormalizeAuditTrail(response.AuditTrail, resolvedSessionId);
        var prompt = BuildPromptSnapshot(request);
        // Each step is rebuilt through CloneStep, so the record holds its own PlanStep objects,
        // not the response's. A null plan or step list becomes an empty array.
        var plan = response.Plan?.Select(CloneStep).ToArray() ?? Array.Empty<PlanStep>();
        var steps = (response.Steps ?? Array.Empty<PlanStep>()).Select(CloneStep).ToArray();
        var edits = BuildEdits(response);
        // Collects the non-blank per-edit diffs, deduplicated by exact text. The top-level
        // response diff is added afterwards, and Diffs below deduplicates again, so a response
        // diff equal to an edit diff appears only once.
        var diffs = edits.Select(edit => edit.Diff)
            .Where(diff => !string.IsNullOrWhiteSpace(diff))
            .Select(diff => diff!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (!string.IsNullOrWhiteSpace(response.Diff))
        {
            diffs.Add(response.Diff!);
        }

        // Event types match ignoring case. For example, entries "Approval_Recorded",
        // "approval_recorded" and "rejection_recorded" give 2 approvals and 1 rejection.
        var approvalCount = auditTrail.Count(entry => string.Equals(entry.EventType, "approval_recorded", StringComparison.OrdinalIgnoreCase));
        var rejectionCount = auditTrail.Count(entry => string.Equals(entry.EventType, "rejection_recorded", StringComparison.OrdinalIgnoreCase));
        var resolvedScope = BuildResolvedScope(response, auditTrail);

        // RunId is a new GUID as 32 hex digits without hyphens ("N"). TaskId is trimmed, or null
        // when blank. BuildPassed and TestsPassed stay null when the response carried no
        // validation or test result.
        var pilotRun = new PilotRunRecord
        {
            RunId = Guid.NewGuid().ToString("N"),
            TaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim(),
            TaskType = BuildTaskType(taskType, request?.TaskType),
            TimestampUtc = DateTimeOffset.UtcNow,
            Prompt = prompt,
            ResolvedScope = resolvedScope,
            Plan = plan,
            Steps = steps,
            Edits = edits,
            Diffs = diffs.Distinct(StringComparer.Ordinal).ToArray(),
            ApprovalCount = approvalCount,
            RejectionCount = rejectionCount,
            BuildPassed = response.Validation?.Success,
            TestsPassed = response.Tests?.Success,
            Validation = response.Validation,
            Tests = response.Tests,
            Metadata = CloneMetadata(response.Metadata),
            FailureReason = BuildFailureReason(response),
            AuditTrail = auditTrail
        };

        // Only the list change needs the session lock; all the normalization above runs outside
        // it. The limit never drops below 10, so MaxRunsPerSession = 3 still keeps the newest 10
        // runs.
        lock (state.Sync)
        {
            state.Runs.Add(pilotRun);
            TrimList(state.Runs, Math.Max(10, _options.MaxRunsPerSession));
            // Refreshing this timestamp moves the session to the back of EnforceSessionCap's
            // eviction order.
            state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        _logger.LogInformation(
            "Pilot run recorded. sessionId={SessionId} runId={RunId} taskType={TaskType}",
            resolvedSessionId,
            pilotRun.RunId,
            pilotRun.TaskType);
    }

    /// <summary>
    /// Records one approve or reject choice on a file. The call is ignored when pilot mode is off
    /// or the file is blank after trimming. Backslashes become slashes, so " src\A.cs " is stored
    /// as "src/A.cs". A negative stepIndex is stored as 0, and the reason is trimmed, shortened and
    /// redacted like a feedback note.
    /// </summary>
    public void RecordReviewDecision(
        string? sessionId,
        string? taskId,
        string file,
        AgentReviewAction action,
        AgentReviewDecisionKind decision,
        string? reason,
        int stepIndex)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Only the explicit id is considered here; there is no request to fall back on.
        var resolvedSessionId = ResolveSessionId(sessionId);
        var normalizedFile = NormalizePath(file);
        if (string.IsNullOrWhiteSpace(normalizedFile))
        {
            return;
        }

        // The blank-file check above comes first, so a call that is rejected never creates an
        // empty session.
        var state = _sessions.GetOrAdd(resolvedSessionId, _ => new SessionState());
        EnforceSessionCap();

        var entry = new PilotReviewDecisionEntry
        {
            TaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim(),
            File = normalizedFile,
            Action = action,
            Decision = decision,
            Reason = NormalizeFeedbackNote(reason),
            StepIndex = Math.Max(0, stepIndex),
            TimestampUtc = DateTimeOffset.UtcNow
        };

        lock (state.Sync)
        {
            state.ReviewDecisions.Add(entry);
            TrimList(state.ReviewDecisions, Math.Max(10, _options.MaxReviewDecisionsPerSession));
            state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Unlike RecordRun, this throws: ArgumentNullException for a null request and
    /// InvalidOperationException when pilot mode is off. It returns the stored entry, with its
    /// generated FeedbackId and resolved SessionId. RunId is trimmed but not checked against the
    /// recorded runs.
    /// </summary>
    public PilotFeedbackEntry RecordFeedback(PilotFeedbackRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Pilot mode is disabled.");
        }

        var resolvedSessionId = ResolveSessionId(request.SessionId);
        var state = _sessions.GetOrAdd(resolvedSessionId, _ => new SessionState());
        EnforceSessionCap();

        var entry = new PilotFeedbackEntry
        {
            FeedbackId = Guid.NewGuid().ToString("N"),
            SessionId = resolvedSessionId,
            RunId = string.IsNullOrWhiteSpace(request.RunId) ? null : request.RunId.Trim(),
            TimestampUtc = DateTimeOffset.UtcNow,
            Rating = request.Rating,
            IssueCategory = request.IssueCategory,
            Note = NormalizeFeedbackNote(request.Note)
        };

        lock (state.Sync)
        {
            state.Feedback.Add(entry);
            // Feedback is capped at max(10, MaxFeedbackPerSession) entries; the oldest are dropped
            // first.
            TrimList(state.Feedback, Math.Max(10, _options.MaxFeedbackPerSession));
            state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        return entry;
    }

    /// <summary>
    /// Returns null both when pilot mode is off and when no such session exists; a lookup never
    /// creates a session. A null or blank id looks up the anonymous session. The snapshot is taken
    /// under the session lock, so its three arrays reflect one consistent moment.
    /// </summary>
    public PilotSessionSnapshot? GetSession(string? sessionId)
    {
        if (!IsEnabled)
        {
            return null;
        }

        var resolvedSessionId = ResolveSessionId(sessionId);
        if (!_sessions.TryGetValue(resolvedSessionId, out var state))
        {
            return null;
        }

        lock (state.Sync)
        {
            return BuildSnapshot(resolvedSessionId, state);
        }
    }

    /// <summary>
    /// A null or empty filter returns every session. Filter ids are trimmed, blank ones are
    /// dropped, and the rest match ignoring case; unknown ids simply yield nothing. The result is
    /// sorted by session id, ignoring case.
    /// </summary>
    public IReadOnlyList<PilotSessionSnapshot> GetSessions(IReadOnlyList<string>? sessionIds = null)
    {
        if (!IsEnabled)
        {
            return Array.Empty<PilotSessionSnapshot>();
        }

        var requestedSessions = (sessionIds ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var snapshots = new List<PilotSessionSnapshot>();
        // Enumerating a ConcurrentDictionary does not block writers and may or may not see
        // concurrent adds and removals. Each session is locked only while its arrays are copied.
        foreach (var pair in _sessions)
        {
            if (requestedSessions.Count > 0 && !requestedSessions.Contains(pair.Key))
            {
                continue;
            }

            lock (pair.Value.Sync)
            {
                snapshots.Add(BuildSnapshot(pair.Key, pair.Value));
            }
        }

        return snapshots
            .OrderBy(snapshot => snapshot.SessionId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// An empty format list means JSON only, and duplicate formats are collapsed so each one
    /// produces its artifacts once. Csv yields three files: runs, feedback and review decisions.
    /// All artifacts and the totals come from the same sessions list, so they agree with each
    /// other.
    /// </summary>
    public PilotExportResponse Export(PilotExportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Pilot mode is disabled.");
        }

        var sessions = GetSessions(request.SessionIds);
        var formats = request.Formats.Count == 0
            ? new[] { PilotExportFormat.Json }
            : request.Formats.Distinct().ToArray();

        // The initial capacity of 4 fits the largest case: one JSON artifact plus three CSV
        // artifacts.
        var artifacts = new List<PilotExportArtifact>(4);
        foreach (var format in formats)
        {
            switch (format)
            {
                case PilotExportFormat.Json:
                    artifacts.Add(new PilotExportArtifact
                    {
                        Format = PilotExportFormat.Json,
                        Name = "pilot-data.json",
                        ContentType = "application/json",
                        Content = JsonSerializer.Serialize(new
                        {
                            exportedAt = DateTimeOffset.UtcNow,
                            sessions
                        }, JsonOptions)
                    });
                    break;
                case PilotExportFormat.Csv:
                    artifacts.Add(new PilotExportArtifact
                    {
                        Format = PilotExportFormat.Csv,
                        Name = "pilot-runs.csv",
                        ContentType = "text/csv",
                        Content = BuildRunsCsv(sessions)
                    });
                    artifacts.Add(new PilotExportArtifact
                    {
                        Format = PilotExportFormat.Csv,
                        Name = "pilot-feedback.csv",
                        ContentType = "text/csv",
                        Content = BuildFeedbackCsv(sessions)
                    });
                    artifacts.Add(new PilotExportArtifact
                    {
                        Format = PilotExportFormat.Csv,
                        Name = "pilot-review-decisions.csv",
                        ContentType = "text/csv",
                        Content = BuildReviewDecisionsCsv(sessions)
                    });
                    break;
            }
        }

        return new PilotExportResponse
        {
            SessionCount = sessions.Count,
            RunCount = sessions.Sum(session => session.Runs.Count),
            FeedbackCount = sessions.Sum(session => session.Feedback.Count),
            ReviewDecisionCount = sessions.Sum(session => session.ReviewDecisions.Count),
            Exports = artifacts
        };
    }

    /// <summary>
    /// Uses the response's own audit entries when there are any, otherwise the audit service's
    /// entries for the session; a null from the service becomes empty. Each entry is rebuilt: the
    /// event type is trimmed (blank becomes ""), scope paths are normalized with blanks dropped and
    /// case-insensitive duplicates removed (the first spelling is kept), and a null summary becomes
    /// "".
    /// </summary>
    private IReadOnlyList<AgentAuditEntry> NormalizeAuditTrail(IReadOnlyList<AgentAuditEntry>? responseAuditTrail, string sessionId)
    {
        var source = (responseAuditTrail is { Count: > 0 }
            ? responseAuditTrail
            : _auditTrailService.GetEntries(sessionId)) ??
            Array.Empty<AgentAuditEntry>();

        return source
            .Select(entry => new AgentAuditEntry
            {
                Timestamp = entry.Timestamp,
                EventType = string.IsNullOrWhiteSpace(entry.EventType) ? string.Empty : entry.EventType.Trim(),
                Scope = (entry.Scope ?? Array.Empty<string>())
                    .Select(NormalizePath)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Summary = entry.Summary ?? string.Empty
            })
            .ToArray();
    }

    /// <summary>
    /// Joins response.Files with the scopes of "scope_resolved" and "files_selected" audit events,
    /// then deduplicates and sorts ignoring case. For example, Files ["src\A.cs"] plus scope
    /// ["SRC/a.cs", "b.cs"] gives ["b.cs", "src/A.cs"]: "SRC/a.cs" collapses into the earlier
    /// "src/A.cs".
    /// </summary>
    private IReadOnlyList<string> BuildResolvedScope(AgentResponse response, IReadOnlyList<AgentAuditEntry> auditTrail)
    {
        var responseFiles = response.Files
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file));
        var auditScope = auditTrail
            .Where(entry =>
                string.Equals(entry.EventType, "scope_resolved", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.EventType, "files_selected", StringComparison.OrdinalIgnoreCase))
            .SelectMany(entry => entry.Scope ?? Array.Empty<string>())
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file));

        return responseFiles
            .Concat(auditScope)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Builds one record per response result when there are results. Otherwise, if there is a
    /// top-level diff, it builds a single record for it. If there is neither, the result is empty.
    /// In the single-diff case, the path is the first response file as given, the action is the
    /// response type and the line counts are 0. Per-result line counts below 0 are stored as 0, and
    /// a blank action becomes "unknown".
    /// </summary>
    private static IReadOnlyList<PilotEditRecord> BuildEdits(AgentResponse response)
    {
        var edits = new List<PilotEditRecord>();
        if (response.Results is { Count: > 0 })
        {
            foreach (var result in response.Results)
            {
                edits.Add(new PilotEditRecord
                {
                    TargetPath = NormalizePath(result.TargetPath),
                    Action = string.IsNullOrWhiteSpace(result.Action) ? "unknown" : result.Action.Trim(),
                    Diff = result.Diff,
                    ChangedOldLineCount = Math.Max(0, result.ChangedOldLineCount),
                    ChangedNewLineCount = Math.Max(0, result.ChangedNewLineCount),
                    NoChangesDetected = result.NoChangesDetected,
                    RequiresExplicitReview = result.RequiresExplicitReview
                });
            }
        }
        else if (!string.IsNullOrWhiteSpace(response.Diff))
        {
            edits.Add(new PilotEditRecord
            {
                TargetPath = response.Files.FirstOrDefault() ?? string.Empty,
                Action = response.Type,
                Diff = response.Diff,
                ChangedOldLineCount = 0,
                ChangedNewLineCount = 0,
                NoChangesDetected = false,
                RequiresExplicitReview = response.RequiresExplicitReview
            });
        }

        return edits.ToArray();
    }

    /// <summary>
    /// OriginalInput is preferred over Input. The prompt is trimmed and cut to max(200,
    /// MaxPromptLength) characters before redaction, so Redact only sees the kept prefix. With
    /// MaxPromptLength = 50, up to 200 characters are still kept.
    /// </summary>
    private string BuildPromptSnapshot(AgentRequest? request)
    {
        if (request == null)
        {
            return string.Empty;
        }

        var prompt = !string.IsNullOrWhiteSpace(request.OriginalInput)
            ? request.OriginalInput
            : request.Input;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return string.Empty;
        }

        var trimmedPrompt = prompt.Trim();
        var maxLength = Math.Max(200, _options.MaxPromptLength);
        if (trimmedPrompt.Length > maxLength)
        {
            trimmedPrompt = trimmedPrompt[..maxLength];
        }

        return _policyControlService.Redact(trimmedPrompt);
    }

    /// <summary>
    /// A null metadata object becomes a default ResponseMetadata. Counters and execution time below
    /// zero are stored as zero, which keeps the numeric CSV columns non-negative. The remaining
    /// fields are assigned as they are.
    /// </summary>
    private static ResponseMetadata CloneMetadata(ResponseMetadata? metadata)
    {
        var source = metadata ?? new ResponseMetadata();
        return new ResponseMetadata
        {
            TokensUsed = Math.Max(0, source.TokensUsed),
            PromptTokensUsed = Math.Max(0, source.PromptTokensUsed),
            CompletionTokensUsed = Math.Max(0, source.CompletionTokensUsed),
            RetryCount = Math.Max(0, source.RetryCount),
            ExecutionTime = Math.Max(0L, source.ExecutionTime),
            DiffFallbackUsed = source.DiffFallbackUsed,
            DiffSourcePurpose = source.DiffSourcePurpose,
            AnchorStrategy = source.AnchorStrategy,
            AnchorConfidence = source.AnchorConfidence,
            PatchQuality = source.PatchQuality,
            Optimization = source.Optimization
        };
    }

    private static PlanStep CloneStep(PlanStep step)
    {
        return new PlanStep
        {
            Plan = step.Plan,
            Prompt = step.Prompt,
            Description = step.Description,
            TargetPath = step.TargetPath,
            Action = step.Action,
            Scope = step.Scope,
            Context = step.Context
        };
    }

    /// <summary>
    /// A non-blank caller string wins after trimming. Otherwise the enum's name is used, and
    /// "unknown" when there is no task type at all.
    /// </summary>
    private static string BuildTaskType(string? taskType, TaskType? resolvedTaskType)
    {
        if (!string.IsNullOrWhiteSpace(taskType))
        {
            return taskType.Trim();
        }

        return resolvedTaskType?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Only responses whose type is "error" (in any case) get a reason: Error if it is non-blank,
    /// else Content, trimmed. An error response with both blank, and any other response type,
    /// yields null.
    /// </summary>
    private static string? BuildFailureReason(AgentResponse response)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                return response.Error.Trim();
            }

            if (!string.IsNullOrWhiteSpace(response.Content))
            {
                return response.Content.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Shared by feedback notes and review reasons. Blank input becomes "". Text is trimmed, cut to
    /// max(50, MaxNoteLength) characters, and then redacted.
    /// </summary>
    private string NormalizeFeedbackNote(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return string.Empty;
        }

        var trimmed = note.Trim();
        var maxLength = Math.Max(50, _options.MaxNoteLength);
        if (trimmed.Length > maxLength)
        {
            trimmed = trimmed[..maxLength];
        }

        return _policyControlService.Redact(trimmed);
    }

    /// <summary>
    /// Only trims and turns backslashes into forward slashes; case is left unchanged, so callers
    /// compare paths with OrdinalIgnoreCase themselves.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return path.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Argument order is priority order: the first non-blank candidate is returned trimmed.
    /// </summary>
    private static string ResolveSessionId(params string?[] sessionCandidates)
    {
        foreach (var candidate in sessionCandidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate.Trim();
            }
        }

        return AnonymousSessionKey;
    }

    /// <summary>
    /// Removes items from the front, keeping the last safeMax. Items are appended in time order, so
    /// these are the newest; for example, 12 items with a limit of 10 lose items 0 and 1. The floor
    /// of 1 keeps a zero or negative limit from emptying the list.
    /// </summary>
    private static void TrimList<T>(List<T> values, int maxItems)
    {
        var safeMax = Math.Max(1, maxItems);
        if (values.Count <= safeMax)
        {
            return;
        }

        values.RemoveRange(0, values.Count - safeMax);
    }

    /// <summary>
    /// The cap never drops below 10. When it is exceeded, the sessions are ordered by UpdatedAtUtc
    /// from a point-in-time array and the excess oldest are removed; for example, 12 sessions with
    /// MaxSessions = 10 lose the 2 updated longest ago. TryRemove ignores keys that are already
    /// gone.
    /// </summary>
    private void EnforceSessionCap()
    {
        var maxSessions = Math.Max(10, _options.MaxSessions);
        if (_sessions.Count <= maxSessions)
        {
            return;
        }

        var oldestSessions = _sessions
            .Select(pair => new { pair.Key, pair.Value.UpdatedAtUtc })
            .OrderBy(value => value.UpdatedAtUtc)
            .ToArray();
        var removalCount = Math.Max(0, oldestSessions.Length - maxSessions);
        for (var index = 0; index < removalCount; index++)
        {
            _sessions.TryRemove(oldestSessions[index].Key, out _);
        }
    }

    /// <summary>
    /// The caller must hold state.Sync. ToArray copies the lists, so the snapshot does not change
    /// when records are added or trimmed later.
    /// </summary>
    private static PilotSessionSnapshot BuildSnapshot(string sessionId, SessionState state)
    {
        return new PilotSessionSnapshot
        {
            SessionId = sessionId,
            Runs = state.Runs.ToArray(),
            Feedback = state.Feedback.ToArray(),
            ReviewDecisions = state.ReviewDecisions.ToArray()
        };
    }

    /// <summary>
    /// Writes the header, then one row per run: sessions in the order given (sorted by id when
    /// coming from GetSessions), and runs sorted by timestamp within each session. Booleans are
    /// written as "true" or "false", or an empty field when null. Timestamps use the round-trip "O"
    /// format and numbers use the invariant culture, so the output does not depend on the server
    /// locale. Scope paths are joined with '|' to stay inside one field.
    /// </summary>
    private static string BuildRunsCsv(IReadOnlyList<PilotSessionSnapshot> sessions)
    {
        var builder = new StringBuilder();
        builder.AppendLine("sessionId,runId,taskId,taskType,timestampUtc,buildPassed,testsPassed,tokensUsed,promptTokens,completionTokens,retryCount,executionTimeMs,approvalCount,rejectionCount,failureReason,resolvedScope");
        foreach (var session in sessions)
        {
            foreach (var run in session.Runs.OrderBy(value => value.TimestampUtc))
            {
                builder
                    .Append(EscapeCsv(session.SessionId)).Append(',')
                    .Append(EscapeCsv(run.RunId)).Append(',')
                    .Append(EscapeCsv(run.TaskId)).Append(',')
                    .Append(EscapeCsv(run.TaskType)).Append(',')
                    .Append(EscapeCsv(run.TimestampUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture))).Append(',')
                    .Append(EscapeCsv(run.BuildPassed?.ToString().ToLowerInvariant())).Append(',')
                    .Append(EscapeCsv(run.TestsPassed?.ToString().ToLowerInvariant())).Append(',')
                    .Append(run.Metadata.TokensUsed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.Metadata.PromptTokensUsed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.Metadata.CompletionTokensUsed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.Metadata.RetryCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.Metadata.ExecutionTime.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.ApprovalCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(run.RejectionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(EscapeCsv(run.FailureReason)).Append(',')
                    .Append(EscapeCsv(string.Join('|', run.ResolvedScope)))
                    .AppendLine();
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Rating and issue category are written as the enum names from ToString. Rows are sorted by
    /// timestamp within each session.
    /// </summary>
    private static string BuildFeedbackCsv(IReadOnlyList<PilotSessionSnapshot> sessions)
    {
        var builder = new StringBuilder();
        builder.AppendLine("sessionId,feedbackId,runId,timestampUtc,rating,issueCategory,note");
        foreach (var session in sessions)
        {
            foreach (var feedback in session.Feedback.OrderBy(value => value.TimestampUtc))
            {
                builder
                    .Append(EscapeCsv(session.SessionId)).Append(',')
                    .Append(EscapeCsv(feedback.FeedbackId)).Append(',')
                    .Append(EscapeCsv(feedback.RunId)).Append(',')
                    .Append(EscapeCsv(feedback.TimestampUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture))).Append(',')
                    .Append(EscapeCsv(feedback.Rating.ToString())).Append(',')
                    .Append(EscapeCsv(feedback.IssueCategory.ToString())).Append(',')
                    .Append(EscapeCsv(feedback.Note))
                    .AppendLine();
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The column order puts stepIndex before timestamp, unlike the other two files; the header and
    /// each row must keep the same order.
    /// </summary>
    private static string BuildReviewDecisionsCsv(IReadOnlyList<PilotSessionSnapshot> sessions)
    {
        var builder = new StringBuilder();
        builder.AppendLine("sessionId,taskId,file,action,decision,reason,stepIndex,timestampUtc");
        foreach (var session in sessions)
        {
            foreach (var decision in session.ReviewDecisions.OrderBy(value => value.TimestampUtc))
            {
                builder
                    .Append(EscapeCsv(session.SessionId)).Append(',')
                    .Append(EscapeCsv(decision.TaskId)).Append(',')
                    .Append(EscapeCsv(decision.File)).Append(',')
                    .Append(EscapeCsv(decision.Action.ToString())).Append(',')
                    .Append(EscapeCsv(decision.Decision.ToString())).Append(',')
                    .Append(EscapeCsv(decision.Reason)).Append(',')
                    .Append(decision.StepIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(EscapeCsv(decision.TimestampUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)))
                    .AppendLine();
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Follows common CSV quoting. Null or empty becomes an empty field. A value without a comma,
    /// quote, CR or LF is written unchanged. Anything else is wrapped in quotes with inner quotes
    /// doubled, so a,b becomes "a,b" and say "hi" becomes "say ""hi""".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Sync guards the three lists and UpdatedAtUtc. UpdatedAtUtc starts at creation time and is
    /// the key EnforceSessionCap sorts by to choose sessions to evict.
    /// </summary>
    private sealed class SessionState
    {
        public object Sync { get; } = new();
        public List<PilotRunRecord> Runs { get; } = new();
        public List<PilotFeedbackEntry> Feedback { get; } = new();
        public List<PilotReviewDecisionEntry> ReviewDecisions { get; } = new();
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
