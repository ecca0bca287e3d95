using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.CrossRepo;

/// <summary>
/// Detects "check / update every repo in the workspace" requests so they can
/// be handled by the cross-repo branch.
/// </summary>
public static class CrossRepoIntent
{
    // Multi-repo scope: a quantifier or possessive near a repo/project noun,
    // or an explicit multi-repo phrase ("cross-repo", "all repos").
    private static readonly Regex MultiRepoScope = new(
        @"\b(all|every|each|both|multiple|sibling|sister)\b[^.\n]{0,20}\b(repo|repos|repository|repositories|project|projects)\b" +
        @"|\b(my|the|these|those|our)\b[^.\n]{0,15}\b(repos|repositories|projects)\b" +
        @"|\bacross\b[^.\n]{0,20}\b(repo|repos|repository|repositories|project|projects)\b" +
        @"|\bcross[\s-]?repo\b|\bmono[\s-]?repo\b|\bevery\s+repos?\b|\ball\s+repos?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SyncVerb = new(
        @"\b(status|state|pull|fetch|sync|update|refresh|check)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when the prompt is about the status/sync state of several repos.</summary>
    public static bool IsCrossRepoRequest(string? prompt)
    {
        // Both a scope phrase and a sync verb must match; "check all repos" qualifies, while
        // "update the readme" lacks a multi-repo scope.
        if (string.IsNullOrWhiteSpace(prompt))
            return false;

        var text = prompt.Trim();
        return MultiRepoScope.IsMatch(text) && SyncVerb.IsMatch(text);
    }

    /// <summary>
    /// Picks the operation; defaults to <see cref="CrossRepoOperationKind.Status"/>
    /// because it is the safe choice when the user did not name one.
    /// </summary>
    public static CrossRepoOperation Parse(string? prompt)
    {
        var text = (prompt ?? string.Empty).Trim();

        // Pull is tested before fetch, so a prompt containing both "fetch" and "sync" is treated
        // as a pull.
        if (Regex.IsMatch(text, @"\bpull\b|\bupdate\b|\bsync\b|\brefresh\b", RegexOptions.IgnoreCase))
            return new CrossRepoOperation(CrossRepoOperationKind.Pull);

        if (Regex.IsMatch(text, @"\bfetch\b", RegexOptions.IgnoreCase))
            return new CrossRepoOperation(CrossRepoOperationKind.Fetch);

        // A null or empty prompt also lands here.
        return new CrossRepoOperation(CrossRepoOperationKind.Status);
    }
}

public sealed record CrossRepoOperation(CrossRepoOperationKind Kind);
