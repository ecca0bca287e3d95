using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// No-op resolver that wraps existing scope decisions unchanged.
/// </summary>
public sealed class NullCanonicalScopeResolver : ICanonicalScopeResolver
{
    /// <summary>
    /// Single shared instance; the private constructor keeps callers from creating others.
    /// </summary>
    public static readonly NullCanonicalScopeResolver Instance = new();

    private NullCanonicalScopeResolver() { }

    public CanonicalScopeResolutionResult Resolve(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalRequestEnvelope envelope,
        TaskType resolvedTaskType,
        bool isExecutionMode)
    {
        // Preserve existing scope decision unchanged.
        var existingDecision = CanonicalRequestEnvelopeAdapter.GetScopeDecisionOrDefault(envelope, resolvedTaskType);

        // ResolverInvoked is always false and the source is copied from the envelope, so callers
        // see the prior decision as if no resolver ran.
        return new CanonicalScopeResolutionResult(
            Envelope: envelope,
            ScopeDecision: existingDecision,
            Source: envelope.Scope.Source,
            ResolverInvoked: false);
    }
}
