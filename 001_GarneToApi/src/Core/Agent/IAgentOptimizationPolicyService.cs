/*
 * Per-session optimization accounting. ShouldBypassLlm judges whether a request and its intent can
 * skip the model. The Record methods log bypass savings and scope, usage and impact cache hits.
 * GetMetrics and Attach expose the collected metrics.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentOptimizationPolicyService
{
    void BeginRun(string sessionId);

    bool ShouldBypassLlm(
        GarneTo.Api.Contracts.AgentRequest request,
        TaskType taskType,
        AgentIntent intent);

    void RecordDeterministicBypass(
        string sessionId,
        int llmCallsSaved,
        int estimatedTokenSavings,
        int latencySavingsMs);

    void RecordScopeCacheHit(string sessionId);

    void RecordUsageCacheHit(string sessionId);

    void RecordImpactCacheHit(string sessionId);

    OptimizationMetrics GetMetrics(string sessionId);

    ResponseMetadata Attach(ResponseMetadata metadata, string sessionId);
}
