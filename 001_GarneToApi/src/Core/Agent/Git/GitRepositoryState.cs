/*
 * Models a working tree's state and reads it by running git as a child process and parsing
 * porcelain v1 status output with its branch header. The probe can fetch first. It then takes the
 * branch, the upstream and the ahead/behind counts from the "## " header line, and the changed
 * paths from every other line. A failed status call, including git not starting at all, yields a
 * default state whose IsRepository is false.
 */
namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// What a repository looks like right now: its branch, upstream and how far they differ, and the
/// paths with uncommitted changes.
/// </summary>
public sealed record GitRepositoryState
{
    public bool IsRepository { get; init; }

    public string? Branch { get; init; }

    public string? Upstream { get; init; }

    public int Ahead { get; init; }

    public int Behind { get; init; }

    public IReadOnlyList<string> ChangedPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Also true for the default not-a-repository state, because ChangedPaths starts empty.
    /// </summary>
    public bool IsClean => ChangedPaths.Count == 0;
}

/// <summary>
/// Reads a repository's state with <c>git status --porcelain=v1 --branch</c>, after a
/// <c>git fetch</c> when asked so ahead/behind reflect the remote. A folder outside any work tree
/// reads as not a repository.
/// </summary>
public sealed class GitRepositoryProbe : IGitRepositoryProbe
{
    public async Task<GitRepositoryState> ReadAsync(string workspaceRoot, bool fetch, CancellationToken cancellationToken = default)
    {
        if (fetch)
        {
            // The fetch's exit code is discarded, so a failed fetch (no remote, offline) still
            // lets status be read, with counts relative to the last known remote refs.
            await RunAsync(workspaceRoot, cancellationToken, "fetch", "--quiet").ConfigureAwait(false);
        }

        var (exitCode, output) = await RunAsync(workspaceRoot, cancellationToken, "status", "--porcelain=v1", "--branch").ConfigureAwait(false);
        if (exitCode != 0)
        {
            // Covers both a non-zero exit and the -1 that RunAsync returns when git could not be
            // started.
            return new GitRepositoryState();
        }

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
        // Without a header line, the "## " fallback keeps the [3..] slice below valid and gives an
        // empty branch name.
        var header = lines.FirstOrDefault(line => line.StartsWith("## ", StringComparison.Ordinal)) ?? "## ";
        // Example: "## main...origin/main [ahead 2, behind 1]" gives branchPart
        // "main...origin/main", names ["main", "origin/main"], Ahead 2 and Behind 1.
        var branchPart = header[3..].Split(' ', 2)[0];
        var names = branchPart.Split("...", 2);
        // A detached header such as "## HEAD (no branch)" gives a null Branch. Each changed path
        // drops the two status letters and the space after them, so a rename keeps "old -> new" as
        // one entry.
        return new GitRepositoryState
        {
            IsRepository = true,
            Branch = names[0].StartsWith("HEAD", StringComparison.Ordinal) || names[0].StartsWith("No commits yet", StringComparison.Ordinal) ? null : names[0],
            Upstream = names.Length > 1 ? names[1] : null,
            Ahead = Count(header, "ahead"),
            Behind = Count(header, "behind"),
            ChangedPaths = lines.Where(line => !line.StartsWith("## ", StringComparison.Ordinal) && line.Length > 3).Select(line => line[3..]).ToArray()
        };
    }

    private static int Count(string header, string word)
    {
        // Takes the first "ahead N" or "behind N" in the header; when the word is absent, the
        // count is 0.
        var match = System.Text.RegularExpressions.Regex.Match(header, word + @" (\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string root, CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo("git")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Makes git fail instead of waiting for credentials, which would otherwise stall a fetch
        // with no terminal attached.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using var process = System.Diagnostics.Process.Start(start)!;
            // Stdout is read to the end before waiting for exit; both steps honour cancellation.
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return (process.ExitCode, output);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or DirectoryNotFoundException)
        {
            // These are the exceptions raised when git is missing, cannot start, or the working
            // directory does not exist.
            return (-1, string.Empty);
        }
    }
}
