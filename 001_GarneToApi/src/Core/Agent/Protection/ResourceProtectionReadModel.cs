namespace GarneTo.Api.Core.Agent.Protection;

/// <summary>The paths of one workspace that the agent must not change.</summary>
public sealed class ResourceProtectionReadModel
{
    public string WorkspaceRoot { get; init; } = string.Empty;

    public IReadOnlyList<string> ProtectedPaths { get; init; } = Array.Empty<string>();
}

/// <summary>Used when no protection source is registered: no path of any workspace is protected.</summary>
public sealed class NullResourceProtectionQueryService : IResourceProtectionQueryService
{
    public static readonly NullResourceProtectionQueryService Instance = new();

    private NullResourceProtectionQueryService()
    {
    }

    public Task<ResourceProtectionReadModel> GetAsync(string workspaceRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(new ResourceProtectionReadModel { WorkspaceRoot = workspaceRoot });
}
