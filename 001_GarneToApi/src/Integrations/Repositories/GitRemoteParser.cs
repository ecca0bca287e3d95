namespace GarneTo.Api.Integrations.Repositories;

/// <summary>A remote's host provider ("GitHub", "GitLab", "AzureDevOps" or "Unknown") and its "owner/repo" slug.</summary>
public sealed record ParsedGitRemote(string Provider, string Host, string Slug);

/// <summary>
/// Reads an origin URL in HTTPS ("https://github.com/owner/repo.git") or SSH
/// ("git@github.com:owner/repo.git") form; null when it is neither.
/// </summary>
public static class GitRemoteParser
{
    public static ParsedGitRemote? Parse(string? remote)
    {
        var value = remote?.Trim() ?? string.Empty;
        if (value.StartsWith("git@", StringComparison.Ordinal) && value.IndexOf(':') is > 4 and var colon)
        {
            value = "ssh://" + value[4..colon] + "/" + value[(colon + 1)..];
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        var slug = uri.AbsolutePath.Trim('/');
        if (slug.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            slug = slug[..^4];
        }

        if (slug.Length == 0)
        {
            return null;
        }

        var host = uri.Host.ToLowerInvariant();
        var provider = host switch
        {
            "github.com" => "GitHub",
            "gitlab.com" => "GitLab",
            "dev.azure.com" or "ssh.dev.azure.com" => "AzureDevOps",
            _ when host.EndsWith(".visualstudio.com", StringComparison.Ordinal) => "AzureDevOps",
            _ => "Unknown"
        };
        return new ParsedGitRemote(provider, host, slug);
    }
}
