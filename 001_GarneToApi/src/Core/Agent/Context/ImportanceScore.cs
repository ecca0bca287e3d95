namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Multi-factor importance score for a context candidate.
/// </summary>
public sealed record ImportanceScore
{
    public double TaskRelevance { get; init; }
    public double Recency { get; init; }
    public double DependencyImpact { get; init; }
    public double ValidationCriticality { get; init; }
    public double PlannerConfidence { get; init; }

    /// <summary>
    /// Computed composite score: weighted sum of all factors, clamped to [0, 1].
    /// </summary>
    public double Composite => Math.Clamp(
        TaskRelevance * 0.35 +
        Recency * 0.15 +
        DependencyImpact * 0.20 +
        ValidationCriticality * 0.15 +
        PlannerConfidence * 0.15,
        0, 1);
}
