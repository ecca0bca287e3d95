using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Structured continuation relation carried from AgentRequest through to session resolution.
/// Prevents relation intent from being re-derived from text after the request boundary.
/// </summary>
public sealed record ContinuationCommand
{
    /// <summary>
    /// Relation the request asked for; takes precedence over any relation inferred from the prompt
    /// text.
    /// </summary>
    public AgentContinuationRelation Relation { get; init; }
    public string? WorkItemId { get; init; }
    public string? ArtifactPath { get; init; }
}
