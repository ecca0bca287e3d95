namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Answers whether a scaffold installer is present in this environment.</summary>
public interface IScaffoldToolAvailability
{
    /// <summary>
    /// Whether the named installer can run here, so a template needing it can be skipped.
    /// </summary>
    bool IsAvailable(string tool);
}
