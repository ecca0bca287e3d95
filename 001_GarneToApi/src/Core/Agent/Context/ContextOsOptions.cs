namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Context allocation options: per-mode token budgets and feature toggle.
/// </summary>
public sealed class ContextOsOptions
{
    /// <summary>
    /// Enables per-mode context allocation.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Total token budget per mode string (e.g. "Modify", "Plan", "Generate", "Fix", "Validate", "Review").
    /// </summary>
    public Dictionary<string, int> Budgets { get; set; } = new()
    {
        ["Modify"] = 4000,
        ["Plan"] = 1600,
        ["Generate"] = 2000,
        ["Fix"] = 4000,
        ["Validate"] = 1200,
        ["Review"] = 1200,
    };
}
