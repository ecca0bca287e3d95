/*
 * Applies sliding-window rate limits per tenant, user and limit kind, keeping in-memory timestamp
 * lists keyed by all three. Each Check first drops expired timestamps, then either denies the call
 * or records the current time. Rules come from the tenant's configuration. If none matches, the
 * defaults are 60 per minute for model calls and 120 per minute for other kinds.
 */
namespace GarneTo.Api.Enterprise.RateLimiting;

public sealed class RateLimitRule
{
    public RateLimitKind Kind { get; init; }
    public int Limit { get; init; }
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(1);
}

public sealed class TenantRateLimitConfiguration
{
    public string TenantId { get; init; } = "default";
    public IReadOnlyList<RateLimitRule> Rules { get; init; } = Array.Empty<RateLimitRule>();
}

public sealed record RateLimitDecision(
    bool Allowed,
    string ErrorCode,
    string Message,
    DateTimeOffset ResetsAtUtc);

public sealed class TenantRateLimiter
{
    private readonly Dictionary<string, TenantRateLimitConfiguration> _configurations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<DateTimeOffset>> _events = new(StringComparer.OrdinalIgnoreCase);

    public void Configure(TenantRateLimitConfiguration configuration)
    {
        _configurations[configuration.TenantId] = configuration;
    }

    public RateLimitDecision Check(string tenantId, string userId, RateLimitKind kind, DateTimeOffset? now = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;
        var rule = GetRule(tenantId, kind);
        var key = $"{tenantId}:{userId}:{kind}";
        // A new list is stored only when the call is allowed, so denied calls leave no entry and
        // are never counted.
        var events = _events.TryGetValue(key, out var existing) ? existing : [];
        // Timestamps at or before now minus the window drop out. With a one-minute window, an
        // event at 10:00:00 no longer counts at 10:01:00.
        events.RemoveAll(item => item <= current.Subtract(rule.Window));
        if (events.Count >= rule.Limit)
        {
            // The reset is when the oldest remaining event leaves the window. With no events left,
            // which happens only when the limit is zero or less, it is now plus the window.
            var reset = events.Count > 0 ? events.Min().Add(rule.Window) : current.Add(rule.Window);
            return new RateLimitDecision(
                false,
                "rate_limit_exceeded",
                $"Rate limit exceeded for {kind}. Try again after {reset:O}.",
                reset);
        }

        events.Add(current);
        _events[key] = events;
        return new RateLimitDecision(true, "ok", "Allowed.", current.Add(rule.Window));
    }

    private RateLimitRule GetRule(string tenantId, RateLimitKind kind)
    {
        if (_configurations.TryGetValue(tenantId, out var configuration))
        {
            var configured = configuration.Rules.FirstOrDefault(rule => rule.Kind == kind);
            if (configured is not null)
            {
                return configured;
            }
        }

        return new RateLimitRule
        {
            Kind = kind,
            Limit = kind == RateLimitKind.ModelCall ? 60 : 120,
            Window = TimeSpan.FromMinutes(1)
        };
    }
}
