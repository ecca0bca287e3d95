/*
 * Keeps per-session agent workspace state in memory: four keyed caches (repository graph scope,
 * resolved scope, impact, usage search), the latest impacted files, diagnostics, the current run
 * context and a log of edit decisions. Sessions are keyed by a trimmed id compared
 * case-insensitively. Setters create a session on first use, while getters on an unknown session
 * return empty values without creating one. Every access to a session's contents happens under
 * that session's own lock, and values are normalized or copied on the way in and out, so stored
 * entries are separate objects from those callers pass or receive. SynchronizeRepositoryState
 * compares a version string built from the repository index snapshot and, when it changes, clears
 * the caches, impacted files, diagnostics and run context, but keeps approved files and edit
 * decisions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceIntelligenceStateService : IWorkspaceIntelligenceStateService
{
    private readonly IRepositoryIndexService _repositoryIndexService;
    /// <summary>
    /// Ids differing only in case, such as "Abc" and "abc", share one session; the cache keys
    /// inside a session are compared ordinally, so they stay case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionState> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public WorkspaceIntelligenceStateService(IRepositoryIndexService repositoryIndexService)
    {
        _repositoryIndexService = repositoryIndexService;
    }

    public void SynchronizeRepositoryState(string sessionId)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        // The snapshot is read and the version string is built outside the session lock; only the
        // compare-and-reset step runs under the lock.
        var snapshot = _repositoryIndexService.GetSnapshot();
        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        var repositoryVersion = BuildRepositoryVersion(snapshot);

        lock (session.Sync)
        {
            // For root "src/app", tick count 1000 and 42 files, the version is "src/app|1000|42";
            // adding a file makes it "...|43" and triggers the reset. A new session starts with an
            // empty version, and a built version always contains '|', so the first call always
            // resets.
            if (string.Equals(session.RepositoryVersion, repositoryVersion, StringComparison.Ordinal))
            {
                return;
            }

            // Every cache derived from the old repository state is dropped at once, so no entry
            // computed against an earlier snapshot can be served afterwards.
            session.RepositoryVersion = repositoryVersion;
            session.RepositoryGraphScopeCache.Clear();
            session.ResolvedScopeCache.Clear();
            session.ImpactCache.Clear();
            session.UsageSearchCache.Clear();
            session.LatestImpactedFiles = [];
            session.Diagnostics = [];
            // The run context is replaced rather than cleared field by field, so a reader holding
            // an earlier clone keeps its own copy.
            session.CurrentRunContext = new WorkspaceRunContext();
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public IReadOnlyList<WorkspaceDiagnostic> GetDiagnostics(string sessionId)
    {
        if (!TryGetSessionState(sessionId, out var session))
        {
            return [];
        }

        lock (session.Sync)
        {
            // Each diagnostic is copied, so callers cannot change the stored array's objects.
            return session.Diagnostics
                .Select(CloneDiagnostic)
                .ToArray();
        }
    }

    public void UpdateDiagnostics(string sessionId, IReadOnlyList<WorkspaceDiagnostic> diagnostics)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        var normalizedDiagnostics = (diagnostics ?? [])
            .Where(static diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File) && !string.IsNullOrWhiteSpace(diagnostic.Message))
            .Select(static diagnostic => new WorkspaceDiagnostic
            {
                File = NormalizePath(diagnostic.File),
                Severity = NormalizeSeverity(diagnostic.Severity),
                Line = Math.Max(1, diagnostic.Line),
                Column = Math.Max(1, diagnostic.Column),
                Message = diagnostic.Message.Trim(),
                Code = string.IsNullOrWhiteSpace(diagnostic.Code) ? null : diagnostic.Code.Trim()
            })
            .DistinctBy(static diagnostic => $"{diagnostic.File}|{diagnostic.Severity}|{diagnostic.Line}|{diagnostic.Column}|{diagnostic.Code}|{diagnostic.Message}", StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToArray();

        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            // The list is replaced wholesale, not merged with earlier diagnostics.
            session.Diagnostics = normalizedDiagnostics;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public bool TryGetRepositoryGraphScope(string sessionId, string cacheKey, out IReadOnlyList<string> scopedFiles)
    {
        // The out value is set before any early return, so callers get an empty list on every
        // failure path.
        scopedFiles = [];
        if (!TryGetSessionState(sessionId, out var session) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        lock (session.Sync)
        {
            // The key is trimmed here exactly as in the setter, so " k " and "k" hit the same
            // entry.
            if (!session.RepositoryGraphScopeCache.TryGetValue(cacheKey.Trim(), out var cachedFiles))
            {
                return false;
            }

            // A fresh array is returned, so the cached array cannot be modified through the
            // result.
            scopedFiles = [.. cachedFiles];
            return true;
        }
    }

    public void SetRepositoryGraphScope(string sessionId, string cacheKey, IReadOnlyList<string> scopedFiles)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        // Normalization runs outside the lock; the stored list is sorted, deduplicated and cleaned
        // of blank paths.
        var normalizedFiles = NormalizeFileList(scopedFiles);
        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            // An existing entry under the same key is overwritten.
            session.RepositoryGraphScopeCache[cacheKey.Trim()] = normalizedFiles;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public bool TryGetResolvedScope(string sessionId, string cacheKey, out AgentScopeDecision decision)
    {
        decision = new AgentScopeDecision();
        if (!TryGetSessionState(sessionId, out var session) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        lock (session.Sync)
        {
            if (!session.ResolvedScopeCache.TryGetValue(cacheKey.Trim(), out var cachedDecision))
            {
                return false;
            }

            // The stored decision is cloned on read as well as on write, so neither side can alter
            // the cached instance.
            decision = CloneScopeDecision(cachedDecision);
            return true;
        }
    }

    public void SetResolvedScope(string sessionId, string cacheKey, AgentScopeDecision decision)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            session.ResolvedScopeCache[cacheKey.Trim()] = CloneScopeDecision(decision);
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public bool TryGetImpactCache(string sessionId, string cacheKey, out WorkspaceImpactCacheEntry cacheEntry)
    {
        cacheEntry = new WorkspaceImpactCacheEntry();
        if (!TryGetSessionState(sessionId, out var session) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        lock (session.Sync)
        {
            if (!session.ImpactCache.TryGetValue(cacheKey.Trim(), out var cachedEntry))
            {
                return false;
            }

            cacheEntry = CloneImpactCacheEntry(cachedEntry);
            return true;
        }
    }

    public void SetImpactCache(string sessionId, string cacheKey, WorkspaceImpactCacheEntry cacheEntry)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        // The entry is normalized and copied before the lock is taken, and that copy is what gets
        // stored.
        var normalizedEntry = CloneImpactCacheEntry(cacheEntry);
        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            session.ImpactCache[cacheKey.Trim()] = normalizedEntry;
            // Storing an impact entry under any key also replaces the session's latest impacted
            // files, so GetLatestImpactedFiles reflects the most recent SetImpactCache or
            // SetLatestImpactedFiles call, whichever came last.
            session.LatestImpactedFiles = NormalizeFileList(normalizedEntry.ImpactedFiles);
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public bool TryGetUsageSearchCache(string sessionId, string cacheKey, out UsageSearchResult result)
    {
        result = new UsageSearchResult();
        if (!TryGetSessionState(sessionId, out var session) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        lock (session.Sync)
        {
            if (!session.UsageSearchCache.TryGetValue(cacheKey.Trim(), out var cachedResult))
            {
                return false;
            }

            result = CloneUsageSearchResult(cachedResult);
            return true;
        }
    }

    public void SetUsageSearchCache(string sessionId, string cacheKey, UsageSearchResult result)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            // The result is copied with paths normalized and usages that have blank paths removed
            // before it is stored.
            session.UsageSearchCache[cacheKey.Trim()] = CloneUsageSearchResult(result);
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public IReadOnlyList<string> GetLatestImpactedFiles(string sessionId)
    {
        if (!TryGetSessionState(sessionId, out var session))
        {
            return [];
        }

        lock (session.Sync)
        {
            // A copy of the array is returned instead of the stored reference.
            return [.. session.LatestImpactedFiles];
        }
    }

    public void SetLatestImpactedFiles(string sessionId, IReadOnlyList<string> files)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        var normalizedFiles = NormalizeFileList(files);
        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            // This overwrites whatever SetImpactCache last stored here.
            session.LatestImpactedFiles = normalizedFiles;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public WorkspaceRunContext GetCurrentRunContext(string sessionId)
    {
        if (!TryGetSessionState(sessionId, out var session))
        {
            return new WorkspaceRunContext();
        }

        lock (session.Sync)
        {
            return CloneRunContext(session.CurrentRunContext);
        }
    }

    public void SetCurrentRunContext(string sessionId, WorkspaceRunContext context)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        // Text fields are trimmed, paths normalized, and negative step counts clamped to 0. A
        // default timestamp is replaced with the current time, so a context arriving with step -3
        // and no time is stored as step 0 stamped now.
        var normalized = new WorkspaceRunContext
        {
            TaskLabel = context.TaskLabel?.Trim() ?? string.Empty,
            Stage = context.Stage?.Trim() ?? string.Empty,
            TargetPath = NormalizePath(context.TargetPath),
            ScopeFiles = NormalizeFileList(context.ScopeFiles),
            CurrentStep = Math.Max(0, context.CurrentStep),
            TotalSteps = Math.Max(0, context.TotalSteps),
            UpdatedAtUtc = context.UpdatedAtUtc == default ? DateTimeOffset.UtcNow : context.UpdatedAtUtc
        };

        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            session.CurrentRunContext = normalized;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public void RecordApprovedFiles(string sessionId, IReadOnlyList<string> files)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        var normalizedFiles = NormalizeFileList(files);
        // An empty or all-blank list returns before GetOrAdd, so it never creates a session.
        if (normalizedFiles.Length == 0)
        {
            return;
        }

        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            // The set ignores a repeat approval, but the decision log gains a new "approved" entry
            // every time, so approving the same file twice logs two decisions.
            foreach (var file in normalizedFiles)
            {
                session.ApprovedFiles.Add(file);
                session.EditDecisions.Add(new WorkspaceEditDecision
                {
                    File = file,
                    Decision = "approved",
                    Reason = "Approved for execution within current session.",
                    TimestampUtc = DateTimeOffset.UtcNow
                });
            }

            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public void RecordRejectedEdit(string sessionId, string file, string reason)
        => RecordEditDecision(sessionId, file, "rejected", reason);

    public void RecordRegeneratedEdit(string sessionId, string file, string reason)
        => RecordEditDecision(sessionId, file, "regenerated", reason);

    /// <summary>
    /// Both the rejected and regenerated paths come through here, and each call appends exactly one
    /// entry to the session's decision log.
    /// </summary>
    private void RecordEditDecision(string sessionId, string file, string decision, string reason)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        // A blank or null file path makes the call a no-op, and no session is created.
        var normalizedFile = NormalizePath(file);
        if (string.IsNullOrWhiteSpace(normalizedFile))
        {
            return;
        }

        // A blank decision falls back to "rejected"; otherwise it is trimmed and lowercased, so "
        // Regenerated " is stored as "regenerated".
        var normalizedDecision = string.IsNullOrWhiteSpace(decision) ? "rejected" : decision.Trim().ToLowerInvariant();
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "Decision recorded." : reason.Trim();
        var session = _sessions.GetOrAdd(normalizedSessionId, _ => new SessionState());
        lock (session.Sync)
        {
            session.EditDecisions.Add(new WorkspaceEditDecision
            {
                File = normalizedFile,
                Decision = normalizedDecision,
                Reason = normalizedReason,
                TimestampUtc = DateTimeOffset.UtcNow
            });
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    private static bool TryNormalizeSessionId(string sessionId, out string normalizedSessionId)
    {
        // The trimmed form is the actual dictionary key, so surrounding whitespace never splits
        // one session into two.
        normalizedSessionId = string.IsNullOrWhiteSpace(sessionId) ? string.Empty : sessionId.Trim();
        return !string.IsNullOrWhiteSpace(normalizedSessionId);
    }

    /// <summary>
    /// Only looks up an existing session and never creates one; NotNullWhen lets callers use the
    /// state without a null check after a true result.
    /// </summary>
    private bool TryGetSessionState(string sessionId, [NotNullWhen(true)] out SessionState? state)
    {
        state = null;
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return false;
        }

        return _sessions.TryGetValue(normalizedSessionId, out state);
    }

    /// <summary>
    /// For ["\\b.cs", "/A.cs", "a.cs", " "] the paths become "b.cs", "A.cs", "a.cs" and "". The
    /// blank one is dropped, "a.cs" is dropped as a case-insensitive duplicate of the first-seen
    /// "A.cs", and the sorted result is ["A.cs", "b.cs"].
    /// </summary>
    private static string[] NormalizeFileList(IReadOnlyList<string> files)
    {
        if (files is null || files.Count == 0)
        {
            return [];
        }

        return files
            .Select(NormalizePath)
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Backslashes become forward slashes and every leading slash is removed, so " \\src\\x.cs" and
    /// "//src/x.cs" both become "src/x.cs". Null or blank input yields an empty string.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    private static string NormalizeSeverity(string severity)
    {
        // Only "error" and "warning" are kept, case-insensitively; null and every other value,
        // such as "warn", map to "info".
        return severity?.Trim().ToLowerInvariant() switch
        {
            "error" => "error",
            "warning" => "warning",
            _ => "info"
        };
    }

    private static WorkspaceDiagnostic CloneDiagnostic(WorkspaceDiagnostic diagnostic)
    {
        return new WorkspaceDiagnostic
        {
            File = diagnostic.File,
            Severity = diagnostic.Severity,
            Line = diagnostic.Line,
            Column = diagnostic.Column,
            Message = diagnostic.Message,
            Code = diagnostic.Code
        };
    }

    /// <summary>
    /// ScopeFiles is copied into a new array, so the returned context does not share the stored
    /// list.
    /// </summary>
    private static WorkspaceRunContext CloneRunContext(WorkspaceRunContext context)
    {
        return new WorkspaceRunContext
        {
            TaskLabel = context.TaskLabel,
            Stage = context.Stage,
            TargetPath = context.TargetPath,
            ScopeFiles = [.. context.ScopeFiles],
            CurrentStep = context.CurrentStep,
            TotalSteps = context.TotalSteps,
            UpdatedAtUtc = context.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Apart from the copy, this normalizes the impacted file list, so entries compared or stored
    /// later use the same path form as the other caches.
    /// </summary>
    private static WorkspaceImpactCacheEntry CloneImpactCacheEntry(WorkspaceImpactCacheEntry source)
    {
        return new WorkspaceImpactCacheEntry
        {
            DependencyImpact = CloneDependencyImpact(source.DependencyImpact),
            ImpactAnalysis = CloneImpactAnalysis(source.ImpactAnalysis),
            ImpactedFiles = NormalizeFileList(source.ImpactedFiles)
        };
    }

    private static AgentScopeDecision CloneScopeDecision(AgentScopeDecision source)
    {
        return new AgentScopeDecision
        {
            Files = NormalizeFileList(source.Files),
            Confidence = source.Confidence,
            IsBroadRequest = source.IsBroadRequest,
            RequiresPlan = source.RequiresPlan,
            NeedsClarification = source.NeedsClarification,
            ClarificationMessage = source.ClarificationMessage,
            FolderPath = NormalizePath(source.FolderPath),
            ResolvedTaskType = source.ResolvedTaskType
        };
    }

    /// <summary>
    /// Null strings become empty, negative line numbers are clamped to 0, and usages whose path
    /// normalizes to blank are dropped.
    /// </summary>
    private static UsageSearchResult CloneUsageSearchResult(UsageSearchResult source)
    {
        return new UsageSearchResult
        {
            Symbol = source.Symbol ?? string.Empty,
            Usages = source.Usages
                .Select(usage => new SymbolUsageEntry
                {
                    FilePath = NormalizePath(usage.FilePath),
                    SymbolName = usage.SymbolName ?? string.Empty,
                    UsageType = usage.UsageType ?? string.Empty,
                    StartLine = Math.Max(0, usage.StartLine),
                    EndLine = Math.Max(0, usage.EndLine)
                })
                .Where(static usage => !string.IsNullOrWhiteSpace(usage.FilePath))
                .ToArray()
        };
    }

    private static DependencyImpactSet CloneDependencyImpact(DependencyImpactSet source)
    {
        return new DependencyImpactSet
        {
            PrimaryFiles = NormalizeFileList(source.PrimaryFiles),
            DependentFiles = NormalizeFileList(source.DependentFiles),
            Reasoning = source.Reasoning
                .Select(reason => new DependencyImpactReason
                {
                    File = NormalizePath(reason.File),
                    Reason = reason.Reason ?? string.Empty
                })
                .Where(static reason => !string.IsNullOrWhiteSpace(reason.File))
                .ToArray()
        };
    }

    /// <summary>
    /// A null analysis stays null; unlike the usage-search copy, names and line numbers pass
    /// through unchanged and only paths are normalized and filtered.
    /// </summary>
    private static ImpactAnalysisResult? CloneImpactAnalysis(ImpactAnalysisResult? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ImpactAnalysisResult
        {
            Symbol = source.Symbol,
            Usages = source.Usages
                .Select(usage => new SymbolUsageEntry
                {
                    FilePath = NormalizePath(usage.FilePath),
                    SymbolName = usage.SymbolName,
                    UsageType = usage.UsageType,
                    StartLine = usage.StartLine,
                    EndLine = usage.EndLine
                })
                .Where(static usage => !string.IsNullOrWhiteSpace(usage.FilePath))
                .ToArray(),
            RecommendedFiles = NormalizeFileList(source.RecommendedFiles),
            RiskLevel = source.RiskLevel
        };
    }

    /// <summary>
    /// The version changes when the root path, the snapshot's update time (to the tick) or the file
    /// count changes; a change that alters none of these leaves the caches in place.
    /// </summary>
    private static string BuildRepositoryVersion(RepositoryIndexSnapshot snapshot)
    {
        var rootPath = NormalizePath(snapshot.RootPath);
        return $"{rootPath}|{snapshot.UpdatedAtUtc.UtcTicks}|{snapshot.Files.Count}";
    }

    /// <summary>
    /// Holds one session's mutable state; every member is read and written only while Sync is held.
    /// </summary>
    private sealed class SessionState
    {
        public object Sync { get; } = new();
        public string RepositoryVersion { get; set; } = string.Empty;
        /// <summary>
        /// Cache keys are compared ordinally, so "Key" and "key" are separate entries even though
        /// the session ids they live under ignore case.
        /// </summary>
        public Dictionary<string, string[]> RepositoryGraphScopeCache { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, AgentScopeDecision> ResolvedScopeCache { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, WorkspaceImpactCacheEntry> ImpactCache { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, UsageSearchResult> UsageSearchCache { get; } = new(StringComparer.Ordinal);
        public string[] LatestImpactedFiles { get; set; } = [];
        public WorkspaceDiagnostic[] Diagnostics { get; set; } = [];
        public WorkspaceRunContext CurrentRunContext { get; set; } = new();
        /// <summary>
        /// Approved paths are compared case-insensitively, matching how file lists are deduplicated
        /// elsewhere here.
        /// </summary>
        public HashSet<string> ApprovedFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<WorkspaceEditDecision> EditDecisions { get; } = [];
        /// <summary>
        /// Refreshed by every write to the session, including a repository reset.
        /// </summary>
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
