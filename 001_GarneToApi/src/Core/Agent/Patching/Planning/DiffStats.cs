namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Unified-diff size, counted the way a reviewer counts it: added and removed lines only.
/// </summary>
public sealed class DiffStats
{
    /// <summary>
    /// Counts only '+' and '-' body lines; headers and context are excluded.
    /// </summary>
    public int Added { get; init; }
    public int Removed { get; init; }
    public int Hunks { get; init; }
    /// <summary>
    /// A one-line modification counts as two, one removed and one added.
    /// </summary>
    public int Changed => Added + Removed;
}
