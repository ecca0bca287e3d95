/*
 * Turns agent activity into .NET metrics (a static Meter with counters and histograms) and
 * structured log entries. Track handles one event: it first checks the enterprise policy gate,
 * then builds one shared tag set. It bumps the general events counter, records each numeric field
 * only when positive, and logs at warning or information level depending on failure signals. The
 * Track*Async methods build their own smaller tag sets, add to the events counter and any specific
 * counter, log, and return an already-completed task without consulting the policy. Because every
 * instrument is static, all instances feed the same series.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Prompts;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent;

public sealed class AgentTelemetry : IAgentTelemetry
{
    /// <summary>
    /// One process-wide meter; listeners subscribe by this name, and every instrument below is
    /// created from it once when the type is initialised.
    /// </summary>
    private static readonly Meter Meter = new("GarneTo.Agent.Telemetry", "1.0.0");
    private static readonly Counter<long> EventsCounter = Meter.CreateCounter<long>("garneto.agent.events");
    private static readonly Counter<long> ParseFailureCounter = Meter.CreateCounter<long>("garneto.agent.parse_failures");
    private static readonly Counter<long> ValidationFailureCounter = Meter.CreateCounter<long>("garneto.agent.validation_failures");
    private static readonly Counter<long> RetryCounter = Meter.CreateCounter<long>("garneto.agent.retries");
    private static readonly Histogram<long> LatencyHistogram = Meter.CreateHistogram<long>("garneto.agent.execution_latency_ms", unit: "ms");
    private static readonly Histogram<long> PromptTokenHistogram = Meter.CreateHistogram<long>("garneto.agent.prompt_tokens");
    private static readonly Histogram<long> CompletionTokenHistogram = Meter.CreateHistogram<long>("garneto.agent.completion_tokens");
    private static readonly Histogram<long> ResolverOutputHistogram = Meter.CreateHistogram<long>("garneto.agent.file_resolver_output_size");
    private static readonly Histogram<long> PlannerOutputHistogram = Meter.CreateHistogram<long>("garneto.agent.planner_output_size");
    private static readonly Histogram<long> EditCountHistogram = Meter.CreateHistogram<long>("garneto.agent.edit_count");
    private static readonly Histogram<long> RetrievalOutputHistogram = Meter.CreateHistogram<long>("garneto.agent.retrieval_output_size");
    private static readonly Histogram<long> RetrievalTokenBudgetHistogram = Meter.CreateHistogram<long>("garneto.agent.retrieval_token_budget");
    private static readonly Histogram<long> ContextAllocatedTokensHistogram = Meter.CreateHistogram<long>("garneto.agent.context_allocated_tokens");
    /// <summary>
    /// Holds a percentage (0-100 when allocation fits the budget), so it uses double rather than
    /// long.
    /// </summary>
    private static readonly Histogram<double> ContextBudgetUtilizationHistogram = Meter.CreateHistogram<double>("garneto.agent.context_budget_utilization_pct");
    private static readonly Counter<long> MemoryHitsCounter = Meter.CreateCounter<long>("garneto.agent.memory.hits");
    private static readonly Counter<long> MemoryMissesCounter = Meter.CreateCounter<long>("garneto.agent.memory.misses");
    private static readonly Counter<long> ModeExecutionCounter = Meter.CreateCounter<long>("garneto.agent.mode_executions");
    private static readonly Counter<long> ContinuationModeCounter = Meter.CreateCounter<long>("garneto.agent.continuation_modes");
    private static readonly Counter<long> RuleSourceCounter = Meter.CreateCounter<long>("garneto.agent.rule_sources_loaded");
    private static readonly Counter<long> PromptSectionCounter = Meter.CreateCounter<long>("garneto.agent.prompt_sections");
    private static readonly Counter<long> PromptSourceIncludedCounter = Meter.CreateCounter<long>("garneto.agent.prompt_sources_included");
    private static readonly Counter<long> PromptSourceTrimmedCounter = Meter.CreateCounter<long>("garneto.agent.prompt_sources_trimmed");
    /// <summary>
    /// Never null after construction because of the fallback below, so Track can call it
    /// unconditionally.
    /// </summary>
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly Microsoft.Extensions.Logging.ILogger<AgentTelemetry> _logger;

    public AgentTelemetry(
        Microsoft.Extensions.Logging.ILogger<AgentTelemetry> logger,
        IEnterprisePolicyService? enterprisePolicyService = null)
    {
        // A missing service is replaced by the null-object instance rather than left null.
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _logger = logger;
    }

    public void Track(AgentTelemetryEvent telemetryEvent)
    {
        var effectivePolicy = _enterprisePolicyService.GetEffectivePolicy();
        // Telemetry is suppressed only when a policy is in force and its audit section turns
        // telemetry off; with no active policy, events are recorded.
        if (effectivePolicy.Enabled && !effectivePolicy.TelemetryAudit.TelemetryEnabled)
        {
            return;
        }

        // Runs after the policy lookup, so an event with no name records no metric and no log at
        // all.
        if (telemetryEvent is null || string.IsNullOrWhiteSpace(telemetryEvent.EventName))
        {
            return;
        }

        // The same tags go on every instrument this event touches, so all its series can be sliced
        // by the same dimensions.
        var tags = BuildTags(telemetryEvent);

        // Counts each accepted event once, whatever optional fields it carries.
        EventsCounter.Add(1, tags);

        // The `is > 0` pattern fails for null, zero and negative values, so only real positive
        // counts reach the histograms below.
        if (telemetryEvent.PromptTokenCount is > 0)
        {
            PromptTokenHistogram.Record(telemetryEvent.PromptTokenCount.Value, tags);
        }

        if (telemetryEvent.CompletionTokenCount is > 0)
        {
            CompletionTokenHistogram.Record(telemetryEvent.CompletionTokenCount.Value, tags);
        }

        if (telemetryEvent.LatencyMs is > 0)
        {
            LatencyHistogram.Record(telemetryEvent.LatencyMs.Value, tags);
        }

        // Records how many files the resolver returned, not their contents; an empty list records
        // nothing.
        if (telemetryEvent.FileResolverOutput.Count > 0)
        {
            ResolverOutputHistogram.Record(telemetryEvent.FileResolverOutput.Count, tags);
        }

        if (telemetryEvent.PlannerOutputSize is > 0)
        {
            PlannerOutputHistogram.Record(telemetryEvent.PlannerOutputSize.Value, tags);
        }

        if (telemetryEvent.EditCount is > 0)
        {
            EditCountHistogram.Record(telemetryEvent.EditCount.Value, tags);
        }

        if (telemetryEvent.RetrievedFiles.Count > 0)
        {
            RetrievalOutputHistogram.Record(telemetryEvent.RetrievedFiles.Count, tags);
        }

        if (telemetryEvent.RetrievalTokenBudgetUsed is > 0)
        {
            RetrievalTokenBudgetHistogram.Record(telemetryEvent.RetrievalTokenBudgetUsed.Value, tags);
        }

        if (telemetryEvent.ContextAllocatedTokens is > 0)
        {
            ContextAllocatedTokensHistogram.Record(telemetryEvent.ContextAllocatedTokens.Value, tags);
        }

        // Both values must be positive, which rules out division by zero. Example: 3000 allocated
        // of an 8000 budget gives 3000.0 / 8000 * 100 = 37.5.
        if (telemetryEvent.ContextTotalBudget is > 0 && telemetryEvent.ContextAllocatedTokens is > 0)
        {
            // The cast to double comes before the division; integer division would turn 3000/8000
            // into 0.
            var utilizationPct = (double)telemetryEvent.ContextAllocatedTokens.Value / telemetryEvent.ContextTotalBudget.Value * 100;
            ContextBudgetUtilizationHistogram.Record(utilizationPct, tags);
        }

        if (telemetryEvent.MemoryHits is > 0)
        {
            // Adds the reported number of hits rather than 1, so one event can contribute many
            // hits.
            MemoryHitsCounter.Add(telemetryEvent.MemoryHits.Value, tags);
        }

        if (telemetryEvent.MemoryMisses is > 0)
        {
            MemoryMissesCounter.Add(telemetryEvent.MemoryMisses.Value, tags);
        }

        // The failure and retry counters below add one per flagged event, not per failure inside
        // it.
        if (telemetryEvent.ParseFailed)
        {
            ParseFailureCounter.Add(1, tags);
        }

        if (telemetryEvent.ValidationFailed)
        {
            ValidationFailureCounter.Add(1, tags);
        }

        // A retry is inferred from a non-blank reason; there is no separate retry flag.
        if (!string.IsNullOrWhiteSpace(telemetryEvent.RetryReason))
        {
            RetryCounter.Add(1, tags);
        }

        // Warning and information are exclusive; the return keeps the event from being logged
        // twice.
        if (ShouldLogAsWarning(telemetryEvent))
        {
            // The @ prefix lets structured-logging providers that support it capture the whole
            // event as an object instead of its ToString output.
            _logger.LogWarning("Agent telemetry event={EventName} payload={@Telemetry}", telemetryEvent.EventName, telemetryEvent);
            return;
        }

        _logger.LogInformation("Agent telemetry event={EventName} payload={@Telemetry}", telemetryEvent.EventName, telemetryEvent);
    }

    /// <summary>
    /// Unlike Track, this records the token histogram whenever a value exists, including zero. A
    /// null estimate becomes the tag "unknown" and skips the histogram.
    /// </summary>
    public Task TrackPromptCompositionAsync(string sessionId, PromptCompositionResult result, CancellationToken cancellationToken = default)
    {
        var tags = new TagList
        {
            { "mode", result.Mode },
            { "prompt_tokens", result.EstimatedPromptTokens?.ToString() ?? "unknown" },
            { "section_count", result.Sections.Count.ToString() },
            { "source_count", result.Sources.Count.ToString() }
        };

        if (result.EstimatedPromptTokens.HasValue)
        {
            PromptTokenHistogram.Record(result.EstimatedPromptTokens.Value, tags);
        }

        EventsCounter.Add(1, tags);

        _logger.LogInformation("Prompt composition tracked for session={SessionId} mode={Mode} tokens={Tokens}",
            sessionId, result.Mode, result.EstimatedPromptTokens);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only bumps the general events counter; ModeExecutionCounter is incremented by the
    /// diagnostics variant below.
    /// </summary>
    public Task TrackModeExecutionAsync(string sessionId, string mode, CancellationToken cancellationToken = default)
    {
        var tags = new TagList
        {
            { "mode", mode }
        };

        EventsCounter.Add(1, tags);

        _logger.LogInformation("Mode execution tracked for session={SessionId} mode={Mode}", sessionId, mode);

        return Task.CompletedTask;
    }

    public Task TrackPolicyDecisionAsync(string sessionId, PolicyEvaluationResult decision, CancellationToken cancellationToken = default)
    {
        // Policies are joined with commas into one tag value, so an empty list yields an empty
        // string.
        var tags = new TagList
        {
            { "allowed", decision.Allowed.ToString().ToLowerInvariant() },
            { "risk_level", decision.RiskLevel ?? "unknown" },
            { "triggered_policies", string.Join(",", decision.TriggeredPolicies) }
        };

        EventsCounter.Add(1, tags);

        _logger.LogInformation("Policy decision tracked for session={SessionId} allowed={Allowed} risk={RiskLevel} policies={Policies}",
            sessionId, decision.Allowed, decision.RiskLevel, decision.TriggeredPolicies);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Bumps both the mode-specific counter and the general events counter with the same tags.
    /// </summary>
    public Task TrackModeExecutionWithDiagnosticsAsync(
        string sessionId,
        string mode,
        IReadOnlyList<string>? allowedToolGroups = null,
        string? executionProfileHint = null,
        CancellationToken cancellationToken = default)
    {
        // Null or empty tool groups become "none"; ["read","write"] becomes "read,write".
        var tags = new TagList
        {
            { "mode", mode },
            { "allowed_tool_groups", allowedToolGroups is { Count: > 0 } ? string.Join(",", allowedToolGroups) : "none" },
            { "execution_profile_hint", executionProfileHint ?? "default" }
        };

        ModeExecutionCounter.Add(1, tags);
        EventsCounter.Add(1, tags);

        _logger.LogInformation("Mode execution tracked for session={SessionId} mode={Mode} toolGroups={ToolGroups} profile={Profile}",
            sessionId, mode, allowedToolGroups, executionProfileHint);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the enum name becomes a tag; parent task and work item ids appear in the log line only.
    /// </summary>
    public Task TrackContinuationModeAsync(string sessionId, ContinuationMode continuationMode, string? parentTaskId = null, string? workItemId = null, CancellationToken cancellationToken = default)
    {
        var tags = new TagList
        {
            { "continuation_mode", continuationMode.ToString() }
        };

        ContinuationModeCounter.Add(1, tags);
        EventsCounter.Add(1, tags);

        _logger.LogInformation("Continuation mode tracked for session={SessionId} mode={ContinuationMode} parent={ParentTaskId} workItem={WorkItemId}",
            sessionId, continuationMode, parentTaskId, workItemId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Included and Trimmed are counted independently, so one source can add to both. Example: 5
    /// sources, 3 included, 1 trimmed adds 3, 1 and 5 to the three counters.
    /// </summary>
    public Task TrackPromptSourceDiagnosticsAsync(string sessionId, IReadOnlyList<PromptSourceDiagnostics> sources, CancellationToken cancellationToken = default)
    {
        var included = sources.Count(s => s.Included);
        var trimmed = sources.Count(s => s.Trimmed);
        var total = sources.Count;

        var tags = new TagList
        {
            { "total_sources", total.ToString() },
            { "included_sources", included.ToString() },
            { "trimmed_sources", trimmed.ToString() }
        };

        PromptSourceIncludedCounter.Add(included, tags);
        PromptSourceTrimmedCounter.Add(trimmed, tags);
        // The section counter receives the total number of sources passed in.
        PromptSectionCounter.Add(total, tags);
        EventsCounter.Add(1, tags);

        _logger.LogInformation("Prompt source diagnostics for session={SessionId} total={Total} included={Included} trimmed={Trimmed}",
            sessionId, total, included, trimmed);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The rule counter receives the sum. Example: 2 global rules and 3 mode rules add 5, tagged
    /// "2" and "3".
    /// </summary>
    public Task TrackRuleSourceLoadingAsync(string sessionId, string workspaceRoot, int globalRuleCount, int modeRuleCount, CancellationToken cancellationToken = default)
    {
        var tags = new TagList
        {
            { "global_rule_count", globalRuleCount.ToString() },
            { "mode_rule_count", modeRuleCount.ToString() }
        };

        RuleSourceCounter.Add(globalRuleCount + modeRuleCount, tags);
        EventsCounter.Add(1, tags);

        _logger.LogInformation("Rule source loading for session={SessionId} global={GlobalRules} mode={ModeRules}",
            sessionId, globalRuleCount, modeRuleCount);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Missing values become "unknown" and enum names are lower-cased, so every tag key is present
    /// on every event.
    /// </summary>
    private static TagList BuildTags(AgentTelemetryEvent telemetryEvent)
    {
        var tags = new TagList
        {
            { "event", telemetryEvent.EventName },
            { "task_type", telemetryEvent.TaskType?.ToString().ToLowerInvariant() ?? "unknown" },
            { "agent_role", ResolveAgentRole(telemetryEvent.TaskType) },
            { "prompt_type", telemetryEvent.PromptType?.ToString().ToLowerInvariant() ?? "unknown" },
            { "template_id", telemetryEvent.TemplateId ?? "unknown" },
            { "response_mode", telemetryEvent.ResponseMode ?? "unknown" },
            { "finish_reason", telemetryEvent.FinishReason ?? "unknown" }
        };

        var anomalyIndex = 1;
        // Only the first four flags become tags (anomaly_1 to anomaly_4); flags [a,b,c,d,e] drop e
        // from the tags. Any flag count still forces a warning, and the full list stays in the
        // logged payload.
        foreach (var flag in telemetryEvent.AnomalyFlags.Take(4))
        {
            tags.Add($"anomaly_{anomalyIndex}", flag);
            anomalyIndex++;
        }

        return tags;
    }

    /// <summary>
    /// Null means no task type was set ("unknown"); any enum value outside the six listed maps to
    /// "other".
    /// </summary>
    private static string ResolveAgentRole(TaskType? taskType)
        => taskType switch
        {
            TaskType.Plan => "planner",
            TaskType.Generate => "generator",
            TaskType.Fix => "fixer",
            TaskType.Modify => "modifier",
            TaskType.Validate => "validator",
            TaskType.Review => "reviewer",
            null => "unknown",
            _ => "other",
        };

    /// <summary>
    /// True if any failure, retry or anomaly signal is present; the same checks drive the failure
    /// counters in Track.
    /// </summary>
    private static bool ShouldLogAsWarning(AgentTelemetryEvent telemetryEvent)
    {
        return telemetryEvent.ParseFailed ||
               telemetryEvent.ValidationFailed ||
               !string.IsNullOrWhiteSpace(telemetryEvent.RetryReason) ||
               telemetryEvent.AnomalyFlags.Count > 0;
    }
}
