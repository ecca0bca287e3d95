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

/// <summary>
/// A repository as a provider sees it: its host's provider name ("GitHub", "GitLab",
/// "AzureDevOps"), its id ("owner/repo" on GitHub) and default branch.
/// </summary>
public sealed record RepositoryMetadata(string Provider, string RepositoryId, string DefaultBranch, string CloneUrl = "");

/// <summary>
/// Opens pull requests through GitHub's REST API (POST /repos/{owner}/{repo}/pulls) with the token
/// <see cref="GitHubTokenResolver"/> finds. On success FailureReason carries "#number", which
/// PullRequestService shows as the pull request number.
/// </summary>
public sealed class GitHubRepositoryProvider(IHttpClientFactory httpClientFactory, GitHubTokenResolver tokens)
    : RepositoryProviderBase("GitHub")
{
    public const string HttpClientName = "GitHubApi";

    public override async Task<PullRequestResult> CreatePullRequestAsync(PullRequestRequest request, CancellationToken cancellationToken = default)
    {
        var token = tokens.Resolve();
        if (string.IsNullOrWhiteSpace(token))
        {
            return new PullRequestResult(false, null, "No GitHub token is available; set GITHUB_TOKEN or GH_TOKEN.");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, $"{tokens.ApiBaseUrl.TrimEnd('/')}/repos/{request.RepositoryId}/pulls")
        {
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                title = request.Title,
                head = request.SourceBranch,
                @base = request.TargetBranch,
                body = request.Body
            })
        };
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        message.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await httpClientFactory.CreateClient(HttpClientName).SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new PullRequestResult(false, null, $"GitHub answered status {(int)response.StatusCode}: {(body.Length > 300 ? body[..300] : body)}");
        }

        using var document = System.Text.Json.JsonDocument.Parse(body);
        var root = document.RootElement;
        return new PullRequestResult(true, root.GetProperty("html_url").GetString(), "#" + root.GetProperty("number").GetInt32());
    }
}

public sealed class GitLabRepositoryProvider() : RepositoryProviderBase("GitLab");

public sealed class AzureDevOpsRepositoryProvider() : RepositoryProviderBase("AzureDevOps");

/// <summary>
/// The GitHub token from GITHUB_TOKEN, else GH_TOKEN; the API base from GitHub:ApiBaseUrl.
/// </summary>
public sealed class GitHubTokenResolver(IConfiguration configuration)
{
    public string ApiBaseUrl => configuration["GitHub:ApiBaseUrl"] is { Length: > 0 } url ? url : "https://api.github.com";

    public string? Resolve()
        => new[] { "GITHUB_TOKEN", "GH_TOKEN" }
            .Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
