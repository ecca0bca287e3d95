using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Decides which platform a scaffolded app is built for.
/// The model reads the objective and answers that single word; <see cref="ScaffoldPlatforms.Web"/>
/// stays the default everywhere it matters.
/// </summary>
public interface IScaffoldPlatformSelector
{
    /// <summary>
    /// Answers one platform word; an unrecognised answer falls back to the web default wherever it
    /// matters.
    /// </summary>
    Task<string> SelectAsync(string objective, CancellationToken cancellationToken = default);
}
