namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Keeps the frontend layout static by default and uses the model only where the
/// objective asks for behaviour the static default cannot produce — an app with
/// its own named sections, a form's input states.
/// </summary>
public interface IScaffoldLayoutSelector
{
    /// <summary>
    /// Returns the static layout unless the objective asks for named sections or form input states.
    /// </summary>
    Task<string> SelectAsync(string objective, CancellationToken cancellationToken = default);
}
