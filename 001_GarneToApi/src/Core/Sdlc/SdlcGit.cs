using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>What git says about a workspace folder; ChangedFiles counts uncommitted paths.</summary>
public sealed record SdlcGitFolder(bool IsRepository, string? Branch, string? Origin, int ChangedFiles, bool CanClone);

/// <summary>The outcome of a git install attempt.</summary>
public sealed record SdlcGitInstall(bool Installed, string? Problem);

public sealed record SdlcGitBranches(string? Current, IReadOnlyList<string> Local, IReadOnlyList<string> Remote);

/// <summary>
/// The project's git operations, run through the git program installed on this machine.
/// Failures surface as SdlcProjectException with git's own message.
/// </summary>
public sealed partial class SdlcGit(ISdlcProcessRunner? runner)
{
    /// <summary>
    /// Without an injected runner, real git processes are started.
    /// </summary>
    private readonly ISdlcProcessRunner _runner = runner ?? new SdlcProcessRunner();

    /// <summary>An absent or empty folder can take a clone.</summary>
    public static bool CanCloneInto(string root)
        => !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any();

    /// <summary>
    /// Checked in order and the first substring hit wins. A null or empty URL gives "Git".
    /// </summary>
    public static string ProviderOf(string? remoteUrl)
    {
        var url = remoteUrl ?? string.Empty;
        return url.Contains("github", StringComparison.OrdinalIgnoreCase) ? "GitHub"
            : url.Contains("gitlab", StringComparison.OrdinalIgnoreCase) ? "GitLab"
            : url.Contains("bitbucket", StringComparison.OrdinalIgnoreCase) ? "Bitbucket"
            : url.Contains("dev.azure.com", StringComparison.OrdinalIgnoreCase) || url.Contains("visualstudio.com", StringComparison.OrdinalIgnoreCase) ? "Azure DevOps"
            : "Git";
    }

    /// <summary>Null when git is not installed.</summary>
    public async Task<string?> VersionAsync(CancellationToken token)
    {
        // Run from the current directory because no repository is needed.
        var result = await _runner.RunAsync(Directory.GetCurrentDirectory(), "git", ["--version"], token);
        return result.ExitCode == 0 ? result.Output.Trim() : null;
    }

    public async Task<SdlcGitFolder> InspectAsync(string root, CancellationToken token)
    {
        // Only a missing folder or a non-repository reports CanClone. A repository is never
        // reported as cloneable.
        if (!Directory.Exists(root) || (await GitAsync(root, token, "rev-parse", "--is-inside-work-tree")).ExitCode != 0)
            return new SdlcGitFolder(false, null, null, 0, CanCloneInto(root));
        // A detached HEAD prints nothing, so Branch is null. Likewise Origin is null when there is
        // no origin remote.
        var branch = await ValueAsync(root, token, "branch", "--show-current");
        var origin = await ValueAsync(root, token, "remote", "get-url", "origin");
        var status = await RequireAsync(root, token, "status", "--porcelain");
        // One porcelain line per entry, untracked ones included. With default settings an
        // untracked folder counts once.
        var changed = status.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        return new SdlcGitFolder(true, branch, origin, changed, false);
    }

    public Task<string?> HeadAsync(string root, CancellationToken token) => ValueAsync(root, token, "rev-parse", "HEAD");

    /// <summary>The commit origin's branch points at, or null when origin lacks the branch.</summary>
    public async Task<string?> RemoteHeadAsync(string root, string branch, CancellationToken token)
    {
        var output = await RequireAsync(root, token, "ls-remote", "origin", "refs/heads/" + branch);
        // ls-remote prints "<commit>\t<ref>", so the first field is the commit. Empty output means
        // origin lacks the branch.
        var first = output.Split('\t', '\n').FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(first) ? null : first;
    }

    /// <summary>
    /// credential.interactive=never makes the probe fail rather than wait on a prompt.
    /// </summary>
    public async Task<SdlcGitProbe> ProbeAsync(string url, CancellationToken token)
        => ProbeResult(url, await GitAsync(Directory.GetCurrentDirectory(), token, "-c", "credential.interactive=never", "ls-remote", "--heads", url));

    /// <summary>Like a probe, but lets git's credential helper ask the user to sign in.</summary>
    public async Task<SdlcGitProbe> SignInAsync(string url, CancellationToken token)
        => ProbeResult(url, await GitAsync(Directory.GetCurrentDirectory(), token, "ls-remote", "--heads", url));

    private static SdlcGitProbe ProbeResult(string url, SdlcProcessResult result)
    {
        // Each line is "<commit>\trefs/heads/<name>"; only the name is kept.
        if (result.ExitCode == 0)
            return new SdlcGitProbe(true, false, ProviderOf(url),
                Lines(result.Output).Select(line => line.Split('\t').Last().Replace("refs/heads/", "")).ToArray(), null);
        var problem = Message(result);
        // Sign-in is inferred from git's message text and any 401 or 403 in it.
        var needsSignIn = problem.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
            || problem.Contains("Username", StringComparison.OrdinalIgnoreCase)
            || problem.Contains("403") || problem.Contains("401");
        return new SdlcGitProbe(false, needsSignIn, ProviderOf(url), [], problem);
    }

    public async Task CloneIntoAsync(string root, string url, Action<int> progress, CancellationToken token)
    {
        // Checked before creating the folder, because the clone targets "." and needs it empty.
        if (!CanCloneInto(root)) throw new SdlcProjectException("The folder is not empty.");
        Directory.CreateDirectory(root);
        // Progress reports only 5 and 100; git's own progress output is not parsed.
        progress(5);
        await RequireAsync(root, token, "clone", "--progress", url, ".");
        progress(100);
    }

    public async Task<SdlcGitBranches> BranchesAsync(string root, CancellationToken token)
    {
        var local = await RequireAsync(root, token, "branch", "--format=%(refname:short)");
        var remote = await RequireAsync(root, token, "branch", "-r", "--format=%(refname:short)");
        // Remote names drop the origin/HEAD alias and any entry without a remote prefix.
        return new SdlcGitBranches(
            await ValueAsync(root, token, "branch", "--show-current"),
            Lines(local),
            Lines(remote).Where(name => !name.EndsWith("/HEAD", StringComparison.Ordinal) && name.Contains('/')).ToArray());
    }

    /// <summary>Creates the branch from <paramref name="from"/> (else HEAD), switches to it, and pushes it when asked.</summary>
    public async Task CreateBranchAsync(string root, string name, string? from, bool push, CancellationToken token)
    {
        // Validates the name first, so a bad name fails with git's message before any switch.
        await RequireAsync(root, token, "check-ref-format", "--branch", name);
        await RequireAsync(root, token, string.IsNullOrWhiteSpace(from) ? new[] { "switch", "-c", name } : new[] { "switch", "-c", name, from });
        if (push) await PushBranchAsync(root, name, token);
    }

    public Task SwitchAsync(string root, string name, CancellationToken token) => RequireAsync(root, token, "switch", name);

    /// <summary>
    /// Commits only the given paths (missing, untracked ones are skipped). Null when they hold no change.
    /// </summary>
    public async Task<string?> CommitAsync(string root, IReadOnlyList<string> paths, string message, CancellationToken token)
    {
        var present = new List<string>();
        // A path is kept if it exists on disk or git still tracks it, so tracked deletions get
        // committed.
        foreach (var path in paths.Distinct())
            if (File.Exists(Path.Combine(root, path)) || Directory.Exists(Path.Combine(root, path))
                || !string.IsNullOrEmpty(await ValueAsync(root, token, "ls-files", "--", path)))
                present.Add(path);
        if (present.Count == 0) return null;
        // add -A limited to these paths stages their deletions as well as edits.
        await RequireAsync(root, token, ["add", "-A", "--", .. present]);
        // Exit code 0 means nothing is staged for these paths, so no commit is made.
        if ((await GitAsync(root, token, ["diff", "--cached", "--quiet", "--", .. present])).ExitCode == 0) return null;
        // The pathspec limits the commit to these paths and leaves other staged changes out.
        await RequireAsync(root, token, ["commit", "-m", message, "--", .. present]);
        return await HeadAsync(root, token);
    }

    /// <summary>False when the branch tracks no upstream, so there is nothing to push to.</summary>
    public async Task<bool> PushAsync(string root, CancellationToken token)
    {
        // A failed @{u} lookup means no upstream; return false without attempting a push.
        if ((await GitAsync(root, token, "rev-parse", "--abbrev-ref", "--symbolic-full-name", "@{u}")).ExitCode != 0) return false;
        await RequireAsync(root, token, "push");
        return true;
    }

    public Task PushBranchAsync(string root, string branch, CancellationToken token)
        => RequireAsync(root, token, "push", "-u", "origin", branch);

    /// <summary>
    /// --ff-only fails instead of merging when the branches have diverged.
    /// </summary>
    public Task FastForwardAsync(string root, string branch, CancellationToken token)
        => RequireAsync(root, token, "pull", "--ff-only", "origin", branch);

    /// <summary>
    /// Any nonzero exit, including an unknown commit, reads as not contained.
    /// </summary>
    public async Task<bool> ContainsCommitAsync(string root, string commit, CancellationToken token)
        => (await GitAsync(root, token, "merge-base", "--is-ancestor", commit, "HEAD")).ExitCode == 0;

    /// <summary>Project records under sdlc/ may be pending; any other uncommitted change is refused.</summary>
    public async Task RequireNoSourceChangesAsync(string root, CancellationToken token)
    {
        // Porcelain lines are "XY path", so the path starts at index 3, e.g. " M src/a.cs" gives
        // "src/a.cs". Quotes git adds around odd names are stripped.
        var source = (await RequireAsync(root, token, "status", "--porcelain", "--untracked-files=all")).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Length > 3 ? line[3..].Trim('"') : line)
            .Where(path => !path.StartsWith("sdlc/", StringComparison.Ordinal))
            .ToArray();
        if (source.Length > 0)
            throw new SdlcProjectException($"Commit or stash the uncommitted changes first: {string.Join(", ", source.Take(5))}.");
    }

    private Task<SdlcProcessResult> GitAsync(string root, CancellationToken token, params string[] arguments)
        => _runner.RunAsync(root, "git", arguments, token);

    private async Task<string> RequireAsync(string root, CancellationToken token, params string[] arguments)
    {
        var result = await GitAsync(root, token, arguments);
        // Names the subcommand, e.g. "git push failed: ...".
        if (result.ExitCode != 0) throw new SdlcProjectException($"git {arguments[0]} failed: {Message(result)}");
        return result.Output;
    }

    private async Task<string?> ValueAsync(string root, CancellationToken token, params string[] arguments)
    {
        var result = await GitAsync(root, token, arguments);
        var value = result.Output.Trim();
        // A failure and empty output both give null.
        return result.ExitCode == 0 && value.Length > 0 ? value : null;
    }

    private static string[] Lines(string output)
        => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Message(SdlcProcessResult result)
        => CredentialPattern().Replace(string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim(), "://");

    /// <summary>Keeps credentials embedded in a URL out of messages.</summary>
    [GeneratedRegex(@"://[^/@\s]+@")]
    private static partial Regex CredentialPattern();
}

/// <summary>Installs git where the machine has a package manager for it (winget on Windows).</summary>
public sealed class SdlcGitInstaller
{
    public async Task<SdlcGitInstall> InstallAsync(CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
            return new SdlcGitInstall(false, "Install git with your system's package manager.");
        // -e matches the id exactly. The agreement flags keep winget from prompting.
        var result = await new SdlcProcessRunner().RunAsync(Directory.GetCurrentDirectory(), "winget",
            ["install", "--id", "Git.Git", "-e", "--source", "winget", "--accept-package-agreements", "--accept-source-agreements"], token);
        // On failure, stderr and stdout together form the problem text.
        return result.ExitCode == 0 ? new SdlcGitInstall(true, null) : new SdlcGitInstall(false, (result.Error + result.Output).Trim());
    }
}
