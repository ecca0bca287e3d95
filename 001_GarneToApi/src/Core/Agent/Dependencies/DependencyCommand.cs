namespace GarneTo.Api.Core.Agent.Dependencies;

public sealed record DependencyCommand(string FileName, string Arguments, string Display, bool RequiresNetwork, bool MutatesProject)
{
    /// <summary>
    /// Set by Plan after the per-manager builder runs, via a with-expression, so builders never set
    /// it themselves.
    /// </summary>
    public bool SupportsIsolatedRehearsal { get; init; }
}
