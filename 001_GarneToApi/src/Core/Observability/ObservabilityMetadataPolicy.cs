/*
 * Filters event metadata through two allow-lists, a short one for metric labels and a longer one
 * for stored events. Metric values must also be short, non-blank and slash-free, and they are
 * normalized to trimmed lowercase with at most 16 entries. Storage keeps values up to 2048
 * characters, with at most 32 entries.
 */
namespace GarneTo.Api.Core.Observability;

public sealed class ObservabilityMetadataPolicy
{
    /// <summary>
    /// Case-insensitive, so "Mode" and "mode" both pass.
    /// </summary>
    private static readonly HashSet<string> MetricKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "event", "task_type", "agent_role", "prompt_type", "response_mode", "finish_reason", "provider", "model", "status", "mode"
    };
    private static readonly HashSet<string> StorageKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "approvalId", "attempt", "cacheStatus", "errorType", "failureType", "finishReason", "ipFingerprint",
        "legacyEventType", "mode", "operation", "phase", "policyVersion", "profile", "promptHash", "responseHash",
        "retryReason", "routingReason", "scopeHashes", "source", "status", "step", "targetFingerprint", "taskType",
        "toolName", "validationType"
    };

    /// <summary>
    /// Take runs after filtering, so the first 16 allowed pairs in input order win. ToDictionary
    /// throws if two kept keys differ only by case, such as "Model" and "model".
    /// </summary>
    public IReadOnlyDictionary<string, string> ForMetrics(IEnumerable<KeyValuePair<string, string>> metadata) =>
        metadata.Where(x => MetricKeys.Contains(x.Key) && IsBounded(x.Value))
            .Take(16).ToDictionary(x => x.Key, x => x.Value.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> ForStorage(IEnumerable<KeyValuePair<string, string>> metadata) =>
        metadata.Where(x => StorageKeys.Contains(x.Key) && x.Value.Length <= 2048)
            .Take(32).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

    public bool IsMetricKeyAllowed(string key) => MetricKeys.Contains(key);
    public bool IsStorageKeyAllowed(string key) => StorageKeys.Contains(key);

    /// <summary>
    /// Rejects null, blank and over-160-character values, and any value containing a slash or
    /// backslash.
    /// </summary>
    private static bool IsBounded(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 160 &&
        value.IndexOfAny(['\\', '/']) < 0;
}
