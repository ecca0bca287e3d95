/*
 * Provides a shared default for repository providers, keyed by the name passed to the constructor.
 * A provider accepts metadata whose Provider equals that name, and every operation except
 * pull-request creation returns a fixed answer without contacting the host. Only
 * CreatePullRequestAsync is virtual, so a subclass can replace just that call.
 */
namespace GarneTo.Api.Integrations.Repositories;

public abstract class RepositoryProviderBase : IRepositoryProvider
{
    protected RepositoryProviderBase(string providerName)
    {
        ProviderName = providerName;
    }

    public string ProviderName { get; }

    /// <summary>
    /// Case is ignored, so metadata naming "github" is accepted by a provider named "GitHub".
    /// </summary>
    public bool CanHandle(RepositoryMetadata metadata) =>
        string.Equals(metadata.Provider, ProviderName, StringComparison.OrdinalIgnoreCase);

    public Task<string> GetCloneUrlAsync(RepositoryMetadata metadata, CancellationToken cancellationToken = default) =>
        Task.FromResult(metadata.CloneUrl);

    /// <summary>
    /// Returns only the metadata's default branch as a one-element list.
    /// </summary>
    public Task<IReadOnlyList<string>> ListBranchesAsync(RepositoryMetadata metadata, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>([metadata.DefaultBranch]);

    public Task CreateBranchAsync(RepositoryMetadata metadata, string branchName, string fromBranch, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task PushBranchAsync(RepositoryMetadata metadata, string branchName, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// By default this returns Succeeded false and a null URL, and the reason in FailureReason
    /// names this provider.
    /// </summary>
    public virtual Task<PullRequestResult> CreatePullRequestAsync(PullRequestRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new PullRequestResult(false, null, $"{ProviderName} pull-request creation is not implemented yet. Only GitHub is currently supported."));

    public Task CommentAsync(string repositoryId, string threadId, string message, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task<string> ReadPullRequestDiffAsync(string repositoryId, string pullRequestId, CancellationToken cancellationToken = default) =>
        Task.FromResult(string.Empty);

    public Task<IReadOnlyList<string>> ReadReviewCommentsAsync(string repositoryId, string pullRequestId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
