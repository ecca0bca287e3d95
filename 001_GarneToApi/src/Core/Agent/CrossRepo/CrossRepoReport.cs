namespace GarneTo.Api.Core.Agent.CrossRepo;

/// <summary>
/// One repository's outcome for a cross-repo status / sync sweep.
/// </summary>
public sealed record RepoResult(string Name, string Path, bool Succeeded, string Summary);

/// <summary>
/// Renders the outcome list as markdown for the cross-repo agent branch.
/// </summary>
public static class CrossRepoReport
{
    public static string Format(CrossRepoOperationKind kind, IReadOnlyList<RepoResult> results)
    {
        var verb = kind switch
        {
            CrossRepoOperationKind.Pull => "Pulled",
            CrossRepoOperationKind.Fetch => "Fetched",
            _ => "Status of"
        };

        // The header counts every result but reports failures separately, e.g. 3 results with 1
        // failure gives "Pulled 3 repositories — 1 had a problem".
        var problems = results.Count(r => !r.Succeeded);
        var sb = new System.Text.StringBuilder();

        sb.AppendLine($"**{verb} {results.Count} repositor{(results.Count == 1 ? "y" : "ies")}{(problems > 0 ? $" — {problems} had a problem" : string.Empty)}:**");
        sb.AppendLine();

        // Sorted by name, case-insensitively, so output order does not depend on discovery order.
        foreach (var r in results.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            var mark = r.Succeeded ? "•" : "✗";
            sb.AppendLine($"{mark} **{r.Name}** — {r.Summary}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Collapses <c>git status --porcelain --branch</c> output into a short,
    /// human summary: branch name plus a dirty-file count.
    /// </summary>
    public static string SummarizeStatus(string porcelainBranch)
    {
        // Null input is treated as empty and yields "on `unknown`, clean".
        var lines = (porcelainBranch ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var branch = "unknown";
        var changed = 0;

        foreach (var line in lines)
        {
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                // "## main...origin/main [ahead 1]"
                var head = line[3..];
                var divergence = head.IndexOf("...", StringComparison.Ordinal);
                // For "## main...origin/main [ahead 1]" the branch becomes "main [ahead 1]";
                // without "..." the first word is used, e.g. "## HEAD (no branch)" gives "HEAD".
                branch = divergence >= 0 ? head[..divergence] : head.Split(' ')[0];
                var track = head.IndexOf('[');
                if (track >= 0)
                    branch += " " + head[track..].Trim();
                continue;
            }
            // Every non-header line counts as one changed entry, including untracked files.
            changed++;
        }

        return changed == 0 ? $"on `{branch}`, clean" : $"on `{branch}`, {changed} uncommitted change(s)";
    }
}
