/*
 * Selects scaffold modules for an objective and an app depth, optionally given a design document.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IScaffoldModuleSelector
{
    Task<ScaffoldModuleSelection> SelectAsync(
        string objective,
        string appDepth,
        CancellationToken cancellationToken = default,
        string? designDocument = null);
}
