/*
 * Asks asynchronously whether a given frontend and backend port pair is available.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Ports;

public interface IScaffoldPortProbe
{
    Task<bool> IsPairAvailableAsync(int frontend, int backend, CancellationToken cancellationToken = default);
}
