namespace GarneTo.Api.Core.Agent.Usage;

/// <summary>The phase an agent call is paid against — the one a user recognises.</summary>
public enum RunPhase
{
    /// <summary>The model serving the request, or the one building a new component.</summary>
    Model,
    /// <summary>
    /// Cost of building the app.
    /// </summary>
    Build,
    Install,
    Tests,
    /// <summary>
    /// Cost of proving a change works.
    /// </summary>
    Proof
}
