/*
 * Runs RunShellCommandTool through ToolExecutionService in real temporary folders to pin down its
 * policy: secrets in output are redacted, high-risk commands are refused before running, unknown
 * tool names are rejected, exit codes are reported and timeouts stop the process. One test calls
 * ReadFileTool directly to check that a rooted path outside the workspace is refused even when its
 * folder differs from the root only in letter case. The commands rely on a shell that understands
 * "&&", "exit" and "sleep".
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.FileSystem;
using GarneTo.Api.Core.Agent.Tools.Shell;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class ShellCommandPolicyTests
{
    /// <summary>
    /// Wraps a command line as a RunShellCommand request whose Input is a JSON object with a single
    /// "command" property.
    /// </summary>
    private static AgentToolRequest Command(string root, string command) => new()
    {
        TaskId = "t1",
        ToolName = "RunShellCommand",
        WorkingDirectory = root,
        Input = JsonSerializer.SerializeToElement(new { command })
    };

    [Fact]
    public async Task An_ordinary_command_runs_with_secrets_redacted_and_a_high_risk_one_is_refused_unrun()
    {
        using var workspace = new TempWorkspace(("keep/file.txt", "x"));
        var tools = new ToolExecutionService(new IAgentTool[] { new RunShellCommandTool() });

        // The second echo prints "token=abc123". The expected stdout keeps the key but shows
        // "[REDACTED]" in place of the value.
        var allowed = await tools.ExecuteAsync(Command(workspace.Root, "echo hello && echo token=abc123"));
        // If this ran it would delete keep/file.txt, so the file still existing afterwards proves
        // the refusal came before execution.
        var refused = await tools.ExecuteAsync(Command(workspace.Root, "rm -rf keep"));

        Assert.True(allowed.Succeeded);
        var stdout = allowed.Output.GetProperty("stdout").GetString();
        Assert.Contains("hello", stdout);
        Assert.Contains("token=[REDACTED]", stdout);
        Assert.DoesNotContain("abc123", stdout);
        Assert.False(refused.Succeeded);
        Assert.Contains("high-risk", refused.ErrorMessage);
        Assert.True(File.Exists(workspace.FullPath("keep/file.txt")));
    }

    [Fact]
    public async Task Unknown_tool_is_refused_and_a_failing_command_reports_its_exit_code()
    {
        using var workspace = new TempWorkspace();
        var tools = new ToolExecutionService(new IAgentTool[] { new RunShellCommandTool() });

        // No tool is registered under "Nope", so the request is refused without any Input being
        // read.
        var unknown = await tools.ExecuteAsync(new AgentToolRequest { ToolName = "Nope", WorkingDirectory = workspace.Root });
        // A non-zero exit counts as failure, and the code 3 is passed through in ExitCode.
        var failing = await tools.ExecuteAsync(Command(workspace.Root, "exit 3"));

        Assert.False(unknown.Succeeded);
        Assert.False(failing.Succeeded);
        Assert.Equal(3, failing.ExitCode);
    }

    [Fact]
    public async Task A_file_tool_refuses_a_rooted_path_into_a_folder_differing_from_the_workspace_only_in_case()
    {
        // Skipped on Windows and macOS, whose default file systems ignore case, so the upper-cased
        // sibling would be the workspace itself.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) return;
        using var workspace = new TempWorkspace();
        // Root ends in "garneto-tools-" plus lower-case hex, so the sibling is the same name in
        // upper case under the same parent. A case-insensitive prefix check would wrongly accept
        // it.
        var sibling = Path.Combine(Path.GetDirectoryName(workspace.Root)!, Path.GetFileName(workspace.Root).ToUpperInvariant());
        Directory.CreateDirectory(sibling);
        try
        {
            File.WriteAllText(Path.Combine(sibling, "secret.txt"), "outside");
            var read = await new ReadFileTool().ExecuteAsync(new AgentToolRequest
            {
                TaskId = "t1",
                ToolName = "ReadFile",
                WorkingDirectory = workspace.Root,
                Input = JsonSerializer.SerializeToElement(new { path = Path.Combine(sibling, "secret.txt") })
            });

            Assert.False(read.Succeeded);
        }
        finally
        {
            // TempWorkspace removes only its own root, so the sibling folder is deleted here.
            Directory.Delete(sibling, recursive: true);
        }
    }

    [Fact]
    public async Task A_command_that_outlives_its_timeout_is_stopped_rather_than_left_running()
    {
        using var workspace = new TempWorkspace();
        var tools = new ToolExecutionService(new IAgentTool[] { new RunShellCommandTool() });

        // The one-second timeout runs out before the two-second sleep finishes, so late.txt is
        // only written if the process is left alive.
        var result = await tools.ExecuteAsync(new AgentToolRequest
        {
            TaskId = "t1",
            ToolName = "RunShellCommand",
            WorkingDirectory = workspace.Root,
            Input = JsonSerializer.SerializeToElement(new { command = "sleep 2 && echo late > late.txt", timeoutSeconds = 1 })
        });
        // Waits past the point where the sleep would have ended. A missing late.txt then shows the
        // process was stopped, not just abandoned.
        await Task.Delay(TimeSpan.FromSeconds(3));

        Assert.False(result.Succeeded);
        Assert.False(File.Exists(workspace.FullPath("late.txt")));
    }
}
