namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Keeps the theming static by default and uses the model only where the
/// objective asks for a direction the static theme cannot show.
/// </summary>
public interface IScaffoldThemeSelector
{
    /// <summary>
    /// Returns the static theme unless the objective asks for a direction it cannot show.
    /// </summary>
    Task<string> SelectAsync(string objective, CancellationToken cancellationToken = default);
}
