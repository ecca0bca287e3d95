/*
 * Result of a file search by token: an optional resolved path, candidate paths and a reason. The
 * null resolver ignores every argument and always returns an empty result with reason
 * "fallback_disabled".
 */
namespace GarneTo.Api.Core.Agent;

public sealed record ScopeFileSearchFallbackResult(
    string? ResolvedPath,
    IReadOnlyList<string> Candidates,
    string? Reason)
{
    /// <summary>
    /// No resolved path and no candidates, with only the optional reason.
    /// </summary>
    public static ScopeFileSearchFallbackResult Empty(string? reason = null) =>
        new(null, Array.Empty<string>(), reason);
}

public sealed class NullScopeFileSearchFallbackResolver : IScopeFileSearchFallbackResolver
{
    public static NullScopeFileSearchFallbackResolver Instance { get; } = new();

    private NullScopeFileSearchFallbackResolver()
    {
    }

    public ScopeFileSearchFallbackResult SearchByToken(string token, string workspaceRootPath, int timeoutMs) =>
        ScopeFileSearchFallbackResult.Empty("fallback_disabled");
}
