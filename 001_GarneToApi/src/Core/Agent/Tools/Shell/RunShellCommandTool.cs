using System.Diagnostics;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// Runs commands through the platform shell (cmd.exe on Windows, /bin/sh elsewhere).
/// It executes any command the agent names that is not classed as high-risk.
/// <see cref="RiskLevel"/> keeps the <see cref="ToolRiskLevel.Medium"/> base default.
/// </summary>
public sealed class RunShellCommandTool : CommandToolBase
{
    public override string ToolName => "RunShellCommand";
    protected override string FileName => OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";

    protected override void AddArguments(ProcessStartInfo startInfo, string command)
    {
        startInfo.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        startInfo.ArgumentList.Add(command);
    }
}
