/*
 * Checks the git checkpoint tools through ToolExecutionService. A temporary workspace is made into
 * a git repository, app.txt is staged and committed, and then the file is changed. GitRestore must
 * fail without approval and leave the change in place; with approval it brings back the committed
 * text, after which GitStatus no longer lists the file.
 */
using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Git;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class GitCheckpointTests
{
    /// <summary>
    /// Runs git in the repository with each argument passed separately, and fails the test on a
    /// non-zero exit code.
    /// </summary>
    private static void Git(string root, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// Builds a tool request with the input serialised to JSON; ApprovalGranted says whether the
    /// request carries an approval.
    /// </summary>
    private static AgentToolRequest Request(string root, string tool, object input, bool approved) => new()
    {
        TaskId = "t1",
        ToolName = tool,
        WorkingDirectory = root,
        Input = JsonSerializer.SerializeToElement(input),
        ApprovalGranted = approved
    };

    [Fact]
    public async Task Checkpoint_commit_then_restore_brings_the_file_back_only_with_approval()
    {
        using var repo = new TempWorkspace(("app.txt", "v1\n"));
        Git(repo.Root, "init", "-q");
        // Sets a local identity so the commit can be made where no global git user is configured.
        Git(repo.Root, "config", "user.email", "test@localhost");
        Git(repo.Root, "config", "user.name", "Test");
        var tools = new ToolExecutionService(new IAgentTool[] { new GitAddTool(), new GitCommitTool(), new GitRestoreTool(), new GitStatusTool() });

        // GitAdd with empty input followed by GitCommit records v1 as the checkpoint.
        Assert.True((await tools.ExecuteAsync(Request(repo.Root, "GitAdd", new { }, approved: true))).Succeeded);
        Assert.True((await tools.ExecuteAsync(Request(repo.Root, "GitCommit", new { message = "checkpoint" }, approved: true))).Succeeded);
        repo.Write("app.txt", "v2\n");

        var unapproved = await tools.ExecuteAsync(Request(repo.Root, "GitRestore", new { paths = new[] { "app.txt" } }, approved: false));
        Assert.False(unapproved.Succeeded);
        Assert.Contains("approval", unapproved.ErrorMessage);
        // The refused restore left the working copy at v2.
        Assert.Equal("v2\n", repo.Read("app.txt"));

        var restored = await tools.ExecuteAsync(Request(repo.Root, "GitRestore", new { paths = new[] { "app.txt" } }, approved: true));
        Assert.True(restored.Succeeded);
        Assert.Equal("v1\n", repo.Read("app.txt"));
        var status = await tools.ExecuteAsync(Request(repo.Root, "GitStatus", new { }, approved: false));
        Assert.True(status.Succeeded);
        // After the restore, app.txt matches the commit, so it does not appear in the status
        // output.
        Assert.DoesNotContain("app.txt", status.Output.GetProperty("stdout").GetString());
    }
}
