/*
 * Persists each plan as its own indented JSON file in an "agent-plans" logs subdirectory, with a
 * case-insensitive in-memory cache in front. Save updates the cache and then writes the file.
 * TryGet answers from the cache and falls back to disk, caching whatever it loads.
 * TryGetLatestBySession merges cached plans with files that are not cached, filters them by
 * session and workspace, and picks the most recently updated one. A lock object per file path
 * keeps reads and writes of the same file from overlapping within this process.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Core.Agent.Planning;

public sealed class AgentPlanStore : IAgentPlanStore
{
    /// <summary>
    /// Web defaults write camelCase names, and case-insensitive matching still lets files load when
    /// their property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _root;
    private readonly ILogger<AgentPlanStore> _logger;
    private readonly ConcurrentDictionary<string, AgentPlan> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one lock object per file path, matched case-insensitively. A lock is created on first
    /// use and is never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    public AgentPlanStore(IHostEnvironment environment, ILogger<AgentPlanStore> logger)
    {
        _root = WorkerStoragePaths.LogsSubdirectory(environment.ContentRootPath, "agent-plans");
        _logger = logger;
    }

    public void Save(AgentPlan plan)
    {
        if (string.IsNullOrWhiteSpace(plan.Id))
        {
            return;
        }

        // The cache is updated before the write, so the plan stays retrievable even if persisting
        // fails. The cache holds the caller's own instance, so later changes to that object show
        // up through TryGet.
        _cache[plan.Id] = plan;
        try
        {
            Directory.CreateDirectory(_root);
            var path = GetPlanPath(plan.Id);
            var gate = _locks.GetOrAdd(path, static _ => new object());
            lock (gate)
            {
                File.WriteAllText(path, JsonSerializer.Serialize(plan, JsonOptions));
            }
        }
        catch (Exception exception)
        {
            // Write failures are only logged, so the caller gets no signal and the plan may exist
            // only in memory.
            _logger.LogWarning(exception, "Failed to persist agent plan. planId={PlanId} session={SessionId}", plan.Id, plan.SessionId);
        }
    }

    public AgentPlan? TryGet(string planId)
    {
        if (string.IsNullOrWhiteSpace(planId))
        {
            return null;
        }

        if (_cache.TryGetValue(planId, out var cached))
        {
            return cached;
        }

        // TryLoad returns null for a missing or unreadable file, and in that case nothing is
        // cached.
        var loaded = TryLoad(GetPlanPath(planId));
        if (loaded is not null)
        {
            _cache[planId] = loaded;
        }

        return loaded;
    }

    public AgentPlan? TryGetLatestBySession(string sessionId, string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        var byId = new Dictionary<string, AgentPlan>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in _cache.Values)
        {
            // Cached plans go in first and take precedence over files with the same name.
            byId[plan.Id] = plan;
        }

        if (Directory.Exists(_root))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(_root, "*.json"))
                {
                    var planId = Path.GetFileNameWithoutExtension(path);
                    if (byId.ContainsKey(planId))
                    {
                        continue;
                    }

                    var loaded = TryLoad(path);
                    if (loaded is not null)
                    {
                        byId[loaded.Id] = loaded;
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure partway through keeps every plan gathered so far, including all cached
                // ones.
                _logger.LogWarning(exception, "Failed to enumerate persisted agent plans for session={SessionId}", sessionId);
            }
        }

        // Keeps plans whose session matches, ignoring case. The workspace filter passes when
        // either root is blank or the paths are equal. The plan with the latest UpdatedAtUtc wins,
        // and null is returned if none match.
        return byId.Values
            .Where(plan => string.Equals(plan.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            .Where(plan => string.IsNullOrWhiteSpace(workspaceRoot)
                || string.IsNullOrWhiteSpace(plan.WorkspaceRoot)
                || InMemoryAgentPlanStore.PathsEqual(plan.WorkspaceRoot, workspaceRoot))
            .OrderByDescending(plan => plan.UpdatedAtUtc)
            .FirstOrDefault();
    }

    private AgentPlan? TryLoad(string path)
    {
        // A missing file returns null without taking a lock.
        if (!File.Exists(path))
        {
            return null;
        }

        var gate = _locks.GetOrAdd(path, static _ => new object());
        try
        {
            lock (gate)
            {
                var json = File.ReadAllText(path);
                // Parse errors are logged and turned into null by the catch below.
                return JsonSerializer.Deserialize<AgentPlan>(json, JsonOptions);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to load persisted agent plan from {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_'. For example, the id "x/y"
    /// maps to "x_y.json" under the root.
    /// </summary>
    private string GetPlanPath(string planId)
    {
        var safe = planId;
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        return Path.Combine(_root, safe + ".json");
    }
}
