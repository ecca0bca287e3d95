/*
 * Turns a git remote into an HTTPS repository address and uses it to build compare links, check
 * pull request URLs and drive the gh CLI through ISdlcProcessRunner. CompareUrl, ValidatePrUrl and
 * CreateAsync all start from RepositoryUri. CreateAsync returns a compare link when the host is
 * not github.com or gh is not signed in. Otherwise it creates the pull request and checks the
 * returned URL. ReadAsync parses gh's JSON view of a pull request into SdlcPullRequestState.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcPullRequestResult(bool Created, string Url);

/// <summary>A checkable remote outcome before merge; every field originates outside this store.</summary>
public sealed record SdlcPullRequestState(string State, string Mergeable, JsonElement Checks, string Url,
    string Head, string Base);

/// <summary>Creates a provider pull request via its authorized CLI, or falls back to a compare link.</summary>
public sealed class SdlcPullRequests(ISdlcProcessRunner process)
{
    public static Uri RepositoryUri(string remote)
    {
        if (remote.StartsWith("git@", StringComparison.Ordinal))
        {
            var colon = remote.IndexOf(':');
            if (colon < 4) { throw new SdlcProjectException("Repository remote cannot be opened in a browser."); }
            remote = "https://" + remote[4..colon] + "/" + remote[(colon + 1)..];
        }
        if (!Uri.TryCreate(remote, UriKind.Absolute, out var uri) || uri.Scheme != "https"
         || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        { throw new SdlcProjectException("A credential-free HTTPS repository address is required for pull requests."); }
        return uri;
    }

    public static string CompareUrl(string remote, string @base, string head)
    {
        var uri = RepositoryUri(remote);
        // Query and fragment were already rejected, so this keeps scheme, host and path, with the
        // trailing slash and ".git" removed.
        var prefix = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        if (prefix.EndsWith(".git", StringComparison.Ordinal)) { prefix = prefix[..^4]; }
        // Names are escaped as data, so a head of "feature/x" appears as "feature%2Fx". On
        // github.com this gives ".../compare/main...feature%2Fx?expand=1".
        var encodedBase = Uri.EscapeDataString(@base); var encodedHead = Uri.EscapeDataString(head);
        // The host is matched exactly, so any host besides these three, including self-hosted
        // servers, throws instead of guessing a link format.
        return uri.Host switch
        {
            "github.com" => $"{prefix}/compare/{encodedBase}...{encodedHead}?expand=1",
            "gitlab.com" => $"{prefix}/-/merge_requests/new?merge_request%5Bsource_branch%5D={encodedHead}&merge_request%5Btarget_branch%5D={encodedBase}",
            "dev.azure.com" => $"{prefix}/pullrequestcreate?sourceRef={Uri.EscapeDataString("refs/heads/" + head)}&targetRef={Uri.EscapeDataString("refs/heads/" + @base)}",
            _ => throw new SdlcProjectException("Automatic compare links are not supported for this provider; open the repository's pull request page.") };
    }

    public static void ValidatePrUrl(string remote, string url)
    {
        var repository = RepositoryUri(remote);
        var expectedPath = repository.AbsolutePath.TrimEnd('/');
        if (expectedPath.EndsWith(".git", StringComparison.Ordinal)) { expectedPath = expectedPath[..^4]; }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var actual) || actual.Scheme != "https"
         || actual.Host != repository.Host || !string.IsNullOrEmpty(actual.UserInfo)
         || !actual.AbsolutePath.StartsWith(expectedPath + "/", StringComparison.Ordinal))
        { throw new SdlcProjectException("The pull request URL must belong to this repository."); }
        // Skips the repository path and its following slash, leaving for example "pull/42".
        var relative = actual.AbsolutePath[(expectedPath.Length + 1)..];
        var segment = repository.Host switch { "github.com" => "pull/", "gitlab.com" => "-/merge_requests/",
            "dev.azure.com" => "pullrequest/", _ => "" };
        // An empty segment for an unknown host rejects every URL.
        if (segment.Length == 0 || !relative.StartsWith(segment, StringComparison.Ordinal)
         || !long.TryParse(relative.AsSpan(segment.Length), out var number) || number <= 0)
        { throw new SdlcProjectException("Paste the provider's pull request URL, not a compare page."); }
    }

    public async Task<SdlcPullRequestResult> CreateAsync(string root, string remote, string @base,
        string head, string title, string body, CancellationToken token)
    {
        // Building the fallback first means an unsupported host throws before any CLI command
        // runs.
        var fallback = CompareUrl(remote, @base, head);
        if (RepositoryUri(remote).Host != "github.com") { return new SdlcPullRequestResult(false, fallback); }
        var auth = await process.RunAsync(root, "gh", ["auth", "status"], token);
        // A failed sign-in check falls back to the compare link instead of throwing.
        if (auth.ExitCode != 0) { return new SdlcPullRequestResult(false, fallback); }
        // gh's --repo takes owner/name, so "/team/app.git" becomes "team/app".
        var repo = RepositoryUri(remote).AbsolutePath.Trim('/');
        if (repo.EndsWith(".git", StringComparison.Ordinal)) { repo = repo[..^4]; }
        var create = await process.RunAsync(root, "gh", ["pr", "create", "--repo", repo, "--base", @base,
            "--head", head, "--title", title, "--body", body], token);
        // A failed create throws rather than falling back, so the caller does not record a pull
        // request that may or may not exist.
        if (create.ExitCode != 0) { throw new SdlcProjectException("Pull request creation failed. Check the provider before retrying; no successful creation was recorded."); }
        // gh prints the new URL. Only a URL that passes ValidatePrUrl is returned with Created set
        // to true.
        var url = create.Output.Trim(); ValidatePrUrl(remote, url);
        return new SdlcPullRequestResult(true, url);
    }
    /// <summary>Reads a recorded GitHub pull request's state through the gh CLI; the caller checks it
    /// against the item before applying it.</summary>
    public async Task<SdlcPullRequestState> ReadAsync(string root, string url, CancellationToken token)
    {
        // The URL is passed to gh as given; this method does not call ValidatePrUrl on it.
        var view = await process.RunAsync(root, "gh", ["pr", "view", url, "--json",
            "state,mergeable,statusCheckRollup,url,headRefName,baseRefName"], token);
        if (view.ExitCode != 0) { throw new SdlcProjectException("Pull request status is unavailable. Check the provider sign-in before retrying."); }
        // A missing property raises KeyNotFoundException, and a value of the wrong JSON kind
        // raises InvalidOperationException. Both are reported as one unreadable-status error,
        // while null strings become "".
        try
        {
            using var document = JsonDocument.Parse(view.Output);
            var pr = document.RootElement;
            // The check rollup is cloned because the document is disposed when this block ends,
            // and an element read from it directly would no longer be usable.
            return new SdlcPullRequestState(pr.GetProperty("state").GetString() ?? "", pr.GetProperty("mergeable").GetString() ?? "",
                pr.GetProperty("statusCheckRollup").Clone(), pr.GetProperty("url").GetString() ?? "",
                pr.GetProperty("headRefName").GetString() ?? "", pr.GetProperty("baseRefName").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        { throw new SdlcProjectException("The provider returned an unreadable pull request status."); }
    }
}
