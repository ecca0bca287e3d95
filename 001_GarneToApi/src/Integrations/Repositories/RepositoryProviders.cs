namespace GarneTo.Api.Integrations.Repositories;

public sealed record PullRequestRequest(string RepositoryId, string SourceBranch, string TargetBranch, string Title, string Body);

/// <summary>
/// FailureReason is filled for failures; PullRequestService also reads it on success as the pull
/// request number.
/// </summary>
public sealed record PullRequestResult(bool Succeeded, string? Url, string? FailureReason = null);

/// <summary>
/// What the workspace UI sees back from a pull-request attempt — either the resolved
/// context (no <see cref="Url"/> yet) or the outcome of actually opening one.
/// </summary>
public sealed record PullRequestOperationResult
{
    /// <summary>
    /// When false, only Summary is certain to be set; the context fields are present only if
    /// resolution got far enough to fill them.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>The created pull request's URL. Present only after a successful open.</summary>
    public string? Url { get; init; }

    /// <summary>
    /// Always holds a readable sentence for the UI, success or failure.
    /// </summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>The branch being pushed and proposed.</summary>
    public string? Branch { get; init; }

    /// <summary>The branch the pull request targets.</summary>
    public string? BaseBranch { get; init; }

    public string? Provider { get; init; }

    /// <summary>"owner/repo" for the detected remote.</summary>
    public string? Slug { get; init; }
}
