namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// The catalog of scaffold templates.
/// </summary>
public interface IScaffoldTemplateRegistry
{
    /// <summary>
    /// Returns every template in the catalog.
    /// </summary>
    IReadOnlyList<ScaffoldTemplate> GetAll();
    /// <summary>
    /// Returns the template with this id, or null if the catalog has none.
    /// </summary>
    ScaffoldTemplate? Get(string id);

    /// <summary>
    /// The bundled version of <paramref name="id"/>. By default this is the
    /// same as <c>Get</c>.
    /// </summary>
    ScaffoldTemplate? GetBundled(string id) => Get(id);
}
