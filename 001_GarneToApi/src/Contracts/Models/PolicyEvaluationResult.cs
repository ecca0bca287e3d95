using System.Collections.Generic;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Structured policy gate output separate from <see cref="AgentGuardrailsResult"/> (pipeline envelope).
/// </summary>
public sealed record PolicyEvaluationResult
{
    /// <summary>
    /// Defaults to false, so a result built without setting Allowed reads as a denial.
    /// </summary>
    public bool Allowed { get; init; }
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Free-form string that defaults to "low". Readers compare text, not an enum.
    /// </summary>
    public string RiskLevel { get; init; } = "low";
    public IReadOnlyList<string> AffectedPaths { get; init; } = [];
    public IReadOnlyList<string> TriggeredPolicies { get; init; } = [];
}
