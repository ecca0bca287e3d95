namespace GarneTo.Api.Core.Agent.Dependencies;

public sealed record DependencyCommand(string FileName, string Arguments, string Display, bool RequiresNetwork, bool MutatesProject)
{
    /// <summary>
    /// Set by Plan after the per-manager builder runs, via a with-expression, so builders never set
    /// it themselves.
    /// </summary>
    public bool SupportsIsolatedRehearsal { get; init; }

    /// <summary>
    /// The manager's manifest, relative to the project folder, also set by Plan; empty for a manager
    /// whose manifest has no fixed name (.NET project files).
    /// </summary>
    public string Manifest { get; init; } = string.Empty;
}
