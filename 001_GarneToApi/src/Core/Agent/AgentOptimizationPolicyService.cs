/*
 * Decides whether an agent request can skip the LLM, and adds up estimated savings for each
 * session. ShouldBypassLlm checks the option switches and always bypasses validation tasks.
 * Otherwise it matches keyword lists against the intent and request text and refuses the bypass
 * when any edit keyword matches. The Record methods add into a per-session accumulator that
 * BeginRun resets; GetMetrics reads it and Attach copies it onto response metadata. Session ids
 * are trimmed and compared without regard to case, and blank ids are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class AgentOptimizationPolicyService : IAgentOptimizationPolicyService
{
    /// <summary>
    /// These are the read-only phrase lists for retrieval intents; a match in any of them makes a
    /// request a bypass candidate unless an edit keyword also matches.
    /// </summary>
    private static readonly string[] DeterministicUsageKeywords =
    {
        "find usages", "usage search", "where is used", "who uses", "list usages"
    };

    private static readonly string[] DeterministicDependencyKeywords =
    {
        "dependency impact", "dependency discovery", "impact analysis", "impacted files"
    };

    private static readonly string[] DeterministicDiagnosticsKeywords =
    {
        "diagnostic summary", "list diagnostics", "show diagnostics"
    };

    /// <summary>
    /// These are checked before the retrieval lists, so a probe that matches both an edit keyword
    /// and a retrieval phrase still goes to the LLM.
    /// </summary>
    private static readonly string[] EditIntentKeywords =
    {
        "modify", "update", "change", "patch", "edit", "fix", "add", "remove", "implement", "refactor"
    };

    private readonly OptimizationPolicyOptions _options;
    /// <summary>
    /// Holds one accumulator per trimmed session id; an entry is created on the first Add or
    /// replaced by BeginRun, and this class never removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, OptimizationAccumulator> _metricsBySession = new(StringComparer.OrdinalIgnoreCase);

    public AgentOptimizationPolicyService(IOptions<OptimizationPolicyOptions> options)
    {
        _options = options.Value;
    }

    public void BeginRun(string sessionId)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        // Replaces any earlier accumulator, so the metrics cover only the current run.
        _metricsBySession[normalizedSessionId] = new OptimizationAccumulator();
    }

    public bool ShouldBypassLlm(AgentRequest request, TaskType taskType, AgentIntent intent)
    {
        // Both the master switch and the bypass switch must be on; if either is off, every request
        // goes to the LLM.
        if (!_options.Enabled || !_options.EnableDeterministicBypass)
        {
            return false;
        }

        // Validation should remain deterministic and does not require LLM reasoning.
        if (taskType == TaskType.Validate)
        {
            return true;
        }

        // The probe joins the intent objective, the intent's original input, the request input and
        // the request's original input with newlines, and null parts become empty text.
        var probe = BuildProbe(intent, request);
        if (ContainsAny(probe, EditIntentKeywords))
        {
            return false;
        }

        // Keep only low-risk deterministic retrieval/navigation intents as bypass candidates.
        return ContainsAny(probe, DeterministicUsageKeywords)
               || ContainsAny(probe, DeterministicDependencyKeywords)
               || ContainsAny(probe, DeterministicDiagnosticsKeywords);
    }

    public void RecordDeterministicBypass(string sessionId, int llmCallsSaved, int estimatedTokenSavings, int latencySavingsMs)
    {
        Add(sessionId, llmCallsSaved, estimatedTokenSavings, latencySavingsMs);
    }

    public void RecordScopeCacheHit(string sessionId)
    {
        // A cache hit saves only latency, using the figure configured for that cache, and leaves
        // call and token counts unchanged.
        Add(sessionId, llmCallsSaved: 0, estimatedTokenSavings: 0, latencySavingsMs: _options.ScopeCacheLatencySavingsMs);
    }

    public void RecordUsageCacheHit(string sessionId)
    {
        Add(sessionId, llmCallsSaved: 0, estimatedTokenSavings: 0, latencySavingsMs: _options.UsageCacheLatencySavingsMs);
    }

    public void RecordImpactCacheHit(string sessionId)
    {
        Add(sessionId, llmCallsSaved: 0, estimatedTokenSavings: 0, latencySavingsMs: _options.ImpactCacheLatencySavingsMs);
    }

    public OptimizationMetrics GetMetrics(string sessionId)
    {
        // A blank or unknown session gets all-zero metrics, and no entry is created for it.
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId) ||
            !_metricsBySession.TryGetValue(normalizedSessionId, out var metrics))
        {
            return new OptimizationMetrics();
        }

        return new OptimizationMetrics
        {
            LlmCallsSaved = Math.Max(0, metrics.LlmCallsSaved),
            EstimatedTokenSavings = Math.Max(0, metrics.EstimatedTokenSavings),
            LatencySavingsMs = Math.Max(0L, metrics.LatencySavingsMs)
        };
    }

    public ResponseMetadata Attach(ResponseMetadata metadata, string sessionId)
    {
        var source = metadata ?? new ResponseMetadata();
        // Builds a new object instead of changing the caller's, copying the listed fields and
        // setting Optimization from this session's current totals; a null input gives defaults for
        // those fields.
        return new ResponseMetadata
        {
            TokensUsed = source.TokensUsed,
            PromptTokensUsed = source.PromptTokensUsed,
            CompletionTokensUsed = source.CompletionTokensUsed,
            RetryCount = source.RetryCount,
            ExecutionTime = source.ExecutionTime,
            DiffFallbackUsed = source.DiffFallbackUsed,
            DiffSourcePurpose = source.DiffSourcePurpose,
            AnchorStrategy = source.AnchorStrategy,
            AnchorConfidence = source.AnchorConfidence,
            PatchQuality = source.PatchQuality,
            Optimization = GetMetrics(sessionId)
        };
    }

    private void Add(string sessionId, int llmCallsSaved, int estimatedTokenSavings, int latencySavingsMs)
    {
        if (!TryNormalizeSessionId(sessionId, out var normalizedSessionId))
        {
            return;
        }

        var metrics = _metricsBySession.GetOrAdd(normalizedSessionId, _ => new OptimizationAccumulator());
        // Each amount is clamped at zero before it is added, so Add(id, 1, -50, 200) adds 1 call,
        // 0 tokens and 200 ms.
        metrics.LlmCallsSaved += Math.Max(0, llmCallsSaved);
        metrics.EstimatedTokenSavings += Math.Max(0, estimatedTokenSavings);
        metrics.LatencySavingsMs += Math.Max(0, latencySavingsMs);
    }

    private static bool ContainsAny(string value, IReadOnlyList<string> probes)
    {
        return KeywordMatcher.ContainsAny(value, probes, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildProbe(AgentIntent intent, AgentRequest request)
    {
        return string.Join(
            '\n',
            intent.Objective ?? string.Empty,
            intent.OriginalInput ?? string.Empty,
            request.Input ?? string.Empty,
            request.OriginalInput ?? string.Empty);
    }

    private static bool TryNormalizeSessionId(string sessionId, out string normalized)
    {
        // For example, "  Abc " becomes "Abc", and with the case-insensitive dictionary it shares
        // an accumulator with "abc".
        normalized = string.IsNullOrWhiteSpace(sessionId) ? string.Empty : sessionId.Trim();
        return !string.IsNullOrWhiteSpace(normalized);
    }

    private sealed class OptimizationAccumulator
    {
        /// <summary>
        /// These public fields are changed in place by Add; LatencySavingsMs is a long so the
        /// per-hit int amounts can add up past the int range.
        /// </summary>
        public int LlmCallsSaved;
        public int EstimatedTokenSavings;
        public long LatencySavingsMs;
    }
}
