/*
 * Ensures a workspace has a port assignment for its frontend adapter and root. The backend adapter
 * and root are optional trailing parameters.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Ports;

public interface IScaffoldPortAssignmentService
{
    Task<ScaffoldPortAssignment> EnsureAsync(
        string workspaceRoot,
        string frontendAdapter,
        string frontendRoot,
        CancellationToken cancellationToken = default,
        string? backendAdapter = null,
        string? backendRoot = null);
}
