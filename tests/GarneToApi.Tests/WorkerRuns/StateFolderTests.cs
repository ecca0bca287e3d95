/*
 * Starts the built worker on a workspace that was just made a git repository, applies a fix, and
 * reads git status. The test expects the edited calc.py to be the only entry, so nothing else the
 * worker leaves in the workspace may show up as untracked.
 */
using System.Diagnostics;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>The built worker opening a git workspace with no ignore entries of its own.</summary>
public sealed class GitWorkspaceWorker : IAsyncLifetime
{
    public WorkerFixture Worker { get; } = new();

    public Task InitializeAsync()
    {
        // git init must finish before the worker starts, so the worker opens a folder that is
        // already a repository.
        Process.Start("git", ["-C", Worker.Workspace, "init", "-q"])!.WaitForExit();
        return Worker.InitializeAsync();
    }

    public Task DisposeAsync() => Worker.DisposeAsync();
}

public sealed class StateFolderTests(GitWorkspaceWorker git) : IClassFixture<GitWorkspaceWorker>
{
    [Fact]
    public async Task An_applied_task_leaves_only_its_own_change_in_git_status()
    {
        var worker = git.Worker;
        await worker.Approve("Fix the bug in calc.py: make add subtract", "state-folder-git");
        // The test waits until the approved change has reached calc.py before reading git status.
        await WorkerFixture.Until(() => Task.FromResult(File.ReadAllText(Path.Combine(worker.Workspace, "calc.py")).Contains("return a - b")));

        // --untracked-files=all lists every untracked file on its own rather than folding it into
        // its folder.
        var status = Process.Start(new ProcessStartInfo("git", ["-C", worker.Workspace, "status", "--porcelain", "--untracked-files=all"]) { RedirectStandardOutput = true })!;
        // With no commits, calc.py itself shows as untracked, so "?? calc.py" must be the only
        // line of output.
        Assert.Equal("?? calc.py", (await status.StandardOutput.ReadToEndAsync()).Trim());
    }
}
