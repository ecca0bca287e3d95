/*
 * Supplies a fallback intent classifier, held as one shared instance that always reports the same
 * result, and an exception type that carries the reason classification could not run.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullCanonicalIntentClassifier : ICanonicalIntentClassifier
{
    public static readonly NullCanonicalIntentClassifier Instance = new();

    private NullCanonicalIntentClassifier()
    {
    }

    public Task<CanonicalIntentSummary> ClassifyAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        TaskType? resolvedTaskType = null,
        bool isExecutionMode = false,
        CancellationToken cancellationToken = default)
    {
        // All inputs, including the cancellation token, are ignored. The returned task is already
        // complete, with kind GenerateStandaloneArtifact and confidence 0.5.
        return Task.FromResult(new CanonicalIntentSummary
        {
            Kind = "GenerateStandaloneArtifact",
            Confidence = 0.5
        });
    }
}

/// <summary>
/// Exception thrown when the semantic intent classifier is unavailable.
/// </summary>
public sealed class IntentClassificationUnavailableException : Exception
{
    public IntentClassificationUnavailableException(string reason, Exception? inner = null)
        : base(reason, inner)
    {
        // Reason holds the same text that is passed to the base message.
        Reason = reason;
    }

    public string Reason { get; }
}
