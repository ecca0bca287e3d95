/*
 * Keeps per-workspace project knowledge for an agent session: it turns a query into a slice of
 * matching files, symbols, a one-line architecture string and build and test commands, and it
 * stores file and architecture summaries as JSON under the workspace root. GetSlice asks the
 * repository graph service for matches and loads workspace memory. It then fills each file entry
 * through GetFileSummary, falling back to the match's type and score. File summaries live in an
 * in-memory map and on disk, and either layer is served only when its stored SHA-256 content hash
 * equals a fresh hash of the file, which is why SaveFileSummary stamps that hash at write time.
 * Architecture summaries are looked up in memory, then on disk, then derived from workspace
 * memory, with no hash check, while the remaining public members hand calls straight to the graph
 * service or the workspace index store.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Workspace;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Provides semantic project memory backed by repository graph discovery,
/// indexed workspace files, and workspace memory metadata.
/// File summaries and architecture summaries are persisted to disk with
/// content-hash invalidation so stale data is never used.
/// </summary>
public sealed class SemanticProjectMemory : ISemanticProjectMemory
{
    /// <summary>
    /// All graph-backed lookups go through this service: discovery in GetSlice and DiscoverFiles,
    /// snapshots, and planning-file resolution.
    /// </summary>
    private readonly IRepositoryGraphService _repositoryGraphService;
    private readonly WorkspaceIndexStore _workspaceIndexStore;
    /// <summary>
    /// Supplies the workspace memory read by GetSlice and GetArchitectureSummary: project paths,
    /// workspace type, and build and test commands.
    /// </summary>
    private readonly WorkspaceMemoryService _workspaceMemoryService;
    private readonly ILogger<SemanticProjectMemory> _logger;

    // Persisted file summaries: <workspaceRoot>/.garneto/semantic-memory/file-summaries/<hash>.json
    private const string FileSummariesDirectory = ".garneto/semantic-memory/file-summaries";
    /// <summary>
    /// Holds a single architecture.json per workspace, beside the file-summaries folder under the
    /// same semantic-memory root.
    /// </summary>
    private const string ArchitectureSummariesDirectory = ".garneto/semantic-memory/architecture";

    /// <summary>
    /// Keyed by workspaceRoot + "::" + relative path, compared ignoring case. An entry is evicted
    /// whenever the file's current hash is missing or differs, so a hit always matches the file as
    /// it is now.
    /// </summary>
    private readonly ConcurrentDictionary<string, PersistedFileSummary> _fileSummaryCache
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by workspace root alone, and entries are never invalidated here. An entry stays until
    /// SaveArchitectureSummary replaces it or the instance is discarded.
    /// </summary>
    private readonly ConcurrentDictionary<string, PersistedArchitectureSummary> _architectureCache
        = new(StringComparer.OrdinalIgnoreCase);

    public SemanticProjectMemory(
        IRepositoryGraphService repositoryGraphService,
        WorkspaceIndexStore workspaceIndexStore,
        WorkspaceMemoryService workspaceMemoryService,
        ILogger<SemanticProjectMemory> logger)
    {
        _repositoryGraphService = repositoryGraphService;
        _workspaceIndexStore = workspaceIndexStore;
        _workspaceMemoryService = workspaceMemoryService;
        _logger = logger;
    }

    /// <summary>
    /// A blank root or query, and any exception raised while building, yield an empty slice instead
    /// of an error.
    /// </summary>
    public SemanticMemorySlice GetSlice(string workspaceRoot, string query, int maxResults = 20)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(query))
        {
            return new SemanticMemorySlice();
        }

        try
        {
            // Bounds the request before it reaches Discover, so 0 becomes 1 and 100 becomes 50.
            var boundedMaxResults = Math.Clamp(maxResults, 1, 50);

            // --- 1) Repository graph discovery results ---
            var matches = _repositoryGraphService.Discover(query, boundedMaxResults);

            // --- 2) Workspace memory commands ---
            var workspaceMemory = _workspaceMemoryService.Load(workspaceRoot);
            // True only when workspace memory loaded and names a backend project path; it does not
            // reflect whether file summaries came from the caches.
            var fromCache = workspaceMemory is not null && !string.IsNullOrWhiteSpace(workspaceMemory.BackendProjectPath);

            var symbols = new List<string>();
            // Duplicates are kept here and removed case-insensitively only when the result is
            // built.
            foreach (var match in matches)
            {
                if (match.MatchedSymbols?.Count > 0)
                {
                    symbols.AddRange(match.MatchedSymbols);
                }
            }

            // Build relevant files from graph matches, enriched with persisted summaries
            var relevantFiles = new List<WorkspaceFileEntry>();
            // Each match costs a full read of its file, because GetFileSummary hashes the file on
            // every call. A stored summary wins over match data. Without one, a match with type
            // "cs" and score 0.8567 gets "Type: cs, Score: 0.86", and a match with no type gets
            // "Score: 0.86".
            foreach (var match in matches)
            {
                var fileSummary = GetFileSummary(workspaceRoot, match.Path);
                relevantFiles.Add(new WorkspaceFileEntry
                {
                    Path = match.Path,
                    Summary = fileSummary?.Summary ?? (string.IsNullOrWhiteSpace(match.FileType)
                        ? $"Score: {match.Score:F2}"
                        : $"Type: {match.FileType}, Score: {match.Score:F2}"),
                    Symbols = fileSummary?.Symbols ?? match.MatchedSymbols
                });
            }

            // --- Architecture summary ---
            var architectureSummary = BuildArchitectureSummary(workspaceMemory);

            // --- Relevant commands from workspace memory ---
            var relevantCommands = new List<string>();
            // Build commands come before test commands, and neither list is deduplicated. A null
            // or empty list adds nothing.
            if (workspaceMemory?.BuildCommands?.Count > 0)
            {
                relevantCommands.AddRange(workspaceMemory.BuildCommands);
            }

            if (workspaceMemory?.TestCommands?.Count > 0)
            {
                relevantCommands.AddRange(workspaceMemory.TestCommands);
            }

            _logger.LogDebug(
                "Retrieved semantic memory slice. query={Query} files={FileCount} symbols={SymbolCount} fromCache={FromCache}",
                query,
                relevantFiles.Count,
                symbols.Count,
                fromCache);

            // Files keep graph order and are not deduplicated, while symbols are.
            return new SemanticMemorySlice
            {
                RelevantFiles = relevantFiles,
                RelevantSymbols = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                ArchitectureSummary = architectureSummary,
                RelevantCommands = relevantCommands,
                FromCache = fromCache
            };
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to retrieve semantic memory slice. workspaceRoot={WorkspaceRoot} query={Query}",
                workspaceRoot,
                query);

            return new SemanticMemorySlice();
        }
    }

    /// <summary>
    /// Lookup goes memory, then disk, then workspace memory. The first layer that yields a value
    /// fills the memory cache, so later calls stop at the first step.
    /// </summary>
    public PersistedArchitectureSummary? GetArchitectureSummary(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        // Memory cache
        if (_architectureCache.TryGetValue(workspaceRoot, out var cached))
        {
            return cached;
        }

        // File cache
        try
        {
            var filePath = GetArchitectureSummaryFilePath(workspaceRoot);
            // A read or parse failure is only logged, and, like a file that deserializes to null,
            // falls through to deriving from workspace memory.
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                var summary = JsonSerializer.Deserialize<PersistedArchitectureSummary>(json);
                if (summary is not null)
                {
                    _architectureCache[workspaceRoot] = summary;
                    return summary;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to load persisted architecture summary. workspaceRoot={WorkspaceRoot}",
                workspaceRoot);
        }

        // Derive from workspace memory
        var workspaceMemory = _workspaceMemoryService.Load(workspaceRoot);
        // The derived summary is cached in memory but not written to disk; persisting it takes an
        // explicit SaveArchitectureSummary. Load runs outside the try block, so an exception from
        // it reaches the caller.
        if (workspaceMemory is not null)
        {
            var summary = new PersistedArchitectureSummary
            {
                WorkspaceRoot = workspaceRoot,
                WorkspaceType = workspaceMemory.WorkspaceType,
                BackendProjectPath = workspaceMemory.BackendProjectPath,
                UiProjectPath = workspaceMemory.UiProjectPath,
                BuildCommands = workspaceMemory.BuildCommands,
                TestCommands = workspaceMemory.TestCommands,
                Description = BuildArchitectureDescription(workspaceMemory),
                UpdatedAtUtc = workspaceMemory.UpdatedAtUtc
            };

            _architectureCache[workspaceRoot] = summary;
            return summary;
        }

        // Reached when there is no cache entry, no usable file and no workspace memory.
        return null;
    }

    /// <summary>
    /// filePath is relative to workspaceRoot. Null comes back for blank input, a missing or
    /// unreadable file, an absent or stale summary, or a disk error.
    /// </summary>
    public PersistedFileSummary? GetFileSummary(string workspaceRoot, string filePath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // The memory key ignores case, but the disk file name hashes filePath exactly as given, so
        // "Src/A.cs" and "src/a.cs" share a memory entry yet map to different JSON files.
        var cacheKey = workspaceRoot + "::" + filePath;

        // Resolve current file hash for validation
        var currentHash = ComputeContentHash(Path.Combine(workspaceRoot, filePath));
        // Hashing runs before any cache lookup so that even a memory hit is checked against the
        // file's present content.
        if (currentHash is null)
        {
            // Hash unavailable (file missing or unreadable) — evict from memory cache
            _fileSummaryCache.TryRemove(cacheKey, out _);
            return null;
        }

        // Memory cache: validate the cached summary's persisted hash against current file hash
        if (_fileSummaryCache.TryGetValue(cacheKey, out var cached))
        {
            // The hex comparison ignores case, so a hash stored in lower case still matches the
            // upper-case output of ComputeContentHash.
            if (string.Equals(cached.ContentHash, currentHash, StringComparison.OrdinalIgnoreCase))
            {
                return cached;
            }

            // Content has changed — evict stale memory entry
            _fileSummaryCache.TryRemove(cacheKey, out _);
            _logger.LogDebug(
                "Cached file summary is stale (content changed). filePath={FilePath}",
                filePath);
        }

        // File cache: load from disk, validate against current file hash
        try
        {
            var summaryPath = GetFileSummaryFilePath(workspaceRoot, filePath);
            // A stale disk summary is left in place and not cached. It goes unused until
            // SaveFileSummary overwrites it for the same path.
            if (File.Exists(summaryPath))
            {
                var json = File.ReadAllText(summaryPath);
                var summary = JsonSerializer.Deserialize<PersistedFileSummary>(json);
                if (summary is not null)
                {
                    if (string.Equals(summary.ContentHash, currentHash, StringComparison.OrdinalIgnoreCase))
                    {
                        _fileSummaryCache[cacheKey] = summary;
                        return summary;
                    }

                    _logger.LogDebug(
                        "File summary is stale (content changed). filePath={FilePath}",
                        filePath);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to load persisted file summary. filePath={FilePath}",
                filePath);
        }

        return null;
    }

    /// <summary>
    /// summary.Path is relative to workspaceRoot. Any ContentHash the caller set is discarded: a
    /// new record carries the hash of the file as it is on disk now, tying the summary to the
    /// content present at save time.
    /// </summary>
    public void SaveFileSummary(string workspaceRoot, PersistedFileSummary summary)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(summary.Path))
        {
            return;
        }

        try
        {
            var fullPath = Path.Combine(workspaceRoot, summary.Path);
            var contentHash = ComputeContentHash(fullPath);

            var stampedSummary = new PersistedFileSummary
            {
                Path = summary.Path,
                Summary = summary.Summary,
                Symbols = summary.Symbols,
                UpdatedAtUtc = summary.UpdatedAtUtc,
                ContentHash = contentHash
            };

            // If the file could not be hashed, do not persist —
            // it would never be consumable due to hash invalidation.
            if (stampedSummary.ContentHash is null)
            {
                _logger.LogDebug(
                    "File summary not saved — the file could not be hashed. filePath={FilePath}",
                    summary.Path);
                return;
            }

            var directory = GetFileSummariesDirectory(workspaceRoot);
            // CreateDirectory does nothing when the folder already exists, so this is needed only
            // for the first save in a workspace.
            Directory.CreateDirectory(directory);

            var filePath = GetFileSummaryFilePath(workspaceRoot, summary.Path);
            var json = JsonSerializer.Serialize(stampedSummary);
            // Replaces any earlier summary stored under the same path hash.
            File.WriteAllText(filePath, json);

            // Update memory cache
            var cacheKey = workspaceRoot + "::" + summary.Path;
            // The memory entry changes only after the disk write succeeds, so a failed write
            // leaves the cached value as it was.
            _fileSummaryCache[cacheKey] = stampedSummary;

            _logger.LogDebug(
                "Saved file summary. filePath={FilePath} symbols={SymbolCount}",
                stampedSummary.Path,
                stampedSummary.Symbols.Count);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to save file summary. filePath={FilePath}",
                summary.Path);
        }
    }

    /// <summary>
    /// Unlike file summaries, nothing is stamped or validated. The record is written as given and
    /// replaces the memory entry, which GetArchitectureSummary then returns until it is replaced
    /// again.
    /// </summary>
    public void SaveArchitectureSummary(string workspaceRoot, PersistedArchitectureSummary summary)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        try
        {
            var directory = GetArchitectureSummariesDirectory(workspaceRoot);
            Directory.CreateDirectory(directory);

            var filePath = GetArchitectureSummaryFilePath(workspaceRoot);
            var json = JsonSerializer.Serialize(summary);
            File.WriteAllText(filePath, json);

            // Update memory cache
            _architectureCache[workspaceRoot] = summary;

            _logger.LogDebug(
                "Saved architecture summary. workspaceRoot={WorkspaceRoot} type={WorkspaceType}",
                workspaceRoot,
                summary.WorkspaceType);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to save architecture summary. workspaceRoot={WorkspaceRoot}",
                workspaceRoot);
        }
    }

    /// <summary>
    /// This and the next three members pass straight through to the graph service or index store,
    /// adding no caching or error handling of their own.
    /// </summary>
    public RepositoryIndexSnapshot? GetRepositorySnapshot()
    {
        return _repositoryGraphService.GetSnapshot();
    }

    public WorkspaceIndex? GetWorkspaceIndex(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        return _workspaceIndexStore.GetOrBuild(workspaceRoot, cancellationToken);
    }

    public IReadOnlyList<FileDiscoveryMatch> DiscoverFiles(string prompt, int maxResults)
    {
        return _repositoryGraphService.Discover(prompt, maxResults);
    }

    public IReadOnlyList<string> ResolvePlanningFiles(
        string objective,
        IReadOnlyList<string> scopedFiles,
        int maxResults)
    {
        return _repositoryGraphService.ResolvePlanningFiles(objective, scopedFiles, maxResults);
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds a one-line architecture summary string from workspace memory.
    /// </summary>
    private static string? BuildArchitectureSummary(WorkspaceMemory? workspaceMemory)
    {
        // Feeds the one-line slice field, with parts in the order backend, UI, type. Backend
        // "src/Api" and type "dotnet" give "Backend: src/Api; Type: dotnet"; with all three blank
        // the result is null rather than empty.
        if (workspaceMemory is null)
        {
            return null;
        }

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(workspaceMemory.BackendProjectPath))
        {
            parts.Add("Backend: " + workspaceMemory.BackendProjectPath);
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.UiProjectPath))
        {
            parts.Add("UI: " + workspaceMemory.UiProjectPath);
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.WorkspaceType))
        {
            parts.Add("Type: " + workspaceMemory.WorkspaceType);
        }

        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }

    /// <summary>
    /// Builds an architecture description from workspace memory for file persistence.
    /// </summary>
    private static string? BuildArchitectureDescription(WorkspaceMemory workspaceMemory)
    {
        // Orders parts as type, then paths, then command counts. Type "dotnet", backend "src/Api"
        // and two build commands give "dotnet; backend at src/Api; 2 build command(s)".
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(workspaceMemory.WorkspaceType))
        {
            parts.Add(workspaceMemory.WorkspaceType);
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.BackendProjectPath))
        {
            parts.Add("backend at " + workspaceMemory.BackendProjectPath);
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.UiProjectPath))
        {
            parts.Add("UI at " + workspaceMemory.UiProjectPath);
        }

        if (workspaceMemory.BuildCommands?.Count > 0)
        {
            parts.Add($"{workspaceMemory.BuildCommands.Count} build command(s)");
        }

        if (workspaceMemory.TestCommands?.Count > 0)
        {
            parts.Add($"{workspaceMemory.TestCommands.Count} test command(s)");
        }

        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }

    /// <summary>
    /// Computes the SHA-256 hash of a file at the given full path.
    /// Returns null if the file cannot be read.
    /// </summary>
    private static string? ComputeContentHash(string fullPath)
    {
        try
        {
            var fileInfo = new FileInfo(fullPath);
            // A missing file and any exception while opening or reading both become null, which
            // callers treat as no usable summary.
            if (!fileInfo.Exists)
            {
                return null;
            }

            // The stream is hashed as it is read, so the file is never held whole in memory. The
            // 32-byte digest becomes 64 upper-case hex characters.
            using var stream = fileInfo.OpenRead();
            var hash = SHA256.HashData(stream);
            return Convert.ToHexString(hash);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the directory path for persisted file summaries.
    /// </summary>
    private static string GetFileSummariesDirectory(string workspaceRoot)
    {
        return Path.Combine(workspaceRoot, FileSummariesDirectory);
    }

    /// <summary>
    /// Gets the absolute file path for a persisted file summary.
    /// The file name is derived from a hash of the relative path to avoid
    /// filesystem invalid characters in the filename.
    /// </summary>
    private static string GetFileSummaryFilePath(string workspaceRoot, string filePath)
    {
        var directory = GetFileSummariesDirectory(workspaceRoot);
        // Only the first 16 hex characters, which is 8 bytes of the digest, form the file name.
        var pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(filePath)))
            .Substring(0, 16);
        return Path.Combine(directory, pathHash + ".json");
    }

    /// <summary>
    /// Gets the directory path for persisted architecture summaries.
    /// </summary>
    private static string GetArchitectureSummariesDirectory(string workspaceRoot)
    {
        return Path.Combine(workspaceRoot, ArchitectureSummariesDirectory);
    }

    /// <summary>
    /// Gets the absolute file path for the persisted architecture summary.
    /// Each workspace has at most one architecture summary file.
    /// </summary>
    private static string GetArchitectureSummaryFilePath(string workspaceRoot)
    {
        var directory = GetArchitectureSummariesDirectory(workspaceRoot);
        return Path.Combine(directory, "architecture.json");
    }
}
