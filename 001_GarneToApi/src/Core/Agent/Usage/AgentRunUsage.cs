using System.Collections.Concurrent;
using System.Diagnostics;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Usage;

/// <summary>Model calls and tokens for one model within a run.</summary>
public sealed record AgentModelUsage(string Model, int Calls, int PromptTokens, int CachedPromptTokens, int CompletionTokens);

/// <summary>What a run (or the whole worker) spent on model calls, and where its time went.</summary>
public sealed class AgentRunUsage
{
    public static readonly AgentRunUsage Empty = new();

    public int LlmCalls { get; init; }
    public int PromptTokens { get; init; }
    public int CachedPromptTokens { get; init; }
    public int CompletionTokens { get; init; }
    public int TotalTokens { get; init; }
    public IReadOnlyList<AgentModelUsage> ByModel { get; init; } = [];
    public RunPhaseWallTime? PhaseWallTime { get; init; }
    public SubInvestigationUsage? SubInvestigations { get; init; }
    public ProofRunMetrics? ProofMetrics { get; init; }

    public bool IsEmpty => LlmCalls == 0 && TotalTokens == 0 && PromptTokens == 0 && CompletionTokens == 0;
}

public interface IAgentRunUsageTracker
{
    /// <summary>
    /// Attributes the model calls made in this async flow to the run until the scope is disposed;
    /// trackModelUsage also keeps the per-model breakdown.
    /// </summary>
    IDisposable BeginRun(string runId, bool trackModelUsage = false);

    void RecordModelCall(string? model, int promptTokens, int cachedPromptTokens, int completionTokens, int totalTokens);

    AgentRunUsage GetUsage(string runId);

    /// <summary>Everything recorded since the worker started; managedOnly leaves out calls made with the user's own key.</summary>
    AgentRunUsage GetTotalUsage(bool managedOnly = false);
}

public sealed class NullAgentRunUsageTracker : IAgentRunUsageTracker
{
    public static readonly NullAgentRunUsageTracker Instance = new();

    public IDisposable BeginRun(string runId, bool trackModelUsage = false) => new RunPhaseTiming.Scope(() => { });

    public void RecordModelCall(string? model, int promptTokens, int cachedPromptTokens, int completionTokens, int totalTokens)
    {
    }

    public AgentRunUsage GetUsage(string runId) => AgentRunUsage.Empty;

    public AgentRunUsage GetTotalUsage(bool managedOnly = false) => AgentRunUsage.Empty;
}

/// <summary>
/// Counts model calls in memory: per run (through the ambient run begun in this async flow), in
/// total, and in total for calls not made with the user's own key.
/// </summary>
public sealed class AgentRunUsageTracker : IAgentRunUsageTracker
{
    private static readonly AsyncLocal<UsageCounter?> AmbientRun = new();
    private readonly ConcurrentDictionary<string, UsageCounter> _runs = new(StringComparer.Ordinal);
    private readonly UsageCounter _total = new(trackModels: false);
    private readonly UsageCounter _managed = new(trackModels: false);

    public IDisposable BeginRun(string runId, bool trackModelUsage = false)
    {
        var counter = _runs.GetOrAdd(runId, _ => new UsageCounter(trackModelUsage));
        var prior = AmbientRun.Value;
        AmbientRun.Value = counter;
        var timing = RunPhaseTiming.Begin(counter.Clock);
        return new RunPhaseTiming.Scope(() =>
        {
            timing.Dispose();
            AmbientRun.Value = prior;
        });
    }

    public void RecordModelCall(string? model, int promptTokens, int cachedPromptTokens, int completionTokens, int totalTokens)
    {
        _total.Add(model, promptTokens, cachedPromptTokens, completionTokens, totalTokens);
        if (ModelSettingsAmbientContext.Current?.IsByok != true)
        {
            _managed.Add(model, promptTokens, cachedPromptTokens, completionTokens, totalTokens);
        }

        AmbientRun.Value?.Add(model, promptTokens, cachedPromptTokens, completionTokens, totalTokens);
    }

    public AgentRunUsage GetUsage(string runId) =>
        _runs.TryGetValue(runId, out var counter) ? counter.Snapshot() : AgentRunUsage.Empty;

    public AgentRunUsage GetTotalUsage(bool managedOnly = false) => (managedOnly ? _managed : _total).Snapshot();

    private sealed class UsageCounter(bool trackModels)
    {
        private readonly object _sync = new();
        private readonly Dictionary<string, AgentModelUsage> _byModel = new(StringComparer.OrdinalIgnoreCase);
        private int _calls, _prompt, _cached, _completion, _total;

        public RunPhaseClock Clock { get; } = new();

        public void Add(string? model, int prompt, int cached, int completion, int total)
        {
            lock (_sync)
            {
                _calls++;
                _prompt += prompt;
                _cached += cached;
                _completion += completion;
                // A provider that reports no total still counts its prompt and completion.
                _total += total > 0 ? total : prompt + completion;
                if (trackModels)
                {
                    var key = string.IsNullOrWhiteSpace(model) ? "unknown" : model;
                    var current = _byModel.GetValueOrDefault(key) ?? new AgentModelUsage(key, 0, 0, 0, 0);
                    _byModel[key] = current with
                    {
                        Calls = current.Calls + 1,
                        PromptTokens = current.PromptTokens + prompt,
                        CachedPromptTokens = current.CachedPromptTokens + cached,
                        CompletionTokens = current.CompletionTokens + completion
                    };
                }
            }
        }

        public AgentRunUsage Snapshot()
        {
            lock (_sync)
            {
                return new AgentRunUsage
                {
                    LlmCalls = _calls,
                    PromptTokens = _prompt,
                    CachedPromptTokens = _cached,
                    CompletionTokens = _completion,
                    TotalTokens = _total,
                    ByModel = _byModel.Values.ToArray(),
                    PhaseWallTime = Clock.ToWallTime()
                };
            }
        }
    }
}

/// <summary>
/// Measures how long each <see cref="RunPhase"/> takes within the run begun in the current async
/// flow; outside a run, measuring does nothing.
/// </summary>
public static class RunPhaseTiming
{
    private static readonly AsyncLocal<RunPhaseClock?> Ambient = new();

    internal static IDisposable Begin(RunPhaseClock clock)
    {
        var prior = Ambient.Value;
        Ambient.Value = clock;
        return new Scope(() => Ambient.Value = prior);
    }

    public static IDisposable Measure(RunPhase phase)
    {
        if (Ambient.Value is not { } clock)
        {
            return new Scope(() => { });
        }

        var started = Stopwatch.GetTimestamp();
        return new Scope(() => clock.Add(phase, Stopwatch.GetElapsedTime(started)));
    }

    /// <summary>Runs its action once, on the first Dispose.</summary>
    public sealed class Scope(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;

        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}

/// <summary>Time per phase since the run began; idle is the rest of the run's wall time.</summary>
internal sealed class RunPhaseClock
{
    private readonly long _started = Stopwatch.GetTimestamp();
    private readonly ConcurrentDictionary<RunPhase, double> _milliseconds = new();

    public void Add(RunPhase phase, TimeSpan elapsed) =>
        _milliseconds.AddOrUpdate(phase, elapsed.TotalMilliseconds, (_, current) => current + elapsed.TotalMilliseconds);

    public RunPhaseWallTime? ToWallTime()
    {
        if (_milliseconds.IsEmpty)
        {
            return null;
        }

        double Of(RunPhase phase) => _milliseconds.GetValueOrDefault(phase);
        var total = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        var measured = _milliseconds.Values.Sum();
        return new RunPhaseWallTime(total, Of(RunPhase.Model), Of(RunPhase.Build), Of(RunPhase.Install), Of(RunPhase.Tests), Of(RunPhase.Proof), Math.Max(0, total - measured));
    }
}
