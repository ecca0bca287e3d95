/*
 * Collects task metrics in an in-memory list guarded by a lock and answers filtered reads and
 * averages over them. Emit rejects metrics whose identifying fields look like secrets, then stores
 * a reduced copy with a normalized model id. GetMetrics and Average read array snapshots, filtered
 * case-insensitively by organization and metric name.
 */
namespace GarneTo.Api.Core.Observability.Metrics;

public sealed class TaskMetric
{
    public string MetricName { get; init; } = string.Empty;
    public double Value { get; init; }
    public string TaskId { get; init; } = string.Empty;
    public string OrganizationId { get; init; } = "local-org";
    public string UserId { get; init; } = "local-user";
    public string ModelId { get; init; } = string.Empty;
    public string RepositoryId { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class StructuredMetricsService
{
    private readonly List<TaskMetric> _metrics = [];

    public TaskMetric Emit(TaskMetric metric)
    {
        // The secret check runs on the incoming metric, so TaskId, UserId and RepositoryId are
        // inspected even though the stored copy leaves them at their defaults.
        if (ContainsSecretLikeValue(metric))
            throw new InvalidOperationException("Metric dimensions must not contain secret-like values.");
        metric = new TaskMetric
        {
            MetricName = metric.MetricName,
            OrganizationId = metric.OrganizationId,
            ModelId = NormalizeModel(metric.ModelId),
            Value = metric.Value,
            CreatedAtUtc = metric.CreatedAtUtc
        };
        lock (_metrics) _metrics.Add(metric);
        return metric;
    }

    /// <summary>
    /// Model ids of 1 to 160 characters with no slashes are lowercased, so "GPT-4o" becomes
    /// "gpt-4o". Null, empty, longer or slash-containing values such as "a/b" become "unknown".
    /// </summary>
    private static string NormalizeModel(string? value) => value is { Length: > 0 and <= 160 }
        && !value.Contains('\\') && !value.Contains('/')
            ? value.ToLowerInvariant()
            : "unknown";

    public IReadOnlyList<TaskMetric> GetMetrics(string? organizationId = null)
    {
        lock (_metrics) return _metrics.Where(metric => organizationId is null || string.Equals(
            metric.OrganizationId,
            organizationId,
            StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public double Average(string metricName, string? organizationId = null)
    {
        var values = GetMetrics(organizationId)
            .Where(metric => string.Equals(metric.MetricName, metricName, StringComparison.OrdinalIgnoreCase))
            .Select(metric => metric.Value)
            .ToArray();
        // With no matching values the average is 0, which avoids the exception Average throws on
        // an empty sequence.
        return values.Length is 0 ? 0 : values.Average();
    }

    private static bool ContainsSecretLikeValue(TaskMetric metric)
    {
        // The fields are joined with spaces, so " sk-" catches any field after the first that
        // starts with sk-, and StartsWith covers TaskId.
        var serialized = $"{metric.TaskId} {metric.OrganizationId} {metric.UserId} {metric.ModelId} {metric.RepositoryId}";
        return serialized.Contains(" sk-", StringComparison.OrdinalIgnoreCase)
            || serialized.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)
            || serialized.Contains("password=", StringComparison.OrdinalIgnoreCase)
            || serialized.Contains("token=", StringComparison.OrdinalIgnoreCase);
    }
}
