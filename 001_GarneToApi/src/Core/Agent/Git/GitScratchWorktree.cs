/*
 * Runs git as a child process for the rehearsal harness and keeps a disposable detached worktree
 * of a repository at a fixed commit. HarnessGitProcess.RunAsync is the single launcher: it strips
 * inherited Git settings, forces a fixed config and identity, caps each stream at 16,000
 * characters and turns a timeout into a result instead of an exception.
 * GitScratchWorktree.CreateAsync checks the source repository's local config and revision before
 * adding the worktree, and every later call goes through GitAsync until DisposeAsync removes the
 * worktree and deletes its container. SourceFiles stays empty until RefreshSourcesAsync has run.
 */
using System.Diagnostics;
using GarneTo.Api.Core.Agent.Tools.Harness;
using GarneTo.Api.Core.Agent.Verification;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// TimedOut is true only for the result built when the deadline, not the caller's token, stopped
/// the process; ExitCode is then -1.
/// </summary>
internal sealed record HarnessGitResult(int ExitCode, string Stdout, string Stderr, bool TimedOut = false);

internal static class HarnessGitProcess
{
    public static async Task<HarnessGitResult> RunAsync(
        string root,
        IReadOnlyList<string> arguments,
        TimeSpan limit,
        CancellationToken token,
        bool redactOutput = true)
    {
        token.ThrowIfCancellationRequested();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(limit);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo("git")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = ProcessTextEncoding.Instance,
                StandardErrorEncoding = ProcessTextEncoding.Instance,
                RedirectStandardInput = true,
            },
        };
        // Keys are copied with ToArray first because the environment dictionary cannot be changed
        // while it is being enumerated.
        foreach (var key in process.StartInfo.Environment.Keys.Where(key => key.StartsWith("GIT_", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            process.StartInfo.Environment.Remove(key);
        }
        // With system and global config disabled and the inherited GIT_ variables removed, only
        // the repository's own config and the -c options below apply.
        process.StartInfo.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
        process.StartInfo.Environment["GIT_CONFIG_GLOBAL"] = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
        process.StartInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        process.StartInfo.Environment["GCM_INTERACTIVE"] = "never";
        // The chained assignment gives author and committer the same fixed name, so commits work
        // without any user identity configured.
        process.StartInfo.Environment["GIT_AUTHOR_NAME"] = process.StartInfo.Environment["GIT_COMMITTER_NAME"] = "GarneTo rehearsal";
        process.StartInfo.Environment["GIT_AUTHOR_EMAIL"] = process.StartInfo.Environment["GIT_COMMITTER_EMAIL"] = "rehearsal@localhost";
        // Each run points hooksPath at a fresh GUID-named folder under the temp directory, so no
        // hooks folder is found and no hook runs.
        foreach (var argument in new[]
        {
            // An empty path is treated as unset by Git.
            "-c", "core.hooksPath=" + Path.Combine(Path.GetTempPath(), "garneto-no-hooks-" + Guid.NewGuid().ToString("N")),
            "-c", "core.fsmonitor=false",
            "-c", "submodule.recurse=false",
            "-c", "protocol.allow=never",
            "-c", "rebase.updateRefs=false",
            "-c", "rebase.autoStash=false",
            "-c", "merge.autoStash=false",
            "-c", "commit.gpgSign=false",
            "-c", "tag.gpgSign=false",
        }.Concat(arguments))
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        process.Start();
        // Closing stdin at once means a git command that tries to read input gets end-of-file
        // instead of waiting until the deadline.
        process.StandardInput.Close();
        // Both streams are read at the same time while the process runs, so neither pipe can fill
        // up and block git. Stderr is always redacted, and stdout only when redactOutput is true.
        var stdout = ReadAsync(process.StandardOutput, deadline.Token, redactOutput);
        var stderr = ReadAsync(process.StandardError, deadline.Token, true);
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            return new(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // HasExited can throw InvalidOperationException if the process is in an unexpected
            // state, so that exception is ignored and the cleanup continues.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Waits at most five seconds for the killed tree to exit, then continues whether or
            // not it has.
            try { await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (TimeoutException) { }
            // The readers use the deadline token, so they normally end with
            // OperationCanceledException here, and that is ignored.
            try { await Task.WhenAll(stdout, stderr); } catch (OperationCanceledException) { }
            token.ThrowIfCancellationRequested();
            return new(-1, "", "gitCommandTimedOut", true);
        }
    }

    private static async Task<string> ReadAsync(StreamReader reader, CancellationToken token, bool redact)
    {
        var text = new System.Text.StringBuilder();
        var buffer = new char[2048];
        int count;
        // Reading continues after the cap so the pipe keeps draining, but nothing more is kept.
        // For example, with full 2,048-character reads, seven reads give 14,336 characters and the
        // eighth adds only 1,664, reaching 16,000.
        while ((count = await reader.ReadAsync(buffer, token)) > 0)
        {
            if (text.Length < 16_000) text.Append(buffer, 0, Math.Min(count, 16_000 - text.Length));
        }

        return redact ? GarneTo.Contracts.Security.SecretRedactor.Redact(text.ToString(), 16_000) : text.ToString();
    }
}

/// <summary>
/// The disposed field is an int so that Interlocked and Volatile can guard it. Registered tells
/// DisposeAsync whether to ask git to remove the worktree.
/// </summary>
internal sealed class GitScratchWorktree : IAsyncDisposable, IProbeExecutionWorkspace
{
    private readonly string source;
    private readonly string container;
    private bool registered;
    private int disposed;
    private IReadOnlyList<string> sourceFiles = Array.Empty<string>();
    public IReadOnlyList<string> SourceFiles => sourceFiles;
    public string Root { get; }
    public string Revision { get; private set; } = "";

    private GitScratchWorktree(string source, string container)
    {
        this.source = source;
        this.container = container;
        Root = Path.Combine(container, "worktree");
    }

    internal async Task RefreshSourcesAsync(CancellationToken token)
    {
        var result = await GitAsync(["ls-files", "-z"], token);
        // ReadAsync stops keeping text at 16,000 characters, so output at that length is treated
        // as possibly cut off and rejected.
        if (result.ExitCode != 0 || result.Stdout.Length >= 16_000)
        {
            throw new InvalidOperationException("gitProbeInventoryUnavailable");
        }
        // The -z output separates paths with NUL characters, and RemoveEmptyEntries drops the
        // empty piece after the final terminator.
        sourceFiles = result.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public static async Task<GitScratchWorktree> CreateAsync(
        string workspace, string taskId, string revision, CancellationToken token)
    {
        var source = Path.GetFullPath(workspace);
        // Lists only the names of local config keys, following include directives and separating
        // them with NUL characters.
        var configuration = await HarnessGitProcess.RunAsync(
            source, ["config", "--local", "--includes", "--null", "--name-only", "--list"],
            TimeSpan.FromSeconds(10), token);
        if (configuration.ExitCode != 0 || configuration.Stdout.Length >= 16_000)
        {
            throw new InvalidOperationException("gitConfigurationUnavailable");
        }
        // A cloned repository can define a clean/smudge driver in its own
        // `.git/config`, which `.gitattributes` then applies to ordinary files.
        if (configuration.Stdout.Split('\0').Any(key =>
            key.StartsWith("filter.", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("merge.", StringComparison.OrdinalIgnoreCase)
            && key.EndsWith(".driver", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("gitCustomExecutionRequiresApproval");
        }
        var checkedRevision = await HarnessGitProcess.RunAsync(
            source, ["rev-parse", "--verify", "--end-of-options", revision + "^{commit}"],
            TimeSpan.FromSeconds(10), token);
        var resolved = checkedRevision.Stdout.Trim();
        // Only a full 40-character (SHA-1) or 64-character (SHA-256) hex object name is accepted.
        if (checkedRevision.ExitCode != 0 || resolved.Length is not (40 or 64) ||
            !resolved.All(char.IsAsciiHexDigit))
        {
            throw new InvalidOperationException("gitRevisionUnavailable");
        }

        var container = Path.Combine(HarnessWorkspace.DirectoryFor(source, taskId), "git-" + Guid.NewGuid().ToString("N"));
        // Checks that neither the container path nor any existing folder above it is a link before
        // anything is created there.
        RejectLinks(container);
        Directory.CreateDirectory(container);
        var scratch = new GitScratchWorktree(source, container) { Revision = resolved };
        try
        {
            // This is set before the add so that, if the add fails partway, DisposeAsync still
            // tries git's worktree removal.
            scratch.registered = true;
            var result = await HarnessGitProcess.RunAsync(
                source,
                ["worktree", "add", "--detach", scratch.Root, resolved],
                TimeSpan.FromSeconds(30),
                token);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException("gitWorktreeCreateFailed: " + result.Stderr);
            }

            return scratch;
        }
        catch
        {
            await scratch.DisposeAsync();
            throw;
        }
    }

    internal Task<HarnessGitResult> GitAsync(IReadOnlyList<string> arguments, CancellationToken token)
    {
        // Once DisposeAsync has started, further git calls throw instead of running against a
        // worktree that is being removed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return HarnessGitProcess.RunAsync(Root, arguments, TimeSpan.FromSeconds(30), token);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the cleanup. Later or concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        RejectLinks(container);
        if (registered)
        {
            // CancellationToken.None lets cleanup finish even after the caller's token is
            // cancelled.
            var result = await HarnessGitProcess.RunAsync(
                source, ["worktree", "remove", "--force", Root], TimeSpan.FromSeconds(15), CancellationToken.None);
            if (result.ExitCode != 0)
            {
                var list = await HarnessGitProcess.RunAsync(
                    source, ["worktree", "list", "--porcelain"], TimeSpan.FromSeconds(10), CancellationToken.None);
                // A failed removal counts as done only if the porcelain list can be read in full
                // and no "worktree <Root>" line remains, compared with forward slashes.
                if (list.ExitCode != 0 || list.Stdout.Length >= 16_000 || list.Stdout.Split('\n').Any(line =>
                    line.TrimEnd('\r') == "worktree " + Root.Replace('\\', '/')))
                {
                    throw new IOException("gitWorktreeCleanupFailed: " + result.Stderr);
                }
            }
        }
        if (Directory.Exists(container)) Directory.Delete(container, true);
    }

    /// <summary>
    /// Walks from the full path up to the filesystem root and throws on the first existing entry
    /// that has the ReparsePoint attribute, such as a symbolic link or junction.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("gitHarnessLinkedPathRejected");
            }
        }
    }
}
