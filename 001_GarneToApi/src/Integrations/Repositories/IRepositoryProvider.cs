/*
 * Repository hosting adapter: clone URL, branch listing, creation and push take
 * RepositoryMetadata, while commenting and pull request reads take plain repository and thread or
 * pull request ids.
 */
namespace GarneTo.Api.Integrations.Repositories;

public interface IRepositoryProvider
{
    string ProviderName { get; }

    /// <summary>
    /// Takes the same metadata as the branch calls, so a caller can test a provider before using
    /// it.
    /// </summary>
    bool CanHandle(RepositoryMetadata metadata);

    Task<string> GetCloneUrlAsync(RepositoryMetadata metadata, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListBranchesAsync(RepositoryMetadata metadata, CancellationToken cancellationToken = default);

    /// <summary>
    /// fromBranch names the base that the new branch is created from.
    /// </summary>
    Task CreateBranchAsync(
        RepositoryMetadata metadata,
        string branchName,
        string fromBranch,
        CancellationToken cancellationToken = default);

    Task PushBranchAsync(RepositoryMetadata metadata, string branchName, CancellationToken cancellationToken = default);

    Task<PullRequestResult> CreatePullRequestAsync(PullRequestRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Addresses the comment by thread id, not by pull request id.
    /// </summary>
    Task CommentAsync(
        string repositoryId,
        string threadId,
        string message,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the pull request diff as a single string.
    /// </summary>
    Task<string> ReadPullRequestDiffAsync(
        string repositoryId,
        string pullRequestId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns each review comment as a plain string, without author or position.
    /// </summary>
    Task<IReadOnlyList<string>> ReadReviewCommentsAsync(
        string repositoryId,
        string pullRequestId,
        CancellationToken cancellationToken = default);
}
