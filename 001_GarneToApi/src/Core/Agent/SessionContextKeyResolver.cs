/*
 * Builds a context key from a session id and a workspace root, so one session id in different
 * workspaces gives different keys. The root is trimmed, made absolute, given forward slashes,
 * stripped of trailing separators and lowercased, then SHA-256 hashed and appended as "@hash".
 * ResolveWorkItemKey extends that key with a work item suffix.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarneTo.Api.Core.Agent;

public sealed class SessionContextKeyResolver : ISessionContextKeyResolver
{

    public string? Resolve(string? sessionId, string? workspaceRoot)
    {
        var normalizedSessionId = NormalizeSessionId(sessionId);
        var normalizedWorkspaceRoot = NormalizeWorkspaceRoot(workspaceRoot);
        // With neither input there is no key; with only a session id, the trimmed id is the key,
        // with no hash.
        if (string.IsNullOrWhiteSpace(normalizedSessionId) && string.IsNullOrWhiteSpace(normalizedWorkspaceRoot))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(normalizedWorkspaceRoot))
        {
            return normalizedSessionId;
        }

        var workspaceHash = ComputeWorkspaceHash(normalizedWorkspaceRoot);
        // An id that already carries this workspace's "@hash" is returned unchanged, so resolving
        // an already resolved key adds no second suffix.
        if (!string.IsNullOrWhiteSpace(normalizedSessionId)
            && normalizedSessionId.Contains("@" + workspaceHash, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedSessionId;
        }

        var sessionToken = string.IsNullOrWhiteSpace(normalizedSessionId) ? "anonymous" : normalizedSessionId;
        return sessionToken + "@" + workspaceHash;
    }

    private static string? NormalizeSessionId(string? sessionId)
        => string.IsNullOrWhiteSpace(sessionId) ? null : sessionId.Trim();

    private static string? NormalizeWorkspaceRoot(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        var trimmed = workspaceRoot.Trim();
        // Off Windows, GetFullPath would treat "C:\Repo\" as relative, so such paths only get text
        // normalization, giving "c:/repo".
        if (!OperatingSystem.IsWindows() && IsWindowsAbsolutePath(trimmed))
        {
            return trimmed.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }

        try
        {
            return Path.GetFullPath(trimmed)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace('\\', '/')
                .ToLowerInvariant();
        }
        catch
        {
            // If GetFullPath throws, the same text-only normalization is used.
            return trimmed.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }
    }

    private static bool IsWindowsAbsolutePath(string path)
    {
        return path.Length >= 3
               && char.IsAsciiLetter(path[0])
               && path[1] == ':'
               && (path[2] == '/' || path[2] == '\\');
    }

    internal static string? WorkspaceHashOf(string? workspaceRoot)
    {
        var normalized = NormalizeWorkspaceRoot(workspaceRoot);
        return string.IsNullOrEmpty(normalized) ? null : ComputeWorkspaceHash(normalized);
    }

    private static string ComputeWorkspaceHash(string normalizedWorkspaceRoot)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedWorkspaceRoot));
        // Keeps the first 8 of 32 digest bytes, giving 16 lowercase hex characters.
        return Convert.ToHexString(bytes.AsSpan(0, 8)).ToLowerInvariant();
    }

    public string? ResolveWorkItemKey(string? sessionId, string? workspaceRoot, string? workItemId)
    {
        var sessionKey = Resolve(sessionId, workspaceRoot);
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return null;
        }

        // For example, key "s1@hash" with item "42" gives "s1@hash/wi:42"; the item id is not
        // trimmed.
        return string.IsNullOrWhiteSpace(workItemId)
            ? sessionKey
            : sessionKey + "/wi:" + workItemId;
    }
}
