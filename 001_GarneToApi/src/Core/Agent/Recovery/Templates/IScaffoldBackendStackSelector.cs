using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Keeps the backend stack static by default and uses the model only where the
/// objective calls for something this agent cannot proceed honestly without:
/// a database, where the choice of one supported database over another is
/// runtime state rather than anything the objective can decide.
/// </summary>
public interface IScaffoldBackendStackSelector
{
    /// <summary>
    /// Returns a static stack unless the objective needs a database, where the model chooses
    /// between supported ones.
    /// </summary>
    Task<ScaffoldBackendStackChoice> SelectAsync(string objective, CancellationToken cancellationToken = default);
}
