/*
 * Maps the three issue operations onto GitHub REST calls under repos/{Project}/issues/{IssueId},
 * all through SendAsync. SendAsync resolves a token on each call, sets bearer auth and the GitHub
 * media type, and turns a non-success status into HttpRequestException. UnsupportedIssueProvider
 * matches its provider name but throws NotSupportedException from each operation, and the GitLab
 * and Azure DevOps providers derive from it. IssueObjectiveParser, IssueTaskService and
 * BranchPullRequestLifecycleService declare no members.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarneTo.Api.Integrations.Repositories;

namespace GarneTo.Api.Integrations.Issues;

/// <summary>
/// Reads and updates GitHub issues through the REST API (Project is "owner/repo") with the token
/// <see cref="GitHubTokenResolver"/> finds.
/// </summary>
public sealed class GitHubIssueProvider(IHttpClientFactory httpClientFactory, GitHubTokenResolver tokens) : IIssueProvider
{
    public string ProviderName => "GitHub";

    /// <summary>
    /// Matches on the reference's provider name, ignoring case, so "github" also matches.
    /// </summary>
    public bool CanHandle(IssueReference reference) =>
        string.Equals(reference.Provider, ProviderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetProperty throws when title, state or html_url is absent. A missing or non-string body
    /// becomes "".
    /// </summary>
    public async Task<IssueTicket> GetIssueAsync(IssueReference reference, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, reference, "", null, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var issue = document.RootElement;
        return new IssueTicket(reference, issue.GetProperty("title").GetString() ?? "",
            issue.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.String ? body.GetString()! : "",
            issue.GetProperty("state").GetString() ?? "", issue.GetProperty("html_url").GetString());
    }

    /// <summary>
    /// Sends {"body": message} and keeps nothing from the response beyond the success check in
    /// SendAsync.
    /// </summary>
    public async Task PostCommentAsync(IssueReference reference, string message, CancellationToken cancellationToken = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, reference, "/comments", new { body = message }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>GitHub knows only "open" and "closed".</summary>
    public async Task UpdateStatusAsync(IssueReference reference, string status, CancellationToken cancellationToken = default)
    {
        using var _ = await SendAsync(HttpMethod.Patch, reference, "", new { state = status }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The base URL loses any trailing slash. Only IssueId is escaped, so the slash in "owner/repo"
    /// stays a path separator. For example, id "12" with suffix "/comments" gives
    /// repos/owner/repo/issues/12/comments after the base.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, IssueReference reference, string suffix, object? body, CancellationToken cancellationToken)
    {
        // No token means no request is sent.
        var token = tokens.Resolve() ?? throw new InvalidOperationException("No GitHub token is available; set GITHUB_TOKEN or GH_TOKEN.");
        using var message = new HttpRequestMessage(method, $"{tokens.ApiBaseUrl.TrimEnd('/')}/repos/{reference.Project}/issues/{Uri.EscapeDataString(reference.IssueId)}{suffix}");
        if (body is not null) message.Content = JsonContent.Create(body);
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        message.Headers.Accept.ParseAdd("application/vnd.github+json");
        // The request message is disposed when this method returns; a successful response passes
        // to the caller, who must dispose it.
        var response = await httpClientFactory.CreateClient(GitHubRepositoryProvider.HttpClientName).SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // The response is disposed here because the caller never receives it once the
            // exception is thrown.
            response.Dispose();
            throw new HttpRequestException($"GitHub answered status {status} for issue {reference.Project}#{reference.IssueId}.");
        }
        return response;
    }
}

/// <summary>
/// Like the GitLab and Azure DevOps repository providers, these trackers are recognised but not
/// served yet: every call says so.
/// </summary>
public abstract class UnsupportedIssueProvider(string providerName) : IIssueProvider
{
    public string ProviderName { get; } = providerName;

    public bool CanHandle(IssueReference reference) =>
        string.Equals(reference.Provider, ProviderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These members are not async, so the exception is thrown at the call itself rather than
    /// returned as a faulted task.
    /// </summary>
    public Task<IssueTicket> GetIssueAsync(IssueReference reference, CancellationToken cancellationToken = default) => throw Unsupported();

    public Task PostCommentAsync(IssueReference reference, string message, CancellationToken cancellationToken = default) => throw Unsupported();

    public Task UpdateStatusAsync(IssueReference reference, string status, CancellationToken cancellationToken = default) => throw Unsupported();

    private NotSupportedException Unsupported() =>
        new($"{ProviderName} issues are not supported yet. Only GitHub is currently supported.");
}

/// <summary>
/// Only the provider name differs; every operation throws.
/// </summary>
public sealed class GitLabIssueProvider() : UnsupportedIssueProvider("GitLab");

public sealed class AzureDevOpsWorkItemProvider() : UnsupportedIssueProvider("AzureDevOps");

/// <summary>Registered for issue-driven tasks; nothing in the worker asks it anything yet.</summary>
public sealed class IssueObjectiveParser;

/// <summary>Registered for issue-driven tasks; nothing in the worker asks it anything yet.</summary>
public sealed class IssueTaskService;
