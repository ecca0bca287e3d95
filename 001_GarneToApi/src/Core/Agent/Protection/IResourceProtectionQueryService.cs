/*
 * Asynchronously reads the resource protection model for a workspace root.
 */
namespace GarneTo.Api.Core.Agent.Protection;

public interface IResourceProtectionQueryService
{
    Task<ResourceProtectionReadModel> GetAsync(
        string workspaceRoot,
        CancellationToken cancellationToken = default);
}
